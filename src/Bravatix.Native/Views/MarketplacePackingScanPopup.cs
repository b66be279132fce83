/*
 * Fills a modal packing-scan result dialog from the scanned barcode, the match outcome, the order
 * and its line items, and closes it with a positive result when OK is clicked. The match message
 * is drawn in one of two colours depending on whether the scan matched.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class MarketplacePackingScanPopup : Window
{
    public MarketplacePackingScanPopup(string scannedBarcode, string expectedResi, bool matched, string matchMessage, MarketplaceOrderItem order, IReadOnlyList<MarketplaceLineItem> products)
    {
        InitializeComponent();
        ResiText.Text = scannedBarcode;
        MatchText.Text = matchMessage;
        MatchText.Foreground = matched
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(202, 138, 4));
        OrderText.Text = $"Order: {order.ExternalOrderId}";
        BuyerText.Text = $"Pembeli: {order.BuyerLabel}";
        SourceText.Text = (order.SourceLabel ?? "Marketplace") +
            (string.IsNullOrWhiteSpace(expectedResi) ? "" : $", Resi tercatat: {expectedResi}");
        // With no line items, one placeholder row is shown, named from the product preview or else
        // the count label; quantity is at least 1, so ItemCount 0 gives Qty 1.
        ProductList.ItemsSource = products.Count > 0
            ? products
            : new List<MarketplaceLineItem>
            {
                new()
                {
                    Name = string.IsNullOrWhiteSpace(order.ProductPreview) ? order.ProductCountLabel : order.ProductPreview,
                    Qty = Math.Max(1, order.ItemCount),
                },
            };
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog; the caller
        // receives true.
        DialogResult = true;
        Close();
    }
}
