using System;
using System.Collections.Generic;
using System.Linq;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Pencarian kategori/jenis terpusat — dipakai di Kasir (panel tengah) dan Menu Kasir,
/// di setiap mode servis, tanpa bergantung pada ketersamaan Id (kategori jasa dipecah
/// per nilai, dan dua deret id yang berbeda bisa bentrok di angka yang sama).
/// </summary>
internal static class PosCategorySearch
{
    /// <summary>
    /// Mengurutkan hasil pencarian menurut relevansi terhadap nama kategori/jenis:
    /// cocok persis, prefix, kata berawalan, mengandung teks, lalu cocok berurutan
    /// sebagian (subsequence, misal "atan" → "S Atas") dengan skor terendah. Kategori
    /// yang namanya sama sekali tidak mirip tidak ikut.
    /// </summary>
    public static List<PosCategoryFilter> RankMatches(IReadOnlyList<PosCategoryFilter> allItems, string query)
    {
        string q = (query ?? string.Empty).Trim();
        // An empty query returns every item in its original order, unranked; when the input is
        // already a List the same instance comes back, not a copy.
        if (q.Length == 0) return allItems as List<PosCategoryFilter> ?? allItems.ToList();

        return allItems
            .Select(c => new { Cat = c, Score = ScoreName(c.Name, q) })
            .Where(x => x.Score >= 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Cat.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Cat)
            .ToList();
    }

    /// <summary>
    /// Pembanding kategori yang juga mempertimbangkan jenis jasa (JasaGroupKey): dua entri
    /// "Jahit" dari kategori jasa yang berbeda (id tetap sama) tidak dianggap kategori yang
    /// sama — tanpa ini, memilih "Jahit" di kategori A juga akan ikut memilih "Jahit" di
    /// kategori B / seluruh daftar yang tersaring.
    /// </summary>
    public static bool Same(PosCategoryFilter? a, PosCategoryFilter? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        // Once either side has a JasaGroupKey the Id is ignored, and both key and name must match,
        // because jasa entries split per value can share one Id.
        if (!string.IsNullOrWhiteSpace(a.JasaGroupKey) || !string.IsNullOrWhiteSpace(b.JasaGroupKey))
            return string.Equals(a.JasaGroupKey, b.JasaGroupKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        return a.Id == b.Id && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static int ScoreName(string? name, string query)
    {
        string n = (name ?? string.Empty).Trim();
        if (n.Length == 0) return -1;
        string nl = n.ToLowerInvariant();
        string ql = query.ToLowerInvariant();

        if (string.Equals(nl, ql, StringComparison.Ordinal)) return 1000;
        if (nl.StartsWith(ql, StringComparison.Ordinal)) return 850;
        // Word-start match: "at" hits "S Atas" because the name is split on spaces and
        // punctuation.
        if (nl.Split(new[] { ' ', '-', '/', '_', '.', ',' }, StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(ql, StringComparison.Ordinal))) return 780;
        if (nl.Contains(ql, StringComparison.Ordinal)) return 650;
        // Scores land in 280..399, always below the Contains tier, and shorter names rank higher:
        // a 10-character name scores 390, while any name of 120 or more characters scores 280.
        if (IsSubsequenceMatch(nl, ql)) return 400 - Math.Min(120, nl.Length);
        return -1;
    }

    /// <summary>True bila setiap huruf `needle` muncul berurutan (bukan harus berdampingan) dalam `haystack`.</summary>
    private static bool IsSubsequenceMatch(string haystack, string needle)
    {
        if (needle.Length == 0) return true;
        int i = 0;
        foreach (char c in haystack)
        {
            // The index only advances on a hit and returns as soon as it reaches the needle's
            // length, so needle[i] never runs past the end.
            if (c == needle[i] && ++i >= needle.Length) return true;
        }
        return false;
    }
}
