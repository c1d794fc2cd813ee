/*
 * Feeds the radio's received audio to a spectrum, time trace and waterfall, and to playback with
 * optional bandpass and noise reduction. It also queues microphone samples for the radio during
 * transmit. The constructor restores saved filter settings from Preferences, subscribes to
 * transport, radio and input events, and starts AudioConsumerLoopAsync and AnalyzerLoopAsync on
 * one shared cancellation token. Samples from either transmit input go into a lock-guarded byte
 * queue, and StartTxPacer runs TxPacerLoop on a fresh token. OnAppearing and OnDisappearing share
 * a revision counter, so device loading gives up if the page has gone or come back in the
 * meantime. InitializeComponent builds the whole page in code and wires the handlers.
 */
using System.Threading.Channels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using qrvCAT.Analyzer;
using qrvCAT.Audio;
using qrvCAT.Controls;
using qrvCAT.Models;
using qrvCAT.Radio;
using System.Globalization;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using qrvCAT.Services;

namespace qrvCAT.Views;

///
/// TruSDX audio analyzer page.
///
public partial class AnalyzerPage : ContentPage
{
    private readonly TruSdxAudioStream _catAudio;
    private readonly IRadio _radio;
    private readonly IAudioOutput _audioOutput;
    private readonly RxAudioPlayback _rxPlayback;
    private readonly IAudioInput _audioInput;
    private readonly ICatTransport _transport;
    private readonly WindowsMicMonitor _micMonitor = new();
    private CancellationTokenSource? _txPacerCts;
    private Task? _txPacerTask;
    private long _txSamplesSent;
    private long _txUnderruns;
    private long _txDropped;
    private long _txQueueInputSamples;
    private long _txInputCallbacks;
    private int _txPeak;
    private bool _txTestTone;
    private bool _txToggleTone;
    private bool _txSilentTest;
    private double _txTonePhase;
    private long _txToneSamples;
    /// <summary>
    /// Cap on bytes held in _txQueue. AudioInput_SamplesAvailable counts each byte beyond it in
    /// _txDropped instead of queueing it, so the backlog never exceeds 5000 samples.
    /// </summary>
    private const int TxMaxQueuedSamples = 5000;
    private readonly WindowsWasapiTxInput _wasapiTxInput = new();
    private readonly SemaphoreSlim _txWriteLock = new(1, 1);
    /// <summary>
    /// Guards _txQueue and _txDropped, because input callbacks and the pacer touch them from
    /// different threads.
    /// </summary>
    private readonly object _txQueueLock = new();
    private readonly Queue<byte> _txQueue = new();
    private int _txChunkSamples = 240;
    private readonly CatAudioAnalyzer _analyzer = new();
    private readonly SpectrumDrawable _spectrum = new() { SampleRate = TruSdxAudioStream.RxSampleRate };

    private readonly AnalyzerDrawable _time = new()
    {
        Mode = AnalyzerDisplayMode.Time,
        SampleRate = TruSdxAudioStream.RxSampleRate,
        TimeWindowMs = 1000
    };

    private readonly WaterfallDrawable _waterfall = new() { SampleRate = TruSdxAudioStream.RxSampleRate };
    private readonly RxBandpassFilter _rxBandpass = new();
    private readonly RxNoiseReduction _rxNoiseReduction = new();
    private int _resetNoiseReduction = 1;
    private int _dragStartCenter;
    private int _dragStartBandwidth;
    private bool _updatingBandpassControls;
    private DateTime _diagStarted = DateTime.UtcNow;
    private int _uiPending;
    private int _appearanceRevision;
    private long _lastUiMilliseconds;
    private int _displayFrameCounter;
    private const long UiFrameMilliseconds = 40;
    private long _diagBytes;
    private long _diagSum;
    private IDispatcherTimer? _diagTimer;
    private const int AudioConsumerIntervalMs = 20;
    private readonly CancellationTokenSource _rxConsumerCts = new();

