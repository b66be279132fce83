/*
 * Builds and shows a modal help dialog that explains each sales channel from the fixed Infos
 * table, entirely in code with no XAML. For each table entry whose name matches a channel in the
 * caller's list, a badge shows whether that channel allows Tempo. Show stacks one card per entry
 * plus a tips panel inside a scroll viewer, docks it between a header and a close button, and
 * wraps it in a shadowed rounded border on a transparent borderless window. FlatButton supplies
 * both buttons with a replacement template. Nothing is kept between calls: each Show builds a new
 * window and blocks until it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Dialog semi-transparan: penjelasan arti tiap channel penjualan (BTC, BTB, BTG,
/// Komunitas, Cabang) plus contoh pelanggan dan aturan pembayarannya. Untuk channel yang
/// ada di daftar yang diberikan pemanggil, ditampilkan juga tanda Tempo dari
/// <c>PosSaleChannel.AllowsTempo</c>.
/// Tidak menulis data apa pun dan tidak mengubah transaksi.
/// </summary>
internal static class SaleChannelHelpWindow
{
    // Kode channel, nama panjang, arti, contoh pelanggan, dan aturan pembayaran.
    private static readonly ChannelInfo[] Infos =
    [
        new("BTC", "Business to Customer",
            "Penjualan ke pelanggan akhir perorangan, yang membeli untuk dipakai sendiri atau keluarganya.",
            ["Bu Rina datang ke toko membeli 2 handuk dan 1 kaos untuk keluarga.",
             "Pak Dedi memesan 1 kaos custom untuk ulang tahun anaknya.",
             "Pembeli umum yang lewat dan membayar langsung di kasir."],
            "Dibayar saat itu juga (tunai, transfer, atau QRIS)."),
        new("BTB", "Business to Business",
            "Penjualan ke usaha atau perusahaan lain: pembelian untuk kebutuhan usaha atau untuk dijual lagi.",
            ["Toko Sinar Jaya membeli 24 lusin handuk untuk dijual lagi di tokonya.",
             "CV Maju Bersama memesan 100 kaos seragam untuk karyawan kantornya.",
             "Konveksi lain membeli bahan atau jasa DTF untuk pesanan mereka."],
            "Biasanya dengan nota atau faktur atas nama usaha. Metode bayar mengikuti yang tersedia di kasir. Tempo hanya bisa dipakai bila tanda di atas tertulis \"Boleh Tempo\"."),
        new("BTG", "Business to Government",
            "Penjualan ke instansi pemerintah: dinas, kantor desa atau kelurahan, sekolah negeri, puskesmas, dan sejenisnya.",
            ["Dinas Pendidikan memesan 300 kaos untuk kegiatan lomba pelajar.",
             "Kantor Kelurahan memesan seragam untuk petugas dan spanduk acara.",
             "Sekolah negeri memesan 150 seragam olahraga."],
            "Pencairan dana instansi sering butuh waktu, karena itu channel ini boleh memakai Tempo (bayar nanti dengan tanggal jatuh tempo)."),
        new("Komunitas", "Pesanan kelompok atau komunitas",
            "Pesanan untuk kelompok yang bukan usaha dan bukan instansi: komunitas, klub, organisasi, atau kelompok hobi.",
            ["Komunitas sepeda memesan 50 jersey dengan desain dan logo sendiri.",
             "Klub futsal memesan kaos tim lengkap dengan nama dan nomor punggung.",
             "Karang taruna atau pengajian memesan kaos untuk acara bersama."],
            "Umumnya dibayar di muka atau memakai DP, lalu dilunasi saat barang diambil."),
        new("Cabang (Internal)", "Penjualan ke cabang sendiri",
            "Barang diambil oleh cabang milik sendiri, bukan oleh pelanggan luar. Dicatat sebagai beli putus oleh cabang.",
            ["Cabang B mengambil 50 handuk dari pusat untuk stok di tokonya.",
             "Cabang C meminta 20 kaos polos untuk dijual di cabangnya.",
             "Bukan untuk pembeli biasa yang kebetulan datang ke cabang."],
            "Ada cabang yang melunasi langsung, ada yang memakai Tempo (bila tanda di atas tertulis \"Boleh Tempo\"). Karena ini transaksi internal, jangan dihitung sebagai penjualan ke pelanggan luar."),
    ];
    /// <summary>
    /// Name is both the card heading and the key matched against live channel names, Full becomes
    /// the first tag, Examples become one bulleted row each, and Payment is the last section.
    /// </summary>
    private sealed record ChannelInfo(string Name, string Full, string Meaning, string[] Examples, string Payment);

    /// <summary>
    /// Creates a new brush on every call, so each dialog gets its own brush instances.
    /// </summary>
    private static SolidColorBrush Hex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// A null owner centers the dialog on the screen instead of on the owner. A null liveChannels
    /// is treated as an empty list, so every card appears without a Tempo badge. Returns only after
    /// the dialog is closed.
    /// </summary>
    public static void Show(Window? owner, IEnumerable<PosSaleChannel>? liveChannels)
    {
        var heading = Hex("#0F172A");
        var textBody = Hex("#334155");
        var muted = Hex("#64748B");
        var line = Hex("#E2E8F0");
        var panelSoft = Hex("#F8FAFC");
        var navy = Hex("#1E3A8A");

        // MaxHeight is the work-area height minus 80, but never below 420. For example, a work
        // area of 1040 gives 960, while 460 gives 420 because 380 is too small. SizeToContent lets
        // the height grow up to that cap, after which the ScrollViewer scrolls. WPF requires
        // WindowStyle.None when AllowsTransparency is true. The transparent background leaves only
        // the rounded card and its shadow visible.
        var win = new Window
        {
            Title = "Penjelasan channel",
            Width = 600,
            SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(420, SystemParameters.WorkArea.Height - 80),
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            FontFamily = Application.Current?.TryFindResource("FigtreeFont") as FontFamily
                ?? new FontFamily("Segoe UI"),
        };
        // The window has no title bar, so Escape, the × button and the Mengerti button are the
        // only ways to close it.
        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { win.Close(); }
        };

        // Materialized once because every card searches it again with FirstOrDefault, which would
        // otherwise re-enumerate the caller's sequence.
        var channelList = (liveChannels ?? []).ToList();
        var docs = new StackPanel();
        foreach (var info in Infos)
        {
            // Kartu per channel: baris judul dengan label, lalu arti, contoh, dan pembayaran.
            var card = new StackPanel();
            // These local helpers capture the brushes defined above. A null hint leaves the tag
            // without a tooltip.
            Border Tag(string text, string? hint = null) => new()
            {
                BorderBrush = line, BorderThickness = new Thickness(1),
                Background = Brushes.White, CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = textBody },
                ToolTip = hint,
            };
            TextBlock SectionLabel(string text) => new()
            {
                Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = muted,
                Margin = new Thickness(0, 10, 0, 3),
            };
            TextBlock Body(string text) => new() { Text = text, FontSize = 13, Foreground = textBody, TextWrapping = TextWrapping.Wrap };

            // Kode channel dan label dibungkus dalam WrapPanel, jadi label bisa pindah ke baris
            // kedua bila tidak muat.
            var headRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
            // The code text sits next to the tags and is vertically centered, so it lines up with
            // them even though its font is larger.
            headRow.Children.Add(new TextBlock
            {
                Text = info.Name, FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = navy, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            headRow.Children.Add(Tag(info.Full));
            // Matching trims the live name and ignores case, so a channel named " btg " matches
            // the BTG card. A null name never matches. If several live channels match, the first
            // one decides the badge. Live channels with no matching table entry get no card; one
            // of the tips covers that case.
            var match = channelList.FirstOrDefault(c =>
                string.Equals(c.Name?.Trim(), info.Name, StringComparison.OrdinalIgnoreCase));
            // Without a match no badge is added at all, not even "Tanpa Tempo", so a missing badge
            // means the channel is unknown rather than disallowed.
            if (match is not null)
            {
                headRow.Children.Add(Tag(
                    match.AllowsTempo ? "Boleh Tempo" : "Tanpa Tempo",
                    "Diambil dari pengaturan channel di admin."));
            }
            card.Children.Add(headRow);
            card.Children.Add(SectionLabel("ARTINYA"));
            card.Children.Add(Body(info.Meaning));

            card.Children.Add(SectionLabel("CONTOH"));
            foreach (var example in info.Examples)
            {
                // A fixed 14-pixel column holds the dash and a star column holds the wrapping
                // text, so wrapped lines stay aligned under the first line instead of under the
                // bullet.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var bullet = new TextBlock { Text = "-", FontSize = 13, Foreground = muted };
                var text = Body(example);
                Grid.SetColumn(text, 1);
                row.Children.Add(bullet);
                row.Children.Add(text);
                card.Children.Add(row);
            }

            card.Children.Add(SectionLabel("PEMBAYARAN"));
            card.Children.Add(Body(info.Payment));

            // The bottom margin of 10 separates the cards. The tips border added after the loop
            // has no margin because it is last.
            docs.Children.Add(new Border
            {
                Background = Brushes.White, BorderBrush = line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(14, 12, 14, 14),
                Margin = new Thickness(0, 0, 0, 10), Child = card,
            });
        }

        // Pedoman yang selalu berlaku, dipisah dari kartu per channel.
        var tips = new StackPanel();
        tips.Children.Add(new TextBlock
        {
            Text = "Kalau ragu memilih", FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = heading, Margin = new Thickness(0, 0, 0, 4),
        });
        // These guidelines are the same for every channel and do not depend on liveChannels. Each
        // row uses the same dash-and-wrap grid as the examples.
        foreach (var tip in new[]
        {
            "Channel tidak mengubah harga. Fungsinya hanya menandai nota di laporan dan menentukan boleh tidaknya Tempo.",
            "Tanyakan dulu ke admin atau owner sebelum menekan Bayar kalau belum yakin channel yang benar.",
            "Nota tanpa channel akan masuk ke baris \"Tanpa channel\" di Dashboard dan sulit dipisahkan per jenis pelanggan.",
            "Kalau ada channel lain di daftar yang tidak dijelaskan di sini, itu channel tambahan dari admin. Tanyakan artinya ke admin.",
            "Metode Tempo hanya muncul untuk channel yang diizinkan admin.",
        })
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var text = new TextBlock { Text = tip, FontSize = 13, Foreground = textBody, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(text, 1);
            row.Children.Add(new TextBlock { Text = "-", FontSize = 13, Foreground = muted });
            row.Children.Add(text);
            tips.Children.Add(row);
        }
        docs.Children.Add(new Border
        {
            Background = panelSoft, BorderBrush = line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(14, 12, 14, 12), Child = tips,
        });

        // The right padding of 8 keeps the card edges clear of the vertical scrollbar when it
        // appears.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = docs,
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(0, 0, 8, 0),
        };

        // IsDefault makes Enter close the dialog. This works together with the focus set on
        // Loaded.
        var close = FlatButton("Mengerti", 4, navy, Brushes.White);
        close.MinWidth = 110;
        close.Height = 36;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.IsDefault = true;
        close.Click += (_, _) => win.Close();

        // A transparent background still takes mouse hits through the template's bound Border, so
        // the whole 30×30 area is clickable.
        var closeX = FlatButton("×", 3, Brushes.Transparent, muted);
        closeX.Width = 30;
        closeX.Height = 30;
        closeX.FontSize = 18;
        closeX.Click += (_, _) => win.Close();

        // closeX is added first and docked right, so the title TextBlock, added last, fills the
        // remaining width because of LastChildFill.
        var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4), LastChildFill = true };
        DockPanel.SetDock(closeX, Dock.Right);
        titleRow.Children.Add(closeX);
        titleRow.Children.Add(new TextBlock
        {
            Text = "Penjelasan channel penjualan", FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = heading, VerticalAlignment = VerticalAlignment.Center,
        });

        var subtitle = new TextBlock
        {
            Text = "Channel menunjukkan siapa pembelinya. Pilih yang paling sesuai sebelum membayar.",
            FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };

        // The order in which children are added matters. The header docks top and the close button
        // docks bottom, and scroll is added last so it fills the middle. A child added after
        // scroll would take the fill instead, and scroll would dock left, which is the default.
        var content = new DockPanel { LastChildFill = true };
        var header = new StackPanel();
        header.Children.Add(titleRow);
        header.Children.Add(subtitle);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        content.Children.Add(header);
        content.Children.Add(close);
        content.Children.Add(scroll);

        // The outer margin of 8 leaves transparent space around the card so the drop shadow is not
        // clipped by the window edge.
        var card2 = new Border
        {
            Background = panelSoft,
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(20, 16, 14, 18),
            Margin = new Thickness(8),
            Child = content,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 22,
                ShadowDepth = 3,
                Opacity = 0.18,
                Color = Colors.Black,
            },
        };

        win.Content = card2;
        // Focus is set on Loaded because the button cannot take keyboard focus before the visual
        // tree is attached.
        win.Loaded += (_, _) => close.Focus();
        win.ShowDialog();
    }

    /// <summary>
    /// Replaces the default Button template with a Border containing a centered ContentPresenter,
    /// which removes the system chrome and its hover and press colors. Background and Padding reach
    /// the Border through template bindings, so values set on the button after creation still
    /// apply. The corner radius is fixed when the template is built.
    /// </summary>
    private static Button FlatButton(string text, double corner, Brush bg, Brush fg, Brush? border = null)
    {
        var button = new Button
        {
            Content = text,
            Background = bg,
            Foreground = fg,
            BorderThickness = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Padding = new Thickness(14, 0, 14, 0),
        };
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(corner));
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenterFactory);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = borderFactory };
        // The trigger has no TargetName, so it lowers the opacity of the whole button to 0.88 on
        // hover. This is the only hover feedback left once the default template is gone.
        var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88));
        template.Triggers.Add(trigger);
        button.Template = template;
        return button;
    }
}
