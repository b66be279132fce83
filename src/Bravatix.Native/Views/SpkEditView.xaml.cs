/*
 * Works on the layout cards of an SPK being edited: it picks the logos and items that belong to a
 * card's active mockup, collects which jobs and notes are already placed on some card, attaches
 * mockups to the chosen size card, and builds an editor for each product's name roster. Whether a
 * card holds different garments is judged by stripping view suffixes from mockup names and
 * comparing what remains. The members share _spk, _cards, _selectedCardId and _canEdit. Mockup
 * assignment and roster saving end in RebuildUi, and the save first reloads _spk from the API so
 * the rebuilt view shows stored rosters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class SpkEditView : UserControl
{
        /// <summary>
        /// Looks up each mockup entry's name in _spk.Mockups, reduces it to a merchandise label and
        /// compares labels case-insensitively. For example "Kaos - Depan" and "kaos belakang" both
        /// become "kaos", giving one label and false. Entries whose mockup is not found or whose
        /// name is blank are skipped.
        /// </summary>
        private bool CardHasMultipleGarments(SpkEditLayoutCard card)
        {
            // With one mockup or none there cannot be two garments.
            if (_spk == null || card.Mockups.Count <= 1) return false;
            var labels = card.Mockups
                .Select(e => _spk.Mockups.FirstOrDefault(m => m.Id == e.MockupId)?.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => MerchandiseLabelFromMockupName(n!))
                .Where(l => l.Length > 0)
                .Select(l => l.ToLowerInvariant())
                .Distinct()
                .ToList();
            return labels.Count > 1;
        }

        private static string MerchandiseLabelFromMockupName(string mockupName)
        {
            var n = mockupName.Trim();
            // Suffixes are tried once each, in this order, on the shrinking name. For example
            // "Kaos depan - Depan" loses " - Depan" to become "Kaos depan", then loses " depan" to
            // become "Kaos". " - Samping Kanan" is still stripped because that name does not end
            // with " - Samping".
            string[] suffixes =
            [
                " - Depan", " - Belakang", " - Samping", " - Samping Kanan", " - Samping Kiri",
                " depan", " belakang", " samping"
            ];
            foreach (var suf in suffixes)
            {
                if (n.EndsWith(suf, StringComparison.OrdinalIgnoreCase))
                    n = n[..^suf.Length].Trim();
            }
            return n;
        }

        /// <summary>Jenis visual aktif: logo/bordir/DTF/sablon/single pada mockup yang dipakai.</summary>
        private static IEnumerable<SpkEditLogoEntry> LogosForActiveMockup(SpkEditLayoutCard card)
        {
            // With no active mockup every logo job is shown; otherwise logos with no MockupId
            // count as belonging to the first mockup on the card.
            var mid = ActiveMockupIdOf(card);
            if (mid == null) return card.LogoJobs;
            var firstId = card.Mockups.FirstOrDefault()?.MockupId;
            return card.LogoJobs.Where(l =>
                l.MockupId == mid ||
                (l.MockupId == null && mid == firstId));
        }

        /// <summary>Kalau merchandise punya lebih dari satu produk, isinya cuma yang ter-assign ke mockup aktif.</summary>
        private IEnumerable<SpkEditItemEntry> ItemsForActiveMockup(SpkEditLayoutCard card)
        {
            // When the card holds a single garment, all items are shown whichever mockup is
            // active.
            if (!CardHasMultipleGarments(card)) return card.Items;
            var mid = ActiveMockupIdOf(card);
            if (mid == null) return card.Items;
            var firstId = card.Mockups.FirstOrDefault()?.MockupId;
            return card.Items.Where(i =>
                i.MockupId == mid ||
                (i.MockupId == null && mid == firstId));
        }

        /// <summary>
        /// A jasa counts as assigned when it appears as a logo job or as a jasa-kind item on any
        /// card; the set collapses duplicates across cards.
        /// </summary>
        private HashSet<int> AssignedJasaIds() =>
            _cards.SelectMany(c => c.LogoJobs.Select(l => l.JobId)
                .Concat(c.Items.Where(i => i.Kind == KindJasa).Select(i => i.JobId)))
                .ToHashSet();

        /// <summary>
        /// Every non-jasa item counts as a product, so this set and the jasa set split items by
        /// Kind.
        /// </summary>
        private HashSet<int> AssignedProdukIds() =>
            _cards.SelectMany(c => c.Items.Where(i => i.Kind != KindJasa).Select(i => i.JobId)).ToHashSet();

        /// <summary>
        /// Note ids come both from notes attached to cards and from catatan_khusus cards that carry
        /// their own NoteId.
        /// </summary>
        private HashSet<string> AssignedNoteIds() =>
            _cards.SelectMany(c => c.Notes.Select(n => n.NoteId))
                .Concat(_cards.Where(c => c.Type == "catatan_khusus" && c.NoteId != null).Select(c => c.NoteId!))
                .ToHashSet();

        /// <summary>Size Card di tray: yang sedang dipilih; kalau hanya ada satu, dipakai otomatis.</summary>
        private SpkEditLayoutCard? SelectedSizeCard()
        {
            // A selected id that points at a card of another type is ignored.
            var picked = _cards.FirstOrDefault(c => c.Id == _selectedCardId && c.Type == "size_card");
            if (picked != null) return picked;
            var all = _cards.Where(c => c.Type == "size_card").ToList();
            if (all.Count == 1)
            {
                // Side effect: the only size card becomes the selected one, so later calls find it
                // directly.
                _selectedCardId = all[0].Id;
                return all[0];
            }
            return null;
        }

        /// <summary>Tanpa mockup, tanpa produk, cuma jasa cetak → ikut jalur cetak flat.</summary>
        private bool IsPrintingFlatSpk()
        {
            // Any mockup rules out the flat printing path, as does a missing SPK.
            if (_spk == null || _spk.Mockups.Count > 0) return false;
            var jasaJobs = _spk.Jobs.Where(j => j.IsJasa).ToList();
            // The count check matters because All returns true on an empty list; an SPK with no
            // jobs at all is therefore not flat.
            return _spk.Jobs.Where(j => !j.IsJasa).ToList().Count == 0 &&
                   jasaJobs.Count > 0 &&
                   jasaJobs.All(j => j.UsesPrintingFlat);
        }

        /// <summary>Size Card = dasar yang dibangun sekali: mockup wajib ada, sisanya opsional.</summary>
        private void AssignMockup(int mockupId)
        {
            var card = SelectedSizeCard();
            if (card == null)
            {
                Flash("Pilih Size Card di kiri dulu.", error: true);
                RebuildUi();
                return;
            }

            // Adding a mockup the card already has changes nothing except a redraw.
            if (card.Mockups.Any(m => m.MockupId == mockupId))   // sudah terpakai di kartu ini
            {
                RebuildUi();
                return;
            }

            card.Mockups.Add(new SpkEditMockupEntry { Key = Guid.NewGuid().ToString(), MockupId = mockupId });
            // Only the first mockup assigned becomes active; later ones leave the current active
            // mockup as it is.
            card.ActiveMockupId ??= mockupId;

            SyncPanelSelections();
            RebuildUi();
        }

        /// <summary>
        /// A null job or null mark gives false; the match ignores case.
        /// </summary>
        private static bool IsNamaMark(SpkJobItem? job) =>
            string.Equals(job?.StudioJasaMark, "nama", StringComparison.OrdinalIgnoreCase);

        private static bool IsLogoMark(SpkJobItem? job) =>
            string.Equals(job?.StudioJasaMark, "logo", StringComparison.OrdinalIgnoreCase);

        /// <summary>Worksheet daftar nama/roster diperlukan saat ada jasa dengan
        /// <c>studio_jasa_mark = nama</c>, atau produk yang roster-nya sudah berisi.</summary>
        private bool ShouldShowNameRoster()
        {
            if (_spk is not { } sp) return false;
            // A null job list is treated as empty.
            var jobs = sp.Jobs ?? new List<SpkJobItem>();
            if (jobs.Any(j => j.IsJasa && IsNamaMark(j))) return true;
            // Products trigger the roster only when at least one existing row has content, not
            // merely rows.
            if (jobs.Any(j => !j.IsJasa && j.NameRoster.Any(RosterRowHasContent))) return true;
            return false;
        }

        /// <summary>
        /// A row has content if it has a non-blank name, any non-blank line, or an attached file.
        /// </summary>
        private static bool RosterRowHasContent(NameRosterRow r) =>
            !string.IsNullOrWhiteSpace(r.Name) || (r.Lines?.Any(l => !string.IsNullOrWhiteSpace(l)) ?? false) || r.HasFile;

        /// <summary>
        /// Prefers UkuranSummary and falls back to Unit, treating "-" and "—" as empty. For example
        /// UkuranSummary "—" with Unit " XL" returns "XL"; when neither qualifies it returns "".
        /// </summary>
        private static string SizeForJob(SpkJobItem job)
        {
            foreach (var c in new[] { job.UkuranSummary, job.Unit })
            {
                if (!string.IsNullOrWhiteSpace(c) && c != "-" && c != "—")
                    return c.Trim();
            }
            return "";
        }

        private UIElement BuildNameRosterEditor()
        {
            var card = new Border
            {
                Background = Hex("#FFFBEB"),
                BorderBrush = Hex("#FDE68A"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = "Input nama kosong di awal — ketik sendiri, atau Pilih file supaya nama ikut file (bisa diganti).",
                FontSize = 11, Foreground = Hex("#92400E"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });

            // A null SPK or job list yields the "no products" placeholder.
            var jobs = _spk?.Jobs?.Where(j => !j.IsJasa).ToList() ?? [];
            if (jobs.Count == 0)
            {
                stack.Children.Add(new TextBlock { Text = "Belum ada produk.", Foreground = Hex("#94A3B8"), FontSize = 12 });
                card.Child = stack;
                return card;
            }

            // Each product is paired with its row panel so the save handler can read rows back per
            // job.
            var hosts = new List<(SpkJobItem Job, StackPanel Rows)>();
            foreach (var job in jobs)
            {
                var box = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Hex("#FCD34D"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                var inner = new StackPanel();

                var size = SizeForJob(job);
                inner.Children.Add(new TextBlock
                {
                    Text = (!string.IsNullOrWhiteSpace(size) && size != "-" && size != "—")
                        ? $"{job.Title ?? job.Name}, {job.Quantity:0.##} pcs, {size}"
                        : $"{job.Title ?? job.Name}, {job.Quantity:0.##} pcs",
                    FontWeight = FontWeights.SemiBold, FontSize = 12,
                    Foreground = Hex("#78350F"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8),
                });

                var rowsHost = new StackPanel();
                var jobSize = NormalizeGarmentSize(SizeForJob(job));
                // Quantity is rounded up and kept at least one: 2.5 gives 3 rows, 0 gives 1.
                var needRows = Math.Max(1, (int)Math.Ceiling((double)job.Quantity));
                // Copying into a new list lets padding rows be added without growing
                // job.NameRoster; existing rows beyond the needed count are all kept.
                var rows = job.NameRoster.Count > 0
                    ? job.NameRoster.Select(r => r).ToList()
                    : new List<NameRosterRow>();
                while (rows.Count < needRows)
                    rows.Add(new NameRosterRow { Id = Guid.NewGuid().ToString("N"), Name = "", Size = jobSize, Qty = 1 });
                foreach (var r in rows)
                    rowsHost.Children.Add(MakeEditRosterRow(r, rowsHost, job));
                inner.Children.Add(rowsHost);

                if (_canEdit)
                {
                    var addBtn = new Button
                    {
                        Content = "+ Nama",
                        Padding = new Thickness(10, 4, 10, 4),
                        FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Background = Brushes.White, BorderBrush = Hex("#F59E0B"), BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 6, 0, 0),
                    };
                    addBtn.Click += (_, _) =>
                    {
                        // Rows added here set only Id and Size, leaving Qty at its default, unlike
                        // padded rows which get Qty 1.
                        var row = new NameRosterRow { Id = Guid.NewGuid().ToString("N"), Size = jobSize };
                        // The new row lives only in the panel until the save button sends it.
                        rowsHost.Children.Add(MakeEditRosterRow(row, rowsHost, job));
                    };
                    inner.Children.Add(addBtn);
                }

                box.Child = inner;
                stack.Children.Add(box);
                hosts.Add((job, rowsHost));
            }

            if (_canEdit)
            {
                var saveAll = new Button
                {
                    Content = "Simpan daftar nama",
                    Padding = new Thickness(14, 8, 14, 8),
                    FontWeight = FontWeights.Bold, FontSize = 12,
                    Background = Hex("#2563EB"), Foreground = Brushes.White, BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                // Sends one roster update per product in order; if one throws, the message is
                // flashed, updates already sent stay sent, and _spk is not reloaded. On success
                // RebuildUi replaces this editor with one built from the reloaded data.
                saveAll.Click += async (_, _) =>
                {
                    try
                    {
                        foreach (var (job, rowsHost) in hosts)
                        {
                            // Uses the same normalized size as when the rows were built, so rows
                            // read back get a matching default size.
                            var jobSize = NormalizeGarmentSize(SizeForJob(job));
                            await App.Api.UpdateSpkJobNameRosterAsync(
                                _spkId, job.Id, ReadEditRosterRows(rowsHost, jobSize));
                        }
                        _spk = await App.Api.GetSpkAsync(_spkId);
                        RebuildUi();
                        Flash("Daftar nama disimpan.");
                    }
                    catch (Exception ex)
                    {
                        Flash(ex.Message, error: true);
                    }
                };
                stack.Children.Add(saveAll);
            }

            card.Child = stack;
            return card;
        }
}
