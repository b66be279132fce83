/*
 * Data shapes for the server's attendance endpoints; each property is bound to a snake_case JSON
 * key through JsonPropertyName. AbsensiResponse is one envelope shared by every tab, so any block
 * the server leaves out keeps its default: lists start empty, nested objects stay null, and paging
 * starts at page 1 of 1. The import types (AbsensiImportLog and AbsensiImportUser) are sent to the
 * server either inside AbsensiImportRequest or inside an AbsensiUsbPackage file. The two classes
 * at the end carry no JSON attributes and have the same Pin, DateTime, Status and Verified, or Pin
 * and Name, members as those import types. Properties marked JsonIgnore are computed on each read
 * and never serialized.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Jawaban <c>absensi</c> untuk semua tab (view daily / rekap / employees / employee / logs).</summary>
public sealed class AbsensiResponse
{
    /// <summary>
    /// False unless the server sends true, because a missing bool key leaves the default.
    /// </summary>
    [JsonPropertyName("can_sync")]
    public bool CanSync { get; set; }

    /// <summary>
    /// Null when the response has no device block, so callers must check it before reading SyncMode
    /// or the addresses.
    /// </summary>
    [JsonPropertyName("device")]
    public AbsensiDeviceConfig? Device { get; set; }

    /// <summary>
    /// Kept as the server's text; nothing in this class parses it into a date.
    /// </summary>
    [JsonPropertyName("month")]
    public string? Month { get; set; }

    /// <summary>
    /// Defaults to 1 rather than 0, so a response without paging keys reads as page 1 of 1 instead
    /// of an empty page range.
    /// </summary>
    [JsonPropertyName("page")]
    public int Page { get; set; } = 1;

    /// <summary>
    /// Also 1 by default; together with Page it gives a single-page range when paging is absent.
    /// </summary>
    [JsonPropertyName("last_page")]
    public int LastPage { get; set; } = 1;

    [JsonPropertyName("total")]
    public int Total { get; set; }

    /// <summary>
    /// Nullable like the other nested blocks; it stays null whenever the key is missing.
    /// </summary>
    [JsonPropertyName("today")]
    public AbsensiTodaySummary? Today { get; set; }

    /// <summary>
    /// Unlike Employees, UnmappedPins and Items, this list has no initializer, so a response
    /// without the key leaves it null rather than empty.
    /// </summary>
    [JsonPropertyName("daily_board")]
    public List<AbsensiDailyRow>? DailyBoard { get; set; }

    [JsonPropertyName("monthly")]
    public AbsensiMonthlyReport? Monthly { get; set; }

    [JsonPropertyName("totals")]
    public AbsensiTotals? Totals { get; set; }

    /// <summary>
    /// Starts as an empty list, so a response without this key yields zero rows instead of a null
    /// list.
    /// </summary>
    [JsonPropertyName("employees")]
    public List<AbsensiEmployeeRow> Employees { get; set; } = new();

    /// <summary>
    /// Empty by default for the same reason as Employees.
    /// </summary>
    [JsonPropertyName("unmapped_pins")]
    public List<AbsensiUnmappedPin> UnmappedPins { get; set; } = new();

    /// <summary>
    /// Empty by default; the raw punch rows for the log view land here.
    /// </summary>
    [JsonPropertyName("items")]
    public List<AbsensiLogItem> Items { get; set; } = new();
}

/// <summary>Pengaturan mesin absensi (dari Admin web → Integrasi → Pengaturan Absensi).</summary>
public sealed class AbsensiDeviceConfig
{
    /// <summary>personnel (MySQL Personnel di PC ini), easylink, binary, atau soap.</summary>
    [JsonPropertyName("sync_mode")]
    public string SyncMode { get; set; } = "personnel";

    /// <summary>
    /// Empty string when absent; no format check is done here.
    /// </summary>
    [JsonPropertyName("device_ip")]
    public string DeviceIp { get; set; } = string.Empty;

    /// <summary>
    /// Zero when the server omits it; this class applies no default port.
    /// </summary>
    [JsonPropertyName("device_port")]
    public int DevicePort { get; set; }

    [JsonPropertyName("device_sn")]
    public string DeviceSn { get; set; } = string.Empty;

    /// <summary>
    /// An integer key with a default of zero when absent.
    /// </summary>
    [JsonPropertyName("com_key")]
    public int ComKey { get; set; }

    /// <summary>
    /// Empty string by default, like DeviceIp.
    /// </summary>
    [JsonPropertyName("easylink_host")]
    public string EasyLinkHost { get; set; } = string.Empty;

    /// <summary>
    /// Zero when absent, like DevicePort.
    /// </summary>
    [JsonPropertyName("easylink_port")]
    public int EasyLinkPort { get; set; }

    /// <summary>
    /// The server's flag; false whenever the key is missing.
    /// </summary>
    [JsonPropertyName("ready")]
    public bool Ready { get; set; }
}

/// <summary>
/// Counts for today's board. Every field defaults to zero, and nothing here checks that the parts
/// add up to Total.
/// </summary>
public sealed class AbsensiTodaySummary
{
    [JsonPropertyName("present")]
    public int Present { get; set; }

    [JsonPropertyName("still_working")]
    public int StillWorking { get; set; }

    [JsonPropertyName("not_yet")]
    public int NotYet { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }
}

/// <summary>Satu karyawan di papan harian (masuk / pulang hari itu).</summary>
public sealed class AbsensiDailyRow
{
    /// <summary>
    /// Nullable, so a board row can exist without a linked user id.
    /// </summary>
    [JsonPropertyName("user_id")]
    public int? UserId { get; set; }

    [JsonPropertyName("employee_name")]
    public string EmployeeName { get; set; } = string.Empty;

    [JsonPropertyName("device_pin")]
    public string DevicePin { get; set; } = string.Empty;

    [JsonPropertyName("shift")]
    public string? Shift { get; set; }

    [JsonPropertyName("first_in")]
    public string? FirstIn { get; set; }

    [JsonPropertyName("last_out")]
    public string? LastOut { get; set; }

    /// <summary>
    /// Holds the literal "Tidak hadir" until the server sends its own status_label, which replaces
    /// it.
    /// </summary>
    [JsonPropertyName("status_label")]
    public string StatusLabel { get; set; } = "Tidak hadir";

    /// <summary>
    /// True only when FirstIn has non-whitespace text. For example, null, "" and "  " all give
    /// false, while "08:01" gives true.
    /// </summary>
    [JsonIgnore]
    public bool HasMasuk => !string.IsNullOrWhiteSpace(FirstIn);

    /// <summary>
    /// Same whitespace rule as HasMasuk, applied to LastOut.
    /// </summary>
    [JsonIgnore]
    public bool HasPulang => !string.IsNullOrWhiteSpace(LastOut);

    /// <summary>
    /// Maps null to an empty string so text bindings never receive null; whitespace-only text
    /// passes through unchanged.
    /// </summary>
    [JsonIgnore]
    public string FirstInLabel => FirstIn ?? string.Empty;

    /// <summary>
    /// Null-to-empty mapping for LastOut, matching FirstInLabel.
    /// </summary>
    [JsonIgnore]
    public string LastOutLabel => LastOut ?? string.Empty;
}

/// <summary>
/// Work hours and the work-day label, all kept as plain strings; no time parsing happens here.
/// </summary>
public sealed class AbsensiRules
{
    [JsonPropertyName("work_start")]
    public string WorkStart { get; set; } = string.Empty;

    [JsonPropertyName("work_end")]
    public string WorkEnd { get; set; } = string.Empty;

    [JsonPropertyName("work_days_label")]
    public string WorkDaysLabel { get; set; } = string.Empty;
}

/// <summary>
/// Period-wide counters, all integers that default to zero.
/// </summary>
public sealed class AbsensiMonthlySummary
{
    [JsonPropertyName("late_events")]
    public int LateEvents { get; set; }

    [JsonPropertyName("early_leave_events")]
    public int EarlyLeaveEvents { get; set; }

    /// <summary>
    /// Whole minutes as an integer, so any fractional minute has to be handled before the server
    /// sends it.
    /// </summary>
    [JsonPropertyName("overtime_minutes")]
    public int OvertimeMinutes { get; set; }

    [JsonPropertyName("avg_work_minutes")]
    public int AvgWorkMinutes { get; set; }
}

/// <summary>Rekap periode (hari, minggu, bulan, tahun, rentang).</summary>
public sealed class AbsensiMonthlyReport
{
    /// <summary>
    /// Always a string (empty when absent), while PeriodLabel below may be null.
    /// </summary>
    [JsonPropertyName("month_label")]
    public string MonthLabel { get; set; } = string.Empty;

    [JsonPropertyName("period_label")]
    public string? PeriodLabel { get; set; }

    /// <summary>
    /// Constructed up front so Rules and Summary are never null when their keys are missing.
    /// </summary>
    [JsonPropertyName("rules")]
    public AbsensiRules Rules { get; set; } = new();

    [JsonPropertyName("summary")]
    public AbsensiMonthlySummary Summary { get; set; } = new();

    [JsonPropertyName("employees")]
    public List<AbsensiMonthlyEmployee> Employees { get; set; } = new();
}

/// <summary>
/// One dated row for an employee. Masuk and Pulang stay null when the server sends no time for
/// them.
/// </summary>
public sealed class AbsensiEmployeeDay
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = string.Empty;

    [JsonPropertyName("masuk")]
    public string? Masuk { get; set; }

    [JsonPropertyName("pulang")]
    public string? Pulang { get; set; }

    /// <summary>
    /// Integer minutes; a day without a pair of punches still reads 0 unless the server sends a
    /// value.
    /// </summary>
    [JsonPropertyName("work_minutes")]
    public int WorkMinutes { get; set; }

    [JsonPropertyName("is_late")]
    public bool IsLate { get; set; }

    [JsonPropertyName("late_minutes")]
    public int LateMinutes { get; set; }

    [JsonPropertyName("is_early_leave")]
    public bool IsEarlyLeave { get; set; }

    [JsonPropertyName("overtime_minutes")]
    public int OvertimeMinutes { get; set; }
}

/// <summary>
/// One employee's totals for the period, with the per-day rows in Days.
/// </summary>
public sealed class AbsensiMonthlyEmployee
{
    [JsonPropertyName("user_id")]
    public int? UserId { get; set; }

    [JsonPropertyName("employee_name")]
    public string EmployeeName { get; set; } = string.Empty;

    [JsonPropertyName("device_pin")]
    public string DevicePin { get; set; } = string.Empty;

    [JsonPropertyName("present_days")]
    public int PresentDays { get; set; }

    [JsonPropertyName("expected_days")]
    public int ExpectedDays { get; set; }

    [JsonPropertyName("late_count")]
    public int LateCount { get; set; }

    [JsonPropertyName("early_leave_count")]
    public int EarlyLeaveCount { get; set; }

    [JsonPropertyName("overtime_minutes")]
    public int OvertimeMinutes { get; set; }

    [JsonPropertyName("avg_work_minutes")]
    public int AvgWorkMinutes { get; set; }

    /// <summary>
    /// A double, unlike the integer counters; its scale is whatever the server sends.
    /// </summary>
    [JsonPropertyName("attendance_rate")]
    public double AttendanceRate { get; set; }

    [JsonPropertyName("days")]
    public List<AbsensiEmployeeDay> Days { get; set; } = new();
}

/// <summary>
/// Four counters taken as sent by the server; nothing here derives Unlinked from the others.
/// </summary>
public sealed class AbsensiTotals
{
    [JsonPropertyName("bravatix")]
    public int Bravatix { get; set; }

    [JsonPropertyName("machine")]
    public int Machine { get; set; }

    [JsonPropertyName("linked")]
    public int Linked { get; set; }

    [JsonPropertyName("unlinked")]
    public int Unlinked { get; set; }
}

/// <summary>Karyawan Bravatix dan PIN-nya di mesin.</summary>
public sealed class AbsensiEmployeeRow
{
    /// <summary>
    /// Non-nullable, unlike the nullable UserId in the board rows, so every employee row has an id
    /// (0 if the key is missing).
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("full_name")]
    public string FullName { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("division")]
    public string? Division { get; set; }

    /// <summary>
    /// Nullable; an employee without a PIN on the machine has null or blank here.
    /// </summary>
    [JsonPropertyName("attendance_pin")]
    public string? AttendancePin { get; set; }

    /// <summary>
    /// False for null, empty and whitespace-only PINs alike, so "" and "  " both count as no PIN.
    /// </summary>
    [JsonIgnore]
    public bool HasPin => !string.IsNullOrWhiteSpace(AttendancePin);
}

/// <summary>PIN mesin yang belum ditautkan ke karyawan Bravatix.</summary>
public sealed class AbsensiUnmappedPin
{
    /// <summary>
    /// A machine PIN that has punches but no linked employee; the PIN is held as text.
    /// </summary>
    [JsonPropertyName("device_pin")]
    public string DevicePin { get; set; } = string.Empty;

    [JsonPropertyName("employee_name")]
    public string EmployeeName { get; set; } = string.Empty;

    /// <summary>
    /// Number of punches recorded under this PIN, zero by default.
    /// </summary>
    [JsonPropertyName("punch_count")]
    public int PunchCount { get; set; }

    [JsonPropertyName("last_seen_label")]
    public string? LastSeenLabel { get; set; }
}

/// <summary>Satu punch mentah di tab Log.</summary>
public sealed class AbsensiLogItem
{
    /// <summary>
    /// A long rather than an int, so ids beyond the int range still deserialize.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("device_pin")]
    public string DevicePin { get; set; } = string.Empty;

    [JsonPropertyName("employee_name")]
    public string? EmployeeName { get; set; }

    /// <summary>
    /// The raw timestamp text. RecordedLabel below is separate ready-made text, and nothing here
    /// converts between the two.
    /// </summary>
    [JsonPropertyName("recorded_at")]
    public string? RecordedAt { get; set; }

    [JsonPropertyName("recorded_label")]
    public string? RecordedLabel { get; set; }

    [JsonPropertyName("status_label")]
    public string StatusLabel { get; set; } = string.Empty;
}

/// <summary>
/// Request body that pairs one user id with the PIN to store as that user's attendance PIN.
/// </summary>
public sealed class AbsensiMapPinRequest
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("attendance_pin")]
    public string AttendancePin { get; set; } = string.Empty;
}

/// <summary>
/// Result of the PIN mapping: Ok plus a message, which is empty when the server omits it.
/// </summary>
public sealed class AbsensiMapPinResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Sync result. Imported and Users are the server's counts, zero when missing.
/// </summary>
public sealed class AbsensiSyncResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("imported")]
    public int Imported { get; set; }

    [JsonPropertyName("users")]
    public int Users { get; set; }
}

/// <summary>Punch yang dikirim ke server (format mesin: tanggal "yyyy-MM-dd HH:mm:ss").</summary>
public sealed class AbsensiImportLog
{
    /// <summary>
    /// Kept as a string, so a PIN such as "007" keeps its leading zeros, which an int would drop.
    /// </summary>
    [JsonPropertyName("pin")]
    public string Pin { get; set; } = string.Empty;

    /// <summary>
    /// Expected in the "yyyy-MM-dd HH:mm:ss" form named in the class summary; this class stores the
    /// text without checking it.
    /// </summary>
    [JsonPropertyName("datetime")]
    public string DateTime { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("verified")]
    public int Verified { get; set; }
}

/// <summary>
/// A machine user sent with an import: only Pin and Name travel to the server.
/// </summary>
public sealed class AbsensiImportUser
{
    [JsonPropertyName("pin")]
    public string Pin { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Replace defaults to false here, unlike AbsensiUsbPackage, where it defaults to true.
/// </summary>
public sealed class AbsensiImportRequest
{
    [JsonPropertyName("replace")]
    public bool Replace { get; set; }

    [JsonPropertyName("logs")]
    public List<AbsensiImportLog> Logs { get; set; } = new();

    [JsonPropertyName("users")]
    public List<AbsensiImportUser> Users { get; set; } = new();
}

/// <summary>File export absensi untuk dibawa lewat USB ke PC yang ada internet.</summary>
public sealed class AbsensiUsbPackage
{
    /// <summary>
    /// Every newly constructed package carries this default format string unless code overwrites
    /// it.
    /// </summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = "bravatix.absensi.v1";

    /// <summary>
    /// Empty until the exporting code fills it in.
    /// </summary>
    [JsonPropertyName("exported_at")]
    public string ExportedAt { get; set; } = string.Empty;

    /// <summary>
    /// True by default, so a package built without setting Replace asks for replacement, whereas a
    /// direct AbsensiImportRequest defaults to false.
    /// </summary>
    [JsonPropertyName("replace")]
    public bool Replace { get; set; } = true;

    [JsonPropertyName("logs")]
    public List<AbsensiImportLog> Logs { get; set; } = new();

    [JsonPropertyName("users")]
    public List<AbsensiImportUser> Users { get; set; } = new();
}

/// <summary>Satu scan dari mesin Fingerspot.</summary>
public sealed class FingerspotAttLog
{
    /// <summary>
    /// No JsonPropertyName attributes here or in the next class, so any JSON for them uses the
    /// property names and serializer options rather than snake_case keys.
    /// </summary>
    public string Pin { get; set; } = string.Empty;

    /// <summary>Waktu scan, "yyyy-MM-dd HH:mm:ss".</summary>
    public string DateTime { get; set; } = string.Empty;

    /// <summary>Mode masuk/pulang (0 masuk, 1 pulang, ...).</summary>
    public int Status { get; set; }

    /// <summary>Cara verifikasi (1 jari, 15 wajah, ...).</summary>
    public int Verified { get; set; }

    /// <summary>
    /// Has no counterpart in AbsensiImportLog, so this value is not part of an import log.
    /// </summary>
    public int WorkCode { get; set; }
}

/// <summary>Satu pegawai yang terdaftar di mesin Fingerspot.</summary>
public sealed class FingerspotUser
{
    /// <summary>
    /// Same text-PIN rule as AbsensiImportLog.Pin.
    /// </summary>
    public string Pin { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Privilege and Card below have no counterpart in AbsensiImportUser, which carries only Pin
    /// and Name.
    /// </summary>
    public int Privilege { get; set; }
    /// <summary>
    /// Nullable, so a user without a card keeps null here.
    /// </summary>
    public string? Card { get; set; }
}
