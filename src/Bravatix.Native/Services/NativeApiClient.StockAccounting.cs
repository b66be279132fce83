/*
 * Wraps the desktop client's calls to the native logistics and accounting HTTP endpoints. These
 * cover purchase order approval and receipt, opname sessions, stock items and adjustments,
 * transfers between branches, branch upkeep, goods receipts, expenses, reports, receivables,
 * payables and the balance sheet. Apart from the PDF download, which hands off to
 * DownloadPdfAsync, each method builds a relative path, sends it through the shared _http client
 * and awaits EnsureSuccessAsync before reading the body with JsonOptions(). Wrapper reads fall
 * back to a new empty response on a null body, and list reads unwrap Items to an empty list. Calls
 * that create or fetch one entity throw InvalidOperationException when the body or its inner
 * object is null.
 */
using System.Net.Http.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Native desktop clients for PO execution, accounting summary, and stock take.
/// </summary>
public sealed partial class NativeApiClient
{
    /// <summary>
    /// Approves a purchase order, optionally with per-line data. When items is null or has zero
    /// entries, the POST carries no body at all rather than an empty Items list. With at least one
    /// entry, the lines are copied into a PurchaseOrderApproveRequest by ToList. Both branches hit
    /// the same path, so items alone decides which request shape is sent.
    /// </summary>
    public async Task ApprovePurchaseOrderAsync(
        int poId,
        IReadOnlyList<PurchaseOrderApproveLineRequest>? items = null,
        CancellationToken cancellationToken = default)
    {
        var response = items is { Count: > 0 }
            ? await _http.PostAsJsonAsync(
                $"api/native/v1/logistics/admin/purchase-orders/{poId}/approve",
                new PurchaseOrderApproveRequest { Items = items.ToList() },
                cancellationToken)
            : await _http.PostAsync(
                $"api/native/v1/logistics/admin/purchase-orders/{poId}/approve",
                null,
                cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Posts a received quantity for one purchase order item, addressed by the item id rather than
    /// the order id. The anonymous object supplies the JSON key qty, and the value goes out as
    /// given, with no check here for zero or negative amounts.
    /// </summary>
    public async Task ReceivePurchaseOrderItemAsync(int itemId, decimal qty, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/purchase-orders/items/{itemId}/receive",
            new { qty },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Lists opname sessions. If the body deserializes to null, a fresh OpnameListResponse is
    /// returned instead, so this method does not hand back null.
    /// </summary>
    public async Task<OpnameListResponse> GetOpnameSessionsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/admin/opname", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<OpnameListResponse>(JsonOptions(), cancellationToken)
               ?? new OpnameListResponse();
    }

    /// <summary>
    /// Fetches one session. Unlike the list call, a null wrapper or a wrapper whose Session is null
    /// raises InvalidOperationException instead of yielding an empty object. Callers therefore get
    /// either a populated detail or an exception.
    /// </summary>
    public async Task<OpnameSessionDetailDto> GetOpnameSessionAsync(int sessionId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/logistics/admin/opname/{sessionId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<OpnameShowResponse>(JsonOptions(), cancellationToken);
        if (wrap?.Session is null)
        {
            throw new InvalidOperationException("Detail opname kosong.");
        }
        return wrap.Session;
    }

    /// <summary>
    /// Opens a session and returns its detail from the same OpnameShowResponse wrapper that
    /// GetOpnameSessionAsync reads. The notes member is always part of the anonymous object, so it
    /// is serialized even when null.
    /// </summary>
    public async Task<OpnameSessionDetailDto> OpenOpnameSessionAsync(
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/opname",
            new { notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<OpnameShowResponse>(JsonOptions(), cancellationToken);
        return wrap?.Session ?? throw new InvalidOperationException("Buka opname gagal.");
    }

    /// <summary>
    /// Adds an entry to a session, sending itemType under the key type and itemId under item_id,
    /// the same pair AdjustStockAsync sends. countedQty is optional and is sent as counted_qty null
    /// when omitted. UpdateOpnameItemAsync later sets that count through its own path.
    /// </summary>
    public async Task AddOpnameItemAsync(
        int sessionId,
        string itemType,
        int itemId,
        decimal? countedQty = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/opname/{sessionId}/items",
            new { type = itemType, item_id = itemId, counted_qty = countedQty },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// PATCHes only counted_qty. The path carries the item id with no session id, so the id given
    /// here must be the one the opname items path expects.
    /// </summary>
    public async Task UpdateOpnameItemAsync(int itemId, decimal countedQty, CancellationToken cancellationToken = default)
    {
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/logistics/admin/opname/items/{itemId}",
            new { counted_qty = countedQty },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Closing is a bodyless POST to the session's close path, and only the status outcome matters.
    /// </summary>
    public async Task CloseOpnameSessionAsync(int sessionId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/admin/opname/{sessionId}/close",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Removes the session with HTTP DELETE; nothing is read from the response.
    /// </summary>
    public async Task DeleteOpnameSessionAsync(int sessionId, CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/native/v1/logistics/admin/opname/{sessionId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// A null, empty or whitespace-only q sends the request with no q parameter. Any other value is
    /// escaped untrimmed, so "cat 5" becomes ?q=cat%205. A null wrapper and a null Items both give
    /// an empty list.
    /// </summary>
    public async Task<List<StockItemDto>> SearchStockItemsAsync(string? q = null, CancellationToken cancellationToken = default)
    {
        var path = string.IsNullOrWhiteSpace(q)
            ? ""
            : "?q=" + Uri.EscapeDataString(q);
        var response = await _http.GetAsync("api/native/v1/logistics/admin/stock-items" + path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<StockItemListResponse>(JsonOptions(), cancellationToken);
        return wrap?.Items ?? [];
    }

    public async Task AdjustStockAsync(
        string itemType,
        int itemId,
        decimal physicalQty,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/stock-adjustments",
            new
            {
                type = itemType,
                item_id = itemId,
                physical_qty = physicalQty,
                reason,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Blank status sends no parameter. Any other value is escaped unchanged, including surrounding
    /// spaces. A null body becomes an empty StockTransferListResponse.
    /// </summary>
    public async Task<StockTransferListResponse> GetStockTransfersAsync(
        string? status = null,
        CancellationToken cancellationToken = default)
    {
        var path = string.IsNullOrWhiteSpace(status)
            ? ""
            : "?status=" + Uri.EscapeDataString(status);
        var response = await _http.GetAsync("api/native/v1/logistics/admin/stock-transfers" + path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StockTransferListResponse>(JsonOptions(), cancellationToken)
               ?? new StockTransferListResponse();
    }

    /// <summary>
    /// q must not be null, because Uri.EscapeDataString throws ArgumentNullException for null. An
    /// empty q still sends q= with no value. branchId is written as a plain integer, so zero or
    /// negative ids pass through unchanged.
    /// </summary>
    public async Task<List<StockTransferSearchItem>> SearchStockTransferProductsAsync(
        int branchId,
        string q,
        CancellationToken cancellationToken = default)
    {
        var path = $"api/native/v1/logistics/admin/stock-transfers/search?branch_id={branchId}&q={Uri.EscapeDataString(q)}";
        var response = await _http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<StockTransferSearchResponse>(JsonOptions(), cancellationToken);
        return wrap?.Items ?? [];
    }

    /// <summary>
    /// Reads the transfer filter data; a null body becomes an empty StockTransferFiltersResponse.
    /// </summary>
    public async Task<StockTransferFiltersResponse> GetStockTransferFiltersAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/admin/stock-transfers/filters", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StockTransferFiltersResponse>(JsonOptions(), cancellationToken)
               ?? new StockTransferFiltersResponse();
    }

    /// <summary>
    /// Browse katalog produk/jasa untuk form transfer antar gudang (limit ringan; gunakan search untuk katalog besar).
    /// </summary>
    public async Task<StockTransferProductsResponse> BrowseStockTransferProductsAsync(
        int branchId,
        string? q = null,
        int page = 1,
        int perPage = 24,
        bool inStockOnly = false,
        string type = "produk",
        int? categoryId = null,
        string? jasaGroup = null,
        CancellationToken cancellationToken = default)
    {
        // Any type that is not a case-insensitive match for "jasa" collapses to "produk". So
        // "JASA" sends jasa, while "x" or an empty string browses produk without any error.
        var normalizedType = string.Equals(type, "jasa", StringComparison.OrdinalIgnoreCase) ? "jasa" : "produk";
        // These five parameters are always sent. page is raised to at least 1, and perPage is
        // clamped into 1..60, so page 0 becomes 1, perPage 100 becomes 60 and perPage 0 becomes 1.
        // With branchId 3 and every default, the list joins to
        // branch_id=3&page=1&per_page=24&in_stock_only=0&type=produk.
        var query = new List<string>
        {
            $"branch_id={branchId}",
            $"page={Math.Max(1, page)}",
            $"per_page={Math.Clamp(perPage, 1, 60)}",
            "in_stock_only=" + (inStockOnly ? "1" : "0"),
            "type=" + normalizedType,
        };
        // q is trimmed before escaping, so "  abc " is sent as q=abc. A whitespace-only q adds
        // nothing.
        if (!string.IsNullOrWhiteSpace(q))
        {
            query.Add("q=" + Uri.EscapeDataString(q.Trim()));
        }
        // The pattern is > 0 matches only a non-null positive id; null, 0 and negative values add
        // no category filter.
        if (categoryId is > 0)
        {
            query.Add($"category_id={categoryId.Value}");
        }
        // jasaGroup is trimmed and escaped like q. It is added whatever the normalized type is, so
        // it is also sent when browsing produk.
        if (!string.IsNullOrWhiteSpace(jasaGroup))
        {
            query.Add("jasa_group=" + Uri.EscapeDataString(jasaGroup.Trim()));
        }

        // The ? is appended unconditionally, which is safe because the fixed parameters keep the
        // joined list from ever being empty.
        var path = "api/native/v1/logistics/admin/stock-transfers/products?" + string.Join("&", query);
        var response = await _http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StockTransferProductsResponse>(JsonOptions(), cancellationToken)
               ?? new StockTransferProductsResponse();
    }

    /// <summary>
    /// Creates a transfer between two branches. items is typed as object, so each element is
    /// serialized by its runtime type and the caller's objects decide the JSON shape of every line.
    /// Two separate exceptions distinguish a null response body from a body whose Transfer is null.
    /// </summary>
    public async Task<StockTransferDto> CreateStockTransferAsync(
        int fromBranchId,
        int toBranchId,
        IReadOnlyList<object> items,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/stock-transfers",
            new { from_branch_id = fromBranchId, to_branch_id = toBranchId, notes, items },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<StockTransferCreateResponse>(JsonOptions(), cancellationToken);
        return (wrap ?? throw new InvalidOperationException("Respons transfer kosong.")).Transfer
               ?? throw new InvalidOperationException("Transfer gagal.");
    }

    /// <summary>
    /// includeInactive adds all=1; otherwise no query string is sent. A null wrapper or null Items
    /// gives an empty list.
    /// </summary>
    public async Task<List<StockBranchDto>> GetStockBranchesAsync(
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        var query = includeInactive ? "?all=1" : "";
        var response = await _http.GetAsync("api/native/v1/logistics/admin/stock-branches" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<StockBranchListResponse>(JsonOptions(), cancellationToken);
        return wrap?.Items ?? [];
    }

    /// <summary>
    /// Creates a branch from code, name and an optional address, sending address as null when
    /// omitted. It returns the Branch from StockBranchMutationResponse, the wrapper that update and
    /// deactivate also read, and throws when the body or Branch is null.
    /// </summary>
    public async Task<StockBranchDto> CreateStockBranchAsync(
        string code,
        string name,
        string? address = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/stock-branches",
            new { code, name, address },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<StockBranchMutationResponse>(JsonOptions(), cancellationToken);
        return (wrap ?? throw new InvalidOperationException("Respons gudang kosong.")).Branch
               ?? throw new InvalidOperationException("Gagal menambah gudang.");
    }

    /// <summary>
    /// Builds the PATCH body from a dictionary, so only supplied fields appear. A null argument
    /// leaves its key out rather than sending null, which means this method cannot set address to
    /// null. An empty string is not null and is sent as given. Passing only isActive false sends
    /// {"is_active":false}, and with every argument null the body is an empty JSON object.
    /// </summary>
    public async Task<StockBranchDto> UpdateStockBranchAsync(
        int branchId,
        string? code = null,
        string? name = null,
        string? address = null,
        bool? isActive = null,
        CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object?>();
        if (code is not null) body["code"] = code;
        if (name is not null) body["name"] = name;
        if (address is not null) body["address"] = address;
        if (isActive.HasValue) body["is_active"] = isActive.Value;

        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/logistics/admin/stock-branches/{branchId}",
            body,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<StockBranchMutationResponse>(JsonOptions(), cancellationToken);
        return (wrap ?? throw new InvalidOperationException("Respons gudang kosong.")).Branch
               ?? throw new InvalidOperationException("Gagal memperbarui gudang.");
    }

    /// <summary>
    /// Sends DELETE for the branch and returns the Branch object read from the response body. It
    /// throws when the body or Branch is null.
    /// </summary>
    public async Task<StockBranchDto> DeactivateStockBranchAsync(int branchId, CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/native/v1/logistics/admin/stock-branches/{branchId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var wrap = await response.Content.ReadFromJsonAsync<StockBranchMutationResponse>(JsonOptions(), cancellationToken);
        return (wrap ?? throw new InvalidOperationException("Respons gudang kosong.")).Branch
               ?? throw new InvalidOperationException("Gagal menonaktifkan gudang.");
    }

    /// <summary>
    /// Records a goods receipt against a purchase order item. Optional strings are sent even when
    /// null, and receiveAs defaults to "restock". ReceiveGoodsIssueAsync posts the same fields to
    /// the same path plus issue_kind, so that key is what sets the two calls apart in the request.
    /// </summary>
    public async Task ReceiveGoodsDirectAsync(
        int purchaseOrderItemId,
        decimal quantity,
        string? notes = null,
        string? invoiceNo = null,
        string? supplierName = null,
        string receiveAs = "restock",
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/goods-receipts",
            new
            {
                purchase_order_item_id = purchaseOrderItemId,
                quantity,
                notes,
                invoice_no = invoiceNo,
                supplier_name = supplierName,
                receive_as = receiveAs,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Same request as ReceiveGoodsDirectAsync, with the required issueKind added under issue_kind.
    /// </summary>
    public async Task ReceiveGoodsIssueAsync(
        int purchaseOrderItemId,
        decimal quantity,
        string issueKind,
        string? notes = null,
        string? invoiceNo = null,
        string? supplierName = null,
        string receiveAs = "restock",
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/goods-receipts",
            new
            {
                purchase_order_item_id = purchaseOrderItemId,
                quantity,
                issue_kind = issueKind,
                notes,
                invoice_no = invoiceNo,
                supplier_name = supplierName,
                receive_as = receiveAs,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Penerimaan dokumen faktur saja — stok tidak berubah (keputusan manajemen lanjut).
    /// </summary>
    public async Task ReceiveSalesPoOnlyAsync(
        int salesPurchaseOrderId,
        string invoiceNo,
        string? supplierName = null,
        string? notes = null,
        int? salesPurchaseOrderItemId = null,
        decimal? quantity = null,
        string? issueKind = null,
        CancellationToken cancellationToken = default)
    {
        // Posts to the same goods-receipts path, but keyed by sales_purchase_order_id instead of
        // purchase_order_item_id and with no receive_as. The item id, quantity and issue kind go
        // out as null when not given, so a call may carry only the order id and invoice number.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/goods-receipts",
            new
            {
                sales_purchase_order_id = salesPurchaseOrderId,
                sales_purchase_order_item_id = salesPurchaseOrderItemId,
                quantity,
                invoice_no = invoiceNo,
                supplier_name = supplierName,
                notes,
                issue_kind = issueKind,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Reads the accounting summary; a null body yields an empty AccountingSummaryResponse.
    /// </summary>
    public async Task<AccountingSummaryResponse> GetAccountingSummaryAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/accounting/summary", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingSummaryResponse>(JsonOptions(), cancellationToken)
               ?? new AccountingSummaryResponse();
    }

    /// <summary>
    /// Every filter is optional. from and to are trimmed, then escaped, and userId is added only
    /// when positive. With no filters, the suffix is empty and no ? is appended; with only userId
    /// 7, the path ends in ?user_id=7.
    /// </summary>
    public async Task<AccountingComplimentResponse> GetAccountingComplimentsAsync(
        string? from = null,
        string? to = null,
        int? userId = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(from))
        {
            query.Add("from=" + Uri.EscapeDataString(from.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            query.Add("to=" + Uri.EscapeDataString(to.Trim()));
        }
        if (userId is > 0)
        {
            query.Add("user_id=" + userId.Value);
        }
        var suffix = query.Count == 0 ? string.Empty : "?" + string.Join("&", query);
        var response = await _http.GetAsync("api/native/v1/accounting/compliments" + suffix, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingComplimentResponse>(JsonOptions(), cancellationToken)
               ?? new AccountingComplimentResponse();
    }

    /// <summary>
    /// page always leads the query and is not clamped, so 0 or a negative page is sent as given.
    /// category, from and to are escaped but not trimmed, unlike in GetAccountingComplimentsAsync,
    /// and a whitespace-only value is skipped. With no filters, the path is
    /// accounting/expenses?page=1.
    /// </summary>
    public async Task<AccountingExpensesResponse> GetAccountingExpensesAsync(
        string? category = null,
        int page = 1,
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string> { $"page={page}" };
        if (!string.IsNullOrWhiteSpace(category))
        {
            query.Add("category=" + Uri.EscapeDataString(category));
        }
        if (!string.IsNullOrWhiteSpace(from))
        {
            query.Add("from=" + Uri.EscapeDataString(from));
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            query.Add("to=" + Uri.EscapeDataString(to));
        }
        var path = "api/native/v1/accounting/expenses?" + string.Join("&", query);
        var response = await _http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingExpensesResponse>(JsonOptions(), cancellationToken)
               ?? new AccountingExpensesResponse();
    }

    /// <summary>
    /// The content comes from BuildAccountingExpenseForm and is disposed by the using declaration
    /// when the method exits, after the response body has been read. The created expense is
    /// deserialized directly with no wrapper, and a null body raises InvalidOperationException.
    /// </summary>
    public async Task<AccountingExpenseItem> CreateAccountingExpenseAsync(
        string expenseDate,
        string category,
        string description,
        decimal amount,
        string? paymentMethod = null,
        string? referenceNo = null,
        string? notes = null,
        string? receiptPath = null,
        CancellationToken cancellationToken = default)
    {
        using var content = BuildAccountingExpenseForm(expenseDate, category, description, amount, paymentMethod, referenceNo, notes, receiptPath);
        var response = await _http.PostAsync("api/native/v1/accounting/expenses", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingExpenseItem>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Gagal mencatat pengeluaran.");
    }

    /// <summary>
    /// Updates use POST, not PUT or PATCH, with the expense id appended to the path. The full
    /// argument set goes through the same form builder as creation, and a null body raises
    /// InvalidOperationException.
    /// </summary>
    public async Task<AccountingExpenseItem> UpdateAccountingExpenseAsync(
        int expenseId,
        string expenseDate,
        string category,
        string description,
        decimal amount,
        string? paymentMethod = null,
        string? referenceNo = null,
        string? notes = null,
        string? receiptPath = null,
        CancellationToken cancellationToken = default)
    {
        using var content = BuildAccountingExpenseForm(expenseDate, category, description, amount, paymentMethod, referenceNo, notes, receiptPath);
        var response = await _http.PostAsync($"api/native/v1/accounting/expenses/{expenseId}", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingExpenseItem>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Gagal memperbarui pengeluaran.");
    }

    /// <summary>
    /// Deletes the expense by id; nothing is read from the response.
    /// </summary>
    public async Task DeleteAccountingExpenseAsync(int expenseId, CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/native/v1/accounting/expenses/{expenseId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// from and to enter the query only when not blank, escaped but untrimmed. When both are blank,
    /// the report path goes out with no query string.
    /// </summary>
    public async Task<AccountingReportResponse> GetAccountingReportAsync(
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(from))
        {
            query.Add("from=" + Uri.EscapeDataString(from));
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            query.Add("to=" + Uri.EscapeDataString(to));
        }
        var suffix = query.Count == 0 ? string.Empty : "?" + string.Join("&", query);
        var response = await _http.GetAsync("api/native/v1/accounting/report" + suffix, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingReportResponse>(JsonOptions(), cancellationToken)
               ?? new AccountingReportResponse();
    }

    /// <summary>
    /// from and to are non-nullable but still checked, so blank strings are dropped and the request
    /// can go out with no range at all. Status handling, writing to savePath and the returned
    /// string all come from DownloadPdfAsync, because this method calls no EnsureSuccessAsync of
    /// its own.
    /// </summary>
    public async Task<string> DownloadAccountingPeriodReportPdfAsync(
        string from,
        string to,
        string savePath,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(from))
        {
            query.Add("from=" + Uri.EscapeDataString(from));
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            query.Add("to=" + Uri.EscapeDataString(to));
        }
        var suffix = query.Count == 0 ? string.Empty : "?" + string.Join("&", query);
        return await DownloadPdfAsync(
            "api/native/v1/accounting/period-report.pdf" + suffix,
            savePath,
            cancellationToken);
    }

    /// <summary>
    /// Builds the same from/to query as GetAccountingReportAsync; the ternary tests Count &gt; 0
    /// instead of == 0 but produces the same suffix.
    /// </summary>
    public async Task<AccountingReceivablesResponse> GetAccountingReceivablesAsync(
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(from))
        {
            query.Add("from=" + Uri.EscapeDataString(from));
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            query.Add("to=" + Uri.EscapeDataString(to));
        }
        var suffix = query.Count > 0 ? "?" + string.Join("&", query) : string.Empty;
        var response = await _http.GetAsync("api/native/v1/accounting/receivables" + suffix, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingReceivablesResponse>(JsonOptions(), cancellationToken)
               ?? new AccountingReceivablesResponse();
    }

    /// <summary>
    /// filter is always sent, defaults to "open" and is escaped. An empty string still sends
    /// filter= with no value, and null would make Uri.EscapeDataString throw ArgumentNullException.
    /// </summary>
    public async Task<PayablesOverviewResponse> GetPayablesAsync(
        string filter = "open",
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync(
            "api/native/v1/accounting/payables?filter=" + Uri.EscapeDataString(filter),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PayablesOverviewResponse>(JsonOptions(), cancellationToken)
               ?? new PayablesOverviewResponse();
    }

    /// <summary>
    /// Creates a supplier bill for a purchase order. A blank or whitespace dueDate is turned into
    /// null, so the body never carries an empty due_date. invoiceNo, supplierName and notes are not
    /// normalized this way and go out as given. ppnAmount is sent as ppn_amount null when omitted.
    /// </summary>
    public async Task CreateSupplierBillAsync(
        int purchaseOrderId,
        decimal amount,
        string billDate,
        string? dueDate,
        string? invoiceNo,
        string? supplierName,
        string? notes,
        decimal? ppnAmount = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/accounting/payables/bills",
            new
            {
                purchase_order_id = purchaseOrderId,
                amount,
                ppn_amount = ppnAmount,
                bill_date = billDate,
                due_date = string.IsNullOrWhiteSpace(dueDate) ? null : dueDate,
                invoice_no = invoiceNo,
                supplier_name = supplierName,
                notes,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Records a payment against a bill. paidAt and method are passed as plain strings with no
    /// format check here, and notes is sent even when null.
    /// </summary>
    public async Task PaySupplierBillAsync(
        int billId,
        decimal amount,
        string paidAt,
        string method,
        string? notes,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/accounting/payables/bills/{billId}/pay",
            new
            {
                amount,
                paid_at = paidAt,
                method,
                notes,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Voids a bill, sending the reason string in the body under reason.
    /// </summary>
    public async Task VoidSupplierBillAsync(int billId, string reason, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/accounting/payables/bills/{billId}/void",
            new { reason },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Blank asOf sends no parameter; any other value is escaped untrimmed into as_of. A null body
    /// gives an empty AccountingBalanceSheetResponse.
    /// </summary>
    public async Task<AccountingBalanceSheetResponse> GetAccountingBalanceSheetAsync(
        string? asOf = null,
        CancellationToken cancellationToken = default)
    {
        var query = string.IsNullOrWhiteSpace(asOf)
            ? string.Empty
            : "?as_of=" + Uri.EscapeDataString(asOf);
        var response = await _http.GetAsync("api/native/v1/accounting/balance-sheet" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountingBalanceSheetResponse>(JsonOptions(), cancellationToken)
               ?? new AccountingBalanceSheetResponse();
    }
}