    /// <summary>
    /// Holds at most two buffers. When a third is written, the oldest is discarded, so the writer
    /// never waits and the reader gets recent audio rather than a growing backlog. The
    /// single-reader and single-writer flags let the channel assume one producer and one consumer.
    /// </summary>
    private readonly
    Channel<byte[]> _analyzerQueue =
        Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(2)
            {
                FullMode =
                    BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true
            });
    private Task? _rxConsumerTask;
    private Task? _analyzerTask;
    /// <summary>
    /// Set by the lifecycle handlers and rechecked after each await in OnAppearing. It is volatile
    /// so that reads on other threads see the latest value.
    /// </summary>
    private volatile bool _analyzerPageVisible;
    private bool _streamCommandRunning;
    /// <summary>
    /// Size of the rolling window of received bytes kept in _waveDiag.
    /// </summary>
    private const int WaveDiagSamples = 40000;
    private readonly object _waveDiagLock = new();
    private readonly Queue<byte> _waveDiag = new();
    /// <summary>
    /// Set once every picker is filled, so later appearances skip reloading. It is cleared on
    /// failure so the next appearance retries.
    /// </summary>
    private bool _deviceListsLoaded;

    public AnalyzerPage(
        TruSdxAudioStream catAudio,
        IRadio radio,
        IAudioOutput audioOutput,
        IAudioInput audioInput,
        ICatTransport transport,
        RxAudioPlayback rxPlayback)
    {
        InitializeComponent();
        TxFilterPicker.ItemsSource = new List<string>
        {
            "3.0 kHz",
            "4.0 kHz",
            "5.2 kHz (Build 84)"
        };
        // Index 1 is "4.0 kHz", and the next line gives the WASAPI input the same cutoff, so the
        // picker and the filter start in agreement.
        TxFilterPicker.SelectedIndex = 1; // Build 97B empirical default: 4.0 kHz
        _wasapiTxInput.SetFilterCutoff(4000d);

        TxPacerPicker.ItemsSource = new List<string>
        {
            "60 Samples (~5 ms)",
            "120 Samples (~10 ms)",
            "240 Samples (~21 ms)",
            "500 Samples (~43 ms)"
        };

        // Index 2 is the 240-sample entry, which matches the initial _txChunkSamples.
        TxPacerPicker.SelectedIndex = 2;
        _catAudio = catAudio;
        _radio = radio;
        _audioOutput = audioOutput;
        _audioInput = audioInput;
        _transport = transport;
        _rxPlayback = rxPlayback;
        // The handler does not assume which thread raises the event, and it posts the label update
        // to the main thread.
        _rxPlayback.Failed += (_, error) => MainThread.BeginInvokeOnMainThread(() =>
            StatusLabel.Text = "Audio output error: " + error.Message);
        _transport.AudioStateChanged += AudioState_Changed;
        _radio.StateChanged += RadioState_Changed;
        UpdateStreamButton();
        _audioInput.SamplesAvailable += AudioInput_SamplesAvailable;
        // Both transmit inputs share one handler, so whichever source is running feeds the same
        // queue.
        _wasapiTxInput.SamplesAvailable += AudioInput_SamplesAvailable;
        SpectrumView.Drawable = _spectrum;
        TimeView.Drawable = _time;
        WaterfallView.Drawable = _waterfall;

        // Restore persisted RX conditioning settings; the filters themselves start disabled.
        int savedPitchHz = Math.Clamp(Preferences.Default.Get("SidetoneFrequencyHz", 600), 0, 4000);

        // A missing preference gives 300 Hz, and a stored value is forced into 50–2450, so 3000
        // becomes 2450.
        int savedBandwidthHz = Math.Clamp(
            Preferences.Default.Get(
                "RxBandpassBandwidthHz",
                300),
            50,
            2450);
        bool savedBandpassEnabled = false;

        savedPitchHz =
            Math.Clamp(savedPitchHz, 0, 4000);

        savedBandwidthHz =
            Math.Clamp(
                savedBandwidthHz,
                50,
                2450);

        BandpassCenterSlider.Value = savedPitchHz;
        BandpassBandwidthSlider.Value = savedBandwidthHz;
        BandpassEnabledCheckBox.IsChecked = savedBandpassEnabled;
        _rxBandpass.Enabled = savedBandpassEnabled;
        _spectrum.BandpassEnabled = savedBandpassEnabled;
        SetBandpassCenterBandwidth(savedPitchHz, savedBandwidthHz);

        bool savedNoiseReductionEnabled = false;

        int savedNoiseReductionStrength = Math.Clamp(
            Preferences.Default.Get("RxNoiseReductionStrength", 45), 0, 100);

        NoiseReductionEnabledCheckBox.IsChecked = savedNoiseReductionEnabled;
        NoiseReductionStrengthSlider.Value = savedNoiseReductionStrength;
        _rxNoiseReduction.Enabled = savedNoiseReductionEnabled;
        _rxNoiseReduction.Strength = savedNoiseReductionStrength;
        string savedNoiseReductionMode =
            Preferences.Default.Get("RxNoiseReductionMode", "CW");

        // Any stored string other than "Voice", including an unknown one, selects CW, and the
        // picker mirrors this with 1 for Voice and 0 otherwise.
        _rxNoiseReduction.Mode = savedNoiseReductionMode == "Voice"
            ? qrvCAT.Audio.RxNoiseReductionMode.Voice
            : qrvCAT.Audio.RxNoiseReductionMode.CW;
        NoiseReductionModePicker.SelectedIndex =
            savedNoiseReductionMode == "Voice" ? 1 : 0;

        NoiseReductionLabel.Text =
            savedNoiseReductionEnabled ? "On" : "Off";
        NoiseReductionStrengthLabel.Text =
            $"{savedNoiseReductionStrength} %";

        FftPicker.SelectedIndex = 1;
        TimeWindowPicker.SelectedIndex = 3;
        _audioOutput.InputGain = 1.0f;

        // Counts bytes for diagnostics and keeps the last 40000 received bytes. Each byte is
        // enqueued and the oldest removed while over the cap, so a 100-byte buffer arriving at a
        // full window pushes out the 100 oldest.
        _catAudio.SamplesReceived += (_, bytes) =>
        {
            Interlocked.Add(ref _diagBytes, bytes.Length);

            lock (_waveDiagLock)
            {
                foreach (byte b in bytes)
                {
                    _waveDiag.Enqueue(b);
                    while (_waveDiag.Count > WaveDiagSamples)
                        _waveDiag.Dequeue();
                }
            }
        };

        _analyzer.FrameReady += Analyzer_FrameReady;

        // Created here but started in OnAppearing and stopped in OnDisappearing, so diagnostics
        // tick only while the page is shown.
        _diagTimer = Dispatcher.CreateTimer();
        _diagTimer.Interval = TimeSpan.FromSeconds(1);
        _diagTimer.Tick += (_, _) => UpdateDiagnostics();

        // Both loops start at construction and share _rxConsumerCts, so one cancellation stops
        // both. Page visibility does not start or stop them.
        _rxConsumerTask = Task.Run(
            () => AudioConsumerLoopAsync(
                _rxConsumerCts.Token));
        _analyzerTask = Task.Run(
            () => AnalyzerLoopAsync(
                _rxConsumerCts.Token));
    }

    /// <summary>
    /// Passes this page as the suspending party and suspends playback exactly while the mic monitor
    /// is running. Errors go to the status label, so they cannot escape the async void click
    /// handler that calls this from its finally block.
    /// </summary>
    private async Task SyncPlaybackSuspensionAsync()
    {
        try
        {
            await _rxPlayback.SetSuspendedAsync(this, _micMonitor.IsRunning);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Audio output error: " + ex.Message;
        }
    }

    private void AnalyzerControlsToggleButton_Clicked(object? sender, EventArgs e)
    {
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Page lifecycle events can overlap with pending async work. Keep one page-scoped
        // revision and verify it after every await before touching controls.

        int appearance = Interlocked.Increment(ref _appearanceRevision);

        try
        {
            _analyzerPageVisible = true;
            _diagTimer?.Start();
            UpdateStreamButton();
            PlaybackCheckBox.IsChecked = _rxPlayback.Enabled;

            try
            {
                // Runs on the thread pool. A failure is reported but does not stop device loading
                // below.
                await Task.Run(_rxPlayback.RefreshAsync);
            }
            catch (Exception ex)
            {
                if (_analyzerPageVisible && appearance == Volatile.Read(ref _appearanceRevision))
                {
                    StatusLabel.Text = "Audio output error: " + ex.Message;
                }
            }

            // Every await is followed by this check. A newer appearance or a disappearance changes
            // the revision, and the stale continuation returns without touching controls.
            if (!_analyzerPageVisible || appearance != Volatile.Read(ref _appearanceRevision))
            {
                return;
            }

            // Device lists load once per page. Later appearances stop here after refreshing
            // playback.
            if (_deviceListsLoaded)
            {
                return;
            }

            IReadOnlyList<string> outs = await Task.Run(async () => await _audioOutput.GetDevicesAsync());

            if (!_analyzerPageVisible || appearance != Volatile.Read(ref _appearanceRevision))
            {
                return;
            }

            OutputPicker.ItemsSource = outs.ToList();

            int savedOut = Preferences.Default.Get("AudioOutputDeviceIndex", 0);
            // The saved index is clamped into the list, so saved 5 with three devices selects 2.
            // An empty list leaves no selection.
            if (outs.Count > 0) OutputPicker.SelectedIndex = Math.Clamp(savedOut, 0, outs.Count - 1);

            IReadOnlyList<string> txIns = await Task.Run(async () => await _wasapiTxInput.GetDevicesAsync());

            if (!_analyzerPageVisible || appearance != Volatile.Read(ref _appearanceRevision))
            {
                return;
            }

            InputPicker.ItemsSource = txIns.ToList();
            // The transmit picker lists WASAPI devices and selects the first one. No saved choice
            // is restored.
            if (txIns.Count > 0) InputPicker.SelectedIndex = 0;

            IReadOnlyList<string> monitorIns = await Task.Run(async () => await _micMonitor.GetInputDevicesAsync());

            if (!_analyzerPageVisible || appearance != Volatile.Read(ref _appearanceRevision))
            {
                return;
            }

            MonitorInputPicker.ItemsSource = monitorIns.ToList();
            if (monitorIns.Count > 0) MonitorInputPicker.SelectedIndex = 0;

            IReadOnlyList<string> monitorOuts = await Task.Run(async () => await _micMonitor.GetOutputDevicesAsync());

            if (!_analyzerPageVisible || appearance != Volatile.Read(ref _appearanceRevision))
            {
                return;
            }

            MonitorOutputPicker.ItemsSource = monitorOuts.ToList();
            if (monitorOuts.Count > 0) MonitorOutputPicker.SelectedIndex = 0;

            InputPicker.IsEnabled = _audioInput.IsAvailable;
            TxAudioButton.IsEnabled = _audioInput.IsAvailable;
            PlaybackCheckBox.IsEnabled = _audioOutput.IsAvailable;
            OutputPicker.IsEnabled = _audioOutput.IsAvailable;
            VolumeSlider.IsEnabled = _audioOutput.IsAvailable;
            _deviceListsLoaded = true;
        }
        catch (Exception ex)
        {
            // The UI is touched only if this appearance is still current, while the trace is
            // logged in every case.
            if (_analyzerPageVisible
                && appearance == Volatile.Read(ref _appearanceRevision))
            {
                _deviceListsLoaded = false;
                StatusLabel.Text =
                    "Audio devices unavailable: "
                    + ex.Message;
            }

            AudioTuningTrace.Log($"AnalyzerPage appearance failed: {ex}");
        }
    }

    protected override void OnDisappearing()
    {
        _analyzerPageVisible = false;
        // Bumping the revision makes any OnAppearing continuation still in flight see a mismatch
        // and return.
        Interlocked.Increment(ref _appearanceRevision);
        _diagTimer?.Stop();
        base.OnDisappearing();
    }

    /// <summary>
    /// Toggles the monitor. Stopping returns through the finally block, which resumes playback.
    /// Unmet preconditions are thrown so the catch shows them in the status label.
    /// </summary>
    private async void MicMonitorButton_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (_micMonitor.IsRunning)
            {
                await _micMonitor.StopAsync();
                MicMonitorButton.Text = "Mic Monitor";
                MicMonitorStatusLabel.Text = "WASAPI monitor off";
                return;
            }

            if (_transport.IsTxAudioStreaming)
            {
                throw new InvalidOperationException("Stop TX Audio first.");
            }

            if (MonitorInputPicker.SelectedIndex < 0)
            {
                throw new InvalidOperationException("Select a WASAPI microphone.");
            }

            if (MonitorOutputPicker.SelectedIndex < 0)
            {
                throw new InvalidOperationException("Select a WASAPI output device.");
            }

            // Playback is suspended before the monitor opens its devices. If the start fails, the
            // catch stops the monitor best-effort and the finally resyncs suspension, so playback
            // resumes.
            await _rxPlayback.SetSuspendedAsync(this, true);
            await _micMonitor.StartAsync(MonitorInputPicker.SelectedIndex, MonitorOutputPicker.SelectedIndex);
            MicMonitorButton.Text = "Stop Monitor";
            MicMonitorStatusLabel.Text = "WASAPI LIVE";
        }
        catch (Exception ex)
        {
            try { await _micMonitor.StopAsync(); } catch { }
            MicMonitorButton.Text = "Mic Monitor";
            MicMonitorStatusLabel.Text = "Mic Monitor Error: " + ex.Message;
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }

    private async void RefreshInputs_Clicked(object? sender, EventArgs e)
    {
        // Fills InputPicker from _audioInput's device list and selects the first entry when there
        // is one; a failing list is reported like the one at appearance.
        try
        {
            var items = await _audioInput.GetDevicesAsync();
            InputPicker.ItemsSource = items.ToList();
            if (items.Count > 0) InputPicker.SelectedIndex = 0;
            TxAudioButton.IsEnabled = _audioInput.IsAvailable;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Audio devices unavailable: " + ex.Message;
        }
    }

    private void TxGainSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        _audioInput.Gain = (float)e.NewValue;
        // The slider value is a linear gain factor shown as a percentage, so 1.25 reads "125 %".
        TxGainLabel.Text = $"{e.NewValue * 100.0:0} %";
    }

    /// <summary>
    /// Drops samples unless TX audio is streaming. Each byte is unsigned 8-bit audio centred on
    /// 128, so the peak is the largest distance from 128: a byte of 20 gives 108.
    /// </summary>
    private void AudioInput_SamplesAvailable(object? sender, byte[] samples)
    {
        if (!_transport.IsTxAudioStreaming || samples.Length == 0) return;

        Interlocked.Increment(ref _txInputCallbacks);
        int peak = 0;
        int queued = 0;

        lock (_txQueueLock)
        {
            foreach (byte sample in samples)
            {
                // The peak covers every byte in the callback, including ones dropped for lack of
                // room.
                peak = Math.Max(peak, Math.Abs(sample - 128));

                if (_txQueue.Count < TxMaxQueuedSamples)
                {
                    _txQueue.Enqueue(sample);
                    queued++;
                }
                else
                {
                    _txDropped++;
                }
            }
        }

        Interlocked.Add(ref _txQueueInputSamples, queued);
        // Replaces the stored peak instead of keeping a maximum, so it reflects only the most
        // recent callback.
        Interlocked.Exchange(ref _txPeak, peak);
    }

    private void StartTxPacer()
    {
        // Signals any previous pacer to stop before replacing its token source. The earlier task
        // is not awaited.
        _txPacerCts?.Cancel();
        _txPacerCts = new CancellationTokenSource();
        var token = _txPacerCts.Token;
        _txPacerTask = Task.Run(() => TxPacerLoop(token));
    }

    /// <summary>
    /// Stops the high-resolution TX pacer and discards queued audio so the next transmission starts fresh.
    /// </summary>
    private async Task StopTxPacerAsync()
    {
        // With no pacer running this returns at once, so calling stop twice is harmless.
        if (_txPacerCts is null)
            return;

        // Cancelling first makes the loop's pending delay or write throw, so the await below ends
        // promptly instead of waiting for the transport to stop streaming.
        _txPacerCts.Cancel();
        try
        {
            if (_txPacerTask is not null)
                await _txPacerTask;
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The token source is disposed only after the loop task has finished, so the loop
            // never sees a disposed token; a loop that failed on a write rethrows after this.
            _txPacerCts.Dispose();
            _txPacerCts = null;
            _txPacerTask = null;

            // The queue is cleared only after the pacer has stopped dequeuing, so leftover bytes
            // from this transmission cannot leak into the next one.
            lock (_txQueueLock)
                _txQueue.Clear();
        }
    }

    /// <summary>
    /// Paces TX audio at 11,520 samples per second.
    /// Uses a monotonic stopwatch: each chunk has its own due time derived from the
    /// cumulative sample count, so a late wake (GC, preemption) lets the following
    /// chunks go out immediately until the schedule is caught up again.
    /// </summary>
    private async Task TxPacerLoop(CancellationToken ct)
    {
        // Stopwatch ticks are monotonic, so wall-clock adjustments cannot shift the pacing
        // schedule.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long dueSamples = 0;

        // Each chunk paces itself against the cumulative sample count due by its own
        // timestamp, so the long-run rate is 11,520 Hz regardless of how accurately
        // the OS wakes us. Already-late chunks write immediately to catch up.
        while (!ct.IsCancellationRequested && _transport.IsTxAudioStreaming)
        {
            // The chunk size is re-read every chunk, so a picker change takes effect on the next
            // block; the floor of 1 keeps a zero size from stalling the schedule.
            var chunkSamples = Math.Max(1, _txChunkSamples);
            int filled;

            // A chunk is due once the samples of all chunks so far have had their time. With 240
            // samples and a 10,000,000 Hz Stopwatch, chunk 1 is due at 208,333 ticks (20.8 ms) and
            // chunk 2 at 41.7 ms, so a chunk is written only after its own duration has elapsed.
            var dueTicks = (long)((double)(dueSamples += chunkSamples) * System.Diagnostics.Stopwatch.Frequency / WindowsWasapiTxInput.TxSampleRate);
            while (clock.ElapsedTicks < dueTicks)
            {
                // Sleeping one millisecond less than the remaining wait, and yielding through the
                // last 2 ms, keeps the wake close to the due tick. For example, 20.8 ms remaining
                // gives a 19 ms delay and then a recheck.
                var waitMs = (dueTicks - clock.ElapsedTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                if (waitMs > 2.0)
                    await Task.Delay(Math.Max(1, (int)waitMs - 1), ct);
                else
                    await Task.Yield();
            }

            // A fresh array per chunk means a block passed to WriteTxAudioAsync is never
            // overwritten by this loop afterwards; it may also be shrunk below for a partial
            // block.
            var block = new byte[chunkSamples];
            filled = 0;

            // 128 is the midpoint of unsigned 8-bit audio, so this sends a block of pure silence
            // and reports zero peak.
            if (_txSilentTest)
            {
                Array.Fill(block, (byte)128);
                filled = block.Length;
                Interlocked.Exchange(ref _txPeak, 0);
            }
            else if (_txTestTone)
            {
                // Local 700 Hz generator for verifying the CAT path independent of USB audio.
                // An optional toggle plays 700 Hz for 500 ms, then 1000 Hz for 500 ms.
                for (int i = 0; i < block.Length; i++)
                {
                    var frequency = 700.0;
                    if (_txToggleTone)
                    {
                        // 500 ms at 11,520 S/s is 5,760 samples.
                        var intervalSamples = Math.Max(1L, 5760L);
                        // _txToneSamples counts across chunks, so the parity of its 5,760-sample
                        // interval number picks the tone. Sample 5,000 is in interval 0 (700 Hz),
                        // 6,000 is in interval 1 (1000 Hz), and 12,000 is in interval 2 (700 Hz
                        // again).
                        frequency = ((_txToneSamples / intervalSamples) & 1L) == 0L ? 700.0 : 1000.0;
                    }
                    // Phase advances per sample; at 700 Hz that is about 0.382 rad. Phase carries
                    // over between samples, chunks and tone switches, so the waveform has no
                    // jumps.
                    var step = 2 * Math.PI * frequency / WindowsWasapiTxInput.TxSampleRate;
                    // Amplitude 32 around 128 keeps samples within 96–160, so the clamp never
                    // engages for this tone.
                    block[i] = (byte)Math.Clamp(
                        (int)Math.Round(128 + 32 * Math.Sin(_txTonePhase)),
                        0,
                        255);
                    _txTonePhase += step;
                    // Wrapping keeps the phase small, so Math.Sin precision does not degrade over
                    // a long transmission.
                    if (_txTonePhase >= 2 * Math.PI)
                        _txTonePhase -= 2 * Math.PI;
                    _txToneSamples++;
                }

                filled = block.Length;
                // A peak of 32 out of 127 shows in diagnostics as 20·log10(32/127), about −12.0
                // dBFS.
                Interlocked.Exchange(ref _txPeak, 32);
            }
            else
            {
                // The same lock guards the queue in StopTxPacerAsync and UpdateDiagnostics, so
                // dequeuing here never races a clear or a count.
                lock (_txQueueLock)
                {
                    while (filled < block.Length && _txQueue.Count > 0)
                        block[filled++] = _txQueue.Dequeue();
                }

                // A short block counts as one underrun however many bytes are missing.
                if (filled < block.Length)
                {
                    // Not enough queued audio — count the underrun and send only what arrived.
                    Interlocked.Increment(ref _txUnderruns);
                    // dueSamples has already advanced, so a skipped slot still uses its time and
                    // the next chunk waits for its own due tick rather than bursting.
                    if (filled == 0)
                    {
                        // Don't emit a full block of silence when nothing arrived.
                        continue;
                    }
                    // A partial block is shortened to the bytes that arrived, so no padding is
                    // sent.
                    System.Array.Resize(ref block, filled);
                }
            }

            // Writes are serialized through _txWriteLock. Cancellation while waiting here throws
            // and ends the loop, and _txSamplesSent only grows after a write completes.
            await _txWriteLock.WaitAsync(ct);
            try
            {
                await _transport.WriteTxAudioAsync(block, ct);
                Interlocked.Add(ref _txSamplesSent, block.Length);
            }
            finally
            {
                _txWriteLock.Release();
            }
        }
    }

    /// <summary>
    /// Testbed: selects the TX audio block size used by the paced writer.
    /// </summary>
    private void TxPacerPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // At 11,520 S/s the chunk sizes mean about 5.2, 10.4, 20.8 and 43.4 ms per block. No
        // selection (index −1) falls back to 240.
        var samples = TxPacerPicker.SelectedIndex switch
        {
            0 => 60,
            1 => 120,
            2 => 240,
            3 => 500,
            _ => 240
        };
        _txChunkSamples = samples;
    }

    /// <summary>
    /// Testbed: selects the WASAPI mic pre-filter cutoff.
    /// </summary>
    private void TxFilterPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Any other index, including no selection, uses 5,200 Hz.
        var hz = TxFilterPicker.SelectedIndex switch
        {
            0 => 3000.0,
            1 => 4000.0,
            _ => 5200.0
        };
        _wasapiTxInput.SetFilterCutoff(hz);
    }

    private async void RefreshOutputs_Clicked(object sender, EventArgs e)
    {
        try
        {
            var devices = await _audioOutput.GetDevicesAsync();
            OutputPicker.ItemsSource = devices.ToList();
            // An empty device list leaves the current selection as it was.
            if (devices.Count > 0)
                OutputPicker.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Audio devices unavailable: " + ex.Message;
        }
    }

    private async void PlaybackCheckBox_Changed(object? sender, CheckedChangedEventArgs e)
    {
        if (_rxPlayback == null)
            return;

        try
        {
            // The preference is saved before SetEnabledAsync, so it persists even if enabling
            // playback fails. The catch keeps this async void handler from letting an exception
            // escape.
            Preferences.Default.Set("AudioOutputEnabled", e.Value);
            await _rxPlayback.SetEnabledAsync(e.Value);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Audio output error: {ex.Message}";
        }
    }

    private void VolumeSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        _audioOutput.Volume = (float)e.NewValue;
        // The slider value is treated as a fraction, so 0.75 is shown as "75 %".
        VolumeLabel.Text = $"{e.NewValue * 100:0} %";
    }

    private void AudioState_Changed(object? sender, EventArgs e)
    {
        // Setting this flag only requests a reset. The consumer loop swaps it back to 0 and resets
        // noise reduction on its own thread before processing the next block.
        Interlocked.Exchange(ref _resetNoiseReduction, 1);
        QueueStreamButtonUpdate();
    }

    private void RadioState_Changed(object? sender, RadioState state)
    {
        QueueStreamButtonUpdate();
    }

    private void QueueStreamButtonUpdate()
    {
        if (!_analyzerPageVisible)
            return;

        // State events may arrive off the UI thread, so the update is dispatched. Visibility and
        // load state are checked again inside because the page may have been hidden or unloaded in
        // the meantime.
        Dispatcher.Dispatch(() =>
        {
            if (_analyzerPageVisible && IsLoaded && Handler != null)
                UpdateStreamButton();
        });
    }

    private void UpdateStreamButton()
    {
        // The transmit path counts as active if either the TX audio stream or PTT is on, and the
        // running-command flag lets the button show a busy state.
        var state = Models.AudioStreamButtonState.From(
            _radio.IsConnected && _transport.IsOpen,
            _catAudio.IsStreaming,
            _transport.IsTxAudioStreaming || _radio.State.Ptt,
            _streamCommandRunning);
        StreamButton.Text = state.Text;
        StreamButton.IsEnabled = state.IsEnabled;
    }

    private async void StreamButton_Clicked(object? sender, EventArgs e)
    {
        // Ignore clicks while a stream command is running or the transmit path is active.
        if (_streamCommandRunning || _transport.IsTxAudioStreaming || _radio.State.Ptt)
        {
            // Ignored clicks still refresh the button so its enabled state catches up with the
            // real state.
            UpdateStreamButton();
            return;
        }

        // The busy flag is set and shown before the first await, so a second click during start or
        // stop hits the guard above.
        _streamCommandRunning = true;
        UpdateStreamButton();
        try
        {
            if (_catAudio.IsStreaming)
            {
                await _catAudio.StopAsync();
                StatusLabel.Text = "Audio stream stopped.";
            }
            else
            {
                // The exception is caught below, so it appears only as status text.
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT on the Radio page first.");

                var useUsbAudio = Preferences.Default.Get("RadioSpeakerUsbAudio", false);
                var mode = useUsbAudio ? TruSdxAudioMode.RxSpeakerOn : TruSdxAudioMode.RxSpeakerOff;
                await _catAudio.StartAsync(mode);
                StatusLabel.Text = $"LIVE · UA{(int)_catAudio.Mode} · U8 · {TruSdxAudioStream.RxSampleRate} Hz · FFT {_analyzer.FftSize}";
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Audio error: {ex.Message}";
        }
        finally
        {
            // The flag is cleared in finally so a failed start or stop never leaves the button
            // stuck as busy.
            _streamCommandRunning = false;
            UpdateStreamButton();
        }
    }

    private void NoiseReductionEnabled_Changed(object? sender, CheckedChangedEventArgs e)
    {
        _rxNoiseReduction.Enabled = e.Value;
        Preferences.Default.Set("RxNoiseReductionEnabled", e.Value);
        NoiseReductionLabel.Text = e.Value ? "On" : "Off";
    }

    private void NoiseReductionMode_Changed(object? sender, EventArgs e)
    {
        if (NoiseReductionModePicker.SelectedItem is not string text)
            return;

        // Any text other than "Voice" selects CW.
        _rxNoiseReduction.Mode = text == "Voice"
            ? RxNoiseReductionMode.Voice
            : RxNoiseReductionMode.CW;
        Preferences.Default.Set("RxNoiseReductionMode", text);
        AudioTuningTrace.Log($"RX NOISE REDUCTION MODE {text}");
    }

    private void NoiseReductionStrength_Changed(object? sender, ValueChangedEventArgs e)
    {
        // The value snaps to 5 % steps within 0–100: 47 becomes 45 and 48 becomes 50. Writing the
        // snapped value back fires this handler again, but then the difference is under 0.5, so it
        // does not loop.
        var strength = Math.Clamp((int)Math.Round(e.NewValue / 5.0) * 5, 0, 100);
        if (Math.Abs(NoiseReductionStrengthSlider.Value - strength) > 0.5)
            NoiseReductionStrengthSlider.Value = strength;
        _rxNoiseReduction.Strength = strength;
        NoiseReductionStrengthLabel.Text = $"{strength} %";
        Preferences.Default.Set("RxNoiseReductionStrength", strength);
    }

    private void BandpassEnabled_Changed(object? sender, CheckedChangedEventArgs e)
    {
        _rxBandpass.Enabled = e.Value;
        // The spectrum flag controls the bandpass overlay, and Invalidate redraws it at once.
        _spectrum.BandpassEnabled = e.Value;
        Preferences.Default.Set("RxBandpassEnabled", e.Value);
        SpectrumView.Invalidate();
    }

    private void BandpassControl_Changed(object? sender, ValueChangedEventArgs e)
    {
        // SetBandpassCenterBandwidth writes these sliders itself. Without this guard, each write
        // would re-enter with one slider already new and the other still old.
        if (_updatingBandpassControls)
            return;

        var center = (int)(Math.Round(BandpassCenterSlider.Value / 50.0) * 50);
        var bandwidth = (int)(Math.Round(BandpassBandwidthSlider.Value / 50.0) * 50);
        SetBandpassCenterBandwidth(center, bandwidth);
    }

    private void BandpassPreset_Changed(object? sender, CheckedChangedEventArgs e)
    {
        // Only the newly checked preset acts; the event for the button being unchecked is ignored.
        if (_updatingBandpassControls || !e.Value)
            return;

        // The preset's Value holds the bandwidth as text, for example "200"; a value that does not
        // parse is ignored.
        if (sender is not RadioButton { Value: string text } || !int.TryParse(text, out var bandwidth))
            return;

        var center = (int)(Math.Round(BandpassCenterSlider.Value / 50.0) * 50);
        SetBandpassCenterBandwidth(center, bandwidth);
    }

    private void SetBandpassCenterBandwidth(int center, int bandwidth)
    {
        const int maxCenter = 3900;
        // Center is clamped to 0–3900 Hz and bandwidth to 50–3900 Hz, each rounded to 50 Hz.
        center = (int)(Math.Round(Math.Clamp(center, 0, maxCenter) / 50.0) * 50);
        bandwidth = (int)(Math.Round(Math.Clamp(bandwidth, 50, maxCenter) / 50.0) * 50);

        // Center 1000 with bandwidth 300 gives 850–1150 Hz. Near the edges the band is cut rather
        // than moved. Center 0 with bandwidth 500 gives 1–250 Hz, and center 3900 with bandwidth
        // 500 gives 3650–3911 Hz.
        var halfLow = bandwidth / 2;
        var low = Math.Max(1, center - halfLow);
        var high = Math.Min(RxBandpassFilter.MaxFrequencyHz, center + (bandwidth - halfLow));
        if (high <= low)
            high = Math.Min(RxBandpassFilter.MaxFrequencyHz, low + 1);

        _rxBandpass.Configure(low, high);
        _spectrum.BandpassLowHz = low;
        _spectrum.BandpassHighHz = high;

        // The guard stays set while the controls are written back, so their change handlers return
        // early; finally clears it even if a setter throws.
        _updatingBandpassControls = true;
        try
        {
            BandpassCenterSlider.Value = center;
            BandpassBandwidthSlider.Value = bandwidth;
            // A bandwidth that matches none of the presets leaves all four buttons unchecked.
            Bandpass100Radio.IsChecked = bandwidth == 100;
            Bandpass200Radio.IsChecked = bandwidth == 200;
            Bandpass300Radio.IsChecked = bandwidth == 300;
            Bandpass500Radio.IsChecked = bandwidth == 500;
        }
        finally
        {
            _updatingBandpassControls = false;
        }

        Preferences.Default.Set("RxBandpassCenterHz", center);
        Preferences.Default.Set("RxBandpassBandwidthHz", bandwidth);
        BandpassCenterLabel.Text = $"{center} Hz";
        BandpassBandwidthLabel.Text = $"{bandwidth} Hz";
        // The label shows the cut DSP range, while the sliders keep the requested center and
        // bandwidth.
        BandpassLabel.Text = $"{low}–{high} Hz";
        SpectrumView.Invalidate();
        AudioTuningTrace.Log($"RX BANDPASS CENTER {center} Hz · BW {bandwidth} Hz · DSP {low}-{high} Hz");
    }

    private void SpectrumTapped(object? sender, TappedEventArgs e)
    {
        var position = e.GetPosition(SpectrumView);
        if (position is null)
            return;

        CenterBandpassAtX((float)position.Value.X, (float)SpectrumView.Width, "SPECTRUM");
    }

    private void WaterfallTapped(object? sender, TappedEventArgs e)
    {
        var position = e.GetPosition(WaterfallView);
        if (position is null)
            return;

        CenterBandpassAtX((float)position.Value.X, (float)WaterfallView.Width, "WATERFALL");
    }

    private void CenterBandpassAtX(float x, float viewWidth, string source)
    {
        // The tapped frequency becomes the new center (rounded to 50 Hz) and the current bandwidth
        // is kept. Checking the box raises BandpassEnabled_Changed, so the filter is on before it
        // is reconfigured.
        var frequency = _spectrum.XToFrequency(x, viewWidth);
        var center = (int)(Math.Round(frequency / 50.0) * 50);
        var bandwidth = (int)(Math.Round(BandpassBandwidthSlider.Value / 50.0) * 50);
        BandpassEnabledCheckBox.IsChecked = true;
        SetBandpassCenterBandwidth(center, bandwidth);
        AudioTuningTrace.Log($"RX BANDPASS {source} TAP -> CENTER {center} Hz · BW {bandwidth} Hz");
    }

    private void SpectrumPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        // The displayed span is clamped between 300 Hz and half the sample rate. Subtracting 48
        // and 8 pixels gives the usable width, and the floor of 1 avoids dividing by zero on an
        // unsized view.
        var limit = Math.Clamp(_spectrum.MaxFrequencyHz, 300, _spectrum.SampleRate / 2);
        var usableWidth = Math.Max(1, SpectrumView.Width - 48 - 8);
        if (e.StatusType == GestureStatus.Started)
        {
            // Start values are captured once, because TotalX is cumulative from the start of the
            // gesture. Each Running update therefore moves from the start point rather than adding
            // to the last step.
            _dragStartCenter = (int)(Math.Round(BandpassCenterSlider.Value));
            _dragStartBandwidth = (int)(Math.Round(BandpassBandwidthSlider.Value));
            return;
        }

        if (e.StatusType == GestureStatus.Running)
        {
            // On 800 usable pixels showing 4,000 Hz, a 100-pixel drag moves the center by 500 Hz.
            // Completed and canceled gestures change nothing.
            var deltaHz = e.TotalX / usableWidth * limit;
            var center = _dragStartCenter + (int)(Math.Round(deltaHz / 50.0) * 50);
            SetBandpassCenterBandwidth(center, _dragStartBandwidth);
        }
    }

    private void FftPicker_Changed(object? sender, EventArgs e)
    {
        // A selected item that is not a number leaves the FFT size unchanged.
        if (FftPicker.SelectedItem is string text && int.TryParse(text, out var size))
            _analyzer.FftSize = size;
    }

    private async Task AudioConsumerLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(AudioConsumerIntervalMs));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    if (!_catAudio.IsStreaming)
                        continue;

                    // TruSdx UA audio is a fixed 7,825-byte/s datagram stream.
                    // Take at most ~80 ms per 20 ms tick, so a backlog drains gradually.
                    var samplesPerInterval = (int)Math.Ceiling(TruSdxAudioStream.RxSampleRate * 80 / 1000.0);
                    var data = _catAudio.ReadAvailable(samplesPerInterval);
                    if (data.Length > 0)
                    {
                        // Only feed audio when the player is enabled and can drain it.
                        // Otherwise a long RX session grows an unbounded backlog of stale
                        // bytes that play back as an echo/delay once playback is switched on.
                        if (_rxPlayback.CanAcceptSamples)
                        {
                            // Exchange reads and clears the flag in one step, so each reset
                            // request causes exactly one Reset, done before the next block is
                            // filtered.
                            if (Interlocked.Exchange(ref _resetNoiseReduction, 0) != 0)
                                _rxNoiseReduction.Reset();
                            // Bandpass runs before noise reduction, and only this filtered copy is
                            // played; the analyzer below receives the raw data.
                            var readable = _rxBandpass.ProcessU8(data);
                            readable = _rxNoiseReduction.ProcessU8(readable);
                            _audioOutput.AddU8(readable);
                        }
                        else
                        {
                            // While playback is off, incoming audio is dropped, and a reset is
                            // requested so noise reduction restarts fresh when playback resumes.
                            Interlocked.Exchange(ref _resetNoiseReduction, 1);
                        }

                        if (_analyzerPageVisible)
                            _analyzerQueue.Writer.TryWrite(data);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this loop is rethrown, which ends it through the outer
                    // catch. Any other failure stops playback and the loop carries on at the next
                    // tick.
                    throw;
                }
                catch (Exception ex)
                {
                    // Stop playback, then keep Radio CAT and TruSdx UA audio running.
                    await _rxPlayback.StopAfterFailureAsync(ex);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task AnalyzerLoopAsync(CancellationToken ct)
    {
        try
        {
            // Analysis runs on its own loop, so FFT work cannot delay the 20 ms audio drain. It
            // ends when the token is cancelled or the channel completes.
            await foreach (var data in _analyzerQueue.Reader.ReadAllAsync(ct))
            {
                if (_analyzerPageVisible)
                    _analyzer.AddU8(data);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void UpdateDiagnostics()
    {
        if (!_analyzerPageVisible || !IsLoaded || Handler == null)
            return;

        UpdateStreamButton();

        if (_micMonitor.IsRunning)
        {
            MicMonitorStatusLabel.Text =
                $"WASAPI LIVE · {_micMonitor.SampleRate} Hz · {_micMonitor.Channels} ch · " +
                $"{_micMonitor.BitsPerSample} bit · Buffer {_micMonitor.BufferedMilliseconds} ms · " +
                $"Peak {_micMonitor.PeakDbfs:0.0} dBFS · RMS {_micMonitor.RmsDbfs:0.0} dBFS · " +
                $"Min/Max {_micMonitor.MinSample:0.000}/{_micMonitor.MaxSample:0.000} · " +
                $"Samples {_micMonitor.Samples:N0}";
        }

        if (_transport.IsTxAudioStreaming)
        {
            int queued;
            lock (_txQueueLock)
                queued = _txQueue.Count;
            // Queue length in bytes converts to time at 11,520 S/s; 5,760 queued bytes show as 500
            // ms.
            var queueMs = queued * 1000.0 / WindowsWasapiTxInput.TxSampleRate;
            var peak = Interlocked.CompareExchange(ref _txPeak, 0, 0);
            // The peak is measured against 127, the full swing around 128. A peak of 0 is shown as
            // −99 dBFS instead of taking the log of zero.
            var peakDbfs = peak > 0 ? 20 * Math.Log10(peak / 127d) : -99.0;
            var mode = _txSilentTest
                ? "TX SILENT 0x80"
                : _txToggleTone
                    ? "TX TEST 700/1000 Hz · 500 ms"
                    : _txTestTone
                        ? "TX TEST 700 Hz"
                        : "TX LIVE";
            var wasapi = "";
            // Mic details are added only in live TX with WASAPI capturing, because test modes do
            // not use the mic.
            if (!_txTestTone && !_txSilentTest && _wasapiTxInput.IsCapturing)
            {
                wasapi = $" · MicPk {_wasapiTxInput.CapturePeakDbfs:0.0} dBFS · " +
                         $"MicRMS {_wasapiTxInput.CaptureRmsDbfs:0.0} dBFS · " +
                         $"PCM {_wasapiTxInput.CaptureMinPcm16}/{_wasapiTxInput.CaptureMaxPcm16} · " +
                         $"TXPeak {_wasapiTxInput.TxPeakDbfs:0.0} dBFS · Clip {_wasapiTxInput.ClipCount} · " +
                         $"Input {_wasapiTxInput.NativeSampleRate} Hz/{_wasapiTxInput.NativeChannels}ch/" +
                         $"{_wasapiTxInput.NativeBits}bit {_wasapiTxInput.NativeEncoding} → " +
                         $"{WindowsWasapiTxInput.TxSampleRate} Hz · LP {_wasapiTxInput.FilterCutoffHz / 1000.0:0.0} kHz";
            }
            var pacer = "";
            if (!_txTestTone && !_txSilentTest && _wasapiTxInput.IsCapturing)
            {
                pacer = $" · Pacer {_txChunkSamples} · CB {_wasapiTxInput.CallbackCount} · " +
                        $"In {_wasapiTxInput.InputFrames:N0} · " +
                        $"Res {_wasapiTxInput.OutputSamples:N0} · " +
                        $"QIn {Interlocked.Read(ref _txQueueInputSamples):N0} · " +
                        $"CAT {Interlocked.Read(ref _txSamplesSent):N0}";
            }
            TxAudioStatusLabel.Text =
                $"{mode} · {WindowsWasapiTxInput.TxSampleRate} S/s · " +
                $"Queue {queueMs:0} ms · Underrun {_txUnderruns} · Drop {_txDropped} · " +
                $"Peak {peakDbfs:0.0} dBFS{wasapi}{pacer}";
        }

        var us = _catAudio.IsStreaming ? $"UA{(int)_catAudio.Mode}" : "off";
        AudioDiagnosticsLabel.Text =
            $"US: {us} · {_catAudio.SamplesPerSecond} B/s · Buffer {_catAudio.BufferFillPercent:0} % · " +
            $"Min/Max {_catAudio.MinSample}/{_catAudio.MaxSample} · Samples {_catAudio.TotalSamples:N0}";

        byte[] snapshot;
        // The buffer is copied under the lock so counting runs without holding it. With fewer than
        // 2 bytes, the early return also skips the counter reset below.
        lock (_waveDiagLock) snapshot = _waveDiag.ToArray();
        if (snapshot.Length < 2)
        {
            ClipStatusLabel.Text = " no data yet";
            ClipStatusLabel.TextColor = Color.FromArgb("#5F6B72");
            return;
        }
        var atLimit = 0;
        // 0 and 255 are the limits of 8-bit audio, so any single byte at a limit reports clipping;
        // 3 such bytes out of 10,000 show as 0.030 %.
        foreach (var b in snapshot) if (b == 0 || b == 255) atLimit++;
        var pct = 100.0 * atLimit / snapshot.Length;
        if (atLimit > 0)
        {
            ClipStatusLabel.Text = $" YES · {pct:0.000} % — reduce radio volume";
            ClipStatusLabel.TextColor = Color.FromArgb("#B42318");
        }
        else
        {
            ClipStatusLabel.Text = " NO · signal not clipped";
            ClipStatusLabel.TextColor = Color.FromArgb("#267A3E");
        }
        // restart the diagnostic counters
        Interlocked.Exchange(ref _diagBytes, 0);
        // These counters are reset only after a clip check on at least 2 bytes, so each check
        // covers the period since the previous one.
        Interlocked.Exchange(ref _diagSum, 0);
        _diagStarted = DateTime.UtcNow;
    }

    private void InputGainSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // The slider value is used as a gain fraction and shown as a percent.
        _audioOutput.InputGain = (float)e.NewValue;
        InputGainLabel.Text = $"{e.NewValue * 100:0} %";
    }

    private void SmoothingSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        _analyzer.Smoothing = e.NewValue;
        SmoothingLabel.Text = $"{e.NewValue * 100:0} %";
    }

    private void WaterfallDisplay_Changed(object? sender, EventArgs e)
    {
        // No selection (index −1) falls back to the −90 dB default. The contrast slider sets the
        // dB range above the floor.
        _waterfall.FloorDb = WaterfallFloorPicker.SelectedIndex switch
        {
            0 => -100f,  // -100 dBFS floor
            1 => -95f,   // -95 dBFS floor
            2 => -90f,   // Default
            3 => -85f,   // -85 dBFS floor
            4 => -80f,   // -80 dBFS floor
            5 => -75f,   // -75 dBFS floor
            _ => -90f
        };
        _waterfall.RangeDb = (float)WaterfallContrastSlider.Value;
        WaterfallContrastLabel.Text = $"{WaterfallContrastSlider.Value:0} dB";
        WaterfallView.Invalidate();
    }

    private void BandwidthSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Snap to 50 Hz steps
        var snapped = (int)(Math.Round(e.NewValue / 50.0) * 50);
        // Both spectrum and waterfall get the same span, so a tap on either maps to the same
        // frequency. For example, 1,234 snaps to 1,250, then is clamped to 300–4,000 Hz.
        snapped = Math.Clamp(snapped, 300, 4000);

        _spectrum.MaxFrequencyHz = snapped;
        _waterfall.MaxFrequencyHz = snapped;
        BandwidthLabel.Text = $"{snapped} Hz";
        SpectrumTitleLabel.Text = $"Spectrum  0 … {snapped} Hz";
        SpectrumView.Invalidate();
        WaterfallView.Invalidate();
    }

    private void TimeWindowPicker_Changed(object? sender, EventArgs e)
    {
        _time.TimeWindowMs = TimeWindowPicker.SelectedIndex switch
        {
            0 => 100,
            1 => 250,
            2 => 500,
            3 => 1000,
            4 => 2000,
            5 => 5000,
            _ => 1000
        };
        // No selection falls back to 1,000.
        TimeView.Invalidate();
    }

    private void Analyzer_FrameReady(object? sender, EventArgs e)
    {
        // The appearance revision is captured before throttling. A frame computed before an
        // appearance change is dropped inside the dispatch when the revision no longer matches.
        var appearance = Volatile.Read(ref _appearanceRevision);
        if (!_analyzerPageVisible) return;

        // Only one redraw in flight and at most one per UiFrameMilliseconds.
        // FFT work continues normally between redraws.
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastUiMilliseconds) < UiFrameMilliseconds)
            return;
        // This compare-exchange allows only one redraw in flight; a frame arriving while one is
        // pending is skipped, not queued.
        if (Interlocked.CompareExchange(ref _uiPending, 1, 0) != 0)
            return;
        Interlocked.Exchange(ref _lastUiMilliseconds, now);

        // Results are read here on the analyzer side, so the UI callback works from one consistent
        // set of values.
        var sp = _analyzer.SpectrumDb;
        var tm = _analyzer.TimeData;
        var peakFrequency = _analyzer.PeakFrequencyHz;
        var peakDb = _analyzer.PeakDb;

        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (!_analyzerPageVisible || appearance != Volatile.Read(ref _appearanceRevision) ||
                        !IsLoaded || Handler is null)
                        return;
                    _spectrum.Data = sp;
                    _spectrum.PeakFrequencyHz = peakFrequency;
                    _spectrum.PeakDb = peakDb;
                    SpectrumView.Invalidate();

                    // Waterfall: one new row every second UI frame; time view every third.
                    var frame = ++_displayFrameCounter;
                    // Even frames add a waterfall row and every third frame refreshes the time
                    // view; frame 6 does both, and frame 1 does neither.
                    if ((frame & 1) == 0)
                    {
                        _waterfall.AddRow(sp);
                        WaterfallView.Invalidate();
                    }

                    if (frame % 3 == 0)
                    {
                        _time.Data = tm;
                        TimeView.Invalidate();
                    }

                    PeakLabel.Text = $"Peak: {peakFrequency:0} Hz  {peakDb:0.0} dBFS";
                }
                catch (ObjectDisposedException) { }
                finally
                {
                    // The pending flag is cleared in finally, so an early return or a disposed
                    // view cannot block all later redraws.
                    Interlocked.Exchange(ref _uiPending, 0);
                }
            });
        }
        catch
        {
            // If scheduling onto the main thread throws, the callback never runs, so the flag is
            // cleared here before the exception is rethrown.
            Interlocked.Exchange(ref _uiPending, 0);
            throw;
        }
    }

    private static void ToggleSection(VisualElement content, Button button)
    {
        content.IsVisible = !content.IsVisible;
        // The arrow points down when the section is expanded and right when it is collapsed.
        button.Text = content.IsVisible ? "▼" : "▶";
    }

    private void RxProcessing_Clicked(object? sender, EventArgs e) =>
        ToggleSection(RxProcessingContent, RxProcessingToggleButton);

    private void AudioLevel_Clicked(object? sender, EventArgs e) =>
        ToggleSection(AudioLevelContent, AudioLevelToggleButton);

    private void DisplaySettings_Clicked(object? sender, EventArgs e) =>
        ToggleSection(DisplaySettingsContent, DisplaySettingsToggleButton);

    private void Displays_Clicked(object? sender, EventArgs e) =>
        ToggleSection(DisplaysContent, DisplaysToggleButton);

    private void AudioStream_Clicked(object? sender, EventArgs e) =>
        ToggleSection(AudioStreamContent, AudioStreamToggleButton);

    private async void OnTxAudioClicked(object sender, EventArgs e)
    {
        try
        {
            // The mic monitor is stopped whether TX is starting or stopping. Live TX later reuses
            // its active device id.
            if (_micMonitor.IsRunning)
            {
                await _micMonitor.StopAsync();
                MicMonitorButton.Text = "Mic Monitor";
                MicMonitorStatusLabel.Text = "WASAPI monitor off";
            }

            // The transport flag decides the direction, not the button text.
            if (_transport.IsTxAudioStreaming)
            {
                // Capture stops first so no new samples are queued, then the pacer, then the
                // transport stream.
                await _wasapiTxInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txSilentTest = false;
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz Test";
                TxToggleToneButton.Text = "700/1000 Hz";
                TxAudioStatusLabel.Text = "RX · TX audio stopped";
            }
            else
            {
                // Failed preconditions throw so the catch shows the message in the status label.
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                if (InputPicker.SelectedIndex < 0)
                    throw new InvalidOperationException("Select an audio input.");

                // This page is passed as the owner of the suspension. SyncPlaybackSuspensionAsync
                // in the finally block reconciles it after success or failure.
                await _rxPlayback.SetSuspendedAsync(this, suspended: true);

                // Gain is taken from the slider once, at start.
                _wasapiTxInput.Gain = (float)TxGainSlider.Value;

                // Clearing under _txQueueLock keeps leftover samples from an earlier run out of
                // the new stream.
                lock (_txQueueLock)
                    _txQueue.Clear();

                // Counters are zeroed with Interlocked.Exchange so each run reports fresh figures.
                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                Interlocked.Exchange(ref _txQueueInputSamples, 0);
                Interlocked.Exchange(ref _txInputCallbacks, 0);

                // The stream and pacer start before capture, so they are running when the first
                // input samples arrive.
                await _transport.StartTxAudioAsync();
                StartTxPacer();

                // The device already chosen for the mic monitor is preferred. Otherwise the picker
                // index selects the input.
                if (!string.IsNullOrWhiteSpace(_micMonitor.ActiveInputDeviceId))
                    await _wasapiTxInput.StartByDeviceIdAsync(_micMonitor.ActiveInputDeviceId);
                else
                    await _wasapiTxInput.StartAsync(InputPicker.SelectedIndex);

                TxAudioButton.Text = "Stop TX Audio";
                // Shows the native input format and a fixed U8 rate of 11520 samples per second.
                TxAudioStatusLabel.Text =
                    $"TX LIVE · {_wasapiTxInput.NativeEncoding} {_wasapiTxInput.NativeSampleRate} Hz → U8 · 11520 Samples/s";
            }
        }
        catch (Exception ex)
        {
            // Each cleanup step has its own try, so one failure does not skip the others and the
            // original message survives.
            try { await _wasapiTxInput.StopAsync(); } catch { }
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }

            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = "TX Audio Error: " + ex.Message;
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }

    private async void OnTransmitSilenceClicked(object sender, EventArgs e)
    {
        try
        {
            if (_transport.IsTxAudioStreaming)
            {
                await _audioInput.StopAsync();
                await _wasapiTxInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txSilentTest = false;
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz";
                TxToggleToneButton.Text = "700/1000";
                TxSilenceButton.Text = "Silent TX";
                TxAudioStatusLabel.Text = "RX · Silent TX stopped";
            }
            else
            {
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                // Receive playback is suspended before transmitting, as in live TX.
                await _rxPlayback.SetSuspendedAsync(this, suspended: true);

                lock (_txQueueLock)
                    _txQueue.Clear();

                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                // Tone state is reset and silent mode is set before the stream and pacer start.
                _txTonePhase = 0;
                _txToneSamples = 0;
                _txSilentTest = true;
                _txTestTone = false;
                _txToggleTone = false;

                await _transport.StartTxAudioAsync();
                StartTxPacer();
                TxSilenceButton.Text = "Stop Silent";
                TxAudioButton.Text = "Stop TX Audio";
                // 0x80 is the midpoint of unsigned 8-bit samples, which is silence.
                TxAudioStatusLabel.Text = "TX SILENT · U8 0x80";
            }
        }
        catch (Exception ex)
        {
            // The silent flag is cleared first so no silent-test state outlives the failed start.
            _txSilentTest = false;
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }
            TxSilenceButton.Text = "Silent TX";
            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = "Silent TX Error: " + ex.Message;
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }

    /// <summary>
    /// Starts the 700/1000 Hz toggle test, or stops any TX stream that is running. As an async void
    /// handler, it catches its own exceptions so none escape to the UI thread.
    /// </summary>
    private async void OnToggleTxAudioClicked(object? sender, EventArgs e)
    {
        try
        {
            // This branch does not check which test is active, so either test button stops
            // whatever TX stream is running. Shutdown runs from the source inward: audio input,
            // then the pacer, then the transport.
            if (_transport.IsTxAudioStreaming)
            {
                await _audioInput.StopAsync();
                await _wasapiTxInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txSilentTest = false;
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz Test";
                TxToggleToneButton.Text = "700/1000 Hz";
                TxAudioStatusLabel.Text = "RX · Toggle-test stopped";
            }
            else
            {
                // Thrown here so the catch below reports it on the status label.
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                await _rxPlayback.SetSuspendedAsync(this, true);

                lock (_txQueueLock)
                    _txQueue.Clear();

                // The counters are reset with Interlocked to match the atomic access used on them
                // elsewhere, so a new run never reports totals from a previous one.
                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                _txTonePhase = 0.0;
                _txToneSamples = 0;
                _txSilentTest = false;
                // Setting both flags to true selects the alternating tone rather than the steady
                // 700 Hz tone.
                _txTestTone = true;
                _txToggleTone = true;

                await _transport.StartTxAudioAsync();
                StartTxPacer();
                TxToggleToneButton.Text = "Stop Toggle";
                TxToneButton.Text = "700 Hz Test";
                TxAudioButton.Text = "Stop TX Audio";
                TxAudioStatusLabel.Text = "TX TEST · 700/1000 Hz · 500 ms";
            }
        }
        catch (Exception ex)
        {
            // Each cleanup call has its own empty catch, so a second failure cannot hide the
            // original error message shown below.
            _txTestTone = false;
            _txToggleTone = false;
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }
            TxToggleToneButton.Text = "700/1000 Hz";
            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = $"Toggle-Test Error: {ex.Message}";
        }
        finally
        {
            // This runs after a start, a stop or a failure. It re-syncs the suspension requested
            // above even when starting the stream threw.
            await SyncPlaybackSuspensionAsync();
        }
    }

    /// <summary>
    /// This is the steady 700 Hz counterpart of the toggle handler, with the same stop path,
    /// startup order and error handling.
    /// </summary>
    private async void OnToneTxClicked(object? sender, EventArgs e)
    {
        try
        {
            if (_transport.IsTxAudioStreaming)
            {
                await _audioInput.StopAsync();
                await _wasapiTxInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txSilentTest = false;
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz Test";
                TxToggleToneButton.Text = "700/1000 Hz";
                TxAudioStatusLabel.Text = "RX · test tone stopped";
            }
            else
            {
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                await _rxPlayback.SetSuspendedAsync(this, true);
                _txSilentTest = false;
                _txTestTone = false;
                _txToggleTone = false;
                _txTonePhase = 0.0;
                _txToneSamples = 0;

                lock (_txQueueLock)
                    _txQueue.Clear();

                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                _txTonePhase = 0.0;
                _txToneSamples = 0;
                _txSilentTest = false;
                _txToggleTone = false;
                // Only the test-tone flag is set, which selects the steady tone; the toggle flag
                // stays false.
                _txTestTone = true;

                await _transport.StartTxAudioAsync();
                StartTxPacer();
                TxToneButton.Text = "Stop Test Tone";
                TxAudioButton.Text = "Stop TX Audio";
                TxAudioStatusLabel.Text = "TX TEST · 700 Hz · U8";
            }
        }
        catch (Exception ex)
        {
            // Only the test-tone flag and its labels are reset here. The toggle flag was already
            // cleared before the start was attempted.
            _txTestTone = false;
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }
            TxToneButton.Text = "700 Hz Test";
            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = $"Test tone error: {ex.Message}";
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }

    /// <summary>
    /// Control references assigned only in InitializeComponent; handlers and ApplyStreamState read
    /// them afterwards.
    /// </summary>
    VerticalStackLayout AnalyzerControlsPanel;
    Button AudioStreamToggleButton;
    VerticalStackLayout AudioStreamContent;
    Button StreamButton;
    Picker FftPicker;
    Label StatusLabel;
    Label AudioDiagnosticsLabel;
    Button RxProcessingToggleButton;
    VerticalStackLayout RxProcessingContent;
    CheckBox BandpassEnabledCheckBox;
    Label BandpassLabel;
    Label BandpassCenterLabel;
    Slider BandpassCenterSlider;
    Label BandpassBandwidthLabel;
    Slider BandpassBandwidthSlider;
    RadioButton Bandpass100Radio;
    RadioButton Bandpass200Radio;
    RadioButton Bandpass300Radio;
    RadioButton Bandpass500Radio;
    CheckBox NoiseReductionEnabledCheckBox;
    Label NoiseReductionLabel;
    Picker NoiseReductionModePicker;
    Slider NoiseReductionStrengthSlider;
    Label NoiseReductionStrengthLabel;
    CheckBox PlaybackCheckBox;
    Picker OutputPicker;
    Picker InputPicker;
    Picker MonitorInputPicker;
    Picker MonitorOutputPicker;
    Button MicMonitorButton;
    Label MicMonitorStatusLabel;
    Slider TxGainSlider;
    Label TxGainLabel;
    Picker TxFilterPicker;
    Picker TxPacerPicker;
    Button TxAudioButton;
    Button TxToneButton;
    Button TxToggleToneButton;
    Button TxSilenceButton;
    Label TxAudioStatusLabel;
    Button AudioLevelToggleButton;
    VerticalStackLayout AudioLevelContent;
    Label VolumeLabel;
    Slider VolumeSlider;
    Label InputGainLabel;
    Slider InputGainSlider;
    Picker WaterfallFloorPicker;
    Label ClipStatusLabel;
    Button DisplaySettingsToggleButton;
    VerticalStackLayout DisplaySettingsContent;
    Label BandwidthLabel;
    Slider BandwidthSlider;
    Label SmoothingLabel;
    Slider SmoothingSlider;
    Label WaterfallContrastLabel;
    Slider WaterfallContrastSlider;
    Button DisplaysToggleButton;
    VerticalStackLayout DisplaysContent;
    Label SpectrumTitleLabel;
    Label PeakLabel;
    GraphicsView SpectrumView;
    GraphicsView WaterfallView;
    Picker TimeWindowPicker;
    GraphicsView TimeView;

    /// <summary>
    /// Builds the whole visual tree in code, assigns every control field and attaches its handlers.
    /// Collapsible sections pair a header toggle button with a content stack that starts hidden,
    /// except the plot section, which starts open. The output row and transmit panel are built but
    /// start hidden. The root grid stacks the frequency header, a scrolling body and the version
    /// bar in three rows.
    /// </summary>
    void InitializeComponent()
    {
        var strokeColor = Color.FromArgb("#AEB9BF");
        var headerBackground = Color.FromArgb("#E8EDF0");
        var panelBackground = Color.FromArgb("#F3F6F8");
        var textColor = Color.FromArgb("#26333B");
        var mutedColor = Color.FromArgb("#52636D");
        var statusColor = Color.FromArgb("#34444D");
        var hintColor = Color.FromArgb("#4B5B63");
        var buttonTextColor = Color.FromArgb("#17252D");
        var plotStrokeColor = Color.FromArgb("#35434B");
        var plotBackground = Color.FromArgb("#11181D");

        Title = "Audio";

        // Audio stream
        AudioStreamToggleButton = new Button { Text = "▶", WidthRequest = 44 };
        AudioStreamToggleButton.Clicked += AudioStream_Clicked;

        StreamButton = new Button { Text = "Start Audio Stream", IsEnabled = false };
        StreamButton.Clicked += StreamButton_Clicked;

        FftPicker = new Picker();
        FftPicker.SelectedIndexChanged += FftPicker_Changed;
        foreach (string size in new[] { "512", "1024", "2048", "4096" })
            FftPicker.Items.Add(size);
        var fftRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star), ColumnSpacing = 10 };
        fftRow.Add(new Label { Text = "FFT Size", TextColor = textColor, VerticalOptions = LayoutOptions.Center });
        fftRow.Add(FftPicker, 1);

        StatusLabel = new Label { Text = "Connect the radio, then start the audio stream.", FontSize = 12, TextColor = statusColor };
        AudioDiagnosticsLabel = new Label
        {
            Text = "US: off · 0 B/s · Buffer 0 % · Min/Max 0/0 · Samples 0",
            FontSize = 11,
            TextColor = hintColor,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        AudioStreamContent = new VerticalStackLayout
        {
            IsVisible = false,
            Padding = new Thickness(8, 5),
            Spacing = 5,
            Children =
            {
                new Label { Text = "(tr)uSDX UA2 · U8 PCM · 7825 samples/s", FontSize = 12, TextColor = statusColor },
                StreamButton,
                fftRow,
                StatusLabel,
                AudioDiagnosticsLabel
            }
        };

        var audioStreamSection = Section(strokeColor, new VerticalStackLayout
        {
            Spacing = 0,
            Children = { SectionHeader("Audio Stream", AudioStreamToggleButton, headerBackground), AudioStreamContent }
        });

        // Audio filter
        RxProcessingToggleButton = new Button { Text = "▶", WidthRequest = 44 };
        RxProcessingToggleButton.Clicked += RxProcessing_Clicked;

        BandpassEnabledCheckBox = new CheckBox { IsChecked = true };
        BandpassEnabledCheckBox.CheckedChanged += BandpassEnabled_Changed;
        BandpassLabel = new Label { Text = "450–750 Hz", VerticalOptions = LayoutOptions.Center, TextColor = textColor };
        var bandpassHeader = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star, GridLength.Auto), ColumnSpacing = 8 };
        bandpassHeader.Add(BandpassEnabledCheckBox);
        bandpassHeader.Add(new Label { Text = "RX Bandpass", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, TextColor = textColor }, 1);
        bandpassHeader.Add(BandpassLabel, 2);

        BandpassCenterLabel = new Label { Text = "600 Hz", VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End, TextColor = textColor };
        BandpassCenterSlider = new Slider { Minimum = 0, Maximum = 4000, Value = 600, HeightRequest = 56, HorizontalOptions = LayoutOptions.Fill };
        SemanticProperties.SetDescription(BandpassCenterSlider, "Bandpass center frequency in hertz");
        BandpassCenterSlider.ValueChanged += BandpassControl_Changed;

        BandpassBandwidthLabel = new Label { Text = "300 Hz", VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End, TextColor = textColor };
        BandpassBandwidthSlider = new Slider { Minimum = 50, Maximum = 4000, Value = 300, HeightRequest = 56, HorizontalOptions = LayoutOptions.Fill };
        SemanticProperties.SetDescription(BandpassBandwidthSlider, "Bandpass bandwidth in hertz");
        BandpassBandwidthSlider.ValueChanged += BandpassControl_Changed;

        var presets = new FlexLayout { Direction = FlexDirection.Row, Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start };
        RadioButtonGroup.SetGroupName(presets, "RxBandpassBandwidthPresets");
        Bandpass100Radio = BandpassPresetRadio("100", textColor);
        Bandpass200Radio = BandpassPresetRadio("200", textColor);
        Bandpass300Radio = BandpassPresetRadio("300", textColor);
        Bandpass500Radio = BandpassPresetRadio("500", textColor);
        presets.Add(Bandpass100Radio);
        presets.Add(Bandpass200Radio);
        presets.Add(Bandpass300Radio);
        presets.Add(Bandpass500Radio);

        var bandpassPanel = Panel(panelBackground, strokeColor, new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                bandpassHeader,
                LabeledSlider("Center frequency", BandpassCenterLabel, BandpassCenterSlider, mutedColor),
                LabeledSlider("Bandwidth", BandpassBandwidthLabel, BandpassBandwidthSlider, mutedColor),
                presets,
                new Label { Text = "Tap spectrum or waterfall to set center frequency · drag spectrum to move filter", FontSize = 10, TextColor = mutedColor }
            }
        });

        NoiseReductionEnabledCheckBox = new CheckBox { IsChecked = false };
        NoiseReductionEnabledCheckBox.CheckedChanged += NoiseReductionEnabled_Changed;
        NoiseReductionLabel = new Label { Text = "Off", VerticalOptions = LayoutOptions.Center, TextColor = textColor };
        var noiseHeader = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star, GridLength.Auto), ColumnSpacing = 8 };
        noiseHeader.Add(NoiseReductionEnabledCheckBox);
        noiseHeader.Add(new Label { Text = "Noise Reduction", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, TextColor = textColor }, 1);
        noiseHeader.Add(NoiseReductionLabel, 2);

        NoiseReductionModePicker = new Picker();
        NoiseReductionModePicker.SelectedIndexChanged += NoiseReductionMode_Changed;
        NoiseReductionModePicker.Items.Add("CW");
        NoiseReductionModePicker.Items.Add("Voice");
        var modeRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star), ColumnSpacing = 8 };
        modeRow.Add(new Label { Text = "Mode", VerticalOptions = LayoutOptions.Center, TextColor = mutedColor });
        modeRow.Add(NoiseReductionModePicker, 1);

        NoiseReductionStrengthSlider = new Slider { Minimum = 0, Maximum = 100, Value = 45 };
        NoiseReductionStrengthSlider.ValueChanged += NoiseReductionStrength_Changed;
        NoiseReductionStrengthLabel = new Label { Text = "45 %", WidthRequest = 55, VerticalOptions = LayoutOptions.Center, TextColor = textColor };
        var strengthRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star, GridLength.Auto), ColumnSpacing = 8 };
        strengthRow.Add(new Label { Text = "Strength", VerticalOptions = LayoutOptions.Center, TextColor = mutedColor });
        strengthRow.Add(NoiseReductionStrengthSlider, 1);
        strengthRow.Add(NoiseReductionStrengthLabel, 2);

        var noisePanel = Panel(panelBackground, strokeColor, new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                noiseHeader,
                modeRow,
                strengthRow,
                new Label { Text = "Applied after RX Bandpass and before audio output", FontSize = 10, TextColor = mutedColor }
            }
        });

        RxProcessingContent = new VerticalStackLayout
        {
            IsVisible = false,
            Padding = new Thickness(8, 5),
            Spacing = 5,
            Children = { bandpassPanel, noisePanel }
        };

        var rxProcessingSection = Section(strokeColor, new VerticalStackLayout
        {
            Spacing = 0,
            Children = { SectionHeader("Audio Filter", RxProcessingToggleButton, headerBackground), RxProcessingContent }
        });

        // Output device
        PlaybackCheckBox = new CheckBox { IsChecked = true };
        PlaybackCheckBox.CheckedChanged += PlaybackCheckBox_Changed;
        PlaybackCheckBox.VerticalOptions = LayoutOptions.Center;
        PlaybackCheckBox.HorizontalOptions = LayoutOptions.Start;
        PlaybackCheckBox.WidthRequest = 28;
        PlaybackCheckBox.HeightRequest = 50;
        PlaybackCheckBox.Margin = new Thickness(0);

        OutputPicker = new Picker
        {
            Title = "Output device",
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = 50,
            Margin = new Thickness(0)
        };

        var refreshOutputsButton = new Button { Text = "↻" };
        refreshOutputsButton.Clicked += RefreshOutputs_Clicked;
        refreshOutputsButton.Margin = new Thickness(2, 0, 0, 0);

        var outputRow = new Grid
        {
            IsVisible = false,
            ColumnDefinitions = Columns(new GridLength(28), GridLength.Star, GridLength.Auto),
            ColumnSpacing = 0
        };
        outputRow.Add(PlaybackCheckBox, 0);
        outputRow.Add(OutputPicker, 1);
        outputRow.Add(refreshOutputsButton, 2);

        // TX audio
        InputPicker = new Picker { Title = "WASAPI microphone / TX input" };
        var refreshInputsButton = new Button { Text = "↻" };
        refreshInputsButton.Clicked += RefreshInputs_Clicked;
        var inputRow = new Grid { ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto), ColumnSpacing = 5 };
        inputRow.Add(InputPicker);
        inputRow.Add(refreshInputsButton, 1);

        MonitorInputPicker = new Picker { Title = "WASAPI microphone" };
        MonitorOutputPicker = new Picker { Title = "WASAPI Output device" };

        MicMonitorButton = new Button { Text = "Mic Monitor" };
        MicMonitorButton.Clicked += MicMonitorButton_Clicked;
        MicMonitorButton.BackgroundColor = headerBackground;
        MicMonitorButton.TextColor = buttonTextColor;
        MicMonitorStatusLabel = new Label { Text = "WASAPI monitor off", FontSize = 11, TextColor = hintColor, VerticalOptions = LayoutOptions.Center };
        var monitorRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star), ColumnSpacing = 8 };
        monitorRow.Add(MicMonitorButton);
        monitorRow.Add(MicMonitorStatusLabel, 1);

        var monitorPanel = new Border
        {
            Padding = 6,
            Stroke = new SolidColorBrush(Color.FromArgb("#C3CDD2")),
            BackgroundColor = Color.FromArgb("#FAFBFC"),
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label { Text = "Mic Monitor (WASAPI, local only)", FontAttributes = FontAttributes.Bold, FontSize = 12, TextColor = textColor },
                    MonitorInputPicker,
                    MonitorOutputPicker,
                    monitorRow
                }
            }
        };

        TxGainSlider = new Slider { Minimum = 0.05, Maximum = 1, Value = 0.7 };
        TxGainSlider.ValueChanged += TxGainSlider_ValueChanged;
        TxGainLabel = new Label { Text = "70 %", VerticalOptions = LayoutOptions.Center, TextColor = textColor };
        var gainRow = new Grid { ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto), ColumnSpacing = 8 };
        gainRow.Add(TxGainSlider);
        gainRow.Add(TxGainLabel, 1);

        TxFilterPicker = new Picker();
        TxFilterPicker.SelectedIndexChanged += TxFilterPicker_SelectedIndexChanged;
        var filterRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star), ColumnSpacing = 8 };
        filterRow.Add(new Label { Text = "TX voice filter", VerticalOptions = LayoutOptions.Center, TextColor = textColor });
        filterRow.Add(TxFilterPicker, 1);

        TxPacerPicker = new Picker();
        TxPacerPicker.SelectedIndexChanged += TxPacerPicker_SelectedIndexChanged;
        var pacerRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star), ColumnSpacing = 8 };
        pacerRow.Add(new Label { Text = "TX Pacer", VerticalOptions = LayoutOptions.Center, TextColor = textColor });
        pacerRow.Add(TxPacerPicker, 1);

        TxAudioButton = new Button { Text = "Start TX Audio", MinimumHeightRequest = 44 };
        TxAudioButton.Clicked += OnTxAudioClicked;
        TxAudioButton.BackgroundColor = Color.FromArgb("#DCE7ED");
        TxAudioButton.TextColor = buttonTextColor;

        TxToneButton = new Button { Text = "700 Hz" };
        TxToneButton.Clicked += OnToneTxClicked;
        TxToneButton.BackgroundColor = headerBackground;
        TxToneButton.TextColor = buttonTextColor;

        TxToggleToneButton = new Button { Text = "700/1000" };
        TxToggleToneButton.Clicked += OnToggleTxAudioClicked;
        TxToggleToneButton.BackgroundColor = headerBackground;
        TxToggleToneButton.TextColor = buttonTextColor;

        TxSilenceButton = new Button { Text = "Silent TX" };
        TxSilenceButton.Clicked += OnTransmitSilenceClicked;
        TxSilenceButton.BackgroundColor = headerBackground;
        TxSilenceButton.TextColor = buttonTextColor;

        var txButtons = new Grid
        {
            RowDefinitions = Rows(GridLength.Auto, GridLength.Auto, GridLength.Auto),
            ColumnDefinitions = Columns(GridLength.Star, GridLength.Star),
            RowSpacing = 6,
            ColumnSpacing = 6
        };
        Grid.SetColumnSpan(TxAudioButton, 2);
        txButtons.Add(TxAudioButton, 0, 0);
        txButtons.Add(TxToneButton, 0, 1);
        txButtons.Add(TxToggleToneButton, 1, 1);
        Grid.SetColumnSpan(TxSilenceButton, 2);
        txButtons.Add(TxSilenceButton, 0, 2);

        TxAudioStatusLabel = new Label { Text = "U8 · 11520 Samples/s · Windows", FontSize = 11, TextColor = hintColor };

        var txPanel = new Border
        {
            IsVisible = false,
            Padding = 8,
            BackgroundColor = panelBackground,
            Stroke = new SolidColorBrush(strokeColor),
            Margin = new Thickness(0, 4, 0, 2),
            Content = new VerticalStackLayout
            {
                Spacing = 5,
                Children =
                {
                    new Label { Text = "TX Audio via CAT", FontAttributes = FontAttributes.Bold, TextColor = textColor },
                    inputRow,
                    monitorPanel,
                    gainRow,
                    filterRow,
                    pacerRow,
                    txButtons,
                    TxAudioStatusLabel
                }
            }
        };

        // Audio level
        AudioLevelToggleButton = new Button { Text = "▶", WidthRequest = 44 };
        AudioLevelToggleButton.Clicked += AudioLevel_Clicked;

        VolumeLabel = new Label { Text = "75 %", TextColor = textColor };
        VolumeSlider = new Slider { Minimum = 0, Maximum = 1, Value = 0.75 };
        VolumeSlider.ValueChanged += VolumeSlider_ValueChanged;

        InputGainLabel = new Label { Text = "100 %", TextColor = textColor };
        InputGainSlider = new Slider { Minimum = 0.25, Maximum = 1.5, Value = 1 };
        InputGainSlider.ValueChanged += InputGainSlider_ValueChanged;

        WaterfallFloorPicker = new Picker { WidthRequest = 95, SelectedIndex = 2 };
        WaterfallFloorPicker.SelectedIndexChanged += WaterfallDisplay_Changed;
        foreach (string floor in new[] { "-100 dB", "-95 dB", "-90 dB", "-85 dB", "-80 dB", "-75 dB" })
            WaterfallFloorPicker.Items.Add(floor);
        var floorRow = new Grid { ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto, GridLength.Auto), ColumnSpacing = 5 };
        floorRow.Add(new Label { Text = "Waterfall", FontAttributes = FontAttributes.Bold, TextColor = textColor, VerticalOptions = LayoutOptions.Center });
        floorRow.Add(new Label { Text = "Floor", TextColor = textColor, VerticalOptions = LayoutOptions.Center }, 1);
        floorRow.Add(WaterfallFloorPicker, 2);

        ClipStatusLabel = new Label { Text = " no data yet", FontAttributes = FontAttributes.Bold, TextColor = statusColor };
        var clipRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star) };
        clipRow.Add(new Label { Text = "Clipping:", FontAttributes = FontAttributes.Bold, TextColor = textColor });
        clipRow.Add(ClipStatusLabel, 1);
        var clipPanel = new Border
        {
            Padding = 7,
            BackgroundColor = Color.FromArgb("#E9EEF1"),
            Stroke = new SolidColorBrush(strokeColor),
            Content = clipRow
        };

        AudioLevelContent = new VerticalStackLayout
        {
            IsVisible = false,
            Padding = new Thickness(8, 5),
            Spacing = 5,
            Children =
            {
                new VerticalStackLayout { Spacing = 0, Children = { ValueRow("Audio Volume", VolumeLabel, textColor, 0), VolumeSlider } },
                new VerticalStackLayout { Spacing = 0, Children = { ValueRow("CAT Audio Gain", InputGainLabel, textColor, 0), InputGainSlider } },
                floorRow,
                clipPanel
            }
        };

        var audioLevelSection = Section(strokeColor, new VerticalStackLayout
        {
            Spacing = 0,
            Children = { SectionHeader("Audio Level", AudioLevelToggleButton, headerBackground), AudioLevelContent }
        });

        AnalyzerControlsPanel = new VerticalStackLayout
        {
            Spacing = 5,
            Children = { audioStreamSection, rxProcessingSection, outputRow, txPanel, audioLevelSection }
        };

        // Waterfall settings
        DisplaySettingsToggleButton = new Button { Text = "▶", WidthRequest = 44 };
        DisplaySettingsToggleButton.Clicked += DisplaySettings_Clicked;

        BandwidthLabel = new Label { Text = "4000 Hz", TextColor = textColor };
        BandwidthSlider = new Slider { Minimum = 300, Maximum = 4000, Value = 4000 };
        BandwidthSlider.ValueChanged += BandwidthSlider_ValueChanged;

        SmoothingLabel = new Label { Text = "65 %", TextColor = textColor };
        SmoothingSlider = new Slider { Minimum = 0, Maximum = 0.9, Value = 0.65 };
        SmoothingSlider.ValueChanged += SmoothingSlider_ValueChanged;

        WaterfallContrastLabel = new Label { Text = "55 dB", TextColor = textColor };
        WaterfallContrastSlider = new Slider { Minimum = 25, Maximum = 80, Value = 55 };
        WaterfallContrastSlider.ValueChanged += WaterfallDisplay_Changed;

        DisplaySettingsContent = new VerticalStackLayout
        {
            IsVisible = false,
            Padding = new Thickness(8, 5),
            Spacing = 5,
            Children =
            {
                ValueRow("Spectrum bandwidth", BandwidthLabel, textColor, 8),
                BandwidthSlider,
                new VerticalStackLayout { Spacing = 0, Children = { ValueRow("Spectrum smoothing", SmoothingLabel, textColor, 0), SmoothingSlider } },
                ValueRow("Waterfall contrast", WaterfallContrastLabel, textColor, 8),
                WaterfallContrastSlider
            }
        };

        var displaySettingsSection = Section(strokeColor, new VerticalStackLayout
        {
            Spacing = 0,
            Children = { SectionHeader("Waterfall Settings", DisplaySettingsToggleButton, headerBackground), DisplaySettingsContent }
        });

        // Displays
        DisplaysToggleButton = new Button { Text = "▼", WidthRequest = 44 };
        DisplaysToggleButton.Clicked += Displays_Clicked;

        SpectrumTitleLabel = new Label { Text = "Spectrum  0 … 4000 Hz", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, TextColor = textColor };
        PeakLabel = new Label { Text = "Peak: -", TextColor = statusColor };
        var spectrumTitleRow = new Grid { ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto), ColumnSpacing = 8, Margin = new Thickness(0, 3, 0, 0) };
        spectrumTitleRow.Add(SpectrumTitleLabel);
        spectrumTitleRow.Add(PeakLabel, 1);

        SpectrumView = new GraphicsView();
        var spectrumTap = new TapGestureRecognizer();
        spectrumTap.Tapped += SpectrumTapped;
        SpectrumView.GestureRecognizers.Add(spectrumTap);
        var spectrumPan = new PanGestureRecognizer();
        spectrumPan.PanUpdated += SpectrumPanUpdated;
        SpectrumView.GestureRecognizers.Add(spectrumPan);

        WaterfallView = new GraphicsView();
        var waterfallTap = new TapGestureRecognizer();
        waterfallTap.Tapped += WaterfallTapped;
        WaterfallView.GestureRecognizers.Add(waterfallTap);

        var plots = new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Border
                {
                    HeightRequest = 88,
                    BackgroundColor = plotBackground,
                    Stroke = new SolidColorBrush(plotStrokeColor),
                    Margin = new Thickness(0),
                    Content = SpectrumView
                },
                new Border
                {
                    HeightRequest = 220,
                    BackgroundColor = Color.FromArgb("#0D1317"),
                    Stroke = new SolidColorBrush(plotStrokeColor),
                    Margin = new Thickness(0),
                    Content = WaterfallView
                }
            }
        };

        TimeWindowPicker = new Picker { WidthRequest = 130 };
        TimeWindowPicker.SelectedIndexChanged += TimeWindowPicker_Changed;
        foreach (string window in new[] { "100 ms", "250 ms", "500 ms", "1000 ms", "2000 ms", "5000 ms" })
            TimeWindowPicker.Items.Add(window);
        var timeRow = new Grid { ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto), ColumnSpacing = 8, Margin = new Thickness(0, 2, 0, 0) };
        timeRow.Add(new Label { Text = "Time domain", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, TextColor = textColor });
        timeRow.Add(TimeWindowPicker, 1);

        TimeView = new GraphicsView();

        DisplaysContent = new VerticalStackLayout
        {
            IsVisible = true,
            Padding = new Thickness(8, 5),
            Spacing = 5,
            Children =
            {
                spectrumTitleRow,
                plots,
                timeRow,
                new Border
                {
                    HeightRequest = 88,
                    BackgroundColor = plotBackground,
                    Stroke = new SolidColorBrush(plotStrokeColor),
                    Content = TimeView
                }
            }
        };

        var displaysSection = Section(strokeColor, new VerticalStackLayout
        {
            Spacing = 0,
            Children = { SectionHeader("Waterfall", DisplaysToggleButton, headerBackground), DisplaysContent }
        });

        // Page
        var body = new Grid();
        body.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 12,
                Spacing = 5,
                Children = { AnalyzerControlsPanel, displaySettingsSection, displaysSection }
            }
        });

        var root = new Grid
        {
            RowDefinitions = Rows(GridLength.Auto, GridLength.Star, GridLength.Auto),
            RowSpacing = 0
        };
        root.Add(new FrequencyHeader(), 0, 0);
        root.Add(body, 0, 1);
        root.Add(new VersionStatusBar(), 0, 2);

        Content = root;
    }

    /// <summary>
    /// The string is stored in Value so the preset and width handlers can parse the bandwidth back;
    /// the shared group name set on the preset layout makes the four radios mutually exclusive.
    /// </summary>
    RadioButton BandpassPresetRadio(string hz, Color textColor)
    {
        var radio = new RadioButton { Content = $"{hz} Hz", Value = hz, FontSize = 12, TextColor = textColor };
        radio.CheckedChanged += BandpassPreset_Changed;
        SemanticProperties.SetDescription(radio, $"RX bandpass bandwidth {hz} Hz");
        return radio;
    }

    /// <summary>
    /// One definition per width, in argument order; Columns(Auto, Star) gives a sized column
    /// followed by one that fills the rest.
    /// </summary>
    static ColumnDefinitionCollection Columns(params GridLength[] widths) =>
        new(widths.Select(w => new ColumnDefinition(w)).ToArray());

    static RowDefinitionCollection Rows(params GridLength[] heights) =>
        new(heights.Select(h => new RowDefinition(h)).ToArray());

    /// <summary>
    /// Outer frame for a collapsible section: 1-unit stroke with no padding, so the header
    /// background reaches the border.
    /// </summary>
    static Border Section(Color strokeColor, View content) => new Border
    {
        Stroke = new SolidColorBrush(strokeColor),
        StrokeThickness = 1,
        Padding = 0,
        Margin = new Thickness(0, 3),
        Content = content
    };

    /// <summary>
    /// Inner framed block used inside a section's content, padded and filled with the panel
    /// background.
    /// </summary>
    static Border Panel(Color background, Color strokeColor, View content) => new Border
    {
        Padding = 8,
        BackgroundColor = background,
        Stroke = new SolidColorBrush(strokeColor),
        Margin = new Thickness(0, 2),
        Content = content
    };

    /// <summary>
    /// Title fills the star column and the toggle button sits in the auto column at the right.
    /// </summary>
    static Grid SectionHeader(string title, Button toggle, Color background)
    {
        var grid = new Grid
        {
            ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto),
            Padding = new Thickness(8, 5),
            BackgroundColor = background
        };
        grid.Add(new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold });
        grid.Add(toggle, 1);
        return grid;
    }

    /// <summary>
    /// Two rows: the title and value label share the first row, and the slider spans both columns
    /// in the second (column 0, row 1).
    /// </summary>
    static Grid LabeledSlider(string title, Label valueLabel, Slider slider, Color titleColor)
    {
        var grid = new Grid
        {
            RowDefinitions = Rows(GridLength.Auto, GridLength.Auto),
            ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto),
            RowSpacing = 2,
            Margin = new Thickness(0, 4)
        };
        grid.Add(new Label { Text = title, VerticalOptions = LayoutOptions.Center, TextColor = titleColor });
        grid.Add(valueLabel, 1);
        Grid.SetColumnSpan(slider, 2);
        grid.Add(slider, 0, 1);
        return grid;
    }

    /// <summary>
    /// Single-row title/value pair; the caller picks the gap between the bold title and the value
    /// label.
    /// </summary>
    static Grid ValueRow(string title, Label valueLabel, Color textColor, double columnSpacing)
    {
        var grid = new Grid { ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto), ColumnSpacing = columnSpacing };
        grid.Add(new Label { Text = title, FontAttributes = FontAttributes.Bold, TextColor = textColor });
        grid.Add(valueLabel, 1);
        return grid;
    }
}
