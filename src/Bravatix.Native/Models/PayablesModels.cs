/*
 * Data shapes for a payables overview read from JSON. The response carries a filter string,
 * totals, an open count, PPN settings, a list of supplier bills and a list of purchase orders
 * under "awaiting". Each bill points to its purchase order through PurchaseOrderId and carries its
 * own list of payments.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class PayablesOverviewResponse
{
    /// <summary>
    /// Filter has no initializer, so it stays null when the key is absent, while the two lists
    /// below default to empty and can be enumerated without a null check.
    /// </summary>
    [JsonPropertyName("filter")] public string Filter { get; set; }
    [JsonPropertyName("outstanding_total")] public decimal OutstandingTotal { get; set; }
    [JsonPropertyName("overdue_total")] public decimal OverdueTotal { get; set; }
    [JsonPropertyName("open_count")] public int OpenCount { get; set; }
    [JsonPropertyName("ppn_input_enabled")] public bool PpnInputEnabled { get; set; }
    [JsonPropertyName("ppn_rate")] public decimal PpnRate { get; set; }
    [JsonPropertyName("bills")] public List<SupplierBillDto> Bills { get; set; } = new();
    [JsonPropertyName("awaiting")] public List<AwaitingBillDto> Awaiting { get; set; } = new();
}

/// <summary>
/// Keyed by PurchaseOrderId with no bill id, carrying only item count, received quantity and
/// status.
/// </summary>
public sealed class AwaitingBillDto
{
    [JsonPropertyName("purchase_order_id")] public int PurchaseOrderId { get; set; }
    [JsonPropertyName("display_number")] public string DisplayNumber { get; set; }
    [JsonPropertyName("supplier_name")] public string SupplierName { get; set; }
    [JsonPropertyName("supplier_invoice_no")] public string SupplierInvoiceNo { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; }
    [JsonPropertyName("item_count")] public int ItemCount { get; set; }
    [JsonPropertyName("qty_received")] public decimal QtyReceived { get; set; }
}

public sealed class SupplierBillDto
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("purchase_order_id")] public int PurchaseOrderId { get; set; }
    [JsonPropertyName("po_number")] public string PoNumber { get; set; }
    [JsonPropertyName("supplier_name")] public string SupplierName { get; set; }
    [JsonPropertyName("invoice_no")] public string InvoiceNo { get; set; }
    /// <summary>
    /// Both dates stay as raw strings; no parsing or format is applied here.
    /// </summary>
    [JsonPropertyName("bill_date")] public string BillDate { get; set; }
    [JsonPropertyName("due_date")] public string DueDate { get; set; }
    /// <summary>
    /// Amount, PpnAmount, Dpp, PaidAmount and Outstanding each arrive as their own decimal from the
    /// JSON, and nothing here derives one from another.
    /// </summary>
    [JsonPropertyName("amount")] public decimal Amount { get; set; }
    [JsonPropertyName("ppn_amount")] public decimal PpnAmount { get; set; }
    [JsonPropertyName("dpp")] public decimal Dpp { get; set; }
    [JsonPropertyName("paid_amount")] public decimal PaidAmount { get; set; }
    [JsonPropertyName("outstanding")] public decimal Outstanding { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; }
    [JsonPropertyName("is_overdue")] public bool IsOverdue { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; }
    [JsonPropertyName("journaled")] public bool Journaled { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a bill whose JSON lacks the key still has an enumerable
    /// Payments.
    /// </summary>
    [JsonPropertyName("payments")] public List<SupplierBillPaymentDto> Payments { get; set; } = new();
}
