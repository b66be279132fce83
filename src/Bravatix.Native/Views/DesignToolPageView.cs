/*
 * Shows one design tool chosen by kind, builds its form, runs the matching pipeline call and
 * previews the result. The mobile job ticket uses three text fields, while the other two kinds use
 * an image path plus a slider. On Proses, RunAsync reads the fields, awaits the tool's result,
 * keeps its output path for the folder button and loads a PNG preview. The back button only
 * invokes the callback supplied by the hub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Bravatix.Native.Services.DesignTools;

namespace Bravatix.Native.Views;

/// <summary>Halaman satu alat desain di dalam modul "Alat Desain" (kembali ke hub lewat <c>onBack</c>).</summary>
public sealed class DesignToolPageView : UserControl
{
    private readonly DesignToolKind _kind;
    private readonly Action _onBack;
    private readonly TextBox _input = new() { Width = 360, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _title = new() { Width = 360, Padding = new Thickness(6, 4, 6, 4) };
    private readonly TextBox _note = new() { Width = 360, Padding = new Thickness(6, 4, 6, 4) };
    /// <summary>
    /// Minimum and start value are reset per kind in the constructor. Snapping to steps of 1 keeps
    /// the value whole, which matches the int casts in RunAsync.
    /// </summary>
    private readonly Slider _amount = new() { Width = 220, Minimum = 0, Maximum = 100, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly TextBlock _amountLabel = new() { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _run = new() { Content = "Proses", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _openFolder = new() { Content = "Buka folder hasil", Padding = new Thickness(12, 6, 12, 6), IsEnabled = false };
    private readonly TextBlock _status = new() { Foreground = UiTheme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Image _preview = new() { Stretch = Stretch.Uniform, MaxHeight = 520, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Path of the last successful output, preferring the SVG when the tool produced one; it stays
    /// null until a run succeeds.
    /// </summary>
    private string? _lastOutput;

    public DesignToolPageView(DesignToolKind kind, Action onBack)
    {
        _kind = kind;
        _onBack = onBack;

        var back = new Button { Content = "← Kembali", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 12, 0) };
        back.Click += (_, _) => _onBack();
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(back);
        header.Children.Add(new TextBlock
        {
            Text = kind switch
            {
                DesignToolKind.CutContour => "Pisau Potong",
                DesignToolKind.LineLabel => "Label Garis",
                _ => "Mobile Job Ticket",
            },
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = kind switch
            {
                DesignToolKind.CutContour => "Buat garis potong (CutContour, magenta) di sekeliling desain PNG transparan. Hasil: SVG untuk plotter + PNG pratinjau.",
                DesignToolKind.LineLabel => "Ubah gambar jadi raster garis satu warna (celah putih), siap untuk film sablon / DTF.",
                _ => "Buat tiket job untuk HP: QR berisi nomor SPK / invoice, judul dan keterangan.",
            },
            TextWrapping = TextWrapping.Wrap,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // The job ticket reuses _input for the SPK/invoice number, and the title box starts with a
        // default heading; the slider is not added to this form.
        if (kind == DesignToolKind.MobileJobTicket)
        {
            body.Children.Add(Field("Nomor SPK / invoice", _input));
            body.Children.Add(Field("Judul", _title));
            body.Children.Add(Field("Keterangan", _note));
            _title.Text = "Tiket Job";
        }
        else
        {
            var pick = new Button { Content = "Pilih gambar…", Padding = new Thickness(10, 4, 10, 4) };
            pick.Click += (_, _) => PickFile();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_input);
            row.Children.Add(pick);
            body.Children.Add(Field("File gambar", row));

            // Value is set before Minimum: for LineLabel, 72 is already above the new minimum of
            // 10, so it is kept. CutContour starts at 12 px with a minimum of 0.
            _amount.Value = kind == DesignToolKind.CutContour ? 12 : 72;
            _amount.Minimum = kind == DesignToolKind.CutContour ? 0 : 10;
            // The handler is attached after the start value is set, so the explicit call below
            // fills the label the first time.
            _amount.ValueChanged += (_, _) => UpdateAmountLabel();
            UpdateAmountLabel();
            var amountRow = new StackPanel { Orientation = Orientation.Horizontal };
            amountRow.Children.Add(_amount);
            amountRow.Children.Add(_amountLabel);
            body.Children.Add(Field(kind == DesignToolKind.CutContour ? "Jarak potong" : "Kerapatan garis", amountRow));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        _run.Click += async (_, _) => await RunAsync();
        _openFolder.Click += (_, _) => OpenFolder();
        actions.Children.Add(_run);
        actions.Children.Add(_openFolder);
        body.Children.Add(actions);
        body.Children.Add(_status);
        body.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _preview,
        });

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body });
        Content = root;
    }

    private static StackPanel Field(string label, UIElement input)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>
    /// CutContour shows pixels, for example 12 becomes "12 px", while line density shows the bare
    /// number.
    /// </summary>
    private void UpdateAmountLabel()
        => _amountLabel.Text = _kind == DesignToolKind.CutContour ? $"{_amount.Value:0} px" : $"{_amount.Value:0}";

    private void PickFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Pilih gambar",
            Filter = "Gambar|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Semua file|*.*",
        };
        // The dialog is owned by the hosting window so it stays above it; cancelling leaves the
        // current path untouched.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            _input.Text = dlg.FileName;
    }

    private async Task RunAsync()
    {
        _run.IsEnabled = false;
        _status.Foreground = UiTheme.TextMuted;
        _status.Text = "Memproses…";
        try
        {
            // Created on the UI thread, so its callback runs there and may update the status text;
            // only the LineLabel call receives it.
            var progress = new Progress<BgProgress>(p => _status.Text = $"{p.Percent}%, {p.Message}");
            // The controls are read before any await, because the job-ticket lambda runs on a
            // worker thread and must not touch them.
            var input = _input.Text.Trim();
            var title = _title.Text;
            var note = _note.Text;
            // The slider value is truncated to int. CutContour receives it directly, and LineLabel
            // receives it through LineLabelOptions.
            DesignToolsResult result = _kind switch
            {
                DesignToolKind.CutContour => await DesignToolsPipeline.CreateCutContourAsync(input, (int)_amount.Value),
                DesignToolKind.LineLabel => await DesignImageProcessor.ProcessAsync(
                    input, DesignToolsPipeline.LineLabelOptions((int)_amount.Value), progress),
                _ => await Task.Run(() => DesignToolsPipeline.RenderMobileJobTicket(input, title, note)),
            };

            // When an SVG exists, it is the path shown and revealed in Explorer, while the preview
            // still uses OutputPath.
            _lastOutput = result.SvgPath ?? result.OutputPath;
            _openFolder.IsEnabled = true;
            _status.Text = $"Selesai ({result.Width}×{result.Height} px): {result.SvgPath ?? result.OutputPath}";
            ShowPreview(result.OutputPath);
        }
        catch (Exception ex)
        {
            // Errors are shown in the status line in the danger colour; the previous output path
            // and preview are kept.
            _status.Foreground = UiTheme.Danger;
            _status.Text = ex.Message;
        }
        finally
        {
            // Re-enabled in finally, so a failed run can be retried.
            _run.IsEnabled = true;
        }
    }

    private void ShowPreview(string path)
    {
        // Only an existing PNG is previewed; any other output leaves the previous preview in
        // place.
        if (!File.Exists(path) || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit and then releases it, so the output file is
        // not held open by the preview.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        _preview.Source = image;
    }

    private void OpenFolder()
    {
        // Returns silently when nothing has been produced yet or the file was moved or deleted
        // after the run.
        if (_lastOutput is null || !File.Exists(_lastOutput))
            return;
        // /select opens Explorer with the file highlighted, and the quotes keep a path containing
        // spaces as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_lastOutput}\"") { UseShellExecute = true });
    }
}
