/*
 * Builds, in code, a borderless dialog that records a payment on an existing order, either a full
 * settlement or a further installment. The constructor computes the remaining amount, lays out the
 * summary, method picker and amount box, and pre-fills the amount with that remainder. On load it
 * fetches the payment methods and picks a default. The amount box is reformatted live with
 * thousands separators, and the caret is kept after the same digit. Paying posts to the API and
 * may retry once with an admin token. On success the response goes to Result and the dialog closes
 * with true.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed class OrderCollectPaymentWindow : Window
{
    /// <summary>
    /// Amounts are formatted in the id-ID culture, whose group separator is a dot, so 1500000
    /// displays as 1.500.000.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");
    private readonly OrderListItem _order;
    private readonly ComboBox _paymentCombo;
    private readonly TextBox _paidBox;
    private readonly TextBlock _errorText;
    private readonly Button _payButton;
    /// <summary>
    /// Set while a payment request is in flight, so a second click or Enter press cannot submit the
    /// same payment again.
    /// </summary>
    private bool _paying;
    /// <summary>
    /// True while this class itself rewrites _paidBox.Text, so the TextChanged event that this
    /// raises is ignored instead of formatting recursively.
    /// </summary>
    private bool _formattingPaid;

    /// <summary>
    /// Holds the API response after a successful payment. It stays null when the dialog is
    /// cancelled or the payment fails.
    /// </summary>
    public PosStudioPayResult? Result { get; private set; }

    public OrderCollectPaymentWindow(OrderListItem order, Window? owner = null)
    {
        _order = order;
        // Uses RemainingDue when it is positive. Otherwise it falls back to Total minus
        // PaidAmount, floored at zero. Example: Total 500000, PaidAmount 200000 and RemainingDue 0
        // give 300000.
        var remaining = order.RemainingDue > 0
            ? order.RemainingDue
            : Math.Max(0m, order.Total - order.PaidAmount);
        // An order is treated as an installment when it is a down payment or has any amount
        // already paid. This choice switches the title, summary, amount label and extra hint.
        var isInstallment = order.IsDownPayment || order.PaidAmount > 0m;

        Title = isInstallment ? "Cicilan / lunaskan" : "Lunaskan pembayaran";
        Owner = owner;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // With no window chrome and a transparent background, the rounded card and its drop shadow
        // form the visible window. The card's margin of 8 leaves room for the shadow.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        FontFamily = UiTheme.Font;
        ShowInTaskbar = false;

        var accent = new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));
        var border = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));
        var muted = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
        var surface = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = isInstallment ? "Cicilan / lunaskan" : "Lunaskan pembayaran",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39))
        });
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(order.InvoiceNumber)
                ? $"Order #{order.Id}"
                : order.InvoiceNumber,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = muted,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        var summary = new Border
        {
            Background = surface,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 12, 0, 0)
        };
        var summaryText = isInstallment
            ? $"Total {order.TotalLabel}, sudah dibayar {order.PaidAmountLabel}\n" +
              $"Sisa {FormatIdr(remaining)}" +
              (string.IsNullOrWhiteSpace(order.Customer) ? "" : ", " + order.Customer)
            : $"Total {order.TotalLabel}" +
              (string.IsNullOrWhiteSpace(order.Customer) ? "" : ", " + order.Customer);
        // A due-date line is added only for tempo orders that have a due label, and its wording
        // changes once the order is overdue.
        if (order.IsTempo && !string.IsNullOrWhiteSpace(order.TempoDueLabel))
        {
            summaryText += order.IsTempoOverdue
                ? $"\nLewat jatuh tempo {order.TempoDueLabel}"
                : $"\nJatuh tempo {order.TempoDueLabel}";
        }
        summary.Child = new TextBlock
        {
            Text = summaryText,
            FontSize = 13,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)),
            TextWrapping = TextWrapping.Wrap
        };
        stack.Children.Add(summary);

        stack.Children.Add(new TextBlock
        {
            Text = "Metode bayar",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = muted,
            Margin = new Thickness(0, 14, 0, 4)
        });

        _paymentCombo = new ComboBox
        {
            Height = 40,
            DisplayMemberPath = nameof(PosPaymentMethod.Label),
            SelectedValuePath = nameof(PosPaymentMethod.Value)
        };
        stack.Children.Add(_paymentCombo);

        stack.Children.Add(new TextBlock
        {
            Text = isInstallment
                ? "Jumlah bayar sekarang (boleh sebagian)"
                : "Bayar / DP",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = muted,
            Margin = new Thickness(0, 12, 0, 4)
        });

        // Pre-filled with the formatted remainder, and left empty when nothing remains.
        _paidBox = new TextBox
        {
            Height = 44,
            Padding = new Thickness(36, 0, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Text = remaining > 0 ? FormatPaidDisplay(remaining) : string.Empty
        };
        // Typed characters are filtered, pasted text is checked, and every text change is
        // reformatted.
        _paidBox.PreviewTextInput += OnPaidPreviewTextInput;
        _paidBox.TextChanged += OnPaidTextChanged;
        DataObject.AddPastingHandler(_paidBox, OnPaidPaste);

        var paidGrid = new Grid { Height = 44 };
        paidGrid.Children.Add(_paidBox);
        // The label is drawn over the box's 36-unit left padding and ignores hit testing, so
        // clicks still reach the text box underneath.
        var rpLabel = new TextBlock
        {
            Text = "Rp",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = muted,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        paidGrid.Children.Add(rpLabel);
        stack.Children.Add(paidGrid);

        if (isInstallment)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Isi sisa untuk lunas, atau kurang dari sisa untuk cicilan lagi.",
                FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 52, 18)),
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        _errorText = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        };
        stack.Children.Add(_errorText);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        var cancelButton = new Button
        {
            Content = "Batal",
            MinWidth = 96,
            Height = 42,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(16, 0, 16, 0),
            IsCancel = true,
            Background = Brushes.White,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // IsCancel lets Esc trigger this button as well.
        cancelButton.Click += (_, _) => { DialogResult = false; Close(); };

        _payButton = new Button
        {
            Content = "Catat bayar",
            MinWidth = 120,
            Height = 42,
            Padding = new Thickness(16, 0, 16, 0),
            IsDefault = true,
            Background = accent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // IsDefault lets Enter trigger payment from anywhere in the dialog.
        _payButton.Click += OnPayClickAsync;

        actions.Children.Add(cancelButton);
        actions.Children.Add(_payButton);
        stack.Children.Add(actions);

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            Margin = new Thickness(8),
            Child = stack
        };
        card.Effect = new DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 4,
            Opacity = 0.18,
            Color = System.Windows.Media.Colors.Black
        };

        Content = new Border
        {
            Background = surface,
            CornerRadius = new CornerRadius(8),
            Child = card
        };

        // Payment methods are fetched only once the window has loaded.
        Loaded += OnLoadedAsync;
    }

    private async void OnLoadedAsync(object? sender, RoutedEventArgs e)
    {
        try
        {
            var response = await App.Api.GetPosPaymentMethodsAsync();
            // Member methods and entries without a value are excluded. If none remain, the
            // built-in cash, transfer and QRIS list is used.
            var methods = response.Methods
                .Where(m => !m.IsMember && !string.IsNullOrWhiteSpace(m.Value))
                .ToList();
            if (methods.Count == 0)
                methods = DefaultPaymentMethods();

            _paymentCombo.ItemsSource = methods;
            // The default is the method valued cash, else the first that can settle tempo, else
            // the first entry. The list cannot be empty at this point.
            var cash = methods.FirstOrDefault(m => m.Value == "cash")
                       ?? methods.FirstOrDefault(m => m.CanSettleTempo)
                       ?? methods[0];
            _paymentCombo.SelectedItem = cash;
        }
        catch
        {
            // Any failure while loading methods falls back to the built-in list with its first
            // entry selected.
            var methods = DefaultPaymentMethods();
            _paymentCombo.ItemsSource = methods;
            _paymentCombo.SelectedItem = methods[0];
        }

        _paidBox.Focus();
        // The caret goes to the end of the pre-filled amount, and one formatting pass brings the
        // text into the display format.
        _paidBox.SelectionStart = _paidBox.Text?.Length ?? 0;
        FormatPaidBoxLive();
    }

    private async void OnPayClickAsync(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks while an earlier payment request is still awaiting.
        if (_paying)
            return;

        if (_paymentCombo.SelectedItem is not PosPaymentMethod method ||
            string.IsNullOrWhiteSpace(method.Value))
        {
            ShowError("Pilih metode pembayaran.");
            return;
        }

        // Blank input or input of separators only fails to parse, and a zero amount is rejected
        // with the same message.
        if (!TryParsePaid(out var paid) || paid <= 0)
        {
            ShowError("Isi jumlah bayar sekarang.");
            return;
        }

        _paying = true;
        _payButton.IsEnabled = false;
        ShowError(null);

        try
        {
            // The method value is trimmed and lower-cased before sending, and secondaryToken is
            // null on the first attempt.
            var payRequest = new
            {
                paymentMethod = method.Value.Trim().ToLowerInvariant(),
                paid,
                posDraftId = _order.PosDraftId,
                secondaryToken = (string?)null
            };
            try
            {
                var result = await App.Api.PayPosStudioSaleAsync(_order.Id, payRequest);
                Result = result;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                var message = ex.Message ?? "Gagal mencatat pembayaran.";
                // A token retry is offered only when ApprovalGateUi.TokensRequired returns true
                // and the error mentions token, override or VIP, ignoring case.
                if (ApprovalGateUi.TokensRequired(this) &&
                    (message.Contains("token", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("override", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("VIP", StringComparison.OrdinalIgnoreCase)))
                {
                    var secondary = InputDialog.Show(
                        this,
                        "Token admin",
                        message + "\n\nMasukkan token Admin/Owner bila perlu:",
                        "Token",
                        "",
                        true);
                    // Cancelling the prompt or leaving it blank falls through to show the original
                    // error.
                    if (!string.IsNullOrWhiteSpace(secondary))
                    {
                        try
                        {
                            var result = await App.Api.PayPosStudioSaleAsync(
                                _order.Id,
                                new
                                {
                                    paymentMethod = method.Value.Trim().ToLowerInvariant(),
                                    paid,
                                    posDraftId = _order.PosDraftId,
                                    secondaryToken = (string?)secondary
                                });
                            Result = result;
                            DialogResult = true;
                            Close();
                            return;
                        }
                        catch (Exception retryEx)
                        {
                            // A failed retry shows its own message, and no further attempt is
                            // offered.
                            ShowError(retryEx.Message);
                            return;
                        }
                    }
                }

                ShowError(message);
            }
        }
        finally
        {
            // Runs on every path, so after a failed attempt the pay button can be used again.
            _paying = false;
            _payButton.IsEnabled = true;
        }
    }

    private void ShowError(string? message)
    {
        // A null or blank message hides the error area. ShowError(null) clears the previous error
        // before each attempt.
        if (string.IsNullOrWhiteSpace(message))
        {
            _errorText.Visibility = Visibility.Collapsed;
            _errorText.Text = string.Empty;
            return;
        }

        _errorText.Text = message;
        _errorText.Visibility = Visibility.Visible;
    }

    private void OnPaidTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_formattingPaid)
            return;

        FormatPaidBoxLive();
    }

    private void FormatPaidBoxLive()
    {
        var text = _paidBox.Text ?? string.Empty;
        // Whitespace-only text is left unchanged. Text with characters but no digits is cleared
        // below.
        if (string.IsNullOrWhiteSpace(text))
            return;

        var caret = Math.Clamp(_paidBox.CaretIndex, 0, text.Length);
        // The caret is remembered as a count of digits before it, because separators shift when
        // the text is reformatted.
        var digitsBeforeCaret = 0;
        for (var i = 0; i < caret; i++)
        {
            if (char.IsDigit(text[i]))
                digitsBeforeCaret++;
        }

        var digits = new string(text.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            _formattingPaid = true;
            _paidBox.Text = string.Empty;
            _formattingPaid = false;
            return;
        }

        // Keeps at most 15 digits, so the largest amount is 999999999999999. The caret count is
        // capped to match.
        if (digits.Length > 15)
        {
            digits = digits[..15];
            digitsBeforeCaret = Math.Min(digitsBeforeCaret, 15);
        }

        if (!decimal.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return;

        var formatted = FormatPaidDisplay(value);
        // Skipping an identical string avoids rewriting the text and moving the caret when nothing
        // would change.
        if (string.Equals(formatted, text, StringComparison.Ordinal))
            return;

        _formattingPaid = true;
        _paidBox.Text = formatted;

        // The caret is placed just after the digit whose count matches digitsBeforeCaret. Example:
        // in 15000 with the caret after 150, the count is 3. The text becomes 15.000, and the
        // third digit sits at index 3, so the caret goes to 4.
        var newCaret = formatted.Length;
        var seenDigits = 0;
        for (var i = 0; i < formatted.Length; i++)
        {
            if (char.IsDigit(formatted[i]))
            {
                seenDigits++;
                if (seenDigits >= digitsBeforeCaret)
                {
                    newCaret = i + 1;
                    break;
                }
            }
        }

        _paidBox.CaretIndex = Math.Clamp(newCaret, 0, formatted.Length);
        _formattingPaid = false;
    }

    private bool TryParsePaid(out decimal paid)
    {
        // Every non-digit is removed, so dots and commas never act as decimal separators and the
        // amount is always whole.
        var digits = new string((_paidBox.Text ?? string.Empty).Where(char.IsDigit).ToArray());
        return decimal.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out paid);
    }

    private static string FormatPaidDisplay(decimal amount) =>
        amount.ToString("N0", IdCulture);

    private static string FormatIdr(decimal amount) =>
        "Rp " + amount.ToString("N0", IdCulture);

    private static void OnPaidPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only digits, dots and commas can be typed. Any other input is swallowed by marking the
        // event handled.
        e.Handled = !Regex.IsMatch(e.Text, @"^[\d.,]+$");
    }

    private static void OnPaidPaste(object sender, DataObjectPastingEventArgs e)
    {
        // A paste without text is cancelled. A text paste may contain only digits, dots, commas,
        // whitespace and the letters R and p in either case. The live formatter then strips
        // everything but the digits.
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var text = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        if (!Regex.IsMatch(text, @"^[\d.,\sRp]+$", RegexOptions.IgnoreCase))
            e.CancelCommand();
    }

    /// <summary>
    /// These fallback methods are used when the API returns none or fails. Cash comes first, so it
    /// becomes the default selection.
    /// </summary>
    private static List<PosPaymentMethod> DefaultPaymentMethods() =>
    [
        new PosPaymentMethod { Value = "cash", Label = "Tunai" },
        new PosPaymentMethod { Value = "transfer", Label = "Transfer" },
        new PosPaymentMethod { Value = "qris", Label = "QRIS" }
    ];

}
