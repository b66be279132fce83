/*
 * Applies a "nama" text style (colour, fonts, lines, alignment) to a job. It renders a preview PNG
 * locally, sends the text and PNG to the API, copies the returned fields onto the matching local
 * jobs, and then redraws the artboard on the dispatcher. While a call is running, a new call only
 * stores its arguments in the shared queued fields and cancels the current token. The finally
 * block of the running call then replays the stored request, so only the latest of several rapid
 * calls is applied. The two enums give the editor tools and measurement units fixed numeric
 * values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow
{
    /// <summary>
    /// Explicit values keep each member's number fixed even if members are reordered.
    /// </summary>
    private enum CorelTool
    {
        Pick = 0,
        Text = 1,
        Zoom = 2,
        Rectangle = 3,
        Ellipse = 4,
        Freehand = 5,
        Shape = 6,
    }

    private enum MeasureUnit
    {
        Percent = 0,
        Cm = 1,
        Mm = 2,
        M = 3,
    }

    private async Task ApplyNamaStyleAsync(SpkJobItem job, string hex, IReadOnlyList<NamaPreviewLine> lines, string align = "center")
    {
        // Each queued call overwrites the previous queued fields, so intermediate requests are
        // dropped. Cancelling makes the running call end early so the queued one starts sooner.
        if (_namaStyleBusy)
        {
            _queuedNamaJob = job;
            _queuedNamaHex = hex;
            _queuedNamaLines = lines.Select(l => l.Clone()).ToList();
            _queuedNamaAlign = align;
            _namaApplyQueued = true;
            try { _namaStyleCts?.Cancel(); } catch { /* ignore */ }
            return;
        }

        _namaStyleBusy = true;
        var cts = new CancellationTokenSource();
        _namaStyleCts = cts;
        var ct = cts.Token;
        var prevCursor = Cursor;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var specs = ResolveNamaLineSpecs(job);
            // Measures the widest line from the job's current specs before the edit.
            // NamaResizeScope later compares it with newMeasure to rescale the logo.
            var oldMeasure = WidestNamaLineCm(specs);
            var scope = new JobLogoScope { job = job, window = this };
            var logoEntry = _card.LogoJobs.FirstOrDefault(scope.IsSelectedPlacedLogo)
                            ?? _card.LogoJobs.FirstOrDefault(scope.IsPlacedLogo);
            double? topPx = null;
            double oldH = 0;
            // The current top and height are captured only when a logo is placed and the artboard
            // is wider than 2 px. Otherwise topPx stays null and oldH stays 0.
            if (logoEntry != null && _artboard.Width > 2)
            {
                var pOld = EnsurePlacement(logoEntry);
                var srcOld = job.DesignFileUrl ?? job.DesignerFileUrl;
                // With no design URL there is no bitmap, and the aspect ratio falls back to 1.0.
                var bmpOld = string.IsNullOrWhiteSpace(srcOld) ? null : NativeImageLoader.LoadLogoBitmap(srcOld!, decodeWidth: 512, cacheBust: _logoCacheBust);
                var arOld = bmpOld != null ? NativeImageLoader.BitmapAspectWh(bmpOld) : 1.0;
                var (wOld, hOld) = NamaPlacementSize(pOld, arOld);
                oldH = hOld;
                var tl0 = NativeImageLoader.LogoTopLeft(_artboard, pOld.X, pOld.Y, wOld, hOld);
                topPx = tl0.Y;
            }

            // Drops the cached image for the current design URL so a later load does not reuse the
            // old picture.
            NativeImageLoader.InvalidateUrl(job.DesignFileUrl ?? job.DesignerFileUrl);

            // Blank lines are removed and at most 8 are kept. If none remain, a single "Nama" line
            // in the first font from CorelNamaFonts is sent instead, so clean[0] below always
            // exists.
            var clean = lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).Take(8)
                .Select(scope.NormalizePreviewLine).ToList();
            if (clean.Count == 0)
                clean.Add(NamaPreviewLine.FromText("Nama", CorelNamaFonts()[0], 100, true, false));

            var placement = logoEntry != null ? EnsurePlacement(logoEntry) : null;
            var curve = placement?.EffectiveCurve ?? 0;
            var curveMode = placement?.EffectiveCurveMode ?? "arc";
            var letterSpacing = placement?.LetterSpacing;
            var pathOffset = placement?.EffectivePathOffset ?? 0;
            var curveMag = Math.Abs(curve);
            var spacingTrack = TextArcLayout.ResolveTrackEm(letterSpacing, curveMag / 100.0);
            // Widens the measured width to allow for tracking and curve. Example: track 0.4 in arc
            // mode with curve -50 gives 1 + 0.4×0.35 + 0.5×0.12 = 1.20, so a 10 cm line counts as
            // 12 cm.
            var curveWiden = 1.0
                             + Math.Clamp(spacingTrack, 0, 1.2) * 0.35
                             + (curveMode == "circle" ? 0.15 : Math.Clamp(curveMag, 0, 100) / 100.0 * 0.12);
            var newMeasure = WidestNamaLineCm(clean) * curveWiden;
            var resize = new NamaResizeScope
            {
                logoEntry = logoEntry,
                oldMeasure = oldMeasure,
                newMeasure = newMeasure,
                topPx = topPx,
                oldH = oldH,
                scope = scope
            };

            byte[]? mock = null;
            // A render or shrink failure leaves mock null, and the request then goes out without a
            // PNG.
            try
            {
                mock = RenderNamaPreviewPng(
                    clean,
                    hex,
                    align,
                    curve,
                    curveMode,
                    letterSpacing,
                    pathOffset,
                    placement?.PathPoints);
                mock = ShrinkNamaPngForUpload(mock);
            }
            catch
            {
                mock = null;
            }

            // Stops before the network call if a newer request has already cancelled this one.
            ct.ThrowIfCancellationRequested();
            // A PNG of 80 bytes or fewer counts as no image. Base64 longer than 2,600,000
            // characters is also dropped, and only the text fields are saved.
            var b64 = mock is { Length: > 80 }
                ? Convert.ToBase64String(mock)
                : null;
            if (b64 is { Length: > 2_600_000 })
                b64 = null;

            // The first line supplies font, text, bold and italic, and the second line, if
            // present, becomes the subtitle. All lines are sent as well.
            var dest = await App.Api.UpdateSpkStudioJasaMarkAsync(
                _spk.Id,
                job.Id,
                mark: "nama",
                color: hex,
                font: clean[0].Font,
                text: clean[0].Text,
                subtitle: clean.Count > 1 ? clean[1].Text : null,
                bold: clean[0].Bold,
                italic: clean[0].Italic,
                align: align,
                lines: clean,
                pngBase64: b64,
                cancellationToken: ct);

            ct.ThrowIfCancellationRequested();

            // Server jobs are matched to local jobs through JobIdMatch, and jobs with no local
            // match are skipped. Both the old and the new design URLs are invalidated before the
            // new one is copied.
            foreach (var fresh in dest.Jobs)
            {
                var local = _spk.Jobs.FirstOrDefault(new JobIdMatch { fj = fresh }.Matches);
                if (local == null)
                    continue;
                NativeImageLoader.InvalidateUrl(local.DesignFileUrl);
                NativeImageLoader.InvalidateUrl(fresh.DesignFileUrl);
                local.NamaPreviewColor = fresh.NamaPreviewColor;
                local.NamaPreviewFont = fresh.NamaPreviewFont;
                local.NamaPreviewText = fresh.NamaPreviewText;
                local.NamaPreviewSubtitle = fresh.NamaPreviewSubtitle;
                local.NamaPreviewLines = fresh.NamaPreviewLines;
                local.NamaPreviewBold = fresh.NamaPreviewBold;
                local.NamaPreviewItalic = fresh.NamaPreviewItalic;
                local.NamaPreviewAlign = fresh.NamaPreviewAlign;
                local.DesignFileUrl = fresh.DesignFileUrl;
                local.DesignerFileUrl = fresh.DesignerFileUrl;
                local.StudioJasaMark = fresh.StudioJasaMark;
            }

            // A fresh Unix-millisecond cache-bust value forces new bitmap loads. Locally cached
            // bitmaps for every logo entry whose job is marked "nama" or "nama_2" are discarded.
            _logoCacheBust = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            _namaStyleBarKey = null;
            foreach (var key in _card.LogoJobs.Where(l => _spk.Jobs.FirstOrDefault(j => j.Id == l.JobId)?.StudioJasaMark is "nama" or "nama_2")
                         .Select(l => l.Key).ToList())
                _namaLocalBmp.Remove(key);
            // Runs at Loaded priority. The maximum left and top are taken from the overlay size
            // before RenderSpkMockupToArtboard replaces it.
            await Dispatcher.InvokeAsync(() =>
            {
                // Render only — never run widen here so the bar stays locked and won't
                // discard the new PNG. Preserve the spring-back logo rect if already done.
                var maxL = Math.Max(0, _artboard.Width - (_logoOverlay?.ActualWidth ?? 0));
                var maxT = Math.Max(0, _artboard.Height - (_logoOverlay?.ActualHeight ?? 0));
                double? preservedTopPx = null;
                if (_realignWidenDone && _showLogoBorder
                    && double.IsFinite(_logoBorderRect.Left) && double.IsFinite(_logoBorderRect.Top))
                    preservedTopPx = _logoBorderRect.Top;
                RenderSpkMockupToArtboard(null);
                RefreshNamaStyleCurveOffsetUi();
                // If a widen already ran and the border is visible, the previous left and top are
                // kept, clamped inside the artboard. Otherwise the widen is marked done and the
                // logo is resized from the old and new measures.
                if (preservedTopPx != null && _logoOverlay != null)
                {
                    _logoOverlay.Margin = new Thickness(
                        Math.Clamp(_logoBorderRect.Left, 0, maxL),
                        Math.Clamp(preservedTopPx.Value, 0, maxT), 0, 0);
                }
                else
                {
                    _realignWidenDone = true;
                    resize.ApplyResize();
                }
            }, DispatcherPriority.Loaded);
        }
        catch (OperationCanceledException)
        {
            /* superseded by a newer apply */
        }
        catch (HttpRequestException) when (ct.IsCancellationRequested)
        {
            /* superseded — ignore */
        }
        catch (Exception ex)
        {
            // A failure after cancellation stays silent. An HttpRequestException gets a fixed
            // connection message, and any other error shows its own message.
            if (ct.IsCancellationRequested)
                return;
            var msg = ex is HttpRequestException
                ? "Koneksi terputus saat menyimpan teks. Tunggu sebentar lalu tarik Lengkung / Terapkan lagi."
                : ex.Message;
            MessageBox.Show(msg, "Gagal ubah font/warna", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The shared source is cleared only if it still belongs to this call.
            if (ReferenceEquals(_namaStyleCts, cts))
                _namaStyleCts = null;
            cts.Dispose();
            _namaStyleBusy = false;
            Cursor = prevCursor;
            // Replays the queued request, using "#FFFFFF" and "center" when the stored colour or
            // alignment is null. The flag, job and lines are cleared first, so calls arriving
            // during the replay queue up again.
            if (_namaApplyQueued && _queuedNamaJob != null && _queuedNamaLines != null)
            {
                var nextJob = _queuedNamaJob;
                var nextHex = _queuedNamaHex ?? "#FFFFFF";
                var nextLines = _queuedNamaLines;
                var nextAlign = _queuedNamaAlign ?? "center";
                _namaApplyQueued = false;
                _queuedNamaJob = null;
                _queuedNamaLines = null;
                await ApplyNamaStyleAsync(nextJob, nextHex, nextLines, nextAlign);
            }
        }
    }
}
