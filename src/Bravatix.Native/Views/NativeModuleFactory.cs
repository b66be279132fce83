/*
 * Turns a navigation item into the native WPF view for its module, or into null when no native
 * view serves it. ResolveModuleId first reduces the item to a lower-case id, and Create switches
 * on that id. Several ids share one view, and some ids pass a slice of themselves to the view as
 * its tab or kind. Item fields such as Tab, NativeStation and Label then pick the view's starting
 * mode, and some views also receive the host window.
 */
using System.Windows;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Maps a navigation item's module id to the native view that serves it.</summary>
public static class NativeModuleFactory
{
    /// <summary>The module id of a nav item: its native module, else its web route in dashed form.</summary>
    public static string ResolveModuleId(NavItem item)
    {
        // NativeModule takes precedence; a null value becomes empty, so it falls through to the
        // route instead of throwing.
        var module = (item.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        // The length is checked after trimming, so a whitespace-only NativeModule also falls back
        // to the route.
        if (module.Length > 0)
            return module;
        // Both '.' and '_' become '-': a route "Admin.Mockup_Download" gives
        // "admin-mockup-download". A null route gives "", which no pattern matches.
        return (item.Route ?? string.Empty).Trim().ToLowerInvariant().Replace('.', '-').Replace('_', '-');
    }

    /// <summary>The view for the item's module, or null when no native view serves it.</summary>
    public static UIElement? Create(NavItem item, MainWindow host)
    {
        // The id is already trimmed and lower-case, so every pattern below is a lower-case literal
        // and matching needs no case folding.
        var id = ResolveModuleId(item);
        // Slicing arms hand the rest of the id to the view: "accounting-tax-pack" gives
        // "tax-pack", "designer-job" gives "job", "marketing-dms" gives "dms", and
        // "production-bordir-home" with both prefix and "-home" cut gives "bordir". Defaults:
        // "production" uses Tab or "dtf", bordir uses NativeStation or "desain", and "logistics"
        // uses "admin" for a blank Tab. Marketplace picks "tiktok" when Tab equals it or Label
        // contains it, ignoring case in both, and "shopee" otherwise. Any other id returns null.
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
            "production" => new ProductionModuleView(item.Tab ?? "dtf", item.NativeStation),
            "production-dtf" => new ProductionModuleView("dtf", item.NativeStation),
            "production-bordir" => new ProductionBordirQueueView(item.NativeStation ?? "desain"),
            "production-printing" => new ProductionPrintingQueueView(item.NativeStation),
            "production-dtf-history" => new ProductionDtfHistoryView(),
            "production-bordir-history" => new ProductionBordirHistoryView(),
            "production-printing-history" => new ProductionPrintingHistoryView(),
            "production-dtf-home" or "production-bordir-home" or "production-printing-home" => new StatsDashboardModuleView(
                item.Label, ct => App.Api.GetProductionDashboardAsync(id["production-".Length..^"-home".Length], cancellationToken: ct)),
            "designer" or "designer-home" => new DesignerDashboardModuleView(),
            "designer-job" or "designer-layout" or "designer-history" => new DesignerQueueView(id["designer-".Length..]),
            "designer-tools" => new DesignerToolsModuleView(),
            "logistics-admin" => new LogisticsAdminView(item),
            "admin-po-approval" => LogisticsAdminView.ForAdminPoApproval(),
            "admin-purchase-approval" => LogisticsAdminView.ForAdminPurchaseApproval(),
            "admin-purchasing" => LogisticsAdminView.ForAdminPurchasing(),
            "sales-po" => LogisticsAdminView.ForSalesPo(item),
            "logistics" => new LogisticsModuleView(string.IsNullOrWhiteSpace(item.Tab) ? "admin" : item.Tab),
            "shipping" or "logistics-shipping" => new ShippingModuleView(item),
            "marketplace" or "marketplace-orders" => new MarketplaceModuleView(
                string.Equals(item.Tab, "tiktok", StringComparison.OrdinalIgnoreCase)
                || item.Label.Contains("tiktok", StringComparison.OrdinalIgnoreCase) ? "tiktok" : "shopee"),
            "marketing" or "marketing-upload" or "posts" => new MarketingModuleView("upload"),
            "marketing-history" or "marketing-calendar" or "marketing-drafts" or "marketing-analytics"
                or "marketing-comments" or "marketing-dms" => new MarketingModuleView(id["marketing-".Length..]),
            "admin-qwen-trial" => new QwenTrialModuleView(),
            _ => null,
        };
    }
}
