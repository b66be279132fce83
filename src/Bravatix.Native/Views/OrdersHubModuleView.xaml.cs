/*
 * Shows one of three order pages (toko, website, marketplace) inside Host, chosen by a row of
 * toggle buttons. The constructor derives the starting tab from the navigation item, and the first
 * Loaded event reads the current user's permissions, hides tabs the user may not use and selects a
 * permitted tab. Every selection goes through SelectTab, which normalizes aliases, redirects
 * forbidden or payment tabs, syncs the toggles and reuses one cached page per tab.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class OrdersHubModuleView : UserControl
{
    /// <summary>
    /// Cached pages keyed by tab, so switching back shows the same instance with its state.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new(StringComparer.OrdinalIgnoreCase);
    private string _activeTab = "toko";
    private bool _canOrders = true;
    private bool _canMarketplace = true;

    public OrdersHubModuleView(NavItem? item = null)
    {
        InitializeComponent();
        Loaded += OnLoaded;
        _activeTab = ResolveInitialTab(item);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the permission setup and first selection run only on the first load.
        Loaded -= OnLoaded;
        var user = (Window.GetWindow(this) as MainWindow)?.CurrentUser;
        // With no user found, order tabs stay allowed.
        _canOrders = user?.Permissions.Orders ?? true;
        // Marketplace is allowed by its own permission or by the orders permission.
        _canMarketplace = user?.Permissions.Marketplace == true || _canOrders;
        TabToko.Visibility = _canOrders ? Visibility.Visible : Visibility.Collapsed;
        TabWebsite.Visibility = _canOrders ? Visibility.Visible : Visibility.Collapsed;
        TabMarketplace.Visibility = _canMarketplace ? Visibility.Visible : Visibility.Collapsed;
        if (_activeTab == "marketplace" && !_canMarketplace) _activeTab = _canOrders ? "toko" : "website";
        else if ((_activeTab is "toko" or "website") && !_canOrders) _activeTab = _canMarketplace ? "marketplace" : "toko";
        SelectTab(_activeTab);
    }

    private void OnTabClick(object sender, RoutedEventArgs e)
    {
        // Each toggle's Tag carries its tab key; other senders are ignored.
        if (sender is not ToggleButton { Tag: string tab }) return;
        SelectTab(tab);
    }

    private void SelectTab(string tab)
    {
        tab = NormalizeTab(tab);
        // Payment has no tab of its own, so it opens an orders tab instead.
        if (tab == "pembayaran") tab = _canOrders ? "toko" : "marketplace";
        // Example: "web" normalizes to "website"; without the orders permission but with
        // marketplace, it becomes "marketplace".
        if (tab is "toko" or "website" && !_canOrders) tab = _canMarketplace ? "marketplace" : "toko";
        if (tab == "marketplace" && !_canMarketplace) tab = _canOrders ? "toko" : "website";
        _activeTab = tab;
        TabToko.IsChecked = tab == "toko";
        TabWebsite.IsChecked = tab == "website";
        TabMarketplace.IsChecked = tab == "marketplace";

        if (!_pages.TryGetValue(tab, out UserControl? page))
        {
            // Any key not matched here gets a toko page, cached under that key.
            page = tab switch
            {
                "website" => new WebsiteOrdersModuleView(),
                "marketplace" => new OrdersModuleView("marketplace"),
                _ => new OrdersModuleView("toko")
            };
            _pages[tab] = page;
        }

        Host.Content = page;
    }

    /// <summary>
    /// Checks Tab first, then NativeModule, then Href and Route substrings; for example an Href
    /// containing "tim/transaksi" gives "website".
    /// </summary>
    private static string ResolveInitialTab(NavItem? item)
    {
        if (item is null) return "toko";
        var tab = NormalizeTab(item.Tab);
        if (tab is "toko" or "website" or "marketplace") return tab;

        var module = (item.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        if (module == "website-orders") return "website";
        if (module is "marketplace-sales" or "order-marketplace") return "marketplace";

        var href = (item.Href ?? string.Empty).ToLowerInvariant();
        var route = (item.Route ?? string.Empty).ToLowerInvariant();
        if (href.Contains("tab=website", StringComparison.Ordinal) || href.Contains("tim/transaksi", StringComparison.Ordinal) || route.Contains("tim", StringComparison.Ordinal)) return "website";
        if (href.Contains("tab=marketplace", StringComparison.Ordinal) || href.Contains("channel=marketplace", StringComparison.Ordinal)) return "marketplace";
        return "toko";
    }

    /// <summary>
    /// Maps aliases to four keys; other values pass through trimmed and lowercased.
    /// </summary>
    private static string NormalizeTab(string? tab) => (tab ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "website" or "web" or "penjualan-website" => "website",
        "order-marketplace" or "marketplace" or "mp" or "shopee" or "tiktok" => "marketplace",
        "payment" or "pembayaran" or "cek-pembayaran" or "bayar" => "pembayaran",
        "pos" or "orders" or "store" or "toko" => "toko",
        var value => value
    };
}
