/*
 * Plain data holders for one chat reply: the answer text plus an optional audit report of titled
 * sections, whose cards carry facts, line items, totals, a note and optional references to a
 * similar sale and an image. A separate holder keeps a session token, server URL, username and an
 * optional cached session response. Strings start empty and lists start as new empty instances, so
 * a freshly built object has no null text or collections.
 */
namespace Bravatix.Native.Services;

/// <summary>One chat turn: assistant prose + optional card-based audit report.</summary>
public sealed class QwenChatResult
{
    public string Answer { get; set; } = "";
    /// <summary>
    /// Stays null for a turn that carries prose only.
    /// </summary>
    public QwenAuditReport? Audit { get; set; }
}

public sealed class QwenAuditReport
{
    public string Summary { get; set; } = "";
    public List<QwenAuditSection> Sections { get; set; } = new();
}

public sealed class QwenAuditSection
{
    public string Title { get; set; } = "";
    public List<QwenAuditCard> Cards { get; set; } = new();
}

public sealed class QwenAuditCard
{
    public int ClearId { get; set; }
    public string ClearKind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Problem { get; set; } = "";
    public QwenAuditSimilar? Similar { get; set; }
    public List<QwenAuditFact> Facts { get; set; } = new();
    public List<QwenAuditItem> Items { get; set; } = new();
    public List<QwenAuditFact> Totals { get; set; } = new();
    public string Note { get; set; } = "";
    public QwenAuditImage? Image { get; set; }
}

public sealed class QwenAuditSimilar
{
    public int SaleId { get; set; }
    public string Text { get; set; } = "";
}

public sealed class QwenAuditFact
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class QwenAuditItem
{
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Amount { get; set; } = "";
}

public sealed class QwenAuditImage
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    public string Kind { get; set; } = "";
}

public sealed class StoredSessionData
{
    public string Token { get; set; } = string.Empty;
    public string ServerUrl { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Null when no session response has been cached alongside the token.
    /// </summary>
    public Models.SessionResponse? CachedSession { get; set; }
}
