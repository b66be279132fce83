/*
 * Marks each item in a list already sorted newest first with whether a date header goes above it
 * and what the header says, by comparing each item's local calendar day with the previous item's.
 * The three public wrappers give one generic pass the date getter and flag setter for their item
 * type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Sisipkan header tanggal saat hari berganti (daftar sudah diurutkan: terbaru dulu).
/// </summary>
internal static class OrderDateGrouping
{
    public static void ApplyWebsite(IList<WebsiteOrderListItem> items) =>
        Apply(items, i => i.CreatedAt, (i, header, label) =>
        {
            i.ShowDateHeader = header;
            i.DateGroupLabel = label;
        });

    public static void ApplyPaymentInbox(IList<PaymentInboxListItem> items) =>
        Apply(items, i => i.CreatedAt, (i, header, label) =>
        {
            i.ShowDateHeader = header;
            i.DateGroupLabel = label;
        });

    public static void ApplyMarketplace(IList<MarketplaceOrderItem> items) =>
        Apply(items, i => i.OrderedAt, (i, header, label) =>
        {
            i.ShowDateHeader = header;
            i.DateGroupLabel = label;
        });

    private static void Apply<T>(
        IList<T> items,
        Func<T, DateTimeOffset?> getAt,
        Action<T, bool, string> set)
    {
        var id = CultureInfo.GetCultureInfo("id-ID");
        string? prevKey = null;
        // Today is read once, so every item in one pass is compared against the same day.
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);

        foreach (var item in items)
        {
            var at = getAt(item)?.ToLocalTime();
            // Undated items get the empty key, so a run of them shares one header; the first item
            // always gets a header because prevKey starts as null.
            var key = at?.ToString("yyyy-MM-dd") ?? "";
            var label = "Tanpa tanggal";
            if (at is { } o)
            {
                var d = o.DateTime.Date;
                if (d == today)
                    label = "Hari ini, " + o.ToString("d MMMM yyyy", id);
                else if (d == yesterday)
                    label = "Kemarin, " + o.ToString("d MMMM yyyy", id);
                else
                    label = o.ToString("dddd, d MMMM yyyy", id);
            }

            // For three items, two from one day and one from the day before, the flags come out
            // true, false, true.
            var header = key != prevKey;
            set(item, header, label);
            prevKey = key;
        }
    }
}
