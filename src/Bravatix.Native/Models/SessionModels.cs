/*
 * Models for login, the session, the profile and approval tokens. A login returns a token together
 * with the user and the navigation tree. The session response carries the same user and navigation
 * without a token. UserPayload holds identity fields plus a set of permission flags.
 * NavigationPayload lists divisions, and each division holds labelled items that are either
 * headers or links. Nested objects and lists start as non-null empty values when their keys are
 * missing.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class LoginResponse
{
    /// <summary>
    /// Token starts as an empty string when the response omits it.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// User and Navigation start as empty objects, so reading them does not need a null check when
    /// the keys are missing.
    /// </summary>
    [JsonPropertyName("user")]
    public UserPayload User { get; set; } = new();

    [JsonPropertyName("navigation")]
    public NavigationPayload Navigation { get; set; } = new();
}

public sealed class SessionResponse
{
    [JsonPropertyName("user")]
    public UserPayload User { get; set; } = new();

    [JsonPropertyName("navigation")]
    public NavigationPayload Navigation { get; set; } = new();
}

public sealed class UserPayload
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("full_name")]
    public string? FullName { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("division")]
    public string? Division { get; set; }

    [JsonPropertyName("division_label")]
    public string? DivisionLabel { get; set; }

    /// <summary>
    /// IsAdmin and IsOwner are independent flags; neither implies the other in this model.
    /// </summary>
    [JsonPropertyName("is_admin")]
    public bool IsAdmin { get; set; }

    [JsonPropertyName("is_owner")]
    public bool IsOwner { get; set; }

    [JsonPropertyName("has_work_pin")]
    public bool HasWorkPin { get; set; }

    [JsonPropertyName("avatar_url")]
    public string? AvatarUrl { get; set; }

    [JsonPropertyName("banner_url")]
    public string? BannerUrl { get; set; }

    [JsonPropertyName("permissions")]
    public UserPermissions Permissions { get; set; } = new();
}

public sealed class UserPermissions
{
    /// <summary>
    /// Every permission is a plain bool that is false when its key is absent.
    /// </summary>
    [JsonPropertyName("pos")]
    public bool Pos { get; set; }

    [JsonPropertyName("orders")]
    public bool Orders { get; set; }

    [JsonPropertyName("marketplace")]
    public bool Marketplace { get; set; }

    [JsonPropertyName("messaging")]
    public bool Messaging { get; set; }

    [JsonPropertyName("warehouse_picking")]
    public bool WarehousePicking { get; set; }

    [JsonPropertyName("warehouse_wrong_item")]
    public bool WarehouseWrongItem { get; set; }

    [JsonPropertyName("shipping")]
    public bool Shipping { get; set; }

    [JsonPropertyName("designer")]
    public bool Designer { get; set; }

    [JsonPropertyName("production")]
    public bool Production { get; set; }

    [JsonPropertyName("approval_tokens_required")]
    public bool ApprovalTokensRequired { get; set; }

    /// <summary>
    /// Nullable, unlike the other permission flags, so a missing value can be told apart from an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("pos_manual_discount_token_required")]
    public bool? PosManualDiscountTokenRequired { get; set; }

    [JsonPropertyName("delete_records_direct")]
    public bool DeleteRecordsDirect { get; set; }
}

public sealed class NavigationPayload
{
    /// <summary>
    /// Null when the server names no home module.
    /// </summary>
    [JsonPropertyName("home_module")]
    public string? HomeModule { get; set; }

    [JsonPropertyName("divisions")]
    public List<NavDivision> Divisions { get; set; } = new();
}

public sealed class NavDivision
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("items")]
    public List<NavItem> Items { get; set; } = new();
}

public sealed class NavItem
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>"section" / "subgroup" for headers, else a link.</summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// Route, Tab, Href and the native module and station fields are all optional and may each be
    /// null.
    /// </summary>
    [JsonPropertyName("route")]
    public string? Route { get; set; }

    [JsonPropertyName("tab")]
    public string? Tab { get; set; }

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    /// <summary>
    /// Null when the item has no badge count.
    /// </summary>
    [JsonPropertyName("badge")]
    public int? Badge { get; set; }

    [JsonPropertyName("native_module")]
    public string? NativeModule { get; set; }

    [JsonPropertyName("native_station")]
    public string? NativeStation { get; set; }

    [JsonPropertyName("href")]
    public string? Href { get; set; }
}

public sealed class ProfileUpdateResponse
{
    [JsonPropertyName("user")]
    public UserPayload User { get; set; } = new();
}

public sealed class AdminApprovalTokenResponse
{
    /// <summary>
    /// Configured is false when absent, and Token may be null.
    /// </summary>
    [JsonPropertyName("configured")]
    public bool Configured { get; set; }

    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("valid_from_label")]
    public string? ValidFromLabel { get; set; }

    [JsonPropertyName("valid_until_label")]
    public string? ValidUntilLabel { get; set; }

    [JsonPropertyName("timezone")]
    public string? Timezone { get; set; }

    /// <summary>
    /// Nullable, unlike the other lists, so a missing key gives null rather than an empty list.
    /// </summary>
    [JsonPropertyName("recent_uses")]
    public List<AdminApprovalTokenUseRow>? RecentUses { get; set; }
}

public sealed class AdminApprovalTokenUseRow
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("created_by")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("used_by")]
    public string? UsedBy { get; set; }

    [JsonPropertyName("used_for")]
    public string? UsedFor { get; set; }

    [JsonPropertyName("used_for_label")]
    public string? UsedForLabel { get; set; }

    [JsonPropertyName("used_note")]
    public string? UsedNote { get; set; }

    [JsonPropertyName("used_at_label")]
    public string? UsedAtLabel { get; set; }
}

public sealed class PriceOverrideGrantResponse
{
    /// <summary>
    /// The grant id is kept as a string as received.
    /// </summary>
    [JsonPropertyName("grant_id")]
    public string? GrantId { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public sealed class ProfileActivityResponse
{
    [JsonPropertyName("period_label")]
    public string? PeriodLabel { get; set; }

    /// <summary>
    /// Items starts as an empty list when the key is absent.
    /// </summary>
    [JsonPropertyName("items")]
    public List<ProfileActivityItem> Items { get; set; } = new();
}

public sealed class ProfileActivityItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("time_label")]
    public string? TimeLabel { get; set; }
}
