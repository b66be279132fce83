using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>Attendance (machine stand-in, import, daily board) and work status.</summary>
public class AttendanceTests
{
    [Fact]
    public async Task Logs_read_from_the_machine_over_tcp_are_imported_through_the_client()
    {
        // Pins cycle 1,2,3 and each day gets three scans, so days run 1..20; even i scans at 08,
        // odd at 17, with minute i%60. For i=1 that is pin "2", 2025-05-01 17:01:00, status 1,
        // verified 15, and for i=59 it is day 20 at 17:59, matching the asserts below.
        var logs = Enumerable.Range(0, 60).Select(i => new
        {
            pin = (i % 3 + 1).ToString(),
            datetime = $"2025-05-{i / 3 + 1:00} {(i % 2 == 0 ? "08" : "17")}:{i % 60:00}:00",
            status = i % 2,
            verified = i % 3 == 1 ? 15 : 1,
        });
        // Pin 3 has a blank name, which the client turns into "PIN 3".
        var users = new[] { new { pin = "1", name = "Ani" }, new { pin = "2", name = "Budi" }, new { pin = "3", name = "" } };
        using var machine = new StandIn(new { users, logs }, "--mode", "binary");
        var device = new FingerspotBinaryClient("127.0.0.1", machine.Port, 10);

        var read = await device.GetAttLogAsync();
        var staff = await device.GetAllUserInfoAsync();

        Assert.Equal(60, read.Count);
        Assert.Equal(("2", "2025-05-01 17:01:00", 1, 15), (read[1].Pin, read[1].DateTime, read[1].Status, read[1].Verified));
        Assert.Equal("2025-05-20 17:59:00", read[59].DateTime);
        Assert.Equal(new[] { "Ani", "Budi", "PIN 3" }, staff.Select(u => u.Name));

        using var server = new FakeServer().Reply(200, """{"ok":true,"message":"60 log diimpor","imported":60,"users":3}""");
        var api = new NativeApiClient(server.Url);
        // Each log and user is copied field for field, so the request carries exactly what the
        // machine returned.
        var result = await api.ImportAbsensiAsync(new AbsensiImportRequest
        {
            Replace = true,
            Logs = read.Select(l => new AbsensiImportLog { Pin = l.Pin, DateTime = l.DateTime, Status = l.Status, Verified = l.Verified }).ToList(),
            Users = staff.Select(u => new AbsensiImportUser { Pin = u.Pin, Name = u.Name }).ToList(),
        });

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/absensi/import", server.Last.Path);
        using var body = JsonDocument.Parse(server.Last.Body);
        Assert.True(body.RootElement.GetProperty("replace").GetBoolean());
        Assert.Equal(60, body.RootElement.GetProperty("logs").GetArrayLength());
        // Raw JSON text is compared, so the property names, their order and the integer form of
        // status and verified must all stay as shown.
        Assert.Equal("""{"pin":"2","datetime":"2025-05-01 17:01:00","status":1,"verified":15}""", body.RootElement.GetProperty("logs")[1].GetRawText());
        Assert.Equal("PIN 3", body.RootElement.GetProperty("users")[2].GetProperty("name").GetString());
        Assert.Equal((true, 60, 3, "60 log diimpor"), (result.Ok, result.Imported, result.Users, result.Message));
    }

