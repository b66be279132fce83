/*
 * Builds two borderless modal WPF dialogs for the POS checkout flow, plus a small badge helper.
 * PromptWhatsAppPhone collects a customer name and phone number and checks them against its
 * requireName and requirePhone flags. It returns a PhonePromptResult only when the operator
 * confirms. ConfirmPosCheckout shows preformatted money labels in a summary card, with optional
 * VIP and admin-token badges, and returns true only when the pay button closed it. Both methods
 * build their whole visual tree in code, create their palette brushes on each call, and block the
 * caller in ShowDialog until the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    /// <summary>Form input nama + HP untuk pelanggan / member (walk-in & non-walk-in).</summary>
    private PhonePromptResult? PromptWhatsAppPhone(
        string customerName,
        bool walkIn = false,
        bool requireName = true,
        bool requirePhone = false)
    {
        // Fallback text that is used only inside the name label, so a blank or whitespace name
        // still produces a readable label instead of "Nama  *".
        string safeCustomer = string.IsNullOrWhiteSpace(customerName) ? "pelanggan" : customerName.Trim();
        // Palette brushes are parsed from hex strings on every call. The null-forgiving operator
        // assumes each literal parses, which holds for these fixed values.
        var brandBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0EA5E9")!);
        var muted = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B")!);
        var border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")!);
        var pageBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")!);
        var textMain = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A")!);
        var textSub = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155")!);
        // WPF only accepts AllowsTransparency together with WindowStyle.None. With the transparent
        // background, the rounded Border set as Content becomes the visible window shape. The
        // window centres on the window that hosts this control. The font falls back to Segoe UI
        // when the FigtreeFont resource is not found.
        var win = new Window
        {
            Title = "Data pelanggan",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            FontFamily = TryFindResource("FigtreeFont") as FontFamily ?? new FontFamily("Segoe UI")
        };
        // Captured by the OK handler and assigned only after validation passes. It is returned
        // only when ShowDialog reports true, so a stale value can never leak out on cancel.
        PhonePromptResult? result = null;
        // Starts collapsed and is the target ToastService.Show writes validation messages into. It
        // sits just above the button row in the layout below.
        var toast = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 12, 0, 0) };

        // Local factory so both inputs share one height, padding and border look. The placeholder
        // is handed to ApplyRoundedInputChrome rather than written into Text.
        TextBox MakeInput(string placeholder)
        {
            var tb = new TextBox
            {
                Height = 46,
                Padding = new Thickness(14, 0, 14, 0),
                FontSize = 14,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                VerticalContentAlignment = VerticalAlignment.Center,
                AcceptsReturn = false,
                AcceptsTab = false
            };
            ApplyRoundedInputChrome(tb, placeholder);
            return tb;
        }

        // For a walk-in, or when no customer name is known, the name box gets a null placeholder.
        // Otherwise the known name is passed as the placeholder, so Text still starts empty and
        // the operator must type the name.
        var nameBox = MakeInput(walkIn ? null! : (string.IsNullOrWhiteSpace(customerName) ? null! : customerName));
        var phoneBox = MakeInput(null!);

        var okBtn = new Button
        {
            Content = "Lanjut",
            Height = 42,
            MinWidth = 112,
            Padding = new Thickness(20, 0, 20, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            IsDefault = true,
            Background = brandBrush,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Template = BuildSolidButtonTemplate(8)
        };
        // Validation runs in a fixed order: the required name, then the phone rules. Each failure
        // shows a toast, focuses the offending box and returns without touching DialogResult, so
        // the dialog stays open for correction.
        okBtn.Click += (_, _) =>
        {
            string inputName = nameBox.Text.Trim();
            string phoneRaw = phoneBox.Text.Trim();
            // The length rules below test the normalized digits. The presence test uses the raw
            // trimmed text, so anything typed counts as an attempt that must then pass the length
            // check.
            string digits = WhatsAppService.NormalizePhone(phoneRaw);
            bool hasName = !string.IsNullOrWhiteSpace(inputName);
            bool hasPhone = !string.IsNullOrWhiteSpace(phoneRaw);

            // Static local helper that paints the phone box with a red border and pale red fill.
            // When a hint TextBlock is supplied, it also replaces that hint's wording with an
            // error message in red.
            static void HighlightPhoneError(TextBox tb, TextBlock? text = null)
            {
                tb.BorderBrush = Brushes.IndianRed;
                tb.BorderThickness = new Thickness(1);
                tb.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2));
                if (text is not null)
                {
                    text.Text = "Masukkan nomor HP/WhatsApp yang benar";
                    text.Foreground = Brushes.IndianRed;
                }
            }

            // A missing name blocks only when requireName is set. A name of only spaces counts as
            // missing because inputName is trimmed.
            if (requireName && !hasName)
            {
                ToastService.Show(toast, "Nama pelanggan wajib diisi.", "warning");
                nameBox.Focus();
                return;
            }

            // Phone-required mode, for example a QRIS/VA payment or a cart with services. An empty
            // box and a wrong length are rejected separately so each gets its own message.
            if (requirePhone)
            {
                if (!hasPhone)
                {
                    // Takes the second child of the phone box's parent when that parent is a
                    // StackPanel with at least two children and the child is a TextBlock.
                    // Otherwise it passes null, and only the box itself is highlighted.
                    var hintEmpty = phoneBox.Parent is StackPanel spE && spE.Children.Count > 1
                        && spE.Children[1] is TextBlock hintE ? hintE : null;
                    HighlightPhoneError(phoneBox, hintEmpty);
                    // The wording depends on CartHasJasa(): a service in the cart yields the "No.
                    // HP" message, otherwise the QRIS/VA WhatsApp message.
                    ToastService.Show(toast, CartHasJasa()
                        ? "No. HP wajib diisi karena ada jasa di keranjang. Contoh: 081200001111"
                        : "No. WhatsApp wajib untuk bayar QRIS/VA. Contoh: 081200001111", "warning");
                    phoneBox.Focus();
                    return;
                }

                // Accepted lengths are 10 to 16 digits inclusive. A 12-digit value such as
                // 081200001111 passes, while 9 or 17 digits are rejected.
                if (digits.Length < 10 || digits.Length > 16)
                {
                    var hint = phoneBox.Parent is StackPanel spP && spP.Children.Count > 1
                        && spP.Children[1] is TextBlock h ? h : null;
                    HighlightPhoneError(phoneBox, hint);
                    ToastService.Show(toast, CartHasJasa()
                        ? "No. HP tidak sah. Contoh: 081200001111"
                        : "No. WhatsApp tidak sah. Contoh: 081200001111", "warning");
                    phoneBox.Focus();
                    return;
                }

                // Kosongkan nama jika walk-in hanya isi HP untuk QRIS/VA (Mayar)
                string finalName = walkIn && !hasName ? "" : inputName;
                // Phone is stored as the normalized digits, not the raw text the operator typed.
                result = new PhonePromptResult { Name = finalName, Phone = digits };
                // Setting DialogResult closes the modal window and makes ShowDialog return true,
                // which is what lets result reach the caller.
                win.DialogResult = true;
                return;
            }

            // Optional-phone mode checks the length only when something was typed. An empty box
            // skips straight to building the result.
            if (hasPhone && (digits.Length < 10 || digits.Length > 16))
            {
                var hint = phoneBox.Parent is StackPanel sp && sp.Children.Count > 1
                    && sp.Children[1] is TextBlock h ? h : null;
                HighlightPhoneError(phoneBox, hint);
                ToastService.Show(toast, "No. WhatsApp tidak sah.", "warning");
                phoneBox.Focus();
                return;
            }

            // Because inputName is already trimmed, both branches yield an empty name when nothing
            // was typed. Whatever the operator entered is kept as is.
            string resolvedName = walkIn && !hasName ? "" : inputName;
            result = new PhonePromptResult { Name = resolvedName, Phone = digits };
            win.DialogResult = true;
        };

        // IsCancel makes the Escape key trigger this button. Both Escape and a click end the
        // dialog with false, so the method returns null.
        var cancelBtn = new Button
        {
            Content = "Batal",
            Height = 42,
            MinWidth = 96,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(18, 0, 18, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            IsCancel = true,
            Background = Brushes.White,
            Foreground = textSub,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Template = BuildOutlineButtonTemplate(8)
        };
        cancelBtn.Click += (_, _) => win.DialogResult = false;

        // Header "×" button that gives the same false result as Batal. It is styled with the solid
        // template and a transparent background.
        var closeBtn = new Button
        {
            Content = "×",
            Width = 32,
            Height = 32,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = muted,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(0),
            Template = BuildSolidButtonTemplate(4)
        };
        closeBtn.Click += (_, _) => win.DialogResult = false;

        var iconBorder = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = brandBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "S",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The subtitle wording is picked from the flags. For example, requirePhone true and
        // requireName false with a service in the cart gives "No. HP wajib karena ada jasa, nama
        // opsional". Both flags false gives "Nama & No. HP opsional".
        var title = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Data pelanggan", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = textMain },
                new TextBlock
                {
                    Text = requirePhone && !requireName
                        ? (CartHasJasa()
                            ? "No. HP wajib karena ada jasa, nama opsional"
                            : "No. WhatsApp wajib untuk QRIS/VA, nama opsional")
                        : requireName && requirePhone
                            ? "Nama & WhatsApp wajib"
                            : requireName
                                ? "Nama wajib, WhatsApp opsional (otomatis member reguler)"
                                : "Nama & No. HP opsional",
                    FontSize = 11,
                    Foreground = muted,
                    Margin = new Thickness(0, 2, 0, 0)
                }
            }
        };

        // The close button is added first and docked right. LastChildFill then hands all remaining
        // width to the icon-and-title group added last.
        var headerDock = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(0, 0, 0, 16)
        };
        headerDock.Children.Add(closeBtn);
        DockPanel.SetDock(closeBtn, Dock.Right);
        var headerLeft = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        headerLeft.Children.Add(iconBorder);
        headerLeft.Children.Add(title);
        headerDock.Children.Add(headerLeft);

        // Walk-in labels omit the customer name. The trailing "*" or "(opsional)" follows
        // requireName, matching the check in the OK handler.
        var nameLabel = new TextBlock
        {
            Text = requireName ? (walkIn ? "Nama *" : $"Nama {safeCustomer} *") : (walkIn ? "Nama (opsional)" : $"Nama {safeCustomer} (opsional)"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = textSub,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var nameHint = new TextBlock
        {
            Text = requireName ? "Wajib diisi. Pelanggan didaftarkan sebagai member reguler." : "Boleh dikosongkan. Isi bila ingin tercatat di nota.",
            FontSize = 11,
            Foreground = muted,
            Margin = new Thickness(0, 6, 0, 14),
            TextWrapping = TextWrapping.Wrap
        };

        // The asterisk follows requirePhone, and the hint below repeats the CartHasJasa() wording
        // choice used by the error toasts.
        var phoneLabel = new TextBlock
        {
            Text = requirePhone ? "No. HP / WhatsApp *" : "No. HP / WhatsApp (opsional)",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = textSub,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var phoneHint = new TextBlock
        {
            Text = requirePhone
                ? (CartHasJasa()
                    ? "Contoh: 081200001111 — wajib karena ada jasa di keranjang"
                    : "Contoh: 081200001111 — wajib untuk bayar QRIS/VA")
                : "Contoh: 081200001111 — boleh dikosongkan",
            FontSize = 11,
            Foreground = muted,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        buttonRow.Children.Add(cancelBtn);
        buttonRow.Children.Add(okBtn);

        // Vertical order: header, the name label/box/hint, the phone label/box/hint, the toast,
        // then the buttons. The toast therefore appears just above Batal and Lanjut.
        var content = new StackPanel();
        content.Children.Add(headerDock);
        content.Children.Add(nameLabel);
        content.Children.Add(nameBox);
        content.Children.Add(nameHint);
        content.Children.Add(phoneLabel);
        content.Children.Add(phoneBox);
        content.Children.Add(phoneHint);
        content.Children.Add(toast);
        content.Children.Add(buttonRow);

        // The 8-pixel margin leaves room inside the transparent window for the drop shadow, which
        // would otherwise be clipped at the window edge.
        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            Margin = new Thickness(8),
            Child = content,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Opacity = 0.18,
                Color = Colors.Black
            }
        };

        win.Content = new Border
        {
            Background = pageBg,
            CornerRadius = new CornerRadius(8),
            Child = card,
            Margin = new Thickness(0)
        };

        // Focus is set once the visual tree exists. With requireName, the name box gets focus and
        // any text is selected. Otherwise focus moves on to the phone box. A focus exception is
        // swallowed so it cannot stop the dialog from showing.
        win.Loaded += (_, _) =>
        {
            try
            {
                nameBox.Focus();
                if (requireName) nameBox.SelectAll();
                else phoneBox.Focus();
            }
            catch
            {
                /* ignore */
            }
        };

        // Blocks until a button sets DialogResult or Escape cancels. Anything other than true
        // returns null, so callers treat null as "operator backed out".
        bool? dialogResult = win.ShowDialog();
        return dialogResult == true ? result : null;
    }

    /// <summary>
    /// Shows a read-only payment summary before checkout. Every amount arrives as a preformatted
    /// string and is displayed exactly as given, with no arithmetic here.
    /// </summary>
    private bool ConfirmPosCheckout(
        Window owner,
        string subtotalLabel,
        string discountLabel,
        string shippingLabel,
        string totalLabel,
        string paidLabel,
        bool isVip,
        bool needsToken,
        string? lineDiscountLabel = null)
    {
        var brand = (Color)ColorConverter.ConvertFromString("#0EA5E9")!;
        var brandBrush = new SolidColorBrush(brand);
        var muted = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B")!);
        var border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")!);
        var pageBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")!);
        var textMain = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A")!);
        var textSub = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155")!);

        // Same borderless, transparent window setup as the phone prompt, but owned by the window
        // the caller passes in.
        var win = new Window
        {
            Title = "Konfirmasi POS",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            FontFamily = TryFindResource("FigtreeFont") as FontFamily ?? new FontFamily("Segoe UI")
        };

        // Set only by the Bayar button, and checked together with the ShowDialog result, so no
        // other way of closing the window can confirm payment.
        var confirmed = false;

        // IsDefault lets Enter trigger Bayar. Combined with the initial focus set on Loaded, a
        // single Enter confirms payment.
        var okBtn = new Button
        {
            Content = "Bayar",
            Height = 44,
            MinWidth = 120,
            Padding = new Thickness(22, 0, 22, 0),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            IsDefault = true,
            Background = brandBrush,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Template = BuildSolidButtonTemplate(8)
        };
        okBtn.Click += (_, _) =>
        {
            confirmed = true;
            win.DialogResult = true;
        };

        var cancelBtn = new Button
        {
            Content = "Batal",
            Height = 44,
            MinWidth = 100,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(18, 0, 18, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            IsCancel = true,
            Background = Brushes.White,
            Foreground = textSub,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Template = BuildOutlineButtonTemplate(8)
        };
        cancelBtn.Click += (_, _) => win.DialogResult = false;

        // The header close button gives the same false result as Batal.
        var closeBtn = new Button
        {
            Content = "×",
            Width = 32,
            Height = 32,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = muted,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Padding = new Thickness(0),
            Template = BuildSolidButtonTemplate(4)
        };
        closeBtn.Click += (_, _) => win.DialogResult = false;

        var iconBorder = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0F2FE")!),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = "?",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = brandBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        var title = new TextBlock
        {
            Text = "Konfirmasi bayar?",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = textMain,
            Margin = new Thickness(14, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var headerDock = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(0, 0, 0, 16)
        };
        headerDock.Children.Add(closeBtn);
        DockPanel.SetDock(closeBtn, Dock.Right);
        var headerLeft = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        headerLeft.Children.Add(iconBorder);
        headerLeft.Children.Add(title);
        headerDock.Children.Add(headerLeft);

        // ── Ringkasan ───────────────────────────────────────────────────
        var summaryCard = new Border
        {
            Background = pageBg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12)
        };

        var summaryStack = new StackPanel();

        // Adds one summary row. The value is docked right and added before the label, so the label
        // fills the remaining width. total enlarges both texts. accent, when given, overrides the
        // colour of both the label and the value.
        void AddLine(string label, string value, bool total, SolidColorBrush? accent = null)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var left = new TextBlock
            {
                Text = label,
                FontSize = total ? 14 : 12,
                FontWeight = total ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = accent ?? (total ? textMain : textSub),
                VerticalAlignment = VerticalAlignment.Center
            };
            var right = new TextBlock
            {
                Text = value,
                FontSize = total ? 18 : 14,
                FontWeight = total ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = accent ?? textMain,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            row.Children.Add(left);
            summaryStack.Children.Add(row);
        }

        // Row order is Subtotal, optional item discount, order discount, optional shipping, a
        // divider, Total, then Bayar. For example, a null lineDiscountLabel and an empty
        // shippingLabel leave four rows plus the divider.
        AddLine("Subtotal", subtotalLabel, total: false);
        if (!string.IsNullOrWhiteSpace(lineDiscountLabel))
            AddLine("Diskon item", lineDiscountLabel, total: false, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4338CA")!));
        // The order discount row is always added, even when discountLabel is empty, unlike the
        // item discount and shipping rows.
        AddLine("Diskon pesanan", discountLabel, total: false);
        if (!string.IsNullOrWhiteSpace(shippingLabel))
            AddLine("Ongkir", shippingLabel, total: false, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0369A1")!));
        summaryStack.Children.Add(new Border
        {
            Height = 1,
            Background = border,
            Margin = new Thickness(0, 4, 0, 10)
        });
        AddLine("Total", totalLabel, total: true);
        AddLine("Bayar", paidLabel, total: false, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F766E")!));

        summaryCard.Child = summaryStack;

        // Badge (opsional)
        var badges = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Badges are added only for the flags that are set. With neither flag, the panel stays
        // empty and is left out of the layout below.
        if (isVip)
            badges.Children.Add(MakeConfirmBadge("Pelanggan VIP", "#FEF3C7", "#92400E"));
        if (needsToken)
            badges.Children.Add(MakeConfirmBadge("Override token admin", "#FEE2E2", "#991B1B"));

        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        buttonRow.Children.Add(cancelBtn);
        buttonRow.Children.Add(okBtn);

        var content = new StackPanel();
        content.Children.Add(headerDock);
        content.Children.Add(new TextBlock
        {
            Text = "Periksa ringkasan sebelum menyelesaikan transaksi.",
            FontSize = 12,
            Foreground = muted,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(summaryCard);
        // Skipping an empty WrapPanel avoids its 12-pixel top margin adding blank space above the
        // buttons.
        if (badges.Children.Count > 0)
            content.Children.Add(badges);
        content.Children.Add(buttonRow);

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            Margin = new Thickness(8),
            Child = content,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Opacity = 0.18,
                Color = Colors.Black
            }
        };

        win.Content = new Border
        {
            Background = pageBg,
            CornerRadius = new CornerRadius(8),
            Child = card
        };

        // Keyboard focus starts on Bayar rather than Batal.
        win.Loaded += (_, _) => okBtn.Focus();
        // Both conditions are required: the window must close with a true result and the pay
        // handler must have run.
        return win.ShowDialog() == true && confirmed;
    }

    /// <summary>
    /// Builds a small rounded pill with coloured text. bg and fg must be colour strings that
    /// ColorConverter can parse, such as "#FEF3C7".
    /// </summary>
    private static Border MakeConfirmBadge(string text, string bg, string fg) => new()
    {
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)!),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(10, 4, 10, 4),
        Margin = new Thickness(0, 0, 8, 4),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg)!)
        }
    };
}
