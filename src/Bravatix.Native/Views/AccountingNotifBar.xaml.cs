using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Bravatix.Native.Views
{
    /// <summary>
    /// Indikator notifikasi akuntansi di header (Piutang belum lunas / bukti belum lengkap) dengan badge.
    /// Status "sudah dibaca" disimpan in-memory (per sesi aplikasi).
    /// </summary>
    public partial class AccountingNotifBar : UserControl
    {
        public AccountingNotifBar()
        {
            InitializeComponent();
            Loaded += async (_, _) => await RefreshAsync(false);
        }

        /// <summary>Kunci notifikasi yang sudah dibaca selama sesi aplikasi berjalan.</summary>
        private static readonly HashSet<string> SeenKeys = new(System.StringComparer.Ordinal);

        private List<AccountingNotifItem> _items = new();

        private async void OnBellClick(object sender, RoutedEventArgs e)
        {
            AccNotifPopup.IsOpen = !AccNotifPopup.IsOpen;
            if (AccNotifPopup.IsOpen) await RefreshAsync(true);
        }

        private void OnMarkReadClick(object sender, RoutedEventArgs e)
        {
            MarkAllSeen();
            ApplyBadge();
        }

        private void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not AccountingNotifItem item) return;
            SeenKeys.Add(item.Key);
            ApplyBadge();
            AccNotifPopup.IsOpen = false;
            if (Window.GetWindow(this) is MainWindow main)
                main.OpenNativeModule(item.ModuleId, item.ModuleLabel);
        }

        private async Task RefreshAsync(bool markSeen)
        {
            var items = new List<AccountingNotifItem>();
            try
            {
                var summary = await App.Api.GetAccountingSummaryAsync();
                if (summary.ReceivablesTotal > 0)
                {
                    var recv = await App.Api.GetAccountingReceivablesAsync();
                    var overdue30 = recv.Items.Count(x => x.AgingDays >= 30);
                    items.Add(new AccountingNotifItem(overdue30 > 0 ? $"{overdue30} piutang ≥ 30 hari" : $"{recv.Count} invoice belum lunas",
                        recv.TotalLabel, "accounting-receivables", "Piutang"));
                }
                if (summary.IncompleteBukti > 0)
                    items.Add(new AccountingNotifItem($"{summary.IncompleteBukti} bukti pengeluaran belum lengkap",
                        "Lengkapi nota/foto di menu Pengeluaran.", "accounting-expenses", "Pengeluaran"));
            }
            catch
            {
                // Logika akuntansi non-kritis — jangan ganggu startup bila gagal.
            }

            _items = items;
            AccNotifItems.ItemsSource = items;
            AccNotifEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (markSeen) MarkAllSeen();
            ApplyBadge();
        }

        private void MarkAllSeen()
        {
            foreach (var it in _items) SeenKeys.Add(it.Key);
        }

        private void ApplyBadge()
        {
            var unseen = _items.Count(x => !SeenKeys.Contains(x.Key));
            AccNotifBadge.Visibility = unseen > 0 ? Visibility.Visible : Visibility.Collapsed;
            AccNotifBadgeText.Text = unseen > 9 ? "9+" : unseen.ToString();
        }
    }

    internal sealed class AccountingNotifItem
    {
        public AccountingNotifItem(string title, string detail, string moduleId, string moduleLabel)
        {
            Title = title;
            Detail = detail;
            ModuleId = moduleId;
            ModuleLabel = moduleLabel;
        }

        public string Title { get; }
        public string Detail { get; }
        public string ModuleId { get; }
        public string ModuleLabel { get; }
        public string Key => $"{ModuleId}|{Title}|{Detail}";
    }
}
