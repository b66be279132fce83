/*
 * Models two responses. The preview has column headers, sample rows as lists of cell strings, and
 * a string-to-string suggested mapping. The commit result has matched and unmatched counts. Both
 * carry the same import info type, initialized to an empty instance so it is non-null when the
 * JSON omits it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models
{
    // ── Cocokkan Dana Cair marketplace ────────────────────────────────────

    public sealed class MarketplaceSettlementPreviewResponse
    {
        [JsonPropertyName("import")]
        public MarketplaceSettlementImportInfo Import { get; set; } = new();

        [JsonPropertyName("suggested_map")]
        public Dictionary<string, string> SuggestedMap { get; set; } = new();

        [JsonPropertyName("headers")]
        public List<string> Headers { get; set; } = new();

        [JsonPropertyName("preview_rows")]
        public List<List<string>> PreviewRows { get; set; } = new();
    }

    public sealed class MarketplaceSettlementCommitResponse
    {
        [JsonPropertyName("matched")]
        public int Matched { get; set; }

        [JsonPropertyName("unmatched")]
        public int Unmatched { get; set; }

        [JsonPropertyName("import")]
        public MarketplaceSettlementImportInfo Import { get; set; } = new();
    }
}
