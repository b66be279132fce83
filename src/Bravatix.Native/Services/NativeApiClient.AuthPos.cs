/*
 * Client for the server's native v1 HTTP API, covering login and session, admin approval tokens,
 * profile edits and point-of-sale catalog, customers, checkout, receipt printing and payments. One
 * HttpClient carries the base address and default headers, and SetToken places the bearer token on
 * it, so every call made after LoginAsync is authenticated. LoginAsync and GetMeAsync also set
 * CurrentUser, and LogoutAsync clears the token when the server accepts the logout. Most methods
 * send a request, pass the response to EnsureSuccessAsync and then read the body with
 * JsonOptions(). When the body is null, a method either throws InvalidOperationException or
 * returns an empty model, depending on the method. IsSessionAliveAsync and LogoutAsync skip
 * EnsureSuccessAsync and turn the status code into their own result.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>
    /// Single shared client for this instance; SetToken changes its default headers, so a token
    /// change affects every later request sent through it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the raw value passed to SetToken; IsSessionAliveAsync and LogoutAsync check it to skip
    /// the network call when no token is set.
    /// </summary>
    private string? _token;
    private bool _localAiKnown;
    private string _localAiUrl = "";

    /// <summary>The user of the current login or session check.</summary>
    public Models.UserPayload? CurrentUser { get; private set; }

    public NativeApiClient(string serverUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(5),
        };
        // Every request asks for JSON, since nearly all responses are read with ReadFromJsonAsync.
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BravatixNative/0.1.0");
    }

    /// <summary>
    /// A null, empty or whitespace token removes the Authorization header, but _token still keeps
    /// the value as passed; the whitespace checks elsewhere treat such a value as no token.
    /// </summary>
    public void SetToken(string? token)
    {
        _token = token;
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// The body adds the machine name as device_name and the fixed platform "desktop" to the
    /// credentials. The body is read only after EnsureSuccessAsync has handled the response. The
    /// token is then put on the client and CurrentUser is set, so the calls that follow are
    /// authenticated as this user.
    /// </summary>
    public async Task<Models.LoginResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/login", new
        {
            username,
            password,
            device_name = Environment.MachineName,
            platform = "desktop",
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A 2xx response whose body deserializes to null is treated as an error here, because
        // without a token the client is of no use.
        var result = await response.Content.ReadFromJsonAsync<Models.LoginResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons login kosong.");
        SetToken(result.Token);
        CurrentUser = result.User;
        return result;
    }

    /// <summary>true = sesi masih valid; false = sudah di-logout (sesi admin lain); null = tidak bisa dicek (jaringan/error).</summary>
    public async Task<bool?> IsSessionAliveAsync(CancellationToken cancellationToken = default)
    {
        // With no token the state is unknown rather than logged out, so callers do not mistake a
        // never-logged-in client for a remote logout.
        if (string.IsNullOrWhiteSpace(_token))
        {
            return null;
        }

        try
        {
            var response = await _http.GetAsync("api/native/v1/session/check", cancellationToken);
            // Only 401 means the session was ended. Any other failing status, such as 500 or 403,
            // gives null just like a network error.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return false;
            }

            // Any 2xx status counts as alive; the response body is not read.
            return response.IsSuccessStatusCode ? true : null;
        }
        catch
        {
            // Every exception ends here as null, including an OperationCanceledException raised
            // through cancellationToken, so cancelling a check never throws.
            return null;
        }
    }

    /// <summary>
    /// Refreshes CurrentUser from the server. It is the only call besides LoginAsync that writes
    /// CurrentUser.
    /// </summary>
    public async Task<Models.SessionResponse> GetMeAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/me", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var session = await response.Content.ReadFromJsonAsync<Models.SessionResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons sesi kosong.");
        CurrentUser = session.User;
        return session;
    }

    /// <summary>
    /// A null body returns an empty AdminApprovalTokenResponse instead of throwing, unlike the
    /// login and session calls.
    /// </summary>
    public async Task<Models.AdminApprovalTokenResponse> GetAdminApprovalTokenAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/admin/approval-token", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<Models.AdminApprovalTokenResponse>(JsonOptions(), cancellationToken)
            ?? new Models.AdminApprovalTokenResponse();
    }

    /// <summary>
    /// POST with no body; the server-side endpoint issues the new token, and a null response body
    /// falls back to an empty model.
    /// </summary>
    public async Task<Models.AdminApprovalTokenResponse> RegenerateAdminApprovalTokenAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync("api/native/v1/admin/approval-token/regenerate", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<Models.AdminApprovalTokenResponse>(JsonOptions(), cancellationToken)
            ?? new Models.AdminApprovalTokenResponse();
    }

    /// <summary>
    /// Nothing is returned; the outcome is whatever EnsureSuccessAsync does with the response
    /// status.
    /// </summary>
    public async Task ValidateApprovalTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/admin/approval-token/validate", new { token }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <returns>ID token satu kali pakai dari Admin Approval Token Web.</returns>
    public async Task<string> ConsumePriceOverrideTokenAsync(
        string token,
        int? productId,
        int? variantId,
        decimal unitPrice,
        string lineName,
        decimal? previousUnitPrice = null,
        CancellationToken cancellationToken = default)
    {
        // Null productId, variantId or previousUnitPrice go out as JSON null fields. The request
        // is serialized with PostAsJsonAsync's default options, not JsonOptions(), so the
        // snake_case member names written here are the wire names.
        var response = await _http.PostAsJsonAsync("api/native/v1/admin/approval-token/consume-price-override", new
        {
            token,
            product_id = productId,
            variant_id = variantId,
            unit_price = unitPrice,
            previous_unit_price = previousUnitPrice,
            line_name = lineName,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var result = await response.Content.ReadFromJsonAsync<Models.PriceOverrideGrantResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons token harga kosong.");
        // The server can answer 2xx without a grant id; that is turned into an exception carrying
        // the server's message, or a fixed fallback when the message is null.
        if (string.IsNullOrWhiteSpace(result.GrantId))
        {
            throw new InvalidOperationException(result.Message ?? "Gagal memakai token ubah harga.");
        }

        return result.GrantId;
    }

    /// <summary>Konsumsi token diskon manual yang dibuat lewat halaman transaksi Web; returns grant_id.</summary>
    public async Task<string> ConsumeManualDiscountTokenAsync(
        string token,
        decimal discountAmount,
        string? note = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the same grant model as the price override, so the same empty-GrantId check
        // follows.
        var response = await _http.PostAsJsonAsync("api/native/v1/admin/approval-token/consume-manual-discount", new
        {
            token,
            discount_amount = discountAmount,
            note,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var result = await response.Content.ReadFromJsonAsync<Models.PriceOverrideGrantResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons token diskon kosong.");
        // A whitespace-only GrantId is also rejected, so callers always receive a non-blank id.
        if (string.IsNullOrWhiteSpace(result.GrantId))
        {
            throw new InvalidOperationException(result.Message ?? "Gagal memakai token diskon manual.");
        }

        return result.GrantId;
    }

    /// <summary>
    /// A blank email is sent as null and any other email is trimmed; fullName and username are sent
    /// untrimmed. The returned user is not copied into CurrentUser, so callers must update it
    /// themselves if needed.
    /// </summary>
    public async Task<Models.UserPayload> UpdateProfileAsync(string fullName, string username, string? email, CancellationToken cancellationToken = default)
    {
        var response = await _http.PutAsJsonAsync("api/native/v1/profile", new
        {
            full_name = fullName,
            username,
            email = string.IsNullOrWhiteSpace(email) ? null : email.Trim()
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.ProfileUpdateResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons profil kosong.");
        return result.User;
    }

    /// <summary>
    /// Sends the file under the multipart field "avatar" to the avatar endpoint.
    /// </summary>
    public Task<Models.UserPayload> UploadProfileAvatarAsync(string filePath, CancellationToken cancellationToken = default)
        => UploadProfileImageAsync(filePath, "avatar", "api/native/v1/profile/avatar", "Respons avatar kosong.", cancellationToken);

    /// <summary>
    /// Same upload path as the avatar, with field "banner" and the banner endpoint.
    /// </summary>
    public Task<Models.UserPayload> UploadProfileBannerAsync(string filePath, CancellationToken cancellationToken = default)
        => UploadProfileImageAsync(filePath, "banner", "api/native/v1/profile/banner", "Respons banner kosong.", cancellationToken);

    private async Task<Models.UserPayload> UploadProfileImageAsync(
        string filePath,
        string fieldName,
        string endpoint,
        string emptyMessage,
        CancellationToken cancellationToken)
    {
        // Checking for the file before opening it gives a single InvalidOperationException for
        // both a blank path and a missing file, instead of an exception from File.OpenRead.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new InvalidOperationException("File gambar tidak ditemukan.");
        }

        // Disposing the multipart content also disposes the StreamContent added to it. Both it and
        // the file stream stay open until the method returns, after the response has been read.
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        var fileContent = new StreamContent(stream);
        // The MIME type comes only from the lowercased extension. ".PNG" gives image/png, while
        // ".bmp" or a path with no extension falls through to image/jpeg.
        var contentType = Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The part is named by fieldName and carries the original file name, without its
        // directory.
        content.Add(fileContent, fieldName, Path.GetFileName(filePath));

        var response = await _http.PostAsync(endpoint, content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.ProfileUpdateResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException(emptyMessage);
        // As with UpdateProfileAsync, CurrentUser is left unchanged.
        return result.User;
    }

    /// <summary>
    /// Confirmation matching is not checked here; all three values go to the server as given.
    /// </summary>
    public async Task UpdatePasswordAsync(string currentPassword, string password, string passwordConfirmation, CancellationToken cancellationToken = default)
    {
        var response = await _http.PutAsJsonAsync("api/native/v1/profile/password", new
        {
            current_password = currentPassword,
            password,
            password_confirmation = passwordConfirmation
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// When currentPassword or currentPin is omitted it is sent as JSON null rather than left out
    /// of the body.
    /// </summary>
    public async Task UpdateWorkPinAsync(string pin, string pinConfirmation, string? currentPassword = null, string? currentPin = null, CancellationToken cancellationToken = default)
    {
        var response = await _http.PutAsJsonAsync("api/native/v1/profile/work-pin", new
        {
            work_pin = pin,
            work_pin_confirmation = pinConfirmation,
            current_password = currentPassword,
            current_work_pin = currentPin,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<Models.ProfileActivityResponse> GetProfileActivityAsync(string period = "today", string? from = null, string? to = null, CancellationToken cancellationToken = default)
    {
        // period is always sent and must not be null, since Uri.EscapeDataString throws on null.
        // from and to are added only when non-blank and, unlike in GetSalesDashboardAsync, are not
        // trimmed.
        var suffix = $"period={Uri.EscapeDataString(period)}";
        if (!string.IsNullOrWhiteSpace(from))
        {
            suffix += $"&from={Uri.EscapeDataString(from)}";
        }

        if (!string.IsNullOrWhiteSpace(to))
        {
            suffix += $"&to={Uri.EscapeDataString(to)}";
        }

        var response = await _http.GetAsync($"api/native/v1/profile/activity?{suffix}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.ProfileActivityResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons aktivitas kosong.");
    }

    /// <summary>
    /// Without a token there is nothing to end on the server, so no request is made.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_token))
        {
            return;
        }
        var response = await _http.PostAsync("api/native/v1/logout", null, cancellationToken);
        // The token is cleared only on a 2xx response. A failed logout keeps the token and raises
        // nothing because EnsureSuccessAsync is not called. CurrentUser is left as it was in both
        // cases.
        if (response.IsSuccessStatusCode)
        {
            SetToken(null);
        }
    }

    /// <summary>
    /// Builds the query only from parameters that differ from what is omitted. A blank period,
    /// blank dates, userId of null or at most 0, and topLimit of exactly 10 are all left out.
    /// </summary>
    public async Task<Models.SalesDashboardResponse> GetSalesDashboardAsync(
        string period = "month",
        string? from = null,
        string? to = null,
        int? userId = null,
        int topLimit = 10,
        CancellationToken cancellationToken = default)
    {
        var queryParameters = new List<string>();
        if (!string.IsNullOrWhiteSpace(period))
        {
            queryParameters.Add($"period={Uri.EscapeDataString(period.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(from))
        {
            queryParameters.Add($"from={Uri.EscapeDataString(from.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(to))
        {
            queryParameters.Add($"to={Uri.EscapeDataString(to.Trim())}");
        }

        if (userId.HasValue && userId.Value > 0)
        {
            queryParameters.Add($"user_id={userId.Value}");
        }

        // Only a non-default limit is sent, clamped to 1..100. For example 250 is sent as 100, and
        // 0 or -5 as 1.
        if (topLimit != 10)
        {
            queryParameters.Add($"top_limit={Math.Clamp(topLimit, 1, 100)}");
        }

        // With no parameters the path gets no "?" at all, e.g. just
        // "api/native/v1/pos/sales-dashboard".
        var suffix = queryParameters.Count == 0 ? string.Empty : "?" + string.Join("&", queryParameters);
        var response = await _http.GetAsync($"api/native/v1/pos/sales-dashboard{suffix}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body yields an empty dashboard model rather than an exception.
        return await response.Content.ReadFromJsonAsync<Models.SalesDashboardResponse>(JsonOptions(), cancellationToken)
            ?? new Models.SalesDashboardResponse();
    }

    /// <summary>
    /// type is always the first query parameter and must not be null. search and jasaGroup are
    /// escaped but not trimmed, categoryId is sent only when positive, and favoritesOnly adds
    /// "favorites_only=1" only when true.
    /// </summary>
    public async Task<Models.PosCatalogResponse> GetPosCatalogAsync(string type, string? search = null, int? categoryId = null, string? jasaGroup = null, bool favoritesOnly = false, CancellationToken cancellationToken = default)
    {
        var query = new List<string> { $"type={Uri.EscapeDataString(type)}" };
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add($"search={Uri.EscapeDataString(search)}");
        }

        if (categoryId.HasValue && categoryId.Value > 0)
        {
            query.Add($"category_id={categoryId.Value}");
        }

        if (!string.IsNullOrWhiteSpace(jasaGroup))
        {
            query.Add($"jasa_group={Uri.EscapeDataString(jasaGroup)}");
        }

        if (favoritesOnly)
        {
            query.Add("favorites_only=1");
        }

        // The query list always holds at least the type entry, so the "?" is never followed by an
        // empty string.
        var response = await _http.GetAsync($"api/native/v1/pos/catalog?{string.Join('&', query)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosCatalogResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Katalog POS kosong.");
    }

    /// <summary>
    /// productId goes straight into the path; the response model reports the resulting favorite
    /// state.
    /// </summary>
    public async Task<Models.PosFavoriteToggleResponse> TogglePosFavoriteAsync(int productId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/pos/favorites/{productId}", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosFavoriteToggleResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Gagal mengubah favorit.");
    }

    public async Task<Models.PosFiltersResponse> GetPosFiltersAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/filters", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosFiltersResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Filter POS kosong.");
    }

    /// <summary>
    /// Unlike the filter and payment-method calls on either side, a null body here gives an empty
    /// model instead of throwing.
    /// </summary>
    public async Task<Models.PosSizeChartsResponse> GetPosSizeChartsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/size-charts", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosSizeChartsResponse>(JsonOptions(), cancellationToken)
            ?? new Models.PosSizeChartsResponse();
    }

    public async Task<Models.PosPaymentMethodsResponse> GetPosPaymentMethodsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/payment-methods", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosPaymentMethodsResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Metode bayar POS kosong.");
    }

    /// <summary>
    /// The query is escaped but sent even when empty ("q="). A null body becomes an empty response,
    /// and its Customers list is returned.
    /// </summary>
    public async Task<List<Models.PosCustomer>> SearchPosCustomersAsync(string query, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/pos/customers?q={Uri.EscapeDataString(query)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.PosCustomersResponse>(JsonOptions(), cancellationToken)
            ?? new Models.PosCustomersResponse();
        return result.Customers;
    }

    /// <summary>
    /// A null name or email is sent as JSON null; phone and tier are passed through unchanged.
    /// </summary>
    public async Task<Models.PosCustomer> CreatePosCustomerAsync(
        string? name,
        string phone,
        string? email,
        string tier,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/customers", new
        {
            name,
            phone,
            email,
            tier,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.PosCustomerResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Gagal daftar member.");
        return result.Customer;
    }

    /// <summary>
    /// Returns the customer the server reports for the phone number; a null body throws.
    /// </summary>
    public async Task<Models.PosCustomer> EnsurePosCustomerByPhoneAsync(
        string phone,
        string? name = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/customers/ensure-phone", new
        {
            phone,
            name,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.PosCustomerResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Gagal menyimpan nomor HP.");
        return result.Customer;
    }

    public async Task<Models.PosCustomer> UpdatePosCustomerPhoneAsync(
        int customerId,
        string phone,
        string? name = null,
        CancellationToken cancellationToken = default)
    {
        // The body's shape depends on name. A blank name leaves the key out entirely instead of
        // sending null, so "  " produces a body with only phone.
        object body = string.IsNullOrWhiteSpace(name)
            ? new { phone }
            : new { phone, name };
        var response = await _http.PutAsJsonAsync($"api/native/v1/pos/customers/{customerId}", body, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.PosCustomerResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Gagal update nomor WhatsApp.");
        return result.Customer;
    }

    /// <summary>
    /// Two fallbacks apply: a null body and a body with a null Store both end as a new
    /// PosReceiptStore, so callers never get null.
    /// </summary>
    public async Task<Models.PosReceiptStore> GetPosReceiptSettingsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/receipt-settings", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.PosReceiptSettingsResponse>(JsonOptions(), cancellationToken)
            ?? new Models.PosReceiptSettingsResponse();
        return result.Store ?? new Models.PosReceiptStore();
    }

    /// <summary>
    /// The request object is serialized with the default options, not JsonOptions(), and only the
    /// Sale part of the response is returned.
    /// </summary>
    public async Task<Models.PosReceipt> CheckoutPosAsync(Models.PosCheckoutRequest request, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/checkout", request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<Models.PosCheckoutResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons checkout kosong.");
        return result.Sale;
    }

    /// <summary>
    /// 404 is handled before EnsureSuccessAsync and returns null; any other status goes through it,
    /// and a success returns the raw bytes.
    /// </summary>
    public async Task<byte[]?> DownloadSuketAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/suket", cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>Catat log cetak nota cashier di Web; returns pos_activity_log id.</summary>
    public async Task<int> AuthorizePosNotaPrintAsync(
        string invoiceNumber,
        string customerName,
        decimal subtotal,
        decimal discount,
        decimal total,
        IReadOnlyList<Models.PosNotaPrintItemPayload> items,
        string? approvalToken = null,
        int? draftId = null,
        CancellationToken cancellationToken = default)
    {
        // approvalToken is trimmed, and a blank one is sent as null. draftId is sent only when
        // positive, so 0 or -3 become null, and null stays null.
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/authorize-nota-print", new
        {
            approval_token = string.IsNullOrWhiteSpace(approvalToken) ? null : approvalToken.Trim(),
            draft_id = draftId is > 0 ? draftId : null,
            invoice_number = invoiceNumber,
            customer_name = customerName,
            subtotal,
            discount,
            total,
            items,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The body is parsed as a raw JSON document instead of a model. A missing log_id gives 0,
        // while a log_id that is not an integer number makes GetInt32 throw.
        using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return doc.RootElement.TryGetProperty("log_id", out var idEl) ? idEl.GetInt32() : 0;
    }

    public async Task ReleasePosNotaLockAsync(
        string? approvalToken = null,
        int? draftId = null,
        CancellationToken cancellationToken = default)
    {
        // Normalizes the token and draft id exactly as AuthorizePosNotaPrintAsync does, so both
        // calls name the same lock.
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/release-nota-lock", new
        {
            approval_token = string.IsNullOrWhiteSpace(approvalToken) ? null : approvalToken.Trim(),
            draft_id = draftId is > 0 ? draftId : null,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Optional customer details are sent as JSON null when omitted; the amount is passed
    /// unchanged.
    /// </summary>
    public async Task<Models.PosQrisResponse> CreatePosQrisAsync(decimal amount, string? customerName = null, string? customerPhone = null, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/qris", new
        {
            amount,
            customer_name = customerName,
            customer_phone = customerPhone,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosQrisResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons QRIS kosong.");
    }

    /// <summary>
    /// The virtual-account request reuses the QRIS response model and sends channel as given.
    /// </summary>
    public async Task<Models.PosQrisResponse> CreatePosVaAsync(decimal amount, string channel, string? customerName = null, string? customerPhone = null, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/va", new
        {
            amount,
            channel,
            customer_name = customerName,
            customer_phone = customerPhone,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosQrisResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons VA kosong.");
    }

    /// <summary>
    /// A null body falls back to an empty transfer-info model.
    /// </summary>
    public async Task<Models.PosTransferInfoResponse> GetPosTransferInfoAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/transfer-info", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosTransferInfoResponse>(JsonOptions(), cancellationToken)
            ?? new Models.PosTransferInfoResponse();
    }

    /// <summary>
    /// A null body does not throw; it returns a result with Ok false and a message, so callers can
    /// read the outcome from the result alone.
    /// </summary>
    public async Task<Models.PosQrisSendResult> SendPosQrisWhatsAppAsync(string phone, decimal? amount = null, string? invoice = null, string? customerName = null, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/qris/send-whatsapp", new
        {
            phone,
            amount,
            invoice,
            customer_name = customerName,
        }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosQrisSendResult>(JsonOptions(), cancellationToken)
            ?? new Models.PosQrisSendResult { Ok = false, Message = "Respons kirim QRIS kosong." };
    }

    /// <summary>
    /// orderId is escaped as one path segment, so a value such as "A/B" becomes "A%2FB" and cannot
    /// add path levels; it must not be null.
    /// </summary>
    public async Task<Models.PosQrisResponse> GetPosQrisStatusAsync(string orderId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/pos/qris/{Uri.EscapeDataString(orderId)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Models.PosQrisResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Status pembayaran kosong.");
    }
}
