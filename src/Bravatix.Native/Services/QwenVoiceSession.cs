/*
 * Runs a spoken conversation. BeginListening opens the microphone through winmm waveIn, and a
 * polling thread feeds each 50 ms chunk to an energy-based voice activity detector. When an
 * utterance ends, it is encoded as 16 kHz mono WAV, the microphone is released, and the bytes go
 * to the callback on a thread-pool thread. SpeakAsync synthesizes text with Windows speech and
 * plays it with MediaPlayer. Meanwhile a second capture feeds a barge-in detector that ends
 * playback early when the user talks. The listening and playback fields are guarded by _gate,
 * while callbacks and device cleanup run outside the lock.
 */
using System.Runtime.InteropServices;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace Bravatix.Native.Services;

/// <summary>
/// Percakapan suara untuk chat Qwen: mikrofon didengarkan (16 kHz mono) sampai pengguna diam,
/// lalu satu ucapan dikirim sebagai WAV. Jawaban dibacakan dengan suara Windows; bila pengguna
/// berbicara lagi saat jawaban dibacakan, pembacaan dipotong.
/// Mikrofon tetap didengarkan walaupun jendela tidak aktif (waveIn tidak bergantung fokus).
/// </summary>
public sealed class QwenVoiceSession : IDisposable
{
    public const int SampleRate = 16000;
    /// <summary>
    /// One chunk is 16000 × 2 × 50 / 1000 = 1600 bytes, or 800 samples. It also sets how fast
    /// barge-in loudness decays.
    /// </summary>
    private const int ChunkMs = 50;
    /// <summary>
    /// 900 ms is 18 quiet chunks after speech; MinSpeechMs is 6 loud chunks; BargeInMs is 5 loud
    /// chunks.
    /// </summary>
    private const int SilenceEndMs = 900;
    private const int MinSpeechMs = 300;
    private const int MaxUtteranceMs = 30_000;
    private const int BargeInMs = 250;

    private readonly object _gate = new();
    private MicrophoneCapture? _listenMic;
    private Action<byte[]>? _onUtterance;
    private VoiceActivityDetector? _vad;

    private MediaPlayer? _player;
    /// <summary>
    /// Completes with true when the user interrupted and false when playback ended, failed or was
    /// stopped.
    /// </summary>
    private TaskCompletionSource<bool>? _playback;

    public bool IsListening
    {
        get { lock (_gate) return _listenMic is not null; }
    }

    /// <summary>Mulai mendengarkan satu ucapan. <paramref name="onUtterance"/> dipanggil (di thread latar) dengan WAV.</summary>
    public void BeginListening(Action<byte[]> onUtterance)
    {
        ArgumentNullException.ThrowIfNull(onUtterance);
        // Any earlier listening is stopped first, so at most one listening microphone exists.
        EndListening();
        var mic = new MicrophoneCapture();
        // State is published before Start so the very first chunk finds a detector.
        lock (_gate)
        {
            _onUtterance = onUtterance;
            _vad = new VoiceActivityDetector(SilenceEndMs, MinSpeechMs, MaxUtteranceMs);
            _listenMic = mic;
        }

        try
        {
            mic.Start(OnListenChunk);
        }
        catch
        {
            // On a start failure the state is cleared, the capture is released, and the exception
            // is rethrown.
            lock (_gate)
            {
                _listenMic = null;
                _vad = null;
                _onUtterance = null;
            }

            mic.Dispose();
            throw;
        }
    }

    /// <summary>Berhenti mendengarkan; ucapan yang belum selesai dibuang.</summary>
    public void EndListening()
    {
        // Fields are taken and cleared under the lock, and disposal happens outside it. Dispose
        // joins the capture thread, whose callback takes _gate, so disposing inside the lock could
        // make that join wait its full timeout.
        MicrophoneCapture? mic;
        lock (_gate)
        {
            mic = _listenMic;
            _listenMic = null;
            _vad = null;
            _onUtterance = null;
        }

        mic?.Dispose();
    }