    [Fact]
    public async Task A_machine_with_a_comm_key_opens_only_with_that_key()
    {
        using var machine = new StandIn(null, "--mode", "binary", "--comkey", "4321");

        var users = await new FingerspotBinaryClient("127.0.0.1", machine.Port, 10, comKey: 4321).GetAllUserInfoAsync();
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new FingerspotBinaryClient("127.0.0.1", machine.Port, 10, comKey: 1234).GetAttLogAsync());
        // Disposing early makes the later connection fail; the second Dispose at the end of the
        // using scope finds the process exited and skips the kill, and no data file exists to
        // delete.
        machine.Dispose();
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new FingerspotBinaryClient("127.0.0.1", machine.Port, 5).GetAttLogAsync());

        Assert.Equal(new[] { "1", "2" }, users.Select(u => u.Pin));
        Assert.Equal("Mesin absensi menolak koneksi (kode 2005). Cek Comm Key.", wrong.Message);
        Assert.StartsWith($"Tidak bisa terhubung ke mesin absensi 127.0.0.1:{machine.Port}", gone.Message);
    }

    [Fact]
    public async Task The_web_service_mode_falls_back_to_comm_key_zero_and_reads_logs_and_users()
    {
        using var machine = new StandIn(null, "--mode", "soap");

        var (client, via) = await FingerspotClient.ConnectBestAsync("127.0.0.1", machine.Port, 99);
        var logs = await client.GetAttLogAsync();
        var users = await client.GetAllUserInfoAsync();

        Assert.Equal($"127.0.0.1:{machine.Port}, Comm Key 0", via);
        Assert.Equal(3, logs.Count);
        Assert.Equal(("2", "2025-05-01 08:15:30", 15), (logs[2].Pin, logs[2].DateTime, logs[2].Verified));
        Assert.Equal(new[] { "Ani", "Budi" }, users.Select(u => u.Name));
        Assert.Null(users[0].Card);

        // The response element is found despite leading junk and a trailing NUL; the row with an
        // empty PIN is dropped, while the row whose DateTime is "x" still yields an entry.
        var noisy = FingerspotClient.ExtractResponse("junk<GetAttLogResponse><Row><PIN>5</PIN><DateTime>x</DateTime></Row><Row><PIN/></Row></GetAttLogResponse>\0", "GetAttLogResponse");
        Assert.Equal("5", Assert.Single(FingerspotClient.ParseAttLogs(noisy)).Pin);
        // Text without the requested response element is rejected rather than parsed as empty.
        var bad = Assert.Throws<InvalidOperationException>(() => FingerspotClient.ExtractResponse("<Error>Comm Key salah</Error>", "GetAttLogResponse"));
        Assert.Equal("Jawaban mesin absensi tidak dikenali.", bad.Message);
    }

    [Fact]
    public async Task EasyLink_reads_every_page_and_refuses_an_unknown_serial_number()
    {
        // Ten scans per day with slash-separated dates: i=149 gives day 149/10+1=15 at 08:09, and
        // the client returns dashes, as the asserts show.
        var logs = Enumerable.Range(0, 150).Select(i => new { pin = (i % 5 + 1).ToString(), datetime = $"2025/05/{i / 10 + 1:00} 08:{i % 10:00}:00", status = 0, verified = 1 });
        var users = new[] { new { pin = "1", name = "Ani" }, new { pin = "2", name = "" } };
        using var machine = new StandIn(new { users, logs }, "--mode", "easylink", "--sn", "SN-TOKO-1");
        var easy = new EasyLinkClient("127.0.0.1", machine.Port, " SN-TOKO-1 ");
        var stranger = new EasyLinkClient("127.0.0.1", machine.Port, "SN-LAIN");

        Assert.True(await easy.PingAsync());
        var scans = await easy.GetAllScanLogsAsync();
        var staff = await easy.GetAllUsersAsync();
        // An unknown serial makes PingAsync return false, while reading scans throws with the
        // server's message.
        Assert.False(await stranger.PingAsync());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.GetAllScanLogsAsync());

        Assert.Equal(150, scans.Count);
        Assert.Equal("2025-05-01 08:00:00", scans[0].DateTime);
        Assert.Equal("2025-05-15 08:09:00", scans[149].DateTime);
        Assert.Equal(new[] { "Ani", "PIN 2" }, staff.Select(u => u.Name));
        Assert.Equal("EasyLink: SN tidak terhubung", refused.Message);
    }

    [Fact]
    public void Machine_dates_are_moved_to_this_century_bounded_and_unpacked()
    {
        // A fixed "now" keeps the era shift and the upper bound independent of the clock.
        var now = new DateTime(2026, 12, 10, 9, 0, 0);

        // A 1925 date is moved forward 100 years; 1927-01-02 also becomes 2027 though that is
        // after "now", while 1999-12-31 is left as it is.
        Assert.Equal(new DateTime(2025, 5, 1, 8, 1, 0), FingerspotDatetime.CoerceToCurrentEra(new DateTime(1925, 5, 1, 8, 1, 0), now));
        Assert.Equal(new DateTime(2027, 1, 2), FingerspotDatetime.CoerceToCurrentEra(new DateTime(1927, 1, 2), now));
        Assert.Equal(new DateTime(1999, 12, 31), FingerspotDatetime.CoerceToCurrentEra(new DateTime(1999, 12, 31), now));

        // Acceptable dates run from 2015-01-01 inclusive to one day after "now" inclusive; a
        // second beyond either end is refused.
        Assert.False(FingerspotDatetime.IsAcceptable(new DateTime(2014, 12, 31, 23, 59, 59), now));
        Assert.True(FingerspotDatetime.IsAcceptable(new DateTime(2015, 1, 1), now));
        Assert.True(FingerspotDatetime.IsAcceptable(now.AddDays(1), now));
        Assert.False(FingerspotDatetime.IsAcceptable(now.AddDays(1).AddSeconds(1), now));

        // Surrounding spaces, slashes, day-first dashes and missing seconds all parse to the same
        // instant.
        foreach (var text in new[] { " 2025/05/01 17:02:00 ", "01-05-2025 17:02:00", "2025-05-01 17:02" })
        {
            Assert.True(FingerspotDatetime.TryParse(text, out var parsed));
            Assert.Equal("2025-05-01 17:02:00", FingerspotDatetime.Format(parsed));
        }

        Assert.False(FingerspotDatetime.TryParse(" ", out _));
        Assert.False(FingerspotDatetime.TryParse("jam rusak", out _));

        // The machine packs a time as ((((yy*12 + month-1)*31 + day-1)*24 + hour)*60 + minute)*60 + second.
        static uint Packed(int yy, int month, int day, int hour = 0, int minute = 0, int second = 0) =>
            (uint)((((((yy * 12L) + month - 1) * 31 + day - 1) * 24 + hour) * 60 + minute) * 60 + second);
        // A two-digit year of 25 decodes as 2025.
        Assert.Equal(new DateTime(2025, 5, 1, 8, 1, 30), FingerspotDatetime.DecodePacked(Packed(25, 5, 1, 8, 1, 30)));
        // Day 31 packed into February comes back as 2025-02-28 rather than rolling into March.
        Assert.Equal(new DateTime(2025, 2, 28), FingerspotDatetime.DecodePacked(Packed(25, 2, 31)));

        // The length prefix says 7 payload bytes, which fits neither record size, so parsing
        // throws instead of returning partial rows.
        var ex = Assert.Throws<InvalidOperationException>(() => FingerspotBinaryClient.ParseAttLogs([7, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7]));
        Assert.Equal("Format log mesin absensi tidak dikenali.", ex.Message);
        // A two-byte buffer yields an empty list rather than an error.
        Assert.Empty(FingerspotBinaryClient.ParseAttLogs([1, 0]));

        // Old machines send 16-byte scans and 28-byte staff records; 5 scans (80 bytes) or 18 staff (504 bytes)
        // also divide by 40 and 72, so the count the machine reports decides.
        var oldLogs = new byte[4 + 5 * 16];
        var oldUsers = new byte[4 + 18 * 28];
        // The first four bytes carry the payload length, 80 for the scans and 504 for the staff
        // records.
        BitConverter.GetBytes(5 * 16).CopyTo(oldLogs, 0);
        BitConverter.GetBytes(18 * 28).CopyTo(oldUsers, 0);
        for (var i = 0; i < 18; i++)
        {
            if (i < 5)
            {
                // In each 16-byte scan the PIN is a 4-byte integer at offset 0, the packed time
                // sits at offset 4 and the status byte at offset 9.
                BitConverter.GetBytes(i + 1).CopyTo(oldLogs, 4 + i * 16);
                BitConverter.GetBytes(Packed(25, 5, 1, 8, i)).CopyTo(oldLogs, 8 + i * 16);
                oldLogs[13 + i * 16] = 1;
            }

            // In each 28-byte staff record the name is ASCII at offset 8 and the PIN a 4-byte
            // integer at offset 24, so record 17 reads "U17" with PIN 117.
            Encoding.ASCII.GetBytes("U" + i).CopyTo(oldUsers, 12 + i * 28);
            BitConverter.GetBytes(100 + i).CopyTo(oldUsers, 28 + i * 28);
        }

        // Passing 5 selects 16-byte records; without the count, 80 bytes would also split into two
        // 40-byte records.
        var scans = FingerspotBinaryClient.ParseAttLogs(oldLogs, 5);
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, scans.Select(l => l.Pin));
        Assert.Equal(("2025-05-01 08:04:00", 1), (scans[4].DateTime, scans[4].Status));
        var staff = FingerspotBinaryClient.ParseUsers(oldUsers, 18);
        Assert.Equal(18, staff.Count);
        Assert.Equal(("U17", "117"), (staff[17].Name, staff[17].Pin));
    }

    [Fact]
    public async Task Daily_summary_is_asked_for_a_day_and_read_with_the_device_settings()
    {
        // The second reply, an empty object, answers the later rekap call at the end of the test.
        using var server = new FakeServer()
            .Reply(200, """
                {"can_sync":true,"device":{"sync_mode":"binary","device_port":5005,"com_key":4321,"ready":true},
                 "today":{"present":2,"still_working":1,"not_yet":1,"total":3},
                 "daily_board":[{"employee_name":"Ani","first_in":"08:01","last_out":null,"status_label":"Masih di toko"},{"employee_name":"Budi"}]}
                """)
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // Page 1, per_page 25 and view=daily are filled in by default, and search and date are
        // appended after them.
        var day = await api.GetAbsensiAsync(search: "ani", date: "2026-12-10");

        Assert.Equal("/api/native/v1/absensi?page=1&per_page=25&view=daily&search=ani&date=2026-12-10", server.Last.Path);
        Assert.Equal((true, "binary", 5005, 4321, true), (day.CanSync, day.Device!.SyncMode, day.Device.DevicePort, day.Device.ComKey, day.Device.Ready));
        Assert.Equal((2, 1, 1, 3), (day.Today!.Present, day.Today.StillWorking, day.Today.NotYet, day.Today.Total));
        var (ani, budi) = (day.DailyBoard![0], day.DailyBoard[1]);
        // A first_in value sets HasMasuk, while a null last_out leaves HasPulang false.
        Assert.Equal((true, false, "Masih di toko"), (ani.HasMasuk, ani.HasPulang, ani.StatusLabel));
        // An entry with no fields gets "Tidak hadir" as its label.
        Assert.Equal((false, "Tidak hadir"), (budi.HasMasuk, budi.StatusLabel));

        // Positional arguments map to page 2, date_from, date_until, user_id 4, status 0, view,
        // month, period and year; null arguments are left out of the query, while status 0 is
        // still sent.
        await api.GetAbsensiAsync(2, null, "2026-12-01", "2026-12-31", 4, 0, null, "rekap", "2026-12", "range", 2026);

        Assert.Equal("/api/native/v1/absensi?page=2&per_page=25&view=rekap&month=2026-12&period=range&year=2026&date_from=2026-12-01&date_until=2026-12-31&user_id=4&status=0", server.Last.Path);
    }

    [Fact]
    public async Task A_refused_import_raises_the_servers_message()
    {
        // The error key names the first log's datetime field; its first message becomes the
        // exception text.
        using var server = new FakeServer().Reply(422, """{"errors":{"logs.0.datetime":["Format tanggal log tidak valid."]}}""");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.ImportAbsensiAsync(new AbsensiImportRequest
        {
            Logs = [new AbsensiImportLog { Pin = "1", DateTime = "kemarin" }],
        }));

        Assert.Equal("Format tanggal log tidak valid.", ex.Message);
    }

    [Fact]
    public async Task Switching_work_status_off_posts_the_flag_and_reads_the_new_state()
    {
        using var server = new FakeServer().Reply(200, """{"module_enabled":false,"message":"Status nonaktif untuk tim."}""");
        var api = new NativeApiClient(server.Url);

        var result = await api.ToggleWorkStatusModuleAsync(false);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/work-status/module", server.Last.Path);
        Assert.False(JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("enabled").GetBoolean());
        Assert.False(result.ModuleEnabled);
        Assert.Equal("Status nonaktif untuk tim.", result.Message);
    }

    [Fact]
    public void Work_status_steps_cards_and_entry_days_follow_their_rules()
    {
        // An unknown state such as "aneh" gets the same label as "pending".
        Assert.Equal(new[] { "Selesai", "Berjalan", "Dilewati", "Menunggu", "Menunggu" },
            new[] { "done", "current", "skipped", "pending", "aneh" }.Select(s => new WorkStatusStep { State = s }.StateLabel));
        // Size appears in parentheses only when it is not blank, and 1.5 prints without trailing
        // zeros.
        Assert.Equal("Kaos Polos (XL) ×2", new WorkStatusCatalogLine { Name = "Kaos Polos", Size = "XL", Qty = 2m }.ToString());
        Assert.Equal("Stiker ×1.5", new WorkStatusCatalogLine { Name = "Stiker", Size = " ", Qty = 1.5m }.ToString());

        var created = new DateTimeOffset(2026, 12, 8, 3, 0, 0, TimeSpan.Zero);
        // EntryDate comes from EntryDateRaw when it parses, then from CreatedAt's local date, and
        // is DateTime.MinValue when neither is set; CardTitle prefers the invoice number, then the
        // SPK number, then "#" and the id.
        var byEntry = new WorkStatusItem { Id = 5, SpkNumber = "SPK-5", InvoiceNumber = "INV-9", EntryDateRaw = "2026-12-09", CreatedAt = created };
        var byCreated = new WorkStatusItem { Id = 6, SpkNumber = "SPK-6", EntryDateRaw = "bukan tanggal", CreatedAt = created };
        var bare = new WorkStatusItem { Id = 7 };

        Assert.Equal(new DateTime(2026, 12, 9), byEntry.EntryDate);
        Assert.Equal(created.ToLocalTime().Date, byCreated.EntryDate);
        Assert.Equal(DateTime.MinValue, bare.EntryDate);
        Assert.Equal(new[] { "INV-9", "SPK-6", "#7" }, new[] { byEntry, byCreated, bare }.Select(i => i.CardTitle));
    }

    /// <summary>The attendance machine stand-in, started on a free port and killed at the end.</summary>
    private sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly string? _dataFile;

        public StandIn(object? data, params string[] args)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Bravatix.slnx"))) root = root.Parent!;
            var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(root.FullName, "stubs", "fingerspot_standin.py"));
            foreach (var a in new[] { "--port", "0", "--lifetime", "60" }.Concat(args)) info.ArgumentList.Add(a);
            if (data is not null)
            {
                _dataFile = Path.Combine(Path.GetTempPath(), $"bx-fingerspot-{Guid.NewGuid():N}.json");
                File.WriteAllText(_dataFile, JsonSerializer.Serialize(data));
                info.ArgumentList.Add("--data");
                info.ArgumentList.Add(_dataFile);
            }

            _process = Process.Start(info)!;
            // Waits at most 20 seconds for that first line; WaitAsync throws a TimeoutException if
            // it does not arrive.
            var line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
            if (line?.StartsWith("PORT ") != true)
            {
                Dispose();
                throw new InvalidOperationException("The machine stand-in did not start: " + line);
            }

            // Skips the five characters of "PORT " to get the number.
            Port = int.Parse(line[5..]);
        }

        public int Port { get; }

        public void Dispose()
        {
            // The HasExited check lets Dispose run twice, as the comm-key test does; the whole
            // process tree is killed and given up to five seconds to exit.
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit(5000);
            }

            // The temporary data file exists only when data was passed in.
            if (_dataFile is not null) File.Delete(_dataFile);
        }
    }
}
