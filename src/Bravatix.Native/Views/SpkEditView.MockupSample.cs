/*
 * Applies the mockup-sample combo box choice for one SPK job. It parses the selected item's Tag,
 * then either points the mockup preview at the designer file and reloads, or resets it to the
 * sample, saves name-preview lines built from the edit card, and rebuilds the UI from the returned
 * SPK. On failure it shows the error and puts the combo back to the stored item. The suppress flag
 * stays set during that reset, so ApplyAsync returns immediately meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class SpkEditView : UserControl
{
    private sealed class MockupSampleSelection
    {
        public SpkEditView view = null!;
        public ComboBox combo = null!;
        public SpkJobItem job = null!;
        public ComboBoxItem? select;
        public bool suppress;

        public async Task ApplyAsync()
        {
            // Nothing is applied while suppress is set or the drop-down is still open.
            if (suppress || combo.IsDropDownOpen) return;

            var selected = combo.SelectedItem as ComboBoxItem;
            if (selected?.Tag is not string tag) return;

            // The Tag has the form fileKey|editCard|jobId. For example, "designer_file|Nama|12"
            // sets the preview of job 12 to the designer file. If the third part is missing or not
            // a number, job.Id is used.
            var parts = tag.Split('|');
            var fileKey = parts.Length > 0 ? parts[0] : "sample_text";
            var activeEditCard = parts.Length > 1 ? parts[1] : "Nama";
            var designJobId = parts.Length > 2 && int.TryParse(parts[2], out var parsedJobId)
                ? parsedJobId
                : job.Id;

            try
            {
                NativeImageLoader.InvalidateUrl(job.DesignFileUrl);
                NativeImageLoader.InvalidateUrl(job.DesignerFileUrl);

                if (fileKey == "designer_file")
                {
                    await App.Api.SetSpkJobMockupPreviewAsync(view._spkId, designJobId, "designer_file", activeEditCard);
                    await view.ReloadAsync();
                    view.Flash($"Mockup pakai file asli: {(combo.SelectedItem as ComboBoxItem)?.Content}", error: false);
                    return;
                }

                // Kembalikan pratinjau mockup ke desain sample
                await App.Api.SetSpkJobMockupPreviewAsync(view._spkId, designJobId, "sample_text", null);

                var editLines = view.ResolveEditLines(activeEditCard);
                // If no edit lines are found, the card name itself becomes the single line, so
                // previewLines[0] below always exists.
                if (editLines.Count == 0) editLines.Add(activeEditCard);

                var source = job.NamaPreviewLines;
                var previewLines = new List<NamaPreviewLine>();
                for (var i = 0; i < editLines.Count; i++)
                {
                    // Style comes from the job's existing preview line at the same index. Without
                    // one, size is 100 for the first line and 50 for the others. Bold is on unless
                    // NamaPreviewBold is false, and italic is on only when NamaPreviewItalic is
                    // true.
                    var sourceLine = source != null && source.Count > 0 && i < source.Count ? source[i] : null;
                    previewLines.Add(NamaPreviewLine.FromText(
                        editLines[i],
                        sourceLine?.Font ?? job.NamaPreviewFont,
                        sourceLine?.Size ?? (i == 0 ? 100 : 50),
                        sourceLine?.Bold ?? job.NamaPreviewBold != false,
                        sourceLine?.Italic ?? job.NamaPreviewItalic == true));
                }

                var spk = await App.Api.UpdateSpkStudioJasaMarkAsync(
                    view._spk.Id,
                    job.Id,
                    "nama",
                    job.NamaPreviewColor ?? "#FFFFFF",
                    previewLines[0].Font,
                    previewLines[0].Text,
                    previewLines.Count > 1 ? previewLines[1].Text : null,
                    previewLines[0].Bold,
                    previewLines[0].Italic,
                    job.NamaPreviewAlign ?? "center",
                    previewLines,
                    null);

                // The cached SPK is replaced by the server result and edit permission is
                // recomputed. A null CanEditHead counts as editable.
                view._spk = spk;
                view._canEdit = view._spk.CanEditHead != false;
                foreach (var j in view._spk.Jobs)
                    NativeImageLoader.InvalidateUrl(j.DesignFileUrl);
                view.RebuildUi();
                view.Flash($"Contoh mockup: \"{string.Join(" / ", editLines)}\"", error: false);
            }
            catch (Exception ex)
            {
                view.Flash(ex.Message, error: true);
                suppress = true;
                try
                {
                    combo.SelectedItem = select;
                }
                finally
                {
                    suppress = false;
                }
            }
        }
    }
}
