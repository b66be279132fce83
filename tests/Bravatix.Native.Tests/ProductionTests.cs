/*
 * Checks the production calls of NativeApiClient for the bordir, DTF and printing modules against
 * FakeServer, which answers each request with its next queued reply. Each test checks the method,
 * the path with its query and, where one is sent, the exact JSON body. It then checks the mapped
 * answer: queue pages with stats and cards, a job's work view, history lists and per-SPK history
 * details, and cell saves that return the updated rows. The error tests show refused or missing
 * answers becoming HttpRequestException, carrying the server's message or a fixed one and keeping
 * the status code.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>Production queues (bordir, DTF, printing): the queue, a job's start and finish, and the history, through the client as the views call it.</summary>
public class ProductionTests
{
    [Fact]
    public async Task Loading_a_station_queue_reads_the_stats_and_the_cards()
    {
        using var server = new FakeServer()
            .Reply(200, """{"module":"bordir","station":"mesin","stats":{"queue":2,"in_progress":1,"done_today":4},"count":2,"items":[{"kind":"spk","spk_id":31,"spk_number":"SPK-031","invoice":"INV-0031","customer":"Toko Maju","services":"Bordir logo","progress_summary":"2/4 posisi"},{"kind":"strip","strip_id":9,"strip_number":"STR-009","runs_done":1,"print_runs_target":3}]}""");
        var api = new NativeApiClient(server.Url);

        // Module and station go into the query in that order.
        var page = await api.GetProductionQueuePageAsync("bordir", "mesin");

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/production/queue?module=bordir&station=mesin", server.Last.Path);
        Assert.Equal(2, page.Stats.Queue);
        Assert.Equal(4, page.Stats.DoneToday);
        // For an SPK card the title is the invoice, not the SPK number. The detail joins customer,
        // services and progress with ", ".
        Assert.Equal("INV-0031", page.Items[0].DisplayTitle);
        Assert.Equal("Toko Maju, Bordir logo, 2/4 posisi", page.Items[0].DisplayDetail);
        // A strip card has no invoice and takes its strip number as title.
        Assert.Equal("STR-009", page.Items[1].DisplayTitle);
        Assert.Equal(3, page.Items[1].PrintRunsTarget);
    }

    [Fact]
    public async Task A_printing_job_is_read_started_advanced_and_finished()
    {
        using var server = new FakeServer()
            .Reply(200, """{"module":"printing","spk":{"id":40,"invoice":"INV-0040"},"jobs":[{"id":501,"name":"Kaos sablon","division":"printing","status":"queued","target_qty":24,"done_qty":0,"has_active_timer":false}]}""")
            .Reply(200, "{}")
            .Reply(200, "{}")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // The SPK id goes in the path, and module and station go in the query.
        var work = await api.GetProductionWorkAsync(40, "printing", "lane-1");
        Assert.Equal("/api/native/v1/production/spk/40?module=printing&station=lane-1", server.Last.Path);
        var job = Assert.Single(work.Jobs);
        Assert.False(job.HasActiveTimer);
        Assert.Equal(24m, job.TargetQty);

        // Starting a job posts with no body; only the job id in the path is sent.
        await api.StartProductionJobAsync(job.Id);
        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/production/jobs/501/start", server.Last.Path);
        Assert.Equal(string.Empty, server.Last.Body);

        // The increment is sent as a JSON decimal, keeping the fraction of 12.5.
        await api.AddPrintingProgressAsync(job.Id, 12.5m);
        Assert.Equal("/api/native/v1/production/jobs/501/printing/progress", server.Last.Path);
        Assert.Equal(12.5m, JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("increment").GetDecimal());

        await api.CompletePrintingJobAsync(job.Id);
        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/production/jobs/501/complete", server.Last.Path);
        // Four replies were queued and four requests made: one read and three actions.
        Assert.Equal(4, server.Requests.Count);
    }

    [Fact]
    public async Task A_refused_finish_raises_the_servers_reason()
    {
        using var server = new FakeServer().Reply(422, """{"message":"Progres belum mencapai target."}""");
        var api = new NativeApiClient(server.Url);

        // A 422 with a message field gives that message as the exception text and keeps 422 as
        // StatusCode.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.CompletePrintingJobAsync(501));

        Assert.Equal("Progres belum mencapai target.", ex.Message);
        Assert.Equal(System.Net.HttpStatusCode.UnprocessableEntity, ex.StatusCode);
    }

    [Fact]
    public async Task History_list_reads_the_role_and_items_and_tolerates_an_empty_answer()
    {
        using var server = new FakeServer()
            .Reply(200, """{"role_label":"Operator DTF","items":[{"spk_id":88,"entry_job_id":501,"invoice":"INV-0088","customer":"Toko Maju","completed_date":"2026-12-10","completed_date_label":"Kamis, 10 Desember 2026"}]}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // The module is sent in the query, and role_label and items come back as a tuple.
        var (role, items) = await api.GetProductionHistoryAsync("dtf");

        Assert.Equal("/api/native/v1/production/history?module=dtf", server.Last.Path);
        Assert.Equal("Operator DTF", role);
        Assert.Equal(501, Assert.Single(items).EntryJobId);

        // With no argument the module is printing. The "{}" answer has no role_label, so the role
        // falls back to "Printing" and items to an empty list.
        var (printingRole, none) = await api.GetProductionHistoryAsync();

        Assert.Equal("/api/native/v1/production/history?module=printing", server.Last.Path);
        Assert.Equal("Printing", printingRole);
        Assert.Empty(none);
    }

    // ProductionHistoryReviewHelper builds WPF controls only (no rule runs without WPF), so its data
    // path is tested here: the review call and the two shapes it branches on (DTF cards or plain lines).
    [Fact]
    public async Task History_review_reads_dtf_cards_or_plain_lines()
    {
        using var server = new FakeServer()
            .Reply(200, """{"spk":{"id":88,"invoice":"INV-0088","customer":"Toko Maju"},"division_label":"DTF","completed_at_label":"10 Des 2026 14:00","dtf_job_cards":{"strip":{"id":12,"strip_number":"STR-012","status":"done","runs_done":2,"runs_target":2,"has_layout_file":true,"layout_file_name":"strip-12.zip"},"jobs":[{"job_id":501,"title":"Kaos DTF","qty":"24","press_rows":[{"size":"L","phase":"front","phase_label":"Depan","target":12,"done":12,"remaining":0,"status":"done"}],"has_handoff_file":true}],"press_completed_at_label":"10 Des 14:00"},"other_lines":[{"id":502,"title":"Sablon","qty":"10","division":"printing","printing_done":10,"printing_target":10}]}""")
            .Reply(200, """{"spk":{"id":90,"title":""},"role_label":"Operator Bordir","dtf_job_cards":null,"lines":[{"id":7,"title":"Bordir logo","qty":"12","division":"bordir","has_bordir_machine_file":true}]}""");
        var api = new NativeApiClient(server.Url);

        // entry_job_id is added to the query only when given; the bordir call below leaves it out.
        var dtf = await api.GetProductionHistoryReviewAsync(88, "dtf", entryJobId: 501);

        Assert.Equal("/api/native/v1/production/history/spk/88?module=dtf&entry_job_id=501", server.Last.Path);
        // The SPK title comes from its invoice when the answer has one.
        Assert.Equal("INV-0088", dtf.Spk.Title);
        Assert.NotNull(dtf.DtfJobCards);
        Assert.True(dtf.DtfJobCards!.Strip!.HasLayoutFile);
        Assert.Equal("strip-12.zip", dtf.DtfJobCards.Strip.LayoutFileName);
        var press = Assert.Single(Assert.Single(dtf.DtfJobCards.Jobs).PressRows);
        Assert.Equal(("Depan", 12m, "done"), (press.PhaseLabel, press.Done, press.Status));
        Assert.Equal(10m, Assert.Single(dtf.OtherLines).PrintingTarget);
        // Lines is empty, not null, when the answer has only other_lines.
        Assert.Empty(dtf.Lines);

        var bordir = await api.GetProductionHistoryReviewAsync(90, "bordir");

        Assert.Equal("/api/native/v1/production/history/spk/90?module=bordir", server.Last.Path);
        // With an empty title and no invoice, the client builds "SPK #" followed by the id.
        Assert.Equal("SPK #90", bordir.Spk.Title);
        Assert.Null(bordir.DtfJobCards);
        Assert.True(Assert.Single(bordir.Lines).HasBordirMachineFile);
    }

    [Fact]
    public async Task A_missing_history_review_raises_not_found()
    {
        using var server = new FakeServer().Reply(404, "");
        var api = new NativeApiClient(server.Url);

        // The module defaults to dtf here, and a 404 with an empty body gets a fixed not-found
        // message.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetProductionHistoryReviewAsync(999));

        Assert.Equal("Data tidak ditemukan.", ex.Message);
        Assert.Equal("/api/native/v1/production/history/spk/999?module=dtf", server.Last.Path);
    }

    [Fact]
    public async Task Bordir_design_is_done_a_machine_cell_saved_and_the_machine_finished()
    {
        using var server = new FakeServer()
            .Reply(200, "{}")
            .Reply(200, """{"spk":{"id":31,"invoice":"INV-0031"},"rows":[{"size":"L","target":12,"done":5,"remaining":7,"status":"partial"}],"actions":{"can_complete_mesin":false}}""")
            .Reply(200, "{}")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // reuse is the only field in the body.
        await api.CompleteBordirDesainAsync(501, reuse: true);
        Assert.Equal(("POST", "/api/native/v1/production/jobs/501/bordir/desain/done"), (server.Last.Method, server.Last.Path));
        Assert.Equal("""{"reuse":true}""", server.Last.Body);

        var work = await api.SaveSpkMesinCellAsync(31, "L", 5m, null, false);
        Assert.Equal(("PATCH", "/api/native/v1/production/spk/31/mesin"), (server.Last.Method, server.Last.Path));
        // Null and false arguments are left out, so only size and the increment 5 are sent. The
        // answer is the updated row, with done 5 and remaining 7.
        Assert.Equal("""{"size":"L","increment":5}""", server.Last.Body);
        Assert.Equal((5m, 7m), (Assert.Single(work.Rows).Done, work.Rows[0].Remaining));
        Assert.False(work.Actions.CanCompleteMesin);

        await api.SaveSpkMesinCellAsync(31, "L", null, null, true);
        // With no increment and mark_done true, the body holds only size and mark_done.
        Assert.Equal("""{"size":"L","mark_done":true}""", server.Last.Body);

        // Finishing the machine step posts on the SPK path, not the job's, and sends no body.
        await api.CompleteBordirMesinAsync(31);
        Assert.Equal(("POST", "/api/native/v1/production/spk/31/mesin/complete"), (server.Last.Method, server.Last.Path));
        Assert.Equal(string.Empty, server.Last.Body);
    }

    [Fact]
    public async Task Dtf_strip_print_run_is_done_and_an_spk_press_cell_saved_and_finished()
    {
        using var server = new FakeServer()
            .Reply(200, "{}")
            .Reply(200, """{"spk":{"id":40,"invoice":"INV-0040"},"rows":[{"size":"L","phase":"front","phase_label":"Depan","target":12,"done":12,"remaining":0,"status":"done"}],"actions":{"can_complete_press":true}}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // The run count is sent as runs_done on the strip's path.
        await api.CompleteStripCetakAsync(9, 3);
        Assert.Equal(("POST", "/api/native/v1/production/strips/9/cetak/complete"), (server.Last.Method, server.Last.Path));
        Assert.Equal("""{"runs_done":3}""", server.Last.Body);

        var work = await api.SaveSpkPressCellAsync(40, "L", "front", 12m);
        Assert.Equal(("PATCH", "/api/native/v1/production/spk/40/press"), (server.Last.Method, server.Last.Path));
        // The press cell sends a done field with size and phase, where the machine cell sent
        // increment.
        Assert.Equal("""{"size":"L","phase":"front","done":12}""", server.Last.Body);
        Assert.Equal(("Depan", "done"), (Assert.Single(work.Rows).PhaseLabel, work.Rows[0].Status));
        // The returned row is done and can_complete_press is true before the press is completed.
        Assert.True(work.Actions.CanCompletePress);

        await api.CompleteSpkPressAsync(40);
        Assert.Equal(("POST", "/api/native/v1/production/spk/40/press/complete"), (server.Last.Method, server.Last.Path));
        Assert.Equal(string.Empty, server.Last.Body);
    }
}
