/*
 * Shows a navigable chapter list for one of two sections, manual or edukasi, and renders the
 * selected chapter's markdown into a document viewer. Once loaded, it fetches the section's
 * chapter summaries, flattens them into header and chapter rows, picks a starting chapter and
 * fetches its detail. Later user selections fetch further chapters. Selection changes made by the
 * code itself are wrapped in _suppressSelection so they do not start a second fetch. Errors from
 * either fetch are shown in the error panel instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class ManualModuleView : UserControl
{
    /// <summary>
    /// Either "edukasi" or "manual"; it picks which API calls are made and which status texts are
    /// shown.
    /// </summary>
    private readonly string _section;
    private List<ManualNavItem> _navItems = new();
    /// <summary>
    /// Set around changes the code makes to the list's items or selection, so the selection handler
    /// ignores them.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// Slug to open first on load; after each chapter loads successfully it holds that chapter's
    /// slug.
    /// </summary>
    private string? _preferredSlug;

    public ManualModuleView(string? preferredSlug = null, string section = "manual")
    {
        _preferredSlug = preferredSlug;
        // Any value other than exactly "edukasi" falls back to the manual section.
        _section = section == "edukasi" ? "edukasi" : "manual";
        InitializeComponent();
        ApplySectionVisuals();
        // The fetch waits for Loaded so the named controls exist, and it runs again each time
        // Loaded is raised.
        Loaded += async (_, _) => await LoadChaptersAsync();
    }

    private void ApplySectionVisuals()
    {
        ChapterListLabel.Text = _section == "edukasi" ? "Daftar materi" : "Daftar bab";
        DivisionScopeHint.Text = _section == "edukasi"
            ? "Materi pengetahuan produk"
            : "Ditampilkan sesuai divisi akun Anda";
        StatusHint.Text = _section == "edukasi"
            ? "Pengetahuan produk & industri"
            : "Cara memakai menu & fitur aplikasi";
    }

    /// <summary>
    /// Must be async void to act as an event handler; LoadChapterAsync catches its own exceptions,
    /// so none escape here.
    /// </summary>
    private async void ChapterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppressSelection &&
            ChapterList.SelectedItem is ManualNavItem item &&
            !item.IsHeader &&
            item.Chapter is not null)
        {
            await LoadChapterAsync(item.Chapter.Slug);
            return;
        }

        // Header rows cannot stay selected. Selecting one restores the chapter row that was just
        // deselected, or the first chapter row if there was none. The flag is set during this so
        // the reassignment does not trigger a load.
        if (!_suppressSelection &&
            ChapterList.SelectedItem is ManualNavItem { IsHeader: true })
        {
            _suppressSelection = true;
            ChapterList.SelectedItem = e.RemovedItems
                                           .OfType<ManualNavItem>()
                                           .FirstOrDefault(i => !i.IsHeader) ??
                                       _navItems.FirstOrDefault(i => !i.IsHeader);
            _suppressSelection = false;
        }
    }

    private async Task LoadChaptersAsync()
    {
        try
        {
            ClearError();
            StatusHint.Text = _section == "edukasi" ? "Memuat daftar materi…" : "Memuat daftar bab…";

            var data = _section == "edukasi"
                ? await App.Api.GetEdukasiChaptersAsync()
                : await App.Api.GetManualChaptersAsync();
            _navItems = BuildGroupedNav(data.Chapters);

            // Replacing ItemsSource can clear the selection, so the flag keeps that change from
            // reaching the handler.
            _suppressSelection = true;
            ChapterList.ItemsSource = _navItems;
            _suppressSelection = false;

            if (data.Chapters.Count == 0)
            {
                ChapterTitle.Text = _section == "edukasi" ? "Belum ada materi" : "Belum ada bab";
                ChapterSubtitle.Text = _section == "edukasi"
                    ? "Hubungi admin jika materi edukasi kosong."
                    : "Hubungi admin jika panduan kosong.";
                DocViewer.Document = new FlowDocument();
                DivisionScopeHint.Text = "Tidak ada bab untuk akun ini";
                StatusHint.Text = _section == "edukasi"
                    ? "Tidak ada materi tersedia untuk akun Anda"
                    : "Tidak ada bab tersedia untuk akun Anda";
                return;
            }

            // Uses the same label fallback as BuildGroupedNav: a blank GroupLabel becomes "Umum"
            // when ForAll is set, otherwise "Lainnya". Distinct labels are compared
            // case-insensitively.
            var scopes = data.Chapters
                .Select(c => string.IsNullOrWhiteSpace(c.GroupLabel)
                    ? (c.ForAll ? "Umum" : "Lainnya")
                    : c.GroupLabel!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // One distinct scope is shown as division-specific; several are shown as an admin
            // view. For example, three scopes give "Admin, 3 grup divisi".
            DivisionScopeHint.Text = scopes.Count <= 1
                ? $"Khusus, {scopes.FirstOrDefault() ?? "divisi Anda"}"
                : $"Admin, {scopes.Count} grup divisi";

            // Order of preference is the preferred slug on an exact match, then the "pengantar"
            // chapter, then the first chapter returned. Chapters[0] exists because an empty list
            // returned earlier.
            var pickChapter =
                (!string.IsNullOrWhiteSpace(_preferredSlug)
                    ? data.Chapters.FirstOrDefault(c => c.Slug == _preferredSlug)
                    : null) ??
                data.Chapters.FirstOrDefault(c => c.Slug == "pengantar") ??
                data.Chapters[0];

            // Falls back to the first chapter row if no row carries the picked slug.
            var pickNav = _navItems.FirstOrDefault(i =>
                              !i.IsHeader && i.Chapter?.Slug == pickChapter.Slug) ??
                          _navItems.FirstOrDefault(i => !i.IsHeader);

            _suppressSelection = true;
            ChapterList.SelectedItem = pickNav;
            _suppressSelection = false;

            if (pickNav?.Chapter is not null)
            {
                await LoadChapterAsync(pickNav.Chapter.Slug);
            }

            StatusHint.Text = _section == "edukasi"
                ? $"{data.Chapters.Count} materi tersedia"
                : $"{data.Chapters.Count} bab untuk akun Anda";
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            StatusHint.Text = _section == "edukasi" ? "Gagal memuat edukasi" : "Gagal memuat panduan";
        }
    }

    /// <summary>
    /// Groups chapters by label using the blank-label fallback. Groups are ordered by their
    /// smallest Sort, and chapters by Sort within each group. Headers are added only when there are
    /// two or more groups. For example, group A with sorts 5 and 1 and group B with sort 3 produce
    /// header A, chapter 1, chapter 5, header B, chapter 3.
    /// </summary>
    private static List<ManualNavItem> BuildGroupedNav(IReadOnlyList<ManualChapterSummary> chapters)
    {
        var items = new List<ManualNavItem>();
        var groups = chapters
            .GroupBy(c => string.IsNullOrWhiteSpace(c.GroupLabel) ? (c.ForAll ? "Umum" : "Lainnya") : c.GroupLabel!)
            .OrderBy(g => g.Min(c => c.Sort))
            .ToList();

        var showHeaders = groups.Count > 1;

        foreach (var group in groups)
        {
            if (showHeaders)
            {
                items.Add(ManualNavItem.Header(group.Key));
            }

            foreach (var ch in group.OrderBy(c => c.Sort))
            {
                items.Add(ManualNavItem.FromChapter(ch));
            }
        }

        return items;
    }

    private async Task LoadChapterAsync(string slug)
    {
        try
        {
            ClearError();
            // Placeholder title shown while the fetch is in flight; it is replaced on success or
            // failure.
            ChapterTitle.Text = "Memuat…";
            ChapterSubtitle.Text = string.Empty;

            var detail = _section == "edukasi"
                ? await App.Api.GetEdukasiChapterAsync(slug)
                : await App.Api.GetManualChapterAsync(slug);
            ChapterTitle.Text = detail.Title;
            ChapterSubtitle.Text = detail.Subtitle;
            DocViewer.Document = ManualMarkdownRenderer.ToFlowDocument(detail.Markdown);
            // Recorded only after a successful render, so a later reload reopens this chapter.
            _preferredSlug = slug;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            ChapterTitle.Text = "Gagal memuat bab";
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        ErrorText.Text = string.Empty;
    }
}

/// <summary>
/// Row model for the chapter list. A row is either a group header or a chapter, and the two
/// Visibility properties let one item template show the matching layout.
/// </summary>
internal sealed class ManualNavItem
{
    public bool IsHeader { get; private init; }
    public string Title { get; private init; } = string.Empty;
    public string Subtitle { get; private init; } = string.Empty;
    public ManualChapterSummary? Chapter { get; private init; }

    public Visibility HeaderVisibility => IsHeader ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ChapterVisibility => IsHeader ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Header titles are upper-cased with the invariant culture, so the result does not depend on
    /// the machine's locale.
    /// </summary>
    public static ManualNavItem Header(string title) => new()
    {
        IsHeader = true,
        Title = title.ToUpperInvariant()
    };

    public static ManualNavItem FromChapter(ManualChapterSummary chapter) => new()
    {
        IsHeader = false,
        Title = chapter.Title,
        Subtitle = chapter.Subtitle,
        Chapter = chapter
    };
}
