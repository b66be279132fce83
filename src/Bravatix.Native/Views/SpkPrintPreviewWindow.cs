/*
 * Builds an SPK sheet out of WPF elements and shows it in a scrollable preview window with print
 * and close buttons. CreateEmbeddableSheet stacks header lines, one bordered card per "size_card"
 * layout card, a job table and any special notes no card refers to. BuildCard and BuildJobTable
 * resolve card entries by id against the SPK's mockups, jobs and notes, and drop ids that match
 * nothing. The window keeps the SPK and its card list so Print can build fresh sheets, scale them
 * to the paper width and slice them into clipped fixed pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Lembar SPK (kartu layout Edit SPK: mockup, jasa, produk, catatan; rincian job; catatan khusus)
/// dalam jendela pratinjau dengan tombol Cetak. Lembarnya juga bisa ditanam di view lain.
/// </summary>
public sealed class SpkPrintPreviewWindow : Window
{
    /// <summary>
    /// Used both as the sheet's fixed width and as the divisor when Print computes the paper scale.
    /// </summary>
    private const double SheetWidth = 794; // A4 @ 96 dpi

    private readonly SpkDetail _spk;
    private readonly IReadOnlyList<SpkEditLayoutCard> _cards;

    public SpkPrintPreviewWindow(SpkDetail spk, IReadOnlyList<SpkEditLayoutCard>? cards)
    {
        _spk = spk;
        // Cards come from the argument, then the SPK's own EditLayout, then an empty list. Keeping
        // the result lets Print rebuild the same layout the preview shows.
        _cards = cards ?? spk.EditLayout ?? new List<SpkEditLayoutCard>();
        // The same title is passed to the print queue as the job description.
        Title = "Lihat SPK " + (spk.SpkNumber ?? spk.InvoiceNumber ?? "#" + spk.Id);
        Width = 900;
        Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("#E2E8F0");

        var root = new DockPanel();
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 8, 12, 8),
        };
        var print = new Button { Content = "Cetak", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
        print.Click += (_, _) => Print();
        var close = new Button { Content = "Tutup", Padding = new Thickness(16, 6, 16, 6), IsCancel = true };
        close.Click += (_, _) => Close();
        bar.Children.Add(print);
        bar.Children.Add(close);
        // The bar is docked before the ScrollViewer is added, so the ScrollViewer is the
        // DockPanel's last child and fills the space that remains.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(16),
            Content = CreateEmbeddableSheet(spk, _cards),
        });
        Content = root;
    }

    /// <summary>Lembar SPK siap tampil (lebar A4) tanpa jendela.</summary>
    public static FrameworkElement CreateEmbeddableSheet(SpkDetail spk, IReadOnlyList<SpkEditLayoutCard>? cards)
    {
        // This is the same fallback as the constructor, so an embedded sheet shows the same cards
        // as the window.
        cards ??= spk.EditLayout ?? new List<SpkEditLayoutCard>();
        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = "SURAT PERINTAH KERJA",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        // Missing numbers or customer show an em dash, but contact, deadline and priority rows are
        // left out entirely when absent.
        stack.Children.Add(Line("No. SPK", spk.SpkNumber ?? "—"));
        stack.Children.Add(Line("No. Invoice", spk.InvoiceNumber ?? "—"));
        stack.Children.Add(Line("Pelanggan", spk.Customer ?? "—"));
        if (!string.IsNullOrWhiteSpace(spk.CustomerContact))
            stack.Children.Add(Line("Kontak", spk.CustomerContact!));
        if (spk.DeadlineAt is { } deadline)
            stack.Children.Add(Line("Deadline", deadline.ToLocalTime().ToString("dd/MM/yyyy HH:mm")));
        if (!string.IsNullOrWhiteSpace(spk.Priority))
            stack.Children.Add(Line("Prioritas", PriorityLabel(spk.Priority)));

        // Only "size_card" cards get a box. Cards of other types still matter for the loose-note
        // filter below.
        foreach (var card in cards.Where(c => c.Type == "size_card"))
            stack.Children.Add(BuildCard(spk, card));

        stack.Children.Add(Heading("Rincian job"));
        stack.Children.Add(BuildJobTable(spk));

        // A note is loose when no card of any type references it, either as the card's NoteId or
        // in its Notes. With no cards, All is true for every note, so all notes land here.
        var loose = (spk.SpecialNotes ?? new List<SpkSpecialNote>())
            .Where(n => cards.All(c => c.NoteId != n.Id && c.Notes.All(x => x.NoteId != n.Id)))
            .ToList();
        if (loose.Count > 0)
        {
            stack.Children.Add(Heading("Catatan khusus"));
            foreach (var note in loose)
                stack.Children.Add(new TextBlock { Text = $"[{note.Tag}] {note.Text}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) });
        }

        // The Border is the element whose DesiredSize Print later measures to count pages.
        var sheet = new Border
        {
            Width = SheetWidth,
            Background = Brushes.White,
            Padding = new Thickness(36),
            Child = stack,
        };
        // These inherited text properties give 12pt Segoe UI to every TextBlock that sets no size
        // of its own. Heading and the mockup captions override the size.
        System.Windows.Documents.TextElement.SetFontFamily(sheet, new FontFamily("Segoe UI"));
        System.Windows.Documents.TextElement.SetFontSize(sheet, 12.0);
        return sheet;
    }

    private static FrameworkElement BuildCard(SpkDetail spk, SpkEditLayoutCard card)
    {
        var box = new StackPanel();
        box.Children.Add(Heading(string.IsNullOrWhiteSpace(card.Title) ? "Size Card" : card.Title));

        var images = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var entry in card.Mockups)
        {
            // A mockup id with no match still gets a tile, labelled "Mockup #id", with no image.
            var mockup = spk.Mockups.FirstOrDefault(m => m.Id == entry.MockupId);
            var tile = new StackPanel { Margin = new Thickness(0, 0, 10, 6), Width = 220 };
            // The image is added only when the URL is non-blank and the loader returns an element.
            // Otherwise the tile holds just the caption.
            if (!string.IsNullOrWhiteSpace(mockup?.ImageUrl) && NativeImageLoader.CreateImage(mockup!.ImageUrl!) is { } img)
            {
                img.Height = 200;
                img.Stretch = Stretch.Uniform;
                tile.Children.Add(img);
            }
            tile.Children.Add(new TextBlock
            {
                Text = mockup?.Name ?? ("Mockup #" + entry.MockupId),
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                Foreground = Brush("#475569"),
            });
            images.Children.Add(tile);
        }
        // A card with no mockup entries gets no empty WrapPanel.
        if (images.Children.Count > 0)
            box.Children.Add(images);

        // Logo job ids are resolved to jobs, and unmatched ids are dropped. Each name falls back
        // from Name to Title to "#id". Distinct removes repeats, so two logo entries pointing at
        // one job list it once.
        var jasa = card.LogoJobs
            .Select(l => spk.Jobs.FirstOrDefault(j => j.Id == l.JobId))
            .Where(j => j != null)
            .Select(j => j!.Name ?? j.Title ?? "#" + j.Id)
            .Distinct()
            .ToList();
        if (jasa.Count > 0)
            box.Children.Add(Line("Jasa", string.Join(", ", jasa)));
        // Products are not de-duplicated. "0.##" drops trailing zeros, so quantity 10 with summary
        // "S-XL" gives "(10 pcs, S-XL)" and 12.5 gives "(12.5 pcs)". A job with neither Name nor
        // Title shows just the parenthesis.
        var produk = card.Items
            .Select(i => spk.Jobs.FirstOrDefault(j => j.Id == i.JobId))
            .Where(j => j != null)
            .Select(j => $"{j!.Name ?? j.Title} ({j.Quantity:0.##} pcs{(string.IsNullOrWhiteSpace(j.UkuranSummary) ? "" : ", " + j.UkuranSummary)})")
            .ToList();
        if (produk.Count > 0)
            box.Children.Add(Line("Produk", string.Join("; ", produk)));
        // When SpecialNotes is null the lookup yields null, and the Where filter removes it.
        var notes = card.Notes
            .Select(n => spk.SpecialNotes?.FirstOrDefault(s => s.Id == n.NoteId))
            .Where(n => n != null)
            .Select(n => $"[{n!.Tag}] {n.Text}")
            .ToList();
        if (notes.Count > 0)
            box.Children.Add(Line("Catatan", string.Join("; ", notes)));

        return new Border
        {
            BorderBrush = Brush("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 4, 12, 8),
            Margin = new Thickness(0, 12, 0, 0),
            Child = box,
        };
    }

    private static FrameworkElement BuildJobTable(SpkDetail spk)
    {
        var grid = new Grid();
        // The columns are fixed at 60, 140 and 70 wide, and the star column "Nama" takes whatever
        // remains of the sheet width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

        // The row counter is captured by AddRow. Each call appends an auto-height row, places its
        // cells there and then advances, so rows appear in call order.
        var row = 0;
        void AddRow(bool header, params string[] cells)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < cells.Length; c++)
            {
                var cell = new Border
                {
                    BorderBrush = Brush("#E2E8F0"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Background = header ? Brush("#F1F5F9") : Brushes.Transparent,
                    Padding = new Thickness(4, 3, 4, 3),
                    Child = new TextBlock
                    {
                        Text = cells[c],
                        FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                    },
                };
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
            row++;
        }

        // The header always occupies row 0 and is shaded and bold.
        AddRow(true, "Qty", "Nama", "Ukuran/Unit", "Jenis");
        foreach (var job in spk.Jobs)
        {
            AddRow(false,
                job.Quantity.ToString("0.##"),
                (job.Name ?? job.Title ?? "#" + job.Id) + (string.IsNullOrWhiteSpace(job.Notes) ? "" : "\nCatatan: " + job.Notes),
                job.UkuranSummary ?? job.Unit ?? "—",
                job.IsJasa ? "Jasa" : "Produk");
            // Roster entries with blank names are skipped. Each remaining one becomes an indented
            // sub-row under its job, with kind "Nama".
            foreach (var roster in job.NameRoster.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
            {
                // Non-empty Lines are joined, so ["A","10"] shows "A / 10". Otherwise the roster
                // name is used.
                var lines = roster.Lines is { Count: > 0 } l ? string.Join(" / ", l) : roster.Name!;
                AddRow(false, roster.Qty.ToString(), "   • " + lines, roster.Size ?? "", "Nama");
            }
        }
        return grid;
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 14, 0, 4),
    };

    private static TextBlock Line(string label, string value)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) };
        tb.Inlines.Add(new System.Windows.Documents.Run(label + ": ") { FontWeight = FontWeights.SemiBold });
        tb.Inlines.Add(new System.Windows.Documents.Run(value));
        return tb;
    }

    /// <summary>
    /// Only "urgent" and "super_urgent" get special labels. Any other value falls back to "Normal".
    /// </summary>
    private static string PriorityLabel(string? priority) => priority switch
    {
        "urgent" => "Prioritas",
        "super_urgent" => "Super Prioritas",
        _ => "Normal",
    };

    /// <summary>
    /// The hex string is parsed with ColorConverter, and each call creates a new brush.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    private void Print()
    {
        var dialog = new PrintDialog();
        // Cancelling the dialog returns without building anything.
        if (dialog.ShowDialog() != true) return;

        // Lembar baru khusus cetak, diskalakan ke lebar kertas.
        var sheet = CreateEmbeddableSheet(_spk, _cards);
        // The scale is capped at 1, so the sheet is only ever shrunk. A printable width of 720
        // gives 720/794 ≈ 0.907, and wider paper keeps 1.0.
        var scale = Math.Min(1.0, dialog.PrintableAreaWidth / SheetWidth);
        sheet.LayoutTransform = new ScaleTransform(scale, scale);
        // The sheet sits in no visual tree, so it is measured and arranged by hand. Its
        // DesiredSize.Height then includes the scale transform and sets the total height to slice.
        sheet.Measure(new Size(dialog.PrintableAreaWidth, double.PositiveInfinity));
        sheet.Arrange(new Rect(sheet.DesiredSize));
        sheet.UpdateLayout();

        // Lembar yang lebih tinggi dari kertas dipecah menjadi beberapa halaman.
        var pageSize = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        var doc = new System.Windows.Documents.FixedDocument();
        doc.DocumentPaginator.PageSize = pageSize;
        // Each page starts one page height lower. For example, a scaled height of 2500 with pages
        // of 1056 gives tops 0, 1056 and 2112, so three pages.
        for (var top = 0.0; top < sheet.DesiredSize.Height; top += pageSize.Height)
        {
            // A fresh sheet is built for each page because a WPF element can have only one parent.
            // The measured sheet above serves only for its height.
            var part = CreateEmbeddableSheet(_spk, _cards);
            part.LayoutTransform = new ScaleTransform(scale, scale);
            // A negative Top shifts the sheet up so the slice starting at `top` sits at the page's
            // origin. The page Clip hides everything outside the page rectangle.
            System.Windows.Documents.FixedPage.SetTop(part, -top);
            var page = new System.Windows.Documents.FixedPage
            {
                Width = pageSize.Width,
                Height = pageSize.Height,
                Clip = new RectangleGeometry(new Rect(pageSize)),
            };
            page.Children.Add(part);
            doc.Pages.Add(new System.Windows.Documents.PageContent { Child = page });
        }
        dialog.PrintDocument(doc.DocumentPaginator, Title);
    }
}
