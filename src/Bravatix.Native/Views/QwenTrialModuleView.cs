/*
 * A chat panel that sends typed text, an optional photo or transcribed speech to a Qwen backend
 * through App.Api, and shows each reply as a bubble or as a structured audit report. Typed input
 * reaches SendAsync from Enter or the send button. Voice input goes from ToggleVoice to _voice,
 * then to OnHeardAsync on the UI thread, then to SendAsync with fromVoice set, and SendAsync's
 * finally block calls ResumeListening. _busy stops sends from overlapping, and _voiceMode is
 * checked again after awaits, so turning voice off ends the loop. Audit reports go into a
 * virtualizing AuditRowList whose rows BuildAuditRow and BuildCard create when shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Chat AI (Qwen) mengambang, muncul layaknya bubble Messenger.
/// Bisa teks, gambar, dan percakapan suara penuh: mendengarkan sampai
/// diam, menjawab, dan tetap jalan walaupun pindah ke aplikasi lain.
/// Kalau masuk suara lagi saat AI sedang membalas, jawabnya dipotong.</summary>
public sealed class QwenTrialModuleView : UserControl
{
    private readonly TextBox _composer;
    private readonly Button _file;
    private readonly Button _mic;
    private readonly Button _send;
    private readonly TextBlock _micGlyph;
    /// <summary>
    /// Turns in the order they are sent to the model. A user turn is added before the request and
    /// removed again if the request throws; an assistant turn is added on success.
    /// </summary>
    private readonly List<(string Role, string Content)> _history = new();
    /// <summary>
    /// Holds bubbles and audit lists in display order; it is the content of _scroll, which
    /// ScrollChatToEnd and ShowAudit move.
    /// </summary>
    private readonly StackPanel _messages = new() { Margin = new Thickness(12, 8, 12, 8) };
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Red error line docked at the top; ShowError overwrites it, and a successful send or a new
    /// voice session hides it.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
        Margin = new Thickness(12, 8, 12, 0),
        FontSize = 12,
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Shows the chosen photo's file name above the input bar until the next send clears it.
    /// </summary>
    private readonly TextBlock _photoLabel = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
        Margin = new Thickness(12, 6, 12, 0),
        FontSize = 12,
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Shares grid column 1 with _composer; ShowComposer shows exactly one of the two, and the
    /// voice steps rewrite this text to show the current stage.
    /// </summary>
    private readonly TextBlock _listenLabel = new()
    {
        Text = "Mendengarkan… bicara, lalu diam sebentar. Ketuk mikrofon untuk mengetik.",
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175)),
        FontSize = 14,
        Margin = new Thickness(8, 0, 8, 0),
        Visibility = Visibility.Collapsed,
    };
    private readonly QwenVoiceSession _voice = new();
    /// <summary>
    /// Base64 JPEG from CompressJpeg. SendAsync clears it as soon as a send starts, so only that
    /// one request carries the photo.
    /// </summary>
    private string? _pendingImage;
    /// <summary>
    /// True from the start of a send until its finally block; it blocks new sends and makes
    /// OnHeardAsync and ResumeListening return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while the voice conversation is switched on; each voice step checks it before acting,
    /// so clearing it stops the loop.
    /// </summary>
    private bool _voiceMode;

    /// <summary>
    /// The bubble flag only changes the root background colour.
    /// </summary>
    public QwenTrialModuleView(bool bubble = false)
    {
        _composer = new TextBox
        {
            Style = null!,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 44,
            MaxHeight = 96,
            Padding = new Thickness(10),
            FontSize = 15,
            FontFamily = new FontFamily("Segoe UI"),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            CaretBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderThickness = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // PreviewKeyDown runs before the TextBox handles the key, so Enter can be taken for
        // sending even though AcceptsReturn would otherwise insert a newline.
        _composer.PreviewKeyDown += OnComposerKeyDown;
        _file = IconButton("\uE16C", "Lampirkan foto");
        _file.Click += (_, _) => PickPhoto();
        _micGlyph = Glyph("\uE720", Color.FromRgb(51, 65, 85));
        _mic = IconButton(null, "Bicara");
        _mic.Content = _micGlyph;
        _mic.Click += (_, _) => ToggleVoice();
        _send = IconButton(null, "Kirim");
        _send.Content = Glyph("\uE724", Colors.White);
        _send.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        // The send button always passes fromVoice false, so typed messages are never read aloud.
        _send.Click += async (_, _) => await SendAsync(_composer.Text, false);
        _scroll.Content = _messages;

        var inputBar = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(12, 8, 12, 12),
            Padding = new Thickness(4, 4, 4, 4),
        };
        // Four columns: attach, the stretching composer or listening label, microphone, send.
        var inputGrid = new Grid();
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.Children.Add(_file);
        Grid.SetColumn(_composer, 1);
        Grid.SetColumn(_listenLabel, 1);
        inputGrid.Children.Add(_composer);
        inputGrid.Children.Add(_listenLabel);
        Grid.SetColumn(_mic, 2);
        inputGrid.Children.Add(_mic);
        Grid.SetColumn(_send, 3);
        inputGrid.Children.Add(_send);
        inputBar.Child = inputGrid;

        var footer = new StackPanel();
        footer.Children.Add(_photoLabel);
        footer.Children.Add(inputBar);

        // Children are added in docking order: status on top, footer at the bottom, then _scroll
        // last so LastChildFill gives it the remaining space.
        var root = new DockPanel
        {
            LastChildFill = true,
            Background = new SolidColorBrush(bubble
                ? Color.FromRgb(244, 247, 255)
                : Color.FromRgb(248, 250, 252)),
        };
        DockPanel.SetDock(_status, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(footer);
        root.Children.Add(_scroll);
        Content = root;
        // The greeting is only displayed and never added to _history, so it is not sent to the
        // model.
        AddBubble("assistant", "Tulis pesan atau lampirkan foto. Ketuk mikrofon untuk bicara. "
            + "Obrolan tetap jalan kalau Anda pindah ke aplikasi lain, dan Anda bisa memotong jawaban dengan berbicara lagi.");
        // Leaving the visual tree turns voice mode off and stops the microphone and playback, so
        // any clip that still arrives is ignored by OnHeardAsync.
        Unloaded += (_, _) => { _voiceMode = false; _voice.EndListening(); _voice.StopPlayback(); };
        // Runs on every Loaded; it only reports a missing API key and does not disable input.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void OnComposerKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter with Shift alone falls through to insert a newline; Enter with any other
        // modifier combination also sends.
        if (e.Key != Key.Enter || Keyboard.Modifiers == ModifierKeys.Shift)
        {
            return;
        }
        e.Handled = true;
        await SendAsync(_composer.Text, false);
    }

    private void ToggleVoice()
    {
        // A tap while voice mode is on ends the session completely and restores the typing layout.
        if (_voiceMode)
        {
            _voiceMode = false;
            _voice.EndListening();
            _voice.StopPlayback();
            ShowComposer(false);
            return;
        }
        // The flag and layout change before listening starts, and the catch below undoes both if
        // BeginListening throws.
        _voiceMode = true;
        ShowComposer(true);
        _status.Visibility = Visibility.Collapsed;
        try
        {
            // BeginInvoke queues each recorded clip onto the UI thread, where OnHeardAsync updates
            // controls. The cast gives the lambda a delegate type, and exceptions are handled
            // inside OnHeardAsync.
            _voice.BeginListening(wav => Dispatcher.BeginInvoke((Func<Task>)(() => OnHeardAsync(wav))));
        }
        catch (Exception exception)
        {
            _voiceMode = false;
            ShowComposer(false);
            ShowError(exception.Message);
        }
    }

    private async Task OnHeardAsync(byte[] wav)
    {
        // Clips that arrive after voice mode ends or while a send is running are dropped without
        // restarting listening; SendAsync's finally block restarts it.
        if (!_voiceMode || _busy)
        {
            return;
        }
        ShowComposer(true);
        _listenLabel.Text = "Sedang memahami ucapan…";
        try
        {
            // The WAV bytes are sent as base64 and the transcript comes back as text.
            var text = await App.Api.TranscribeQwenTrialAsync(Convert.ToBase64String(wav));
            if (string.IsNullOrWhiteSpace(text))
            {
                // An empty or whitespace transcript is treated as silence: no message is sent and
                // listening restarts.
                _listenLabel.Text = "Tidak terdengar. Silakan bicara lagi.";
                ResumeListening();
                return;
            }
            // On success SendAsync takes over, and its finally block resumes listening.
            await SendAsync(text.Trim(), true);
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
            // After a transcription error the label returns to the listening prompt and the loop
            // continues, so one failure does not end voice mode.
            _listenLabel.Text = "Mendengarkan… bicara, lalu diam sebentar.";
            ResumeListening();
        }
    }

    private void ResumeListening()
    {
        // Uses the same guard as OnHeardAsync, so listening never restarts during a send or after
        // voice mode ends.
        if (!_voiceMode || _busy)
        {
            return;
        }
        try
        {
            _voice.BeginListening(wav => Dispatcher.BeginInvoke((Func<Task>)(() => OnHeardAsync(wav))));
            _listenLabel.Text = "Mendengarkan… tetap jalan walaupun pindah ke aplikasi lain.";
        }
        catch (Exception exception)
        {
            // On failure _voiceMode stays true and the listening layout stays up, so the user must
            // tap the mic to get back to typing.
            ShowError(exception.Message);
        }
    }

    private void ShowComposer(bool listening)
    {
        // Listening layout hides the composer, send and attach buttons and tints the microphone
        // red; typing layout reverses all of this.
        _composer.Visibility = listening ? Visibility.Collapsed : Visibility.Visible;
        _listenLabel.Visibility = listening ? Visibility.Visible : Visibility.Collapsed;
        _send.Visibility = listening ? Visibility.Collapsed : Visibility.Visible;
        _file.Visibility = listening ? Visibility.Collapsed : Visibility.Visible;
        _mic.Background = listening
            ? new SolidColorBrush(Color.FromRgb(254, 226, 226)) : Brushes.Transparent;
        _micGlyph.Foreground = new SolidColorBrush(listening
            ? Color.FromRgb(220, 38, 38) : Color.FromRgb(51, 65, 85));
        // Going back to typing resets the label, so the next voice session starts with the full
        // prompt.
        if (!listening)
        {
            _listenLabel.Text = "Mendengarkan… bicara, lalu diam sebentar. Ketuk mikrofon untuk mengetik.";
        }
    }

    private void PickPhoto()
    {
        var dialog = new OpenFileDialog { Filter = "Foto|*.jpg;*.jpeg;*.png;*.webp", Title = "Pilih foto" };
        // Cancelling the dialog keeps any photo already chosen; choosing a new one replaces it.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The photo is compressed when it is picked, not when it is sent, so a bad file shows
            // its error at once.
            _pendingImage = CompressJpeg(dialog.FileName);
            _photoLabel.Text = Path.GetFileName(dialog.FileName);
            _photoLabel.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            // A failed compression drops any previously pending photo as well.
            _pendingImage = null;
            _photoLabel.Visibility = Visibility.Collapsed;
            ShowError(exception.Message);
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            var settings = await App.Api.GetQwenTrialSettingsAsync();
            // A false configured flag only shows a hint; sending is still allowed and would report
            // the server's error.
            if (!settings.configured)
            {
                ShowError("API key belum diisi. Buka admin web → Pengaturan AI, bagian Qwen.");
            }
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    private async Task SendAsync(string raw, bool fromVoice)
    {
        // Both the Enter key path and the voice path reach here, so this flag is the only guard
        // against a second request while one is in flight.
        if (_busy)
        {
            return;
        }
        var text = raw.Trim();
        var image = _pendingImage;
        // Nothing is sent when there is neither text nor a photo; a photo alone gets a default
        // prompt.
        if (text.Length == 0 && image is null)
        {
            return;
        }
        if (text.Length == 0)
        {
            text = "Lihat foto ini.";
        }
        // State is set before the first await so a second Enter cannot start a parallel request.
        _busy = true;
        _send.IsEnabled = false;
        // The microphone stops for the whole request and readback; ResumeListening in finally
        // restarts it.
        _voice.EndListening();
        _composer.Text = "";
        _pendingImage = null;
        _photoLabel.Text = "";
        _photoLabel.Visibility = Visibility.Collapsed;
        // The bubble marks that a photo was attached, but the history stores only the text, so
        // later turns never resend the image.
        AddBubble("user", image is null ? text : "Foto, " + text);
        _history.Add(("user", text));
        var pending = AddBubble("assistant", "Sedang mengetik…");
        try
        {
            // Keeps at most the last 20 turns, this new one included; ToList makes a separate
            // list, and the tuples are values, so changing it below leaves _history untouched.
            var turns = _history.TakeLast(20).Select(item => item).ToList();
            if (fromVoice && turns.Count > 0)
            {
                // Minta jawaban singkat, karena jawabannya akan dibacakan.
                var last = turns[^1];
                // The brevity request goes only into the copy sent now; the stored turn keeps the
                // user's own words.
                turns[^1] = (last.Role, last.Content
                    + "\n\nJawab singkat, dua atau tiga kalimat, karena ini akan dibacakan.");
            }
            // The sales flag is computed from the user's text without the voice suffix, so only
            // the user's wording decides it. The MIME type is fixed to JPEG because CompressJpeg
            // re-encodes every format.
            var result = await App.Api.AskQwenTrialAsync(turns, includeSales: WantsSales(text),
                imageBase64: image, imageMime: image is null ? null : "image/jpeg", voice: fromVoice);
            var answer = result.Answer;
            // An audit with at least one section replaces the typing bubble with the report list;
            // otherwise the answer text goes into that bubble.
            if (result.Audit is { Sections.Count: > 0 } audit)
            {
                await ShowAudit(pending, audit);
            }
            else
            {
                SetBubble(pending, answer);
            }
            // A blank answer, for example one that carries only an audit, is stored as a fixed
            // placeholder so the history has no empty assistant turn.
            _history.Add(("assistant", string.IsNullOrWhiteSpace(answer) ? "Laporan selesai." : answer));
            _status.Visibility = Visibility.Collapsed;
            // Readback happens only if the message came from voice and voice mode is still on
            // after the request.
            if (fromVoice && _voiceMode)
            {
                _listenLabel.Text = "Membacakan jawaban. Bicara untuk memotong.";
                // Baca per kalimat, sehingga jawaban bisa dipotong dengan
                // berbicara lagi di antara kalimat.
                var cut = Task.FromResult(false);
                foreach (var part in SpokenSentences(answer))
                {
                    var line = part;
                    cut = cut.ContinueWith(async task =>
                        task.Result || await _voice.SpeakAsync(line)).Unwrap();
                }
                // A true result means a sentence reported a cut-off, so the label invites the user
                // to speak.
                if (await cut && _voiceMode)
                {
                    _listenLabel.Text = "Dipotong. Silakan bicara.";
                }
            }
        }
        catch (Exception exception)
        {
            // The error text replaces the typing bubble so the failure appears where the reply
            // would have been.
            SetBubble(pending, exception.Message);
            // The user turn is removed only if it is still last, meaning the failure came before a
            // reply was recorded; otherwise the stored assistant turn stays.
            if (_history.Count > 0 && _history[^1].Role == "user")
            {
                _history.RemoveAt(_history.Count - 1);
            }
        }
        finally
        {
            // Runs on success and on failure, so the panel is never left disabled.
            _busy = false;
            _send.IsEnabled = true;
            // In voice mode the loop continues with a new listening session; otherwise focus
            // returns to the composer for the next message.
            if (_voiceMode)
            {
                ShowComposer(true);
                ResumeListening();
            }
            else
            {
                _composer.Focus();
            }
        }
    }

    /// <summary>Pecah jawaban menjadi kalimat pendek, dibatasi dua kalimat biar
    /// tidak terlalu lama dibacakan.</summary>
    private static IEnumerable<string> SpokenSentences(string text)
    {
        // Characters are collected one at a time until an end mark closes a piece longer than 12
        // characters. Example: in "Total 3.500 rupiah.", the dot after "Total 3" gives only 7
        // characters, so collection continues to the final dot.
        var current = "";
        var count = 0;
        foreach (var ch in text.Trim())
        {
            current += ch;
            if (ch is '.' or '!' or '?' && current.Trim().Length > 12)
            {
                yield return current.Trim();
                current = "";
                // After two pieces the rest is not read aloud, though the bubble still shows the
                // full answer.
                if (++count >= 2) yield break;
            }
        }
        // Text left without a closing mark is spoken only if fewer than two pieces were produced;
        // empty input yields nothing.
        if (count < 2 && current.Trim().Length > 0)
        {
            yield return current.Trim();
        }
    }

    private static bool WantsSales(string text)
    {
        // Lower-cased ordinal substring matching, so words that contain a trigger also match;
        // "pelanggannya" matches "pelanggan".
        var value = text.ToLowerInvariant();
        string[] triggers =
        [
            "nota", "invoice", "transaksi", "penjualan", "omzet", "omset", "kasir",
            "diskon", "mencurigakan", "fraud", "pendapatan", "faktur", "laris",
            "laku", "pelanggan", "order",
        ];
        return triggers.Any(word => value.Contains(word, StringComparison.Ordinal));
    }

    private void ShowError(string message)
    {
        // Only the latest error is shown; each call replaces the previous text.
        _status.Text = message;
        _status.Visibility = Visibility.Visible;
    }

    private static string CompressJpeg(string path)
    {
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad reads the whole file during EndInit, so the encoder does not depend on the file
        // afterwards.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(path);
        // Only the width is set, so the height keeps the aspect ratio; a 4000×3000 photo decodes
        // as 1280×960.
        source.DecodePixelWidth = 1280;
        source.EndInit();
        // Freezing makes the bitmap read-only before it is wrapped in a frame.
        source.Freeze();
        var encoder = new JpegBitmapEncoder { QualityLevel = 75 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // PNG and WebP inputs also come out as JPEG bytes in base64.
        return Convert.ToBase64String(stream.ToArray());
    }

    private Border AddBubble(string role, string text)
    {
        // Only the exact role "user" gets the right-aligned blue style; any other role is drawn as
        // an assistant bubble.
        var isUser = role == "user";
        var bubble = new Border
        {
            Background = isUser ? new SolidColorBrush(Color.FromRgb(37, 99, 235)) : Brushes.White,
            BorderBrush = isUser
                ? new SolidColorBrush(Color.FromRgb(37, 99, 235))
                : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(isUser ? 48 : 0, 0, isUser ? 0 : 36, 8),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Padding = new Thickness(12, 8, 12, 8),
            Child = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Foreground = isUser ? Brushes.White : new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            },
        };
        _messages.Children.Add(bubble);
        ScrollChatToEnd();
        // The Border is returned so SendAsync can later rewrite it with SetBubble or replace it in
        // ShowAudit.
        return bubble;
    }

    private void SetBubble(Border bubble, string text)
    {
        // Only text bubbles from AddBubble are rewritten; any other child is left as it is, but
        // the view still scrolls.
        if (bubble.Child is TextBlock block)
        {
            block.Text = text;
        }
        ScrollChatToEnd();
    }

    private void ScrollChatToEnd()
    {
        // Background priority runs after layout has placed the new element, so ScrollToEnd reaches
        // it; the IsLoaded check skips it once the view has gone.
        Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded) _scroll.ScrollToEnd(); }), DispatcherPriority.Background);
    }

    private static TextBlock Glyph(string icon, Color color)
    {
        // The icon comes from the Segoe MDL2 Assets symbol font.
        return new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = new SolidColorBrush(color),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }


    private static Button IconButton(string? icon, string tip)
    {
        var button = new Button
        {
            Style = null!,
            Width = 40,
            Height = 40,
            MinWidth = 40,
            MinHeight = 40,
            Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 2, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A null icon leaves Content empty so the caller can supply its own glyph, as the mic and
        // send buttons do.
        if (icon is not null)
        {
            button.Content = Glyph(icon, Color.FromRgb(51, 65, 85));
        }
        return button;
    }

    /// <summary>Tampilkan hasil laporan dengan susunan visual, bukan teks polos.</summary>
    private async Task ShowAudit(Border pending, QwenAuditReport audit)
    {
        // The report takes the typing bubble's place, so it stays at the same position in the
        // chat.
        var index = _messages.Children.IndexOf(pending);
        _messages.Children.Remove(pending);
        // Rows are mixed types: an optional summary string, then each section's header followed by
        // its cards, or by a quiet header when the section has no cards.
        var rows = new List<object>();
        if (!string.IsNullOrWhiteSpace(audit.Summary))
        {
            rows.Add(audit.Summary.Trim());
        }
        foreach (var section in audit.Sections)
        {
            rows.Add(new AuditHeader(section.Title));
            if (section.Cards.Count == 0)
            {
                rows.Add(new AuditHeader("Tidak ada pada periode ini.") { Quiet = true });
                continue;
            }
            foreach (var card in section.Cards)
            {
                rows.Add(card);
            }
        }
        // The list gets a fixed height because a virtualizing list inside a StackPanel would
        // otherwise be measured with unlimited height. The height matches the visible chat area,
        // with at least 240; before layout (80 or less) it uses 480. Example: 600 gives 600, 50
        // gives 480.
        var browser = new AuditRowList
        {
            Build = BuildAuditRow,
            Height = Math.Max(240, _scroll.ActualHeight > 80 ? _scroll.ActualHeight : 480),
            Margin = new Thickness(0, 0, 0, 8),
        };
        foreach (var row in rows)
        {
            browser.Items.Add(row);
        }
        // Falls back to appending if the typing bubble was not found, where IndexOf returns -1.
        if (index >= 0 && index <= _messages.Children.Count)
        {
            _messages.Children.Insert(index, browser);
        }
        else
        {
            _messages.Children.Add(browser);
        }
        // Waiting at Loaded priority lets layout place the list before its position is measured.
        await Dispatcher.Yield(DispatcherPriority.Loaded);
        if (!IsLoaded)
        {
            return;
        }
        // Scrolls so the top of the report lines up with the top of the viewport instead of
        // jumping to the end.
        var top = browser.TranslatePoint(new Point(0, 0), _messages).Y;
        _scroll.ScrollToVerticalOffset(Math.Max(0, top));
    }

    private UIElement BuildAuditRow(object item)
    {
        // Three row kinds: cards, headers (quiet ones as muted lines), and anything else, which is
        // the summary text shown in a blue box.
        if (item is QwenAuditCard card)
        {
            return BuildCard(card);
        }
        if (item is AuditHeader header)
        {
            return header.Quiet
                ? MutedLine(header.Text)
                : new TextBlock
                {
                    Text = header.Text,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                    Margin = new Thickness(4, 4, 4, 8),
                };
        }
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 14),
            Child = new TextBlock
            {
                Text = item.ToString() ?? "",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            },
        };
    }

    private Border BuildCard(QwenAuditCard card)
    {
        var panel = new StackPanel();
        // The problem banner appears only when text is given; the title falls back to a default
        // label.
        if (!string.IsNullOrWhiteSpace(card.Problem))
        {
            panel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = card.Problem.Trim(),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27)),
                },
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(card.Title) ? "Kejadian" : card.Title.Trim(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Margin = new Thickness(0, 0, 0, 8),
        });
        foreach (var fact in card.Facts)
        {
            panel.Children.Add(FactRow(fact.Label, fact.Value));
        }
        // A divider and item rows are added only when there are items; totals get their own
        // divider.
        if (card.Items.Count > 0)
        {
            panel.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Margin = new Thickness(0, 8, 0, 8),
            });
            foreach (var line in card.Items)
            {
                panel.Children.Add(ItemRow(line));
            }
        }
        var totals = card.Totals;
        if (totals.Count > 0)
        {
            panel.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Margin = new Thickness(0, 8, 0, 8),
            });
            foreach (var total in totals)
            {
                // A total labelled "Total", in any letter case, is drawn larger and bold.
                var emphasize = string.Equals(total.Label, "Total", StringComparison.OrdinalIgnoreCase);
                panel.Children.Add(FactRow(total.Label, total.Value, emphasize));
            }
        }
        if (!string.IsNullOrWhiteSpace(card.Similar?.Text))
        {
            // Inserted at index 0 after the other parts are built, so the similar-order box sits
            // above the problem banner and title.
            panel.Children.Insert(0, new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(236, 253, 245)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = card.Similar.Text.Trim(),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    LineHeight = 20,
                    Foreground = new SolidColorBrush(Color.FromRgb(6, 95, 70)),
                },
            });
        }
        if (!string.IsNullOrWhiteSpace(card.Note))
        {
            panel.Children.Add(new TextBlock
            {
                Text = card.Note.Trim(),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 20,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Each action button appears only when its identifier is positive. Kind, id and the other
        // values are copied to locals that the click handlers capture.
        if (card.Image is { Id: > 0 } image)
        {
            var view = FlatButton("Lihat nota", Color.FromRgb(29, 78, 216));
            var kind = image.Kind;
            var id = image.Id;
            view.Click += async (_, _) =>
            {
                // The button is disabled and relabelled while the receipt loads, so it cannot open
                // twice; finally restores it even after an error.
                view.IsEnabled = false;
                view.Content = "Membuka…";
                try
                {
                    // ShowDialog blocks until the receipt window closes, and Window.GetWindow
                    // makes the hosting window its owner.
                    new PosReceiptWindow(
                        await App.Api.GetAuditNotaAsync(kind, id),
                        Window.GetWindow(view)).ShowDialog();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Nota", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    view.Content = "Lihat nota";
                    view.IsEnabled = true;
                }
            };
            actions.Children.Add(view);
        }
        if (card.Similar is { SaleId: > 0 } similar)
        {
            var order = FlatButton("Lihat order", Color.FromRgb(15, 118, 110));
            var saleId = similar.SaleId;
            order.Click += async (_, _) =>
            {
                order.IsEnabled = false;
                order.Content = "Membuka…";
                try
                {
                    new PosReceiptWindow(
                        await App.Api.GetPosReceiptAsync(saleId),
                        Window.GetWindow(order)).ShowDialog();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    order.Content = "Lihat order";
                    order.IsEnabled = true;
                }
            };
            actions.Children.Add(order);
        }
        // Marking as safe needs both a kind and a positive id.
        if (!string.IsNullOrWhiteSpace(card.ClearKind) && card.ClearId > 0)
        {
            var safe = FlatButton("Aman", Color.FromRgb(5, 150, 105));
            var clearKind = card.ClearKind;
            var clearId = card.ClearId;
            safe.Click += async (_, _) =>
            {
                // Anything except Yes cancels without calling the server.
                if (MessageBox.Show("Tandai kejadian ini aman? Nanti tidak ditampilkan lagi di laporan.",
                        "Aman", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                safe.IsEnabled = false;
                try
                {
                    await App.Api.ClearAuditFindingAsync(clearKind, clearId);
                    // On success only this card leaves the list; the rest of the report stays as
                    // loaded.
                    RemoveCard(safe);
                }
                catch (Exception exception)
                {
                    // On failure the button is enabled again so the user can retry.
                    safe.IsEnabled = true;
                    MessageBox.Show(exception.Message, "Aman", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            actions.Children.Add(safe);
        }
        // The action row is added only when at least one button exists, so cards without actions
        // get no empty spacing.
        if (actions.Children.Count > 0)
        {
            panel.Children.Add(actions);
        }
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = panel,
        };
    }

    private static UIElement FactRow(string label, string value, bool emphasize = false)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        // A fixed 108-pixel label column keeps values aligned across rows; blank values show "-".
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var key = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 8, 1),
        };
        var val = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(value) ? "-" : value.Trim(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = emphasize ? 14 : 13,
            FontWeight = emphasize ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
        };
        Grid.SetColumn(val, 1);
        grid.Children.Add(key);
        grid.Children.Add(val);
        return grid;
    }

    private static UIElement ItemRow(QwenAuditItem item)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        // The name and optional detail stack on the left; the amount sits in an auto-width column
        // on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new StackPanel();
        name.Children.Add(new TextBlock
        {
            Text = item.Name,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
        });
        if (!string.IsNullOrWhiteSpace(item.Detail))
        {
            name.Children.Add(new TextBlock
            {
                Text = item.Detail,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 1, 8, 0),
            });
        }
        var amount = new TextBlock
        {
            Text = item.Amount,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(amount, 1);
        grid.Children.Add(name);
        grid.Children.Add(amount);
        return grid;
    }

    private static TextBlock MutedLine(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(4, 0, 4, 14),
        };
    }

    /// <summary>
    /// Separate type so BuildAuditRow can tell headers from summary strings; Quiet marks the
    /// empty-section line.
    /// </summary>
    private sealed class AuditHeader
    {
        public AuditHeader(string text) => Text = text;
        public string Text { get; }
        public bool Quiet { get; init; }
    }

    /// <summary>Daftar baris laporan yang dibangun saat ditampilkan.</summary>
    private sealed class AuditRowList : ItemsControl
    {
        public AuditRowList()
        {
            // Virtualization with content scrolling turned on lets the panel create only the
            // visible rows, so a long report does not build every card at once.
            VirtualizingPanel.SetIsVirtualizing(this, true);
            ScrollViewer.SetCanContentScroll(this, true);
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            // The template puts a ScrollViewer around the ItemsPresenter, so the list scrolls
            // within its fixed height.
            var template = new ControlTemplate(typeof(ItemsControl));
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            template.VisualTree = scroll;
            Template = template;
        }

        public Func<object, UIElement>? Build { get; set; }

        /// <summary>
        /// Containers are plain ContentPresenters; row content comes only from Build.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride() => new ContentPresenter();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is ContentPresenter presenter)
            {
                // Each time a container is prepared a fresh element is built for its item; with no
                // Build set the row stays empty.
                presenter.Content = Build?.Invoke(item);
            }
        }
    }

    /// <summary>Hapus satu kejadian dari tampilan, tanpa mengulang semua laporan.</summary>
    private static void RemoveCard(Button button)
    {
        // Walks up the visual tree from the button to the first ContentPresenter that is an item
        // container, then removes that container's item, which is the card, from the list.
        // Presenters that are not item containers are passed over. If none is found, nothing
        // changes.
        DependencyObject? node = button;
        while (node is not null)
        {
            node = VisualTreeHelper.GetParent(node);
            if (node is ContentPresenter presenter
                && ItemsControl.ItemsControlFromItemContainer(presenter) is ItemsControl list)
            {
                list.Items.Remove(list.ItemContainerGenerator.ItemFromContainer(presenter));
                return;
            }
        }
    }

    private static Button FlatButton(string label, Color background)
    {
        var button = new Button
        {
            Content = label,
            Height = 36,
            MinWidth = 108,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(12, 0, 12, 0),
            Background = new SolidColorBrush(background),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The template is a rounded Border bound to the button's Background around a centred
        // presenter, so the default button look is replaced.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        button.Template = template;
        return button;
    }
}
