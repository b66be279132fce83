/*
 * Runs an AI analysis of a post inside the analysis dialog. Metrics come either from manual input
 * or from the post itself, are sent to the API with the automatic category, and a successful
 * result is shown, copied into the owning view and saved to the post cache. On empty manual
 * metrics, an unsuccessful response or an exception, it shows a warning status and, if an earlier
 * analysis existed, restores that analysis and re-enables chat.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView
{
    /// <summary>Analisis ulang lewat kategori + metrik (tanpa cache server), dipakai dialog analisis post.</summary>
    private sealed partial class AiPostAnalysisDialogContext
    {
        /// <summary>
        /// Without force, an analysis already held ends the call at once; fromManual picks
        /// ReadManualMetrics instead of metrics derived from the post.
        /// </summary>
        internal async Task TryAnalyzeWithAiAsync(bool force, bool fromManual = false)
        {
            if (!force && analysis != null)
                return;

            // Kept so each failure path can put the earlier result back on screen.
            var previousAnalysis = analysis;
            try
            {
                statusText.Text = "Menganalisis… tips AI sedang disiapkan.";
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
                // The panel is hidden only on a first run, so a re-analysis keeps the old result
                // visible while the request runs.
                if (previousAnalysis == null)
                    resultPanel.Visibility = Visibility.Collapsed;
                // Chat stays disabled after a failed first run, since nothing is restored then.
                chatBox.IsEnabled = false;
                sendBtn.IsEnabled = false;
                category = autoCategory;
                metrics = fromManual ? ReadManualMetrics() : BuildAiMetricsFromPost(post, category, null);
                // Stops before any API call when manual entry gave no metrics.
                if (fromManual && metrics.Count == 0)
                {
                    statusText.Text = "Isi minimal satu metrik untuk analisis manual.";
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    if (previousAnalysis != null)
                    {
                        analysis = previousAnalysis;
                        ShowAnalysis(previousAnalysis);
                        chatBox.IsEnabled = true;
                        sendBtn.IsEnabled = true;
                    }
                    return;
                }

                // ConfigureAwait(true) resumes on the UI context so the control updates below run
                // there.
                var response = await App.Api!.AnalyzeMarketingContentAiAsync(category, metrics).ConfigureAwait(true);
                if (!response.Success || response.Analysis == null)
                {
                    statusText.Text = FriendlyAiError(response.Error ?? "Analisis AI gagal.");
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    if (previousAnalysis != null)
                    {
                        analysis = previousAnalysis;
                        ShowAnalysis(previousAnalysis);
                        chatBox.IsEnabled = true;
                        sendBtn.IsEnabled = true;
                    }
                    return;
                }

                analysis = response.Analysis;
                // The chat is cleared before saving, so the cache holds the new analysis with an
                // empty discussion.
                chatMessages.Clear();
                ShowAnalysis(analysis);

                owner._aiLastCategory = category;
                owner._aiLastMetrics = metrics;
                owner._aiLastAnalysis = analysis;
                owner.SaveAiPostCache(cacheKey, category, metrics, analysis, chatMessages, GetNicheNote());
                statusText.Text = "Analisis siap. Diskusi tips di bawah.";
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));
                chatBox.IsEnabled = true;
                sendBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Same restore behaviour as a failed response, with the exception message passed
                // through FriendlyAiError.
                statusText.Text = FriendlyAiError(ex.Message);
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                if (previousAnalysis != null)
                {
                    analysis = previousAnalysis;
                    ShowAnalysis(previousAnalysis);
                    chatBox.IsEnabled = true;
                    sendBtn.IsEnabled = true;
                }
            }
        }
    }
}
