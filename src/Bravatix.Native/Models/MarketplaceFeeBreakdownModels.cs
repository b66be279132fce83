/*
 * Holds a marketplace order's fee breakdown read from JSON by System.Text.Json, with each property
 * bound to a snake_case key through JsonPropertyName. Amounts are decimal, and the buyer and
 * payment totals are nullable, so a missing or null key stays distinct from zero. The three line
 * lists start empty, so readers need no null check when the JSON omits them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models
{
    /// <summary>
    /// Rincian biaya marketplace (Ginee) — pemisah kotor, potongan, penambah, net.
    /// </summary>
    public sealed class MarketplaceFeeBreakdown
    {
        [JsonPropertyName("fee_gross")]
        public decimal FeeGross { get; set; }

        [JsonPropertyName("fee_total")]
        public decimal FeeTotal { get; set; }

        [JsonPropertyName("fee_net_estimate")]
        public decimal FeeNetEstimate { get; set; }

        [JsonPropertyName("fee_data_quality")]
        public string? FeeDataQuality { get; set; }

        [JsonPropertyName("fee_data_quality_label")]
        public string? FeeDataQualityLabel { get; set; }

        [JsonPropertyName("buyer_payment_amount")]
        public decimal? BuyerPaymentAmount { get; set; }

        [JsonPropertyName("payment_total_amount")]
        public decimal? PaymentTotalAmount { get; set; }

        [JsonPropertyName("lines")]
        public List<MarketplaceFeeLine> Lines { get; set; } = new();

        [JsonPropertyName("deductions")]
        public List<MarketplaceFeeLine> Deductions { get; set; } = new();

        [JsonPropertyName("additions")]
        public List<MarketplaceFeeLine> Additions { get; set; } = new();
    }
}
