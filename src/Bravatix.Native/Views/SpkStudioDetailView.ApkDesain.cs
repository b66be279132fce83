/*
 * Adds the "Desain", "Upload" and "Minta file" actions to a job's file panel and runs the flows
 * behind them. OpenApkDesain builds a document setup from the text and mockup views of the
 * non-service jobs and has the user confirm it in a setup dialog. It then opens the mockup editor
 * on a layout card prepared by EnsureApkDesainCard, with the owning window hidden while the editor
 * runs. Afterwards it copies logo placements back to jobs, stores the card in _spk.EditLayout,
 * saves the layout in the background when editing is allowed, and reloads quietly. Uploading
 * checks file quality, bundles several files into a temporary ZIP, and sends one path to the API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class SpkStudioDetailView : UserControl
{
    /// <summary>
    /// The design button is added before the upload and request buttons, so the three appear in
    /// that order in the panel.
    /// </summary>
    private void AddApkDesainUploadMintaButtons(WrapPanel fileActions, SpkJobItem job)
    {
        var btnApk = ActionBtn("Desain", "#7C3AED", false);
        btnApk.ToolTip = "Buka Desain: mockup 2D, font, warna, dan posisi teks Nama.";
        btnApk.Click += (_, _) => OpenApkDesain(job);
        fileActions.Children.Add(btnApk);
        AddUploadMintaButtons(fileActions, job);
    }

    private void OpenApkDesain(SpkJobItem? focusJob = null)
    {
        // Without a loaded SPK nothing happens; without any mockup, EnsureApkDesainCard returns
        // null and the user is told to add one first.
        if (_spk == null) return;
        var card = EnsureApkDesainCard(focusJob);
        if (card == null)
        {
            Flash("Belum ada mockup. Tambah mockup dulu.", true);
            return;
        }

        var owner = Window.GetWindow(this);
        var doc = new GarmentMockup2D.DocumentSetup();
        // The hint joins the name, size summary and unit of every non-service job, e.g. "Kaos
        // pendek XL pcs", which sets Short sleeves and leaves the body white. Because "pendek" is
        // tested first, it wins when both sleeve words appear.
        var sizeHint = string.Join(" ", _spk.Jobs
            .Where(j => !j.IsJasa)
            .Select(j => j.Name + " " + j.UkuranSummary + " " + j.Unit));
        var sizeCode = GarmentMockup2D.MatchSizeCode(sizeHint);
        if (sizeCode != null) doc.SizeCode = sizeCode;
        if (sizeHint.Contains("pendek", StringComparison.OrdinalIgnoreCase))
            doc.Sleeve = GarmentMockup2D.SleeveStyle.Short;
        else if (sizeHint.Contains("panjang", StringComparison.OrdinalIgnoreCase))
            doc.Sleeve = GarmentMockup2D.SleeveStyle.Long;
        if (sizeHint.Contains("hitam", StringComparison.OrdinalIgnoreCase))
            doc.BodyColorHex = "#1A1A1A";
        else
            doc.BodyColorHex = "#FFFFFF";

        // With ??=, the first non-blank image per zone wins, in job then view order; zones other
        // than depan and belakang are ignored.
        foreach (var j in _spk.Jobs.Where(j => !j.IsJasa))
        foreach (var mv in j.MockupViews)
        {
            if (string.IsNullOrWhiteSpace(mv.ImageUrl)) continue;
            if (mv.Zone.Equals("depan", StringComparison.OrdinalIgnoreCase))
                doc.FrontImageUrl ??= mv.ImageUrl;
            else if (mv.Zone.Equals("belakang", StringComparison.OrdinalIgnoreCase))
                doc.BackImageUrl ??= mv.ImageUrl;
        }

        var setup = new ApkDesainSetupDialog(doc, owner);
        // Cancelling the setup dialog stops here, before the editor opens and before anything is
        // saved.
        if (setup.ShowDialog() != true || setup.Result == null) return;

        var editor = new SpkEditMockupEditorWindow(
            _spk,
            card,
            _canEdit,
            SpkMockupEditorMode.ApkDesain,
            setup.Result);
        // The owner is hidden while the modal editor runs, and the finally block shows and
        // activates it again even if the editor throws.
        if (owner != null) owner.Hide();
        try
        {
            editor.ShowDialog();
        }
        finally
        {
            if (owner != null)
            {
                owner.Show();
                owner.Activate();
            }
        }

        // Only logos that are placed and have a placement write back; each job gets its own clone,
        // and entries whose JobId matches no job are skipped.
        foreach (var logo in card.LogoJobs)
        {
            if (logo.Placement == null || !logo.Placed) continue;
            var job = _spk.Jobs.FirstOrDefault(x => x.Id == logo.JobId);
            if (job != null)
                job.DesignPlacement = logo.Placement.Clone();
        }

        _spk.EditLayout ??= new List<SpkEditLayoutCard>();
        // The card is matched by Id and replaced, or appended if the list no longer holds it.
        var idx = _spk.EditLayout.FindIndex(c => c.Id == card.Id);
        if (idx >= 0) _spk.EditLayout[idx] = card;
        else _spk.EditLayout.Add(card);

        // The save is fire-and-forget and only runs with edit rights, while the quiet reload runs
        // either way.
        if (_canEdit)
            _ = PersistEditLayoutQuietAsync();
        _ = ReloadAsync(quiet: true);
    }

    /// <summary>
    /// Any error from the save is swallowed, so a failed save shows no message; a null layout is
    /// sent as an empty list.
    /// </summary>
    private async System.Threading.Tasks.Task PersistEditLayoutQuietAsync()
    {
        if (_spk == null || !_canEdit) return;
        try
        {
            await App.Api.SaveSpkEditLayoutAsync(
                _spk.Id,
                _spk.EditLayout ?? new List<SpkEditLayoutCard>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// The mockup is the selected one, or the first. The card is the first "size_card", or the
    /// first card of any type, or a new card that is added to the list.
    /// </summary>
    private SpkEditLayoutCard? EnsureApkDesainCard(SpkJobItem? focusJob)
    {
        if (_spk == null) return null;
        var mockup = _spk.Mockups.FirstOrDefault(m => m.Id == _selectedMockupId)
                     ?? _spk.Mockups.FirstOrDefault();
        if (mockup == null) return null;

        _spk.EditLayout ??= new List<SpkEditLayoutCard>();
        var card = _spk.EditLayout.FirstOrDefault(c => c.Type == "size_card")
                   ?? _spk.EditLayout.FirstOrDefault();
        if (card == null)
        {
            card = new SpkEditLayoutCard
            {
                Id = Guid.NewGuid().ToString("N"),
                Type = "size_card",
                Title = "Card 1",
                Annotations = new List<SpkMockupAnnotation>()
            };
            _spk.EditLayout.Add(card);
        }

        card.Annotations ??= new List<SpkMockupAnnotation>();
        card.Mockups ??= new List<SpkEditMockupEntry>();

        // A mockup entry is added only when the card lacks one for this mockup, so repeated calls
        // add no duplicates.
        if (!card.Mockups.Any(m => m.MockupId == mockup.Id))
            card.Mockups.Add(new SpkEditMockupEntry
            {
                Key = "m-" + mockup.Id,
                MockupId = mockup.Id
            });
        card.ActiveMockupId = mockup.Id;
        card.LogoJobs ??= new List<SpkEditLogoEntry>();

        var namaJasa = _spk.Jobs.Where(IsNamaJasa).ToList();
        // A focus job that counts as a name service but is missing from _spk.Jobs is put first, so
        // it still gets a logo entry.
        if (focusJob != null && IsNamaJasa(focusJob) && namaJasa.All(j => j.Id != focusJob.Id))
            namaJasa.Insert(0, focusJob);

        foreach (var job in namaJasa)
        {
            var logo = card.LogoJobs.FirstOrDefault(l => l.JobId == job.Id);
            if (logo == null)
            {
                logo = new SpkEditLogoEntry
                {
                    Key = "logo-" + job.Id,
                    JobId = job.Id,
                    MockupId = mockup.Id,
                    Placed = true,
                    Placement = job.DesignPlacement?.Clone() ?? new SpkDesignPlacement
                    {
                        X = 50,
                        Y = 28,
                        Scale = 100
                    }
                };
                card.LogoJobs.Add(logo);
            }
            else
            {
                // Existing entries are forced to placed, but a MockupId and Placement they already
                // hold are kept; only missing values are filled in.
                logo.Placed = true;
                logo.MockupId ??= mockup.Id;
                logo.Placement ??= job.DesignPlacement?.Clone() ?? new SpkDesignPlacement
                {
                    X = 50,
                    Y = 28,
                    Scale = 100
                };
            }
        }

        return card;
    }

    private void AddUploadMintaButtons(WrapPanel fileActions, SpkJobItem job)
    {
        var btnUp = ActionBtn("Upload", "#22C55E", false);
        btnUp.ToolTip = "Upload file desain (boleh pilih banyak file sekaligus).";
        // Errors from the quality check, bundling, upload or reload land in the catch and are
        // flashed as a message.
        btnUp.Click += async (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Filter =
                    "Semua|*.*|Gambar|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.tif;*.tiff",
                Multiselect = true,
                Title = "Pilih file desain (boleh lebih dari 1)"
            };
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
            try
            {
                var quality = new DesignFileQualityWindow(
                    DesignFileQualityAnalyzer.AnalyzeMany(dlg.FileNames),
                    Window.GetWindow(this));
                quality.ShowDialog();
                // Closing the quality window without proceeding uploads nothing.
                if (!quality.Proceed) return;
                var uploadPath = await BundleFilesForUploadAsync(dlg.FileNames);
                await App.Api.UploadSpkJobProductionFileAsync(_spk!.Id, job.Id, uploadPath).ConfigureAwait(true);
                await ReloadAsync(quiet: true).ConfigureAwait(true);
                // The count in the message is the number of selected names, not the number of ZIP
                // entries.
                Flash(dlg.FileNames.Length > 1
                    ? $"{dlg.FileNames.Length} file diunggah (paket ZIP)."
                    : "File jasa diunggah.");
            }
            catch (Exception ex)
            {
                Flash(ex.Message, true);
            }
        };
        fileActions.Children.Add(btnUp);

        var btnReq = ActionBtn("Minta file", "#0EA5E9", false);
        btnReq.ToolTip = IsDtfJob(job)
            ? "Minta file ke desainer — masuk antrean job. Boleh lampirkan banyak file referensi."
            : "Minta file ke desainer — masuk antrean job. Boleh lampirkan banyak file referensi.";
        btnReq.Click += async (_, _) => await OpenMintaFileAsync(job);
        fileActions.Children.Add(btnReq);
    }

    /// <summary>
    /// Missing paths are dropped and duplicates are removed case-insensitively. No file left
    /// throws, and a single file returns its own path with no temp file. Two or more are zipped on
    /// a pool thread into a uniquely named archive in the temp folder.
    /// </summary>
    private static async System.Threading.Tasks.Task<string> BundleFilesForUploadAsync(string[] paths)
    {
        var files = paths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0) throw new InvalidOperationException("File tidak ditemukan.");
        if (files.Length == 1) return files[0];

        var zipPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bravatix-minta-" + Guid.NewGuid().ToString("N") + ".zip");
        await System.Threading.Tasks.Task.Run(() =>
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using var archive = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);

            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in files)
            {
                var name = System.IO.Path.GetFileName(path);
                var entryName = name;
                var n = 1;
                // Equal file names from different folders get numbered suffixes: two "logo.png"
                // become "logo.png" and "logo_1.png", and a third becomes "logo_2.png".
                while (!used.Add(entryName))
                {
                    var baseName = System.IO.Path.GetFileNameWithoutExtension(name);
                    entryName = baseName + $"_{n++}" + System.IO.Path.GetExtension(name);
                }

                archive.CreateEntryFromFile(path, entryName, System.IO.Compression.CompressionLevel.Fastest);
            }
        }).ConfigureAwait(false);
        return zipPath;
    }

    /// <summary>
    /// Returns false when no SPK is loaded; a job counts only if it is both a service and a name
    /// service.
    /// </summary>
    private bool HasNamaJasa() =>
        _spk?.Jobs.Any(j => j.IsJasa && IsNamaJasa(j)) == true;

    /// <summary>
    /// Same test, but the job with the given id is left out.
    /// </summary>
    private bool HasNamaJasaExcept(int jobId) =>
        _spk?.Jobs.Any(j => j.IsJasa && j.Id != jobId && IsNamaJasa(j)) == true;
}
