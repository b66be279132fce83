/*
 * Imports a marketplace settlement report through two awaited calls to App.Api: a preview, then a
 * commit. Picking a file requests a preview, whose header list and suggested mapping fill six
 * column selectors; the preview is kept in _preview and enables the commit button. Committing
 * reads the selectors back into a field-to-header map, requires the order-number column, and sends
 * the map with the preview's import id and the accounting checkbox value. A preview must succeed
 * before any commit, and the commit button stays disabled while either request runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views
{
    public sealed class MarketplaceSettlementImportWindow : Window
    {
        /// <summary>
        /// Channel key sent with the preview request, always lowercase.
        /// </summary>
        private readonly string _channel;
        private readonly TextBlock _status;
        private readonly ComboBox _orderCol;
        private readonly ComboBox _grossCol;
        private readonly ComboBox _feeCol;
        private readonly ComboBox _netCol;
        private readonly ComboBox _refundCol;
        private readonly ComboBox _dateCol;
        private readonly CheckBox _postAccounting;
        private readonly Button _commitBtn;
        /// <summary>
        /// Result of the last successful preview. It is null until one succeeds, and its Import.Id
        /// links the later commit to the uploaded file.
        /// </summary>
        private MarketplaceSettlementPreviewResponse? _preview;

        public MarketplaceSettlementImportWindow(string channel = "tiktok")
        {
            // A null or blank channel falls back to "tiktok"; otherwise it is lowercased, so
            // "Shopee" gets the Shopee title. Any other value gets the TikTok title but is still
            // sent lowercased.
            _channel = string.IsNullOrWhiteSpace(channel) ? "tiktok" : channel.ToLowerInvariant();
            Title = _channel == "shopee" ? "Upload settlement Shopee" : "Upload settlement TikTok";
            Width = 560;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;

            var root = new DockPanel { Margin = new Thickness(16) };

            var intro = new TextBlock
            {
                Text = "Unggah laporan Excel/CSV dari Seller Center. Petakan kolom nomor pesanan, potongan, dan net cair.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
            };
            DockPanel.SetDock(intro, Dock.Top);
            root.Children.Add(intro);

            var toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            DockPanel.SetDock(toolbar, Dock.Bottom);
            _postAccounting = new CheckBox
            {
                Content = "Catat jurnal akuntansi (beban + pencairan)",
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0),
            };
            toolbar.Children.Add(_postAccounting);
            var pick = new Button { Content = "Pilih file…", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
            pick.Click += async (_, _) => await PickAndPreviewAsync();
            toolbar.Children.Add(pick);
            // Starts disabled because CommitAsync needs the import id from a successful preview.
            _commitBtn = new Button { Content = "Simpan & cocokkan", Padding = new Thickness(14, 6, 14, 6), IsEnabled = false };
            _commitBtn.Click += async (_, _) => await CommitAsync();
            toolbar.Children.Add(_commitBtn);
            root.Children.Add(toolbar);

            var center = new StackPanel();
            _status = new TextBlock { Text = "Belum ada file.", Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
            center.Children.Add(_status);

            _orderCol = MapCombo("Nomor pesanan *");
            _grossCol = MapCombo("Omzet / gross");
            _feeCol = MapCombo("Potongan / fee");
            _netCol = MapCombo("Net cair");
            _refundCol = MapCombo("Refund");
            _dateCol = MapCombo("Tanggal settlement");

            center.Children.Add(Labeled("Kolom nomor pesanan", _orderCol));
            center.Children.Add(Labeled("Kolom omzet", _grossCol));
            center.Children.Add(Labeled("Kolom potongan", _feeCol));
            center.Children.Add(Labeled("Kolom net cair", _netCol));
            center.Children.Add(Labeled("Kolom refund", _refundCol));
            center.Children.Add(Labeled("Kolom tanggal", _dateCol));

            // Added last so that DockPanel's default last-child fill gives the selectors all the
            // space between the intro and the toolbar.
            root.Children.Add(new ScrollViewer { Content = center, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        /// <summary>
        /// Each selector starts empty; FillCombos gives it items only after a preview.
        /// </summary>
        private static ComboBox MapCombo(string placeholder)
        {
            return new ComboBox { Height = 34, Margin = new Thickness(0, 0, 0, 8), IsEditable = false };
        }

        /// <summary>
        /// Stacks a small caption above the given control.
        /// </summary>
        private static StackPanel Labeled(string label, UIElement control)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            sp.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)), Margin = new Thickness(0, 0, 0, 4) });
            sp.Children.Add(control);
            return sp;
        }

        private async Task PickAndPreviewAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel/CSV|*.xlsx;*.xls;*.csv|Semua|*.*",
                Title = Title,
            };
            // Cancelling the file dialog leaves the preview, the selectors and the button state
            // unchanged.
            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                _status.Text = "Mengunggah & membaca file…";
                // Disabled before the request so the earlier preview cannot be committed while a
                // new one loads. If the request fails, the button stays disabled, but _preview
                // keeps its earlier value because the assignment never runs.
                _commitBtn.IsEnabled = false;
                _preview = await App.Api.PreviewMarketplaceSettlementAsync(dlg.FileName, _channel);
                FillCombos(_preview.Headers, _preview.SuggestedMap);
                _status.Text = $"File: {_preview.Import.OriginalFilename}, {_preview.Import.RowCount} baris. Periksa pemetaan kolom lalu Simpan.";
                _commitBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void FillCombos(List<string> headers, Dictionary<string, string> suggested)
        {
            // Rebuilds one selector as the "(kosong)" entry followed by every header in order. For
            // example, headers ["Order ID", "Fee"] with "Order ID" suggested for external_order_id
            // select "Order ID" there. Any key with no usable suggestion selects index 0.
            void fill(ComboBox box, string key)
            {
                box.Items.Clear();
                box.Items.Add("(kosong)");
                foreach (var h in headers)
                    box.Items.Add(h);
                // A missing key gives null. A suggestion is used only if it matches a header
                // exactly, so a stale name falls back to the "(kosong)" entry instead of selecting
                // nothing.
                var pick = suggested.GetValueOrDefault(key);
                if (!string.IsNullOrWhiteSpace(pick) && headers.Contains(pick))
                    box.SelectedItem = pick;
                else
                    box.SelectedIndex = 0;
            }

            fill(_orderCol, "external_order_id");
            fill(_grossCol, "gross_amount");
            fill(_feeCol, "fee_amount");
            fill(_netCol, "net_amount");
            fill(_refundCol, "refund_amount");
            fill(_dateCol, "settlement_date");
        }

        private async Task CommitAsync()
        {
            if (_preview == null)
                return;

            // Uses the same keys as the suggested mapping. A selector left on "(kosong)"
            // contributes a null value rather than being omitted.
            var map = new Dictionary<string, string>
            {
                ["external_order_id"] = SelectedColumn(_orderCol),
                ["gross_amount"] = SelectedColumn(_grossCol),
                ["fee_amount"] = SelectedColumn(_feeCol),
                ["net_amount"] = SelectedColumn(_netCol),
                ["refund_amount"] = SelectedColumn(_refundCol),
                ["settlement_date"] = SelectedColumn(_dateCol),
            };
            // The order-number column is the only required mapping; every other field may be sent
            // as null.
            if (string.IsNullOrWhiteSpace(map["external_order_id"]))
            {
                MessageBox.Show(this, "Kolom nomor pesanan wajib dipilih.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                _commitBtn.IsEnabled = false;
                _status.Text = "Menyimpan & mencocokkan…";
                var result = await App.Api.CommitMarketplaceSettlementAsync(
                    _preview.Import.Id,
                    map,
                    _postAccounting.IsChecked == true);
                // A message from the server takes priority. Without one, the text is built from
                // the matched and unmatched counts, and the same text is shown in the dialog
                // below.
                _status.Text = result.Import.Message ?? $"Selesai: {result.Matched} cocok, {result.Unmatched} belum cocok.";
                MessageBox.Show(this, _status.Text, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                // Signals a completed import to the code that opened the window with ShowDialog.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
                // Re-enabled on failure so the user can retry with the same preview and mapping.
                _commitBtn.IsEnabled = true;
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Maps the "(kosong)" entry, no selection, or a non-string item to null; otherwise returns
        /// the header name exactly as listed.
        /// </summary>
        internal static string? SelectedColumn(ComboBox box)
        {
            var value = box.SelectedItem as string;
            return value is null or "(kosong)" ? null : value;
        }
    }
}
