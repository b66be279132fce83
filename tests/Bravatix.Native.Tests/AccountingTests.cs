/*
 * Tests NativeApiClient's accounting calls against a FakeServer that is given one reply per
 * expected call and records the last request's method, path, content type and body. The cases
 * cover the trial-balance query string, the multipart expense form with a culture-independent
 * amount, how refused or empty answers become exceptions, and the per-source payment inbox routes
 * with optional proof and note. A second class checks the static AccountingAmountPrivacy masking,
 * in a collection that runs alone.
 */
using System.Globalization;
using System.Net.Http;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>The ledger, expenses and the payment inbox, through the client as the accounting views call it.</summary>
public class AccountingTests
{
    /// <summary>
    /// Two replies are queued, one for each call to the trial balance.
    /// </summary>
    [Fact]
    public async Task Trial_balance_is_asked_for_the_period_and_read_as_json()
    {
        using var server = new FakeServer()
            .Reply(200, """{"from":"2026-12-01","to":"2026-12-31","total_debit":1500000,"total_credit":1500000,"rows":[{"code":"1-1000","name":"Kas","balance":1250000},{"code":"4-1000","name":"Penjualan","balance":-1250000}]}""")
            .Reply(200, """{"rows":[]}""");
        var api = new NativeApiClient(server.Url);

        var trial = await api.GetAccountingGlTrialBalanceAsync("2026-12-01", "2026-12-31");

        Assert.Equal("GET", server.Last.Method);
        // Both dates go into the query string exactly as given.
        Assert.Equal("/api/native/v1/accounting/gl/trial-balance?from=2026-12-01&to=2026-12-31", server.Last.Path);
        Assert.Equal(1500000, trial.GetProperty("total_debit").GetDouble());
        Assert.Equal(2, trial.GetProperty("rows").GetArrayLength());
        Assert.Equal("Kas", trial.GetProperty("rows")[0].GetProperty("name").GetString());

        // A null and a blank date both drop out, and with no parameters left the path has no query
        // part at all.
        await api.GetAccountingGlTrialBalanceAsync(null, " ");

        Assert.Equal("/api/native/v1/accounting/gl/trial-balance", server.Last.Path);
    }

    [Fact]
    public async Task Adding_an_expense_posts_a_form_with_an_invariant_amount()
    {
        using var server = new FakeServer()
            .Reply(201, """{"id":31,"expense_date":"2026-12-10","category":"operasional","description":"Bensin kurir","amount":125000.5,"payment_method":"cash"}""");
        var api = new NativeApiClient(server.Url);
        var culture = CultureInfo.CurrentCulture;
        // id-ID uses a comma as decimal separator, so the body checks below show the amount is
        // written the invariant way whatever the current culture is.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("id-ID");
        try
        {
            // The trailing nulls are optional fields; the body checks show reference_no, notes and
            // receipt are left out of the form when not given.
            var item = await api.CreateAccountingExpenseAsync("2026-12-10", "operasional", "Bensin kurir", 125000.5m, "cash", null, null, null);

            Assert.Equal("POST", server.Last.Method);
            Assert.Equal("/api/native/v1/accounting/expenses", server.Last.Path);
            Assert.StartsWith("multipart/form-data", server.Last.ContentType);
            var body = server.Last.Body;
            Assert.Contains("name=expense_date", body);
            Assert.Contains("name=category", body);
            Assert.Contains("Bensin kurir", body);
            Assert.Contains("125000.5", body);
            Assert.DoesNotContain("125000,5", body);
            Assert.Contains("name=payment_method", body);
            Assert.DoesNotContain("name=reference_no", body);
            Assert.DoesNotContain("name=notes", body);
            Assert.DoesNotContain("name=receipt", body);
            Assert.Equal(31, item.Id);
            Assert.Equal(125000.5m, item.Amount);
        }
        finally
        {
            // Restoring the culture keeps later code on this thread from running under id-ID.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task A_refused_or_empty_expense_answer_is_an_error()
    {
        // The first call, with amount 0, meets the 422; the second meets a 200 whose body is JSON
        // null.
        using var server = new FakeServer()
            .Reply(422, """{"errors":{"amount":["Nominal harus lebih dari 0."]}}""")
            .Reply(200, "null");
        var api = new NativeApiClient(server.Url);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(
            () => api.CreateAccountingExpenseAsync("2026-12-10", "operasional", "Bensin", 0m));
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(
            () => api.CreateAccountingExpenseAsync("2026-12-10", "operasional", "Bensin", 5000m));

        // A validation answer surfaces its first field error as the message, and a null body
        // becomes an InvalidOperationException with a fixed message.
        Assert.Equal("Nominal harus lebih dari 0.", refused.Message);
        Assert.Equal("Gagal mencatat pengeluaran.", empty.Message);
    }

    [Fact]
    public async Task Confirming_an_inbox_payment_goes_to_the_route_of_its_source_with_the_proof()
    {
        // A unique temp name keeps runs from sharing a file; the proof only has to exist and carry
        // a .png name.
        var proof = Path.Combine(Path.GetTempPath(), "bx-proof-" + Guid.NewGuid().ToString("N") + ".png");
        await File.WriteAllBytesAsync(proof, [0x89, 0x50, 0x4E, 0x47]);
        using var server = new FakeServer()
            .Reply(200, """{"ok":true,"message":"Pembayaran INV-12 dikonfirmasi.","item":{"id":12,"source":"pos","status_key":"PAID","can_confirm":false}}""")
            .Reply(200, """{"ok":true,"message":"Pesanan web dikonfirmasi."}""");
        var api = new NativeApiClient(server.Url);
        try
        {
            var pos = await api.ConfirmPaymentInboxAsync("pos", 12, null, proof);

            Assert.Equal("POST", server.Last.Method);
            // The "pos" source is sent on the sales route, while "website" below keeps its own
            // name in the path.
            Assert.Equal("/api/native/v1/payment-inbox/sales/12/confirm", server.Last.Path);
            Assert.StartsWith("multipart/form-data", server.Last.ContentType);
            Assert.Contains("name=proof", server.Last.Body);
            Assert.Contains(Path.GetFileName(proof), server.Last.Body);
            // The proof goes up as a file part named proof with its file name and an image/png
            // content type, and the null note adds no note field.
            Assert.Contains("Content-Type: image/png", server.Last.Body);
            Assert.DoesNotContain("name=note", server.Last.Body);
            Assert.True(pos.Ok);
            Assert.Equal("Pembayaran INV-12 dikonfirmasi.", pos.Message);
            // A status_key of PAID reads as a paid status.
            Assert.True(pos.Item!.IsPaidStatus);

            // A proof path that does not exist is left out without an error, while the note is
            // still sent.
            var web = await api.ConfirmPaymentInboxAsync("website", 7, "Transfer BCA", Path.Combine(Path.GetTempPath(), "missing.jpg"));

            Assert.Equal("/api/native/v1/payment-inbox/website/7/confirm", server.Last.Path);
            Assert.Contains("name=note", server.Last.Body);
            Assert.Contains("Transfer BCA", server.Last.Body);
            Assert.DoesNotContain("name=proof", server.Last.Body);
            Assert.Equal("Pesanan web dikonfirmasi.", web.Message);
        }
        finally
        {
            File.Delete(proof);
        }
    }

    [Fact]
    public async Task A_refused_confirmation_without_a_message_gives_the_status_text()
    {
        using var server = new FakeServer().Reply(403, "");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.ConfirmPaymentInboxAsync("pos", 12));

        // With no message in the body, the client falls back to a fixed text for 403 and keeps the
        // status code on the exception.
        Assert.Equal("Tidak punya akses.", ex.Message);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, ex.StatusCode);
    }
}

