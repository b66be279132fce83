/*
 * Represents a marketplace return order read from snake_case JSON, plus read-only display strings
 * built from its data. RefundLabel, TotalLabel and ProductSummary are computed getters with no
 * setter. They have no JsonPropertyName, so they would be written under their own names on
 * serialization and are ignored when reading.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models
{
    // ── Order Retur (Ginee) ───────────────────────────────────────────────

    public sealed class MarketplaceReturnItem
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("order_number")]
        public string OrderNumber { get; set; } = string.Empty;

        [JsonPropertyName("channel")]
        public string? Channel { get; set; }

        [JsonPropertyName("buyer")]
        public string? Buyer { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("status_label")]
        public string? StatusLabel { get; set; }

        [JsonPropertyName("refund_amount")]
        public decimal RefundAmount { get; set; }

        [JsonPropertyName("total")]
        public decimal Total { get; set; }

        [JsonPropertyName("stock_state")]
        public string? StockState { get; set; }

        [JsonPropertyName("stock_label")]
        public string? StockLabel { get; set; }

        [JsonPropertyName("can_restock")]
        public bool CanRestock { get; set; }

        [JsonPropertyName("can_mark_none")]
        public bool CanMarkNone { get; set; }

        [JsonPropertyName("ginee_order_id")]
        public string? GineeOrderId { get; set; }

        [JsonPropertyName("marketplace_order_id")]
        public int? MarketplaceOrderId { get; set; }

        [JsonPropertyName("sale_id")]
        public int? SaleId { get; set; }

        [JsonPropertyName("invoice_number")]
        public string? InvoiceNumber { get; set; }

        [JsonPropertyName("tracking_number")]
        public string? TrackingNumber { get; set; }

        [JsonPropertyName("ordered_at")]
        public DateTimeOffset? OrderedAt { get; set; }

        /// <summary>
        /// Starts as an empty list, so ProductSummary shows its placeholder when the JSON has no
        /// items key.
        /// </summary>
        [JsonPropertyName("items")]
        public List<MarketplaceReturnLineItem> Items { get; set; } = new();

        /// <summary>
        /// A refund of zero or less shows a dash. Otherwise N0 adds group separators and no
        /// decimals under the current culture, so 150000 becomes "Rp 150,000" in an en-US culture.
        /// </summary>
        public string RefundLabel => RefundAmount > 0 ? $"Rp {RefundAmount:N0}" : "—";
        /// <summary>
        /// Unlike RefundLabel, this formats the total even when it is zero, giving "Rp 0".
        /// </summary>
        public string TotalLabel => $"Rp {Total:N0}";

        /// <summary>
        /// Chosen by line count: zero lines give a fixed placeholder, one line gives that item's
        /// Name, and more give a count such as "3 produk".
        /// </summary>
        public string ProductSummary =>
            Items.Count == 0 ? "Produk tidak tersedia" :
            Items.Count == 1 ? Items[0].Name :
            $"{Items.Count} produk";

    }
}
