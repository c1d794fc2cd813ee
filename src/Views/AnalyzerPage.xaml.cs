/*
 * Feeds the radio's received audio to a spectrum, time trace and waterfall, and to playback with
 * optional bandpass and noise reduction. It also queues microphone samples for the radio during
 * transmit. The constructor restores saved filter settings from Preferences, subscribes to
 * transport, radio and input events, and starts AudioConsumerLoopAsync and AnalyzerLoopAsync on
 * one shared cancellation token. Samples from either transmit input go into a lock-guarded byte
 * queue, and StartTxPacer runs TxPacerLoop on a fresh token. OnAppearing and OnDisappearing share
 * a revision counter, so device loading gives up if the page has gone or come back in the
 * meantime.
 */
using System.Threading.Channels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using qrvCAT.Analyzer;
using qrvCAT.Audio;
using qrvCAT.Controls;
using qrvCAT.Models;
using qrvCAT.Radio;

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
    private readonly SpectrumDrawable _spectrum = new() { SampleRate = 7825 };

    private readonly AnalyzerDrawable _time = new()
    {
        Mode = AnalyzerDisplayMode.Time,
        SampleRate = 7825,
        TimeWindowMs = 1000
    };

    private readonly WaterfallDrawable _waterfall = new() { SampleRate = 7825 };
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
        // is one.
        var items = await _audioInput.GetDevicesAsync();
        InputPicker.ItemsSource = items.ToList();
        if (items.Count > 0) InputPicker.SelectedIndex = 0;
        TxAudioButton.IsEnabled = _audioInput.IsAvailable;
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
        _txPacerTask = Task.Run(() => TxPacerLoop(_txPacerCts.Token));
    }
}