/// <summary>The masking switch is global, so these run alone, never beside another test that reads amounts.</summary>
[CollectionDefinition("Accounting amount privacy", DisableParallelization = true)]
public class AccountingAmountPrivacyCollection;

[Collection("Accounting amount privacy")]
public class AccountingAmountPrivacyTests
{
    [Fact]
    public void Masking_hides_money_but_keeps_percentages_counts_and_plain_words()
    {
        // Counts Changed events so the test can check how often the masking state is reported as
        // changed.
        var changes = 0;
        EventHandler onChange = (_, _) => changes++;
        // Starts from a known unmasked state, since the switch is shared.
        AccountingAmountPrivacy.IsMasked = false;
        AccountingAmountPrivacy.Changed += onChange;
        try
        {
            // Unmasked, Money formats rupiah with dot thousands and no decimals, rounding 2500.4
            // to 2.500; Text passes strings through and turns null into an empty string.
            Assert.Equal("Rp 1.234.000", AccountingAmountPrivacy.Money(1234000m));
            Assert.Equal("Rp 2.500", AccountingAmountPrivacy.Money(2500.4));
            Assert.Equal("Rp 1.234.000", AccountingAmountPrivacy.Text("Rp 1.234.000"));
            Assert.Equal("", AccountingAmountPrivacy.Text(null));

            // Toggle followed by setting IsMasked to true must raise exactly one Changed, as the
            // assert below expects.
            AccountingAmountPrivacy.Toggle();
            AccountingAmountPrivacy.IsMasked = true;

            Assert.Equal(1, changes);
            // Masked, money-looking text becomes Masked, whether it has "Rp", dot grouping or a
            // plain minus sign. A percentage, a count with a word, a bare year and plain words
            // stay as they are, and " — " comes back trimmed.
            Assert.Equal(AccountingAmountPrivacy.Masked, AccountingAmountPrivacy.Money(987654321m));
            Assert.Equal(AccountingAmountPrivacy.Masked, AccountingAmountPrivacy.Text("Rp 1.234.000"));
            Assert.Equal(AccountingAmountPrivacy.Masked, AccountingAmountPrivacy.Text("1.500.000"));
            Assert.Equal(AccountingAmountPrivacy.Masked, AccountingAmountPrivacy.Text("-15000"));
            Assert.Equal("12,5%", AccountingAmountPrivacy.Text("12,5%"));
            Assert.Equal("3 invoice", AccountingAmountPrivacy.Text("3 invoice"));
            Assert.Equal("2026", AccountingAmountPrivacy.Text("2026"));
            Assert.Equal("—", AccountingAmountPrivacy.Text(" — "));
            Assert.Equal("Belum ada data", AccountingAmountPrivacy.Text("Belum ada data"));

            // A second toggle unmasks and raises a second Changed.
            AccountingAmountPrivacy.Toggle();

            Assert.Equal(2, changes);
            Assert.Equal("Rp 0", AccountingAmountPrivacy.Money(0m));
        }
        finally
        {
            // Unsubscribing and resetting to unmasked leaves the shared switch as other tests
            // expect it.
            AccountingAmountPrivacy.Changed -= onChange;
            AccountingAmountPrivacy.IsMasked = false;
        }
    }
}
