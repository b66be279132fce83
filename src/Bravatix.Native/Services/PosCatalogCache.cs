/*
 * Keeps an on-disk JSON copy of POS catalog responses and filter-panel data under the user's
 * AppData folder, so the cashier screen can show the last known items when the server cannot be
 * reached. SaveCatalog writes one file per query key. For an unfiltered query it also writes the
 * per-type base file and a metadata file holding the last sync time. SyncBaseFromServerAsync
 * drives this for both "produk" and "jasa". TryResolve first reads the exact query file and
 * otherwise filters the base file in memory. Public members serialize file access on the shared
 * Gate lock, and each JSON read swallows errors and returns null, so a missing or corrupt file
 * behaves like an empty cache.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Cache katalog POS (produk/jasa) + filter panel — aman untuk mode stabil.
/// Normal: sync penuh ketika sesi + endpoint siap.
/// Gagal sinkron: tampilkan data lokal terakhir.
/// Tanpa data lokal: UI offline lama (tidak dimodifikasi pemanggil).
/// </summary>
public static class PosCatalogCache
{
    /// <summary>
    /// Case-insensitive names let files bind regardless of property casing. Nulls are left out on
    /// write, so a null Search or JasaGroup is absent from the file and reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Taken by every public member that touches files; the private helpers (TouchMeta, ReadMeta,
    /// TryRead, WriteJson) take no lock and rely on the caller already holding it.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Contents of _meta.json, rewritten only when an unfiltered base catalog is saved.
    /// </summary>
    private sealed class CacheMeta
    {
        public DateTimeOffset? LastSyncedAt { get; set; }
        public string? LastBaseType { get; set; }
        public int LastBaseItemCount { get; set; }
    }

    /// <summary>
    /// Stored for both query and base files; the query parameters are kept beside the response, but
    /// lookups go by file name, not by these fields.
    /// </summary>
    private sealed class CachedCatalogFile
    {
        public DateTimeOffset SavedAt { get; set; }
        public string Type { get; set; } = "produk";
        public string? Search { get; set; }
        public int? CategoryId { get; set; }
        public string? JasaGroup { get; set; }
        public bool FavoritesOnly { get; set; }
        public PosCatalogResponse Catalog { get; set; } = new();
    }

    private sealed class CachedFiltersFile
    {
        public DateTimeOffset SavedAt { get; set; }
        public PosFiltersResponse Filters { get; set; } = new();
    }

    /// <summary>
    /// Runs CreateDirectory on every call, which does nothing when the folder exists, so every path
    /// helper can be used without checking first.
    /// </summary>
    private static string Dir()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BravatixNative",
            "pos-catalog-cache");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string MetaPath() => Path.Combine(Dir(), "_meta.json");
    private static string BasePath(string type) => Path.Combine(Dir(), "base-" + Sanitize(type) + ".json");
    /// <summary>
    /// Example: type "Produk", search " Kopi ", no category, no group, not favorites gives key
    /// "produk|kopi|-||0"; on Windows, where '|' is an invalid file-name character, the file
    /// becomes q-produk_kopi_-__0.json.
    /// </summary>
    private static string QueryPath(string type, string? search, int? categoryId, string? jasaGroup, bool favoritesOnly)
        => Path.Combine(Dir(), "q-" + Sanitize(BuildQueryKey(type, search, categoryId, jasaGroup, favoritesOnly)) + ".json");
    private static string FiltersPath() => Path.Combine(Dir(), "filters.json");

    public static DateTimeOffset? LastSyncedAt
    {
        get
        {
            lock (Gate)
            {
                var meta = ReadMeta();
                return meta?.LastSyncedAt;
            }
        }
    }

    /// <summary>
    /// Each read goes through LastSyncedAt, taking the lock and rereading the meta file; the result
    /// is local time as day, short month, year and 24-hour time in Indonesian culture formatting.
    /// </summary>
    public static string? LastSyncedLabel
    {
        get
        {
            var at = LastSyncedAt;
            if (at is null) return null;
            var local = at.Value.ToLocalTime();
            return local.ToString("d MMM yyyy HH:mm", new System.Globalization.CultureInfo("id-ID"));
        }
    }

    /// <summary>
    /// Checks existence only, not whether the file still parses.
    /// </summary>
    public static bool HasBaseCatalog(string type)
    {
        lock (Gate)
        {
            return File.Exists(BasePath(type));
        }
    }

    /// <summary>Simpan katalog dari respons server (saat koneksi sehat).</summary>
    public static void SaveCatalog(string type, string? search, int? categoryId, string? jasaGroup, bool favoritesOnly,
        PosCatalogResponse response)
    {
        // A response with no items and Total 0 is skipped, so an empty server answer never
        // overwrites the last saved local copy.
        if (response.Items.Count == 0 && response.Total == 0)
            return;

        // One timestamp serves as both SavedAt and the meta sync time, so they always match.
        var at = DateTimeOffset.Now;
        var file = new CachedCatalogFile
        {
            SavedAt = at,
            Type = type,
            Search = search,
            CategoryId = categoryId,
            JasaGroup = jasaGroup,
            FavoritesOnly = favoritesOnly,
            Catalog = response,
        };

        lock (Gate)
        {
            // The exact-query file is written for every non-empty response, filtered or not.
            WriteJson(QueryPath(type, search, categoryId, jasaGroup, favoritesOnly), file);

            // Base unfiltered list — dipakai sebagai fallback luring
            if (string.IsNullOrWhiteSpace(search)
                && (categoryId is null or <= 0)
                && string.IsNullOrWhiteSpace(jasaGroup)
                && !favoritesOnly)
            {
                WriteJson(BasePath(type), file);
                // The meta keeps only the last base save, so after a produk then jasa sync it
                // holds jasa's type and item count.
                TouchMeta(at, response.Items.Count, type);
            }
        }
    }

    public static void SaveFilters(PosFiltersResponse filters)
    {
        lock (Gate)
        {
            // Overwrites the single filters.json with no empty check, unlike catalog saves.
            WriteJson(FiltersPath(), new CachedFiltersFile { SavedAt = DateTimeOffset.Now, Filters = filters });
        }
    }

    /// <summary>
    /// Returns null for a missing file, a read error or JSON that does not parse.
    /// </summary>
    public static PosFiltersResponse? TryLoadFilters()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FiltersPath())) return null;
                var raw = File.ReadAllText(FiltersPath());
                return JsonSerializer.Deserialize<CachedFiltersFile>(raw, JsonOpts)?.Filters;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Lokal-first: query cache → base cache → filter memori dari base.
    /// null jika tidak ada data (UI offline lama akan dipakai).
    /// </summary>
    public static PosCatalogResponse? TryResolve(
        string type,
        string? search,
        int? categoryId,
        string? jasaGroup,
        bool favoritesOnly,
        string? categoryName = null)
    {
        lock (Gate)
        {
            var query = TryRead(QueryPath(type, search, categoryId, jasaGroup, favoritesOnly));
            // Matches only a non-null Catalog with items or a positive Total; the hit is returned
            // as a copy made by a JSON round trip.
            if (query?.Catalog is { Items: { Count: > 0 } } or { Total: > 0 })
                return CloneCatalog(query.Catalog);

            // Fallback needs a base file with at least one item; otherwise null tells the caller
            // to use its older offline view.
            var baseFile = TryRead(BasePath(type));
            var baseItems = baseFile?.Catalog?.Items;
            if (baseItems is null || baseItems.Count <= 0)
                return null;

            // Filters are chained lazily and all must pass; e.g. favoritesOnly with search "kop"
            // keeps favorite items whose Name or Sku contains "kop", ignoring case.
            IEnumerable<PosCatalogItem> filtered = baseItems;
            if (favoritesOnly)
                filtered = filtered.Where(i => i.IsFavorite);
            if (!string.IsNullOrWhiteSpace(search))
            {
                var q = search.Trim();
                filtered = filtered.Where(i =>
                    (i.Name?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (i.Sku?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
            }
            // Category may equal the group or merely contain it, so group "cuci" also matches
            // "Cuci Motor".
            if (!string.IsNullOrWhiteSpace(jasaGroup))
            {
                filtered = filtered.Where(i =>
                    string.Equals(i.Category, jasaGroup, StringComparison.OrdinalIgnoreCase)
                    || (i.Category?.Contains(jasaGroup, StringComparison.OrdinalIgnoreCase) ?? false));
            }
            // Base items carry only a category name, so a category id narrows results only when
            // categoryName is given; with an id but no name this filter is skipped.
            if (categoryId is > 0 && !string.IsNullOrWhiteSpace(categoryName))
            {
                filtered = filtered.Where(i =>
                    string.Equals(i.Category, categoryName, StringComparison.OrdinalIgnoreCase));
            }

            // Materialized inside the lock, and Total becomes the filtered count, not the server's
            // original total.
            var list = filtered.ToList();
            return new PosCatalogResponse
            {
                Type = type,
                Total = list.Count,
                Items = list,
            };
        }
    }

    /// <summary>
    /// Normal mode: tarik produk + jasa penuh lalu simpan lokal (tanpa mengubah tampilan aktif).
    /// </summary>
    public static async Task<(bool Ok, string Message)> SyncBaseFromServerAsync(
        Func<string, CancellationToken, Task<PosCatalogResponse>> loadCatalog,
        Func<CancellationToken, Task<PosFiltersResponse>>? loadFilters = null,
        CancellationToken cancellationToken = default)
    {
        // Produk is loaded and saved before jasa, so if the jasa load throws, the produk save
        // already done stays on disk. Any exception, including cancellation, becomes a false
        // result with a humanized message.
        try
        {
            var produk = await loadCatalog("produk", cancellationToken).ConfigureAwait(false);
            SaveCatalog("produk", null, null, null, false, produk);

            var jasa = await loadCatalog("jasa", cancellationToken).ConfigureAwait(false);
            SaveCatalog("jasa", null, null, null, false, jasa);

            if (loadFilters is not null)
            {
                try
                {
                    var filters = await loadFilters(cancellationToken).ConfigureAwait(false);
                    SaveFilters(filters);
                }
                catch
                {
                    // filter panel opsional
                }
            }

            // Counts the items the server returned, even if an empty response was not saved.
            var total = produk.Items.Count + jasa.Items.Count;
            // The label is null only when no base file was ever saved, e.g. both responses empty;
            // then the current time is shown instead.
            var when = LastSyncedLabel ?? DateTime.Now.ToString("HH:mm");
            return (true, $"Data kasir disimpan lokal ({total} item). Terakhir sync: {when}");
        }
        catch (Exception ex)
        {
            return (false, NetworkErrors.Humanize(ex));
        }
    }

    private static void TouchMeta(DateTimeOffset at, int itemCount, string type)
    {
        var meta = ReadMeta() ?? new CacheMeta();
        meta.LastSyncedAt = at;
        meta.LastBaseType = type;
        meta.LastBaseItemCount = itemCount;
        WriteJson(MetaPath(), meta);
    }

    private static CacheMeta? ReadMeta()
    {
        try
        {
            if (!File.Exists(MetaPath())) return null;
            return JsonSerializer.Deserialize<CacheMeta>(File.ReadAllText(MetaPath()), JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    private static CachedCatalogFile? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<CachedCatalogFile>(File.ReadAllText(path), JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes before writing, then writes a ".tmp" sibling and copies it over the target, so a
    /// failed serialization or temp write leaves the previous file in place; exceptions reach the
    /// caller.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOpts));
        File.Copy(tmp, path, overwrite: true);
        File.Delete(tmp);
    }

    private static PosCatalogResponse CloneCatalog(PosCatalogResponse src)
    {
        var json = JsonSerializer.Serialize(src, JsonOpts);
        // If deserialization yields null, the fallback copy shares the source's Items list.
        return JsonSerializer.Deserialize<PosCatalogResponse>(json, JsonOpts) ?? new PosCatalogResponse
        {
            Type = src.Type,
            Total = src.Total,
            Items = src.Items,
        };
    }

    /// <summary>
    /// Trimming and lowercasing make " Kopi" and "kopi" share a file; a null or non-positive
    /// category both become "-".
    /// </summary>
    private static string BuildQueryKey(string type, string? search, int? categoryId, string? jasaGroup, bool favoritesOnly)
        => string.Join('|', new[]
        {
            type.Trim().ToLowerInvariant(),
            (search ?? "").Trim().ToLowerInvariant(),
            categoryId is > 0 ? categoryId.Value.ToString() : "-",
            (jasaGroup ?? "").Trim().ToLowerInvariant(),
            favoritesOnly ? "1" : "0",
        });

    private static string Sanitize(string key)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            key = key.Replace(c, '_');
        // Keys are cut to 120 characters, so queries that agree on their first 120 characters
        // share one file.
        if (key.Length > 120) key = key[..120];
        return key;
    }
}