    /// <summary>
    /// Runs on the capture thread.
    /// </summary>
    private void OnListenChunk(short[] samples)
    {
        byte[]? utterance = null;
        Action<byte[]>? callback;
        lock (_gate)
        {
            // A null detector means listening was ended or this session's utterance was already
            // delivered; later chunks are ignored.
            if (_vad is null)
                return;
            callback = _onUtterance;
            if (_vad.Feed(samples) is { } pcm)
            {
                utterance = WavEncoder.FromPcm16(pcm, SampleRate);
                // Clearing the detector inside the lock ensures only one utterance per
                // BeginListening, even if more chunks arrive before the microphone is closed.
                _vad = null;
                _onUtterance = null;
            }
        }

        if (utterance is null)
            return;

        // Satu ucapan per BeginListening: mikrofon dilepas lalu jawaban diteruskan.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Running on the thread pool rather than the capture thread lets the capture's Dispose
            // actually join that thread.
            EndListening();
            callback?.Invoke(utterance);
        });
    }

    /// <summary>
    /// Bacakan <paramref name="text"/>. Hasil <c>true</c> bila pembacaan dipotong karena pengguna
    /// berbicara, <c>false</c> bila selesai atau dihentikan.
    /// </summary>
    public async Task<bool> SpeakAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Any earlier reading is paused and its task completed with false.
        StopPlayback();
        using var synth = new SpeechSynthesizer();
        // Uses the first installed voice whose language starts with "id"; otherwise the
        // synthesizer's default voice stays.
        var voice = SpeechSynthesizer.AllVoices.FirstOrDefault(v =>
            v.Language.StartsWith("id", StringComparison.OrdinalIgnoreCase));
        if (voice is not null)
            synth.Voice = voice;

        using var stream = await synth.SynthesizeTextToStreamAsync(text.Trim());
        // Continuations run asynchronously, so completing from the capture thread or a media event
        // does not run the awaiting code on that thread.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var player = new MediaPlayer { AutoPlay = false };
        player.MediaEnded += (_, _) => done.TrySetResult(false);
        player.MediaFailed += (_, _) => done.TrySetResult(false);
        player.Source = MediaSource.CreateFromStream(stream, stream.ContentType);
        // Publishing the player and its task lets StopPlayback pause and finish this reading from
        // elsewhere.
        lock (_gate)
        {
            _player = player;
            _playback = done;
        }

        // Pantau mikrofon selama membaca: suara pengguna memotong jawaban.
        MicrophoneCapture? monitor = null;
        // If the monitor microphone cannot start, the error is swallowed and the text is read
        // without barge-in detection.
        try
        {
            var barge = new BargeInDetector(BargeInMs);
            monitor = new MicrophoneCapture();
            monitor.Start(samples =>
            {
                // Called on the capture thread; TrySetResult does nothing if playback already
                // finished.
                if (barge.Feed(samples))
                    done.TrySetResult(true);
            });
        }
        catch
        {
            monitor?.Dispose();
            monitor = null;
        }

        player.Play();
        var interrupted = await done.Task.ConfigureAwait(true);
        monitor?.Dispose();
        lock (_gate)
        {
            // The fields are cleared only if they still belong to this call, since a newer
            // SpeakAsync may have replaced them after StopPlayback.
            if (ReferenceEquals(_player, player))
            {
                _player = null;
                _playback = null;
            }
        }

        try { player.Pause(); } catch { }
        player.Dispose();
        return interrupted;
    }

    /// <summary>Hentikan pembacaan yang sedang berjalan.</summary>
    public void StopPlayback()
    {
        MediaPlayer? player;
        TaskCompletionSource<bool>? playback;
        lock (_gate)
        {
            player = _player;
            playback = _playback;
            _player = null;
            _playback = null;
        }

        // Completing the task with false lets a waiting SpeakAsync return and release its player.
        try { player?.Pause(); } catch { }
        playback?.TrySetResult(false);
    }

    public void Dispose()
    {
        EndListening();
        StopPlayback();
    }

    // ── Deteksi suara ────────────────────────────────────────────────

    /// <summary>Menentukan awal &amp; akhir ucapan dari energi (RMS) tiap potongan 50 ms.</summary>
    internal sealed class VoiceActivityDetector
    {
        private readonly int _silenceEndMs;
        private readonly int _minSpeechMs;
        private readonly int _maxMs;
        private readonly List<short> _pcm = new();
        private readonly List<short> _preRoll = new();
        /// <summary>
        /// The starting noise estimate, in raw 16-bit RMS units. It adapts only during quiet chunks
        /// before speech starts.
        /// </summary>
        private double _noiseFloor = 200;
        private bool _inSpeech;
        private int _speechMs;
        private int _silenceMs;

        public VoiceActivityDetector(int silenceEndMs, int minSpeechMs, int maxMs)
        {
            _silenceEndMs = silenceEndMs;
            _minSpeechMs = minSpeechMs;
            _maxMs = maxMs;
        }

        /// <summary>Masukkan satu potongan; hasil PCM lengkap bila ucapan selesai, selain itu null.</summary>
        public short[]? Feed(short[] chunk)
        {
            // An 800-sample chunk gives 50 ms.
            var ms = chunk.Length * 1000 / SampleRate;
            var rms = Rms(chunk);
            // The threshold is three times the noise floor but at least 500; a floor of 200 gives
            // 500, and a floor of 300 gives 900.
            var threshold = Math.Max(500, _noiseFloor * 3);
            var loud = rms > threshold;

            if (!_inSpeech)
            {
                if (!loud)
                {
                    // Moves the floor 5% toward each quiet chunk's level.
                    _noiseFloor = _noiseFloor * 0.95 + rms * 0.05;
                    _preRoll.AddRange(chunk);
                    // Keeps the last 4800 samples (300 ms) of quiet audio so the start of the
                    // first word is not clipped.
                    var keep = SampleRate * 300 / 1000;
                    if (_preRoll.Count > keep)
                        _preRoll.RemoveRange(0, _preRoll.Count - keep);
                    return null;
                }

                _inSpeech = true;
                // The kept pre-roll is placed ahead of the first loud chunk.
                _pcm.AddRange(_preRoll);
                _preRoll.Clear();
            }

            _pcm.AddRange(chunk);
            if (loud)
            {
                _speechMs += ms;
                _silenceMs = 0;
            }
            else
            {
                _silenceMs += ms;
            }

            var totalMs = _pcm.Count * 1000 / SampleRate;
            // For example, 400 ms of loud audio followed by 900 ms of quiet returns the whole
            // buffer. Any recording that reaches 30 s in total, counting pre-roll and quiet
            // chunks, also ends the utterance.
            if ((_silenceMs >= _silenceEndMs && _speechMs >= _minSpeechMs) || totalMs >= _maxMs)
                return _pcm.ToArray();

            // Fewer than 300 ms of loud audio before 900 ms of quiet discards the recording. The
            // pre-roll was already cleared, so it builds up again from the next quiet chunks.
            if (_silenceMs >= _silenceEndMs)
            {
                // Cuma bunyi pendek (batuk/klik): abaikan dan dengarkan lagi.
                _inSpeech = false;
                _speechMs = 0;
                _silenceMs = 0;
                _pcm.Clear();
            }

            return null;
        }

        public static double Rms(short[] chunk)
        {
            if (chunk.Length == 0)
                return 0;
            double sum = 0;
            foreach (var s in chunk)
                sum += (double)s * s;
            return Math.Sqrt(sum / chunk.Length);
        }
    }

    /// <summary>Suara pengguna saat jawaban dibacakan (ambang lebih tinggi karena ada suara speaker).</summary>
    internal sealed class BargeInDetector
    {
        private readonly int _needMs;
        /// <summary>
        /// -1 marks "not measured yet": the first chunk sets the floor and can never trigger.
        /// </summary>
        private double _floor = -1;
        private int _loudMs;

        public BargeInDetector(int needMs) => _needMs = needMs;

        public bool Feed(short[] chunk)
        {
            var rms = VoiceActivityDetector.Rms(chunk);
            if (_floor < 0)
            {
                _floor = rms;
                return false;
            }

            // The threshold is six times the floor but at least 1500, which is higher than the
            // listening threshold.
            var threshold = Math.Max(1500, _floor * 6);
            if (rms > threshold)
            {
                // Five loud 50 ms chunks reach the 250 ms needed.
                _loudMs += chunk.Length * 1000 / SampleRate;
                return _loudMs >= _needMs;
            }

            // A quiet chunk subtracts one chunk's worth instead of resetting, so a short dip does
            // not restart the count. The floor adapts only on quiet chunks.
            _loudMs = Math.Max(0, _loudMs - ChunkMs);
            _floor = _floor * 0.97 + rms * 0.03;
            return false;
        }
    }

    // ── WAV ──────────────────────────────────────────────────────────

    internal static class WavEncoder
    {
        public static byte[] FromPcm16(short[] samples, int sampleRate)
        {
            // Two bytes per 16-bit sample, behind a 44-byte header.
            var dataBytes = samples.Length * 2;
            using var ms = new MemoryStream(44 + dataBytes);
            using var w = new BinaryWriter(ms);
            w.Write("RIFF"u8.ToArray());
            // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the
            // data.
            w.Write(36 + dataBytes);
            w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray());
            // The fmt chunk is 16 bytes long and declares PCM (1), mono (1), byte rate sampleRate
            // × 2 (32000 at 16 kHz), block align 2 and 16 bits.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(sampleRate);
            w.Write(sampleRate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data"u8.ToArray());
            w.Write(dataBytes);
            // BinaryWriter writes little-endian values, as WAV requires.
            foreach (var s in samples)
                w.Write(s);
            w.Flush();
            return ms.ToArray();
        }
    }

    // ── Mikrofon (winmm waveIn) ──────────────────────────────────────

    /// <summary>Rekam mikrofon bawaan Windows (16 kHz, 16-bit, mono) per potongan 50 ms.</summary>
    private sealed class MicrophoneCapture : IDisposable
    {
        /// <summary>
        /// The wave mapper device lets Windows pick the default input.
        /// </summary>
        private const uint WaveMapper = 0xFFFFFFFF;
        /// <summary>
        /// No callback is registered, so the capture thread polls each header's done flag.
        /// </summary>
        private const uint CallbackNull = 0;
        private const int WhdrDone = 0x00000001;
        /// <summary>
        /// Eight 50 ms buffers give 400 ms of queued capture.
        /// </summary>
        private const int BufferCount = 8;

        private IntPtr _handle;
        private readonly List<(IntPtr Header, IntPtr Data)> _buffers = new();
        private Thread? _thread;
        private volatile bool _running;
        private Action<short[]>? _onChunk;

        public void Start(Action<short[]> onChunk)
        {
            _onChunk = onChunk;
            var format = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = 1,
                nSamplesPerSec = SampleRate,
                nAvgBytesPerSec = SampleRate * 2,
                nBlockAlign = 2,
                wBitsPerSample = 16,
                cbSize = 0,
            };
            // Any nonzero result code throws, with a hint about microphone permission.
            Check(waveInOpen(out _handle, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, CallbackNull), "Mikrofon tidak bisa dibuka");

            var bytes = SampleRate * 2 * ChunkMs / 1000;
            var headerSize = Marshal.SizeOf<WaveHdr>();
            for (var i = 0; i < BufferCount; i++)
            {
                var data = Marshal.AllocHGlobal(bytes);
                var header = Marshal.AllocHGlobal(headerSize);
                // The header lives in unmanaged memory because the driver updates its flags and
                // recorded byte count in place; the loop reads them with Marshal.ReadInt32.
                Marshal.StructureToPtr(new WaveHdr { lpData = data, dwBufferLength = (uint)bytes }, header, false);
                Check(waveInPrepareHeader(_handle, header, (uint)headerSize), "Buffer mikrofon gagal disiapkan");
                Check(waveInAddBuffer(_handle, header, (uint)headerSize), "Buffer mikrofon gagal ditambahkan");
                _buffers.Add((header, data));
            }

            Check(waveInStart(_handle), "Mikrofon gagal mulai merekam");
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "QwenVoiceMic" };
            _thread.Start();
        }

        private void Loop()
        {
            var headerSize = (uint)Marshal.SizeOf<WaveHdr>();
            // Field offsets are looked up once so each poll reads the two values straight from the
            // header.
            var flagsOffset = (int)Marshal.OffsetOf<WaveHdr>(nameof(WaveHdr.dwFlags));
            var recordedOffset = (int)Marshal.OffsetOf<WaveHdr>(nameof(WaveHdr.dwBytesRecorded));
            while (_running)
            {
                var any = false;
                foreach (var (header, data) in _buffers)
                {
                    if (!_running)
                        break;
                    var flags = Marshal.ReadInt32(header, flagsOffset);
                    if ((flags & WhdrDone) == 0)
                        continue;

                    any = true;
                    var recorded = Marshal.ReadInt32(header, recordedOffset);
                    if (recorded > 0)
                    {
                        // The recorded bytes are halved into 16-bit samples and copied out before
                        // the buffer is reused.
                        var samples = new short[recorded / 2];
                        Marshal.Copy(data, samples, 0, samples.Length);
                        // Callback exceptions are swallowed so one failure does not stop capture.
                        try { _onChunk?.Invoke(samples); } catch { }
                    }

                    if (!_running)
                        break;
                    // Clearing the done flag, re-preparing and re-adding hands the buffer back to
                    // the driver, so capture cycles through the eight buffers.
                    Marshal.WriteInt32(header, flagsOffset, flags & ~WhdrDone);
                    waveInUnprepareHeader(_handle, header, headerSize);
                    waveInPrepareHeader(_handle, header, headerSize);
                    waveInAddBuffer(_handle, header, headerSize);
                }

                // Sleeps 10 ms only when no buffer was ready, to avoid spinning.
                if (!any)
                    Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            _running = false;
            // Waits up to 500 ms for the loop. The join is skipped when Dispose runs on the
            // capture thread itself, which would otherwise wait on itself.
            if (_thread is not null && _thread != Thread.CurrentThread)
                _thread.Join(500);
            _thread = null;
            if (_handle != IntPtr.Zero)
            {
                // The device is stopped and reset, which returns its pending buffers, then the
                // headers are unprepared and the device closed. Only after that is the memory
                // freed.
                waveInStop(_handle);
                waveInReset(_handle);
                var headerSize = (uint)Marshal.SizeOf<WaveHdr>();
                foreach (var (header, _) in _buffers)
                    waveInUnprepareHeader(_handle, header, headerSize);
                waveInClose(_handle);
                _handle = IntPtr.Zero;
            }

            foreach (var (header, data) in _buffers)
            {
                Marshal.FreeHGlobal(header);
                Marshal.FreeHGlobal(data);
            }

            _buffers.Clear();
        }

        private static void Check(uint result, string message)
        {
            if (result != 0)
                throw new InvalidOperationException($"{message} (kode {result}). Periksa izin mikrofon di Pengaturan Windows.");
        }

        /// <summary>
        /// Sequential layout mirrors the native format structure field for field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Sequential layout mirrors the native wave header; IntPtr fields follow the process's
        /// pointer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHdr
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [DllImport("winmm.dll")]
        private static extern uint waveInOpen(out IntPtr hWaveIn, uint uDeviceID, ref WaveFormatEx lpFormat, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);

        [DllImport("winmm.dll")]
        private static extern uint waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern uint waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern uint waveInAddBuffer(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport("winmm.dll")]
        private static extern uint waveInStart(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern uint waveInStop(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern uint waveInReset(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern uint waveInClose(IntPtr hWaveIn);
    }
}
