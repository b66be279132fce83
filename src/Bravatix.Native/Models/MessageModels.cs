/*
 * JSON models for the messaging API. They cover the conversation list with its total unread count,
 * one thread (the conversation plus its messages), the contact picker list, and the results of
 * opening a direct conversation and of sending a message. Each property maps to a snake_case key
 * through JsonPropertyName. ConversationItem adds computed display members that JSON skips: a
 * title fallback, an avatar letter, and a group-or-direct pair of brushes.
 */
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Bravatix.Native.Models;

public sealed class ConversationListResponse
{
    [JsonPropertyName("items")]
    public List<ConversationItem> Items { get; set; } = new();

    [JsonPropertyName("unread")]
    public int Unread { get; set; }
}

public sealed class ConversationItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; set; }

    [JsonPropertyName("is_group")]
    public bool IsGroup { get; set; }

    [JsonPropertyName("unread")]
    public int Unread { get; set; }

    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? (IsGroup ? "Grup" : "Chat") : Title.Trim();

    /// <summary>
    /// Takes the first character of DisplayTitle, so "budi" gives "B". DisplayTitle is never empty
    /// because both fallbacks are non-empty and a trimmed non-blank title keeps at least one
    /// character, so Substring(0, 1) cannot go out of range.
    /// </summary>
    [JsonIgnore]
    public string AvatarText => DisplayTitle.Substring(0, 1).ToUpperInvariant();

    /// <summary>A WPF brush, typed object so the model loads without WPF (tests on Linux).</summary>
    [JsonIgnore]
    public object AvatarBrush => IsGroup
        ? new SolidColorBrush(Color.FromRgb(219, 234, 254))
        : new SolidColorBrush(Color.FromRgb(255, 237, 213));

    /// <summary>
    /// Chosen by IsGroup in the same way as AvatarBrush so the two colours stay paired. Each read
    /// of either property builds a new SolidColorBrush.
    /// </summary>
    [JsonIgnore]
    public object AvatarForeground => IsGroup
        ? new SolidColorBrush(Color.FromRgb(29, 78, 216))
        : new SolidColorBrush(Color.FromRgb(194, 65, 12));
}

public sealed class ConversationThreadResponse
{
    [JsonPropertyName("conversation")]
    public ConversationItem Conversation { get; set; } = new();

    [JsonPropertyName("messages")]
    public List<ThreadMessage> Messages { get; set; } = new();
}

public sealed class ThreadMessage
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }

    /// <summary>
    /// Author and TimeLabel start as empty strings, so they are non-null when the JSON leaves the
    /// key out.
    /// </summary>
    [JsonPropertyName("author")]
    public string Author { get; set; } = string.Empty;

    [JsonPropertyName("time_label")]
    public string TimeLabel { get; set; } = string.Empty;

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("is_mine")]
    public bool IsMine { get; set; }

    [JsonPropertyName("show_sender")]
    public bool ShowSender { get; set; }

    [JsonPropertyName("attachment_kind")]
    public string? AttachmentKind { get; set; }

    [JsonPropertyName("attachment_url")]
    public string? AttachmentUrl { get; set; }
}

public sealed class MessageContactListResponse
{
    [JsonPropertyName("items")]
    public List<MessageContactItem> Items { get; set; } = new();
}

public sealed class MessageContactItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("division_label")]
    public string? DivisionLabel { get; set; }

    /// <summary>
    /// The text shown for a contact: "Name · DivisionLabel" when a division is present, otherwise
    /// just Name.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(DivisionLabel) ? Name : $"{Name} · {DivisionLabel}";
}

public sealed class OpenDirectConversationResponse
{
    /// <summary>
    /// Nullable, so a response without a conversation leaves this null and callers must check it.
    /// </summary>
    [JsonPropertyName("conversation")]
    public ConversationItem? Conversation { get; set; }
}

public sealed class SendMessageResponse
{
    [JsonPropertyName("message")]
    public ThreadMessage? Message { get; set; }
}
