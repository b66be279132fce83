/*
 * Carries reconciliation counts read from snake_case JSON keys. They cover the order total, fee
 * completeness groups, returns awaiting sale correction, settlement match results and open escrow.
 * Each count is a non-nullable int, so a key missing from the response leaves it at zero rather
 * than null.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models
{
    public sealed class MarketplaceReconciliationResponse
    {
        [JsonPropertyName("orders_total")]
        public int OrdersTotal { get; set; }

        [JsonPropertyName("fees_missing")]
        public int FeesMissing { get; set; }

        [JsonPropertyName("fees_partial")]
        public int FeesPartial { get; set; }

        [JsonPropertyName("fees_complete")]
        public int FeesComplete { get; set; }

        [JsonPropertyName("returns_pending_sale_correction")]
        public int ReturnsPendingSaleCorrection { get; set; }

        [JsonPropertyName("settlement_matched")]
        public int SettlementMatched { get; set; }

        [JsonPropertyName("settlement_unmatched")]
        public int SettlementUnmatched { get; set; }

        [JsonPropertyName("escrow_open")]
        public int EscrowOpen { get; set; }
    }
}
