using System.Windows;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Maps a navigation item's module id to the native view that serves it.</summary>
public static class NativeModuleFactory
{
    /// <summary>The module id of a nav item: its native module, else its web route in dashed form.</summary>
    public static string ResolveModuleId(NavItem item)
    {
        var module = (item.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        if (module.Length > 0)
            return module;
        return (item.Route ?? string.Empty).Trim().ToLowerInvariant().Replace('.', '-').Replace('_', '-');
    }

    /// <summary>The view for the item's module, or null when no native view serves it.</summary>
    public static UIElement? Create(NavItem item, MainWindow host)
    {
        var id = ResolveModuleId(item);
        return id switch
        {
            "profile" => new ProfileModuleView(host),
            "admin-token" => new AdminTokenView(),
            "pos" => PosModuleView.WalkIn(),
            "pos-drafts" or "spk" => new DraftSpkHubModuleView(host, item),
            "orders" or "orders-hub" or "website-orders" or "marketplace-sales" or "order-marketplace" => new OrdersHubModuleView(item),
            "admin-team-performance" => new TeamPerformanceModuleView(),
            "admin-outbound-daily" => new WarehouseOutboundDailyModuleView(),
            "admin-monitoring" => new AdminMonitoringModuleView(),
            "admin-mockup-download" => new MockupDownloadModuleView(),
            "app-settings" => new SettingsModuleView(host),
            "messages" => new MessagesModuleView(),
            "manual" => new ManualModuleView(null, "manual"),
            "edukasi" => new ManualModuleView(null, "edukasi"),
            "bug-report" => new BugReportModuleView(),
            "admin-map-2d" or "map-gudang" => new WarehouseMapsModuleView("2d"),
            "admin-map-3d" or "warehouse-map-3d" => new WarehouseMapsModuleView("3d"),
            "map-display" => new WarehouseMapsModuleView("display"),
            "warehouse" or "logistics-warehouse" => new WarehouseModuleView(item),
            "logistics-warehouse-stock" => LogisticsAdminView.ForWarehouseStockControl(),
            "logistics-warehouse-receiving" => LogisticsAdminView.ForWarehouseReceiving(),
            "pickup-rack" => new PickupRackModuleView(),
            "stock-transfer" => new StockTransferAdminView(),
            "sales-stock-request" => new SalesStockRequestView(),
            "accounting" or "accounting-home" => new AccountingModuleView(item.Tab),
            "accounting-report" or "accounting-expenses" or "accounting-receivables" or "accounting-payment"
                or "accounting-tax-pack" or "accounting-balance-sheet" => new AccountingModuleView(id["accounting-".Length..]),
            "accounting-gl" => new AccountingGlModuleView(),
            "accounting-payables" => new PayablesModuleView(),
            "payment-inbox" => new PaymentInboxModuleView(),
            "sales-dashboard" or "sales" => new SalesDashboardModuleView(),
            "stats" => new StatsDashboardModuleView(item.Label, ct => App.Api.GetProductionDashboardAsync(cancellationToken: ct)),
            "work-status" => new WorkStatusModuleView(),
            "absensi" or "attendance" => new AbsensiModuleView(item),
            _ => null,
        };
    }
}
