/*
 * Streams microphone audio to the radio as unsigned 8-bit samples at 11520 per second. Capture
 * callbacks from the WASAPI TX input or the injected audio input push bytes into a bounded queue.
 * A background pacer loop drains that queue in fixed-size chunks on a stopwatch schedule and
 * writes each chunk through the CAT transport; in test modes it generates a tone or silence
 * instead of reading the queue. The start handlers reset the counters and start transport
 * streaming before the pacer and capture, and StopAllTxAsync tears these down in the reverse
 * order. A one-second dispatcher timer reads the shared counters to build the status line, and mic
 * monitoring and TX streaming are never started together from this page.
 */
using qrvCAT.Audio;
using qrvCAT.Radio;
using System.Diagnostics;

namespace qrvCAT.Views;

public partial class TxAudioPage : ContentPage
{
    private readonly IRadio _radio;
    private readonly RxAudioPlayback _rxPlayback;
    private readonly WindowsMicMonitor _micMonitor = new();
    private readonly WindowsWasapiTxInput _wasapiTxInput = new();
    private readonly IAudioInput _audioInput;
    private readonly ICatTransport _transport;
    /// <summary>
    /// Held around each WriteTxAudioAsync call in the pacer loop.
    /// </summary>
    private readonly SemaphoreSlim _txWriteLock = new(1, 1);
    /// <summary>
    /// Guards _txQueue, which capture callbacks fill, the pacer thread drains, and the diagnostics
    /// timer counts.
    /// </summary>
    private readonly object _txQueueLock = new();
    private readonly Queue<byte> _txQueue = new();
    private CancellationTokenSource? _txPacerCts;
    private Task? _txPacerTask;
    private IDispatcherTimer? _diagTimer;
    /// <summary>
    /// These counters are shared across threads and are mostly touched through Interlocked.
    /// ResetTxCounters zeroes them and UpdateDiagnostics reads them.
    /// </summary>
    private long _txSamplesSent;
    private long _txUnderruns;
    private long _txDropped;
    private long _txQueueInputSamples;
    private long _txInputCallbacks;
    private int _txPeak;
    /// <summary>
    /// Samples per pacer write, set by the pacer picker. The loop rereads it on each chunk, so a
    /// change applies to the next chunk.
    /// </summary>
    private int _txChunkSamples = 240;
    /// <summary>
    /// Test-mode flags and tone state are written by the UI handlers and read by the pacer loop.
    /// </summary>
    private bool _txTestTone;
    private bool _txToggleTone;
    private bool _txSilentTest;
    private double _txTonePhase;
    private long _txToneSamples;
    /// <summary>
    /// At 11520 samples/s this is about 434 ms of buffered audio. Bytes arriving beyond it are
    /// counted as dropped rather than queued.
    /// </summary>
    private const int TxMaxQueuedSamples = 5000;

    public TxAudioPage(IRadio radio, IAudioInput audioInput, ICatTransport transport, RxAudioPlayback rxPlayback)
    {
        InitializeComponent();
        _radio = radio;
        _audioInput = audioInput;
        _transport = transport;
        _rxPlayback = rxPlayback;

        // The explicit 4000 Hz cutoff matches the default selection at index 1.
        TxFilterPicker.ItemsSource = new List<string> { "3.0 kHz", "4.0 kHz", "5.2 kHz" };
        TxFilterPicker.SelectedIndex = 1;
        _wasapiTxInput.SetFilterCutoff(4000);
        TxPacerPicker.ItemsSource = new List<string>
        {
            $"60 Samples (~5 ms)",
            $"120 Samples (~10 ms)",
            "240 Samples (~21 ms)",
            "500 Samples (~43 ms)"
        };
        // Index 2 is 240 samples, the same as the field's initial value.
        TxPacerPicker.SelectedIndex = 2;
        // Both sources feed the same handler, so whichever one is capturing fills the queue.
        _wasapiTxInput.SamplesAvailable += OnSamplesAvailable;
        _audioInput.SamplesAvailable += OnSamplesAvailable;

        // The timer runs for the page's lifetime. UpdateDiagnostics returns early when the page is
        // not loaded.
        _diagTimer = Dispatcher.CreateTimer();
        _diagTimer.Interval = TimeSpan.FromSeconds(1);
        _diagTimer.Tick += (_, _) => UpdateDiagnostics();
        _diagTimer.Start();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var inputs = await _wasapiTxInput.GetDevicesAsync();
            InputPicker.ItemsSource = inputs.ToList();
            if (inputs.Count > 0) InputPicker.SelectedIndex = 0;
            // TX audio can only be started when the WASAPI input reports itself available.
            TxAudioButton.IsEnabled = _wasapiTxInput.IsAvailable;

            var monitorInputs = await _micMonitor.GetInputDevicesAsync();
            MonitorInputPicker.ItemsSource = monitorInputs.ToList();
            if (monitorInputs.Count > 0) MonitorInputPicker.SelectedIndex = 0;
            var monitorOutputs = await _micMonitor.GetOutputDevicesAsync();
            MonitorOutputPicker.ItemsSource = monitorOutputs.ToList();
            if (monitorOutputs.Count > 0) MonitorOutputPicker.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            TxAudioStatusLabel.Text = $"Audio devices unavailable: {ex.Message}";
            AudioTuningTrace.Log($"TxAudioPage appearance failed: {ex}");
        }
    }

    private async void RefreshInputs_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var inputs = await _wasapiTxInput.GetDevicesAsync();
            InputPicker.ItemsSource = inputs.ToList();
            if (inputs.Count > 0) InputPicker.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            TxAudioStatusLabel.Text = $"Audio devices unavailable: {ex.Message}";
        }
    }

    private async void MicMonitorButton_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (_micMonitor.IsRunning)
            {
                await _micMonitor.StopAsync();
                MicMonitorButton.Text = "Mic Monitor";
                MicMonitorStatusLabel.Text = "Monitor off";
                return;
            }

            // The monitor is refused while TX streams, and starting TX stops the monitor, so the
            // two never run together.
            if (_transport.IsTxAudioStreaming) throw new InvalidOperationException("Stop TX audio first.");
            if (MonitorInputPicker.SelectedIndex < 0 || MonitorOutputPicker.SelectedIndex < 0)
                throw new InvalidOperationException("Select input/output device.");
            // RX playback is suspended before the monitor opens its output device. The finally
            // block then recomputes the suspension from the monitor's actual state.
            await _rxPlayback.SetSuspendedAsync(this, true);
            await _micMonitor.StartAsync(MonitorInputPicker.SelectedIndex, MonitorOutputPicker.SelectedIndex);
            MicMonitorButton.Text = "Stop monitor";
            MicMonitorStatusLabel.Text = "WASAPI LIVE";
        }
        catch (Exception ex)
        {
            // Undoes a partial start. Its own errors are swallowed so the label shows the original
            // failure.
            try { await _micMonitor.StopAsync(); }
            catch { }
            MicMonitorStatusLabel.Text = $"Monitor error: {ex.Message}";
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }

    private void TxGainSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // The same gain goes to both capture sources, so it holds whichever one is delivering
        // samples.
        _wasapiTxInput.Gain = (float)e.NewValue;
        _audioInput.Gain = (float)e.NewValue;
        TxGainLabel.Text = $"{e.NewValue * 100:0} %";
    }

    private void TxFilterPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Any index other than 0 or 1, including -1 for no selection, maps to 5200 Hz.
        var cutoff = TxFilterPicker.SelectedIndex switch
        {
            0 => 3000,
            1 => 4000,
            _ => 5200
        };
        _wasapiTxInput.SetFilterCutoff(cutoff);
    }

    private void TxPacerPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // An unexpected index falls back to the default of 240.
        _txChunkSamples = TxPacerPicker.SelectedIndex switch
        {
            0 => 60,
            1 => 120,
            2 => 240,
            3 => 500,
            _ => 240
        };
    }

    /// <summary>
    /// Runs on the capture source's thread. Input is ignored unless the transport is streaming. The
    /// peak is the largest distance from the U8 midpoint 128 across the whole buffer, dropped bytes
    /// included; a sample of 200 gives 72. Each callback overwrites _txPeak rather than keeping a
    /// running maximum.
    /// </summary>
    private void OnSamplesAvailable(object? sender, byte[] samples)
    {
        if (!_transport.IsTxAudioStreaming || samples.Length == 0) return;
        Interlocked.Increment(ref _txInputCallbacks);
        var peak = 0;
        var accepted = 0;
        lock (_txQueueLock)
        {
            foreach (var sample in samples)
            {
                peak = Math.Max(peak, Math.Abs(sample - 128));
                if (_txQueue.Count < TxMaxQueuedSamples)
                {
                    _txQueue.Enqueue(sample);
                    accepted++;
                }
                else _txDropped++;
            }
        }
        Interlocked.Add(ref _txQueueInputSamples, accepted);
        Interlocked.Exchange(ref _txPeak, peak);
    }

    private void ResetTxCounters()
    {
        lock (_txQueueLock) _txQueue.Clear();
        Interlocked.Exchange(ref _txSamplesSent, 0);
        Interlocked.Exchange(ref _txUnderruns, 0);
        Interlocked.Exchange(ref _txDropped, 0);
        Interlocked.Exchange(ref _txPeak, 0);
        Interlocked.Exchange(ref _txQueueInputSamples, 0);
        Interlocked.Exchange(ref _txInputCallbacks, 0);
        _txTonePhase = 0;
        _txToneSamples = 0;
    }

    private void StartTxPacer()
    {
        // Only signals the previous loop; it is not awaited here.
        _txPacerCts?.Cancel();
        _txPacerCts = new CancellationTokenSource();
        var token = _txPacerCts.Token;
        _txPacerTask = Task.Run(() => TxPacerLoop(token));
    }

    /// <summary>
    /// Cancels the loop and waits for it, ignoring the cancellation that Task.Delay or WaitAsync
    /// throws. It then clears the queue so leftover samples are not sent on the next start.
    /// </summary>
    private async Task StopTxPacerAsync()
    {
        if (_txPacerCts is null) return;
        _txPacerCts.Cancel();
        try { if (_txPacerTask is not null) await _txPacerTask; }
        catch (OperationCanceledException) { }
        finally
        {
            // A loop that failed on a write still rethrows, but only after this cleanup, so the
            // caller's retry goes on to stop the transport.
            _txPacerCts.Dispose();
            _txPacerCts = null;
            _txPacerTask = null;
            lock (_txQueueLock) _txQueue.Clear();
        }
    }

    private async Task TxPacerLoop(CancellationToken ct)
    {
        // Each deadline is absolute from loop start: a chunk is due when the samples of all chunks
        // so far have had their time at 11520 per second, so sleep jitter does not pile up. With
        // 240 samples, chunk 1 is due at 20.8 ms and chunk 2 at 41.7 ms. A chunk-size change
        // applies from the next chunk on.
        var clock = Stopwatch.StartNew();
        long dueSamples = 0;
        while (!ct.IsCancellationRequested && _transport.IsTxAudioStreaming)
        {
            var chunkSamples = Math.Max(1, _txChunkSamples);
            var dueTicks = (long)((double)(dueSamples += chunkSamples)
                * Stopwatch.Frequency / WindowsWasapiTxInput.TxSampleRate);
            while (clock.ElapsedTicks < dueTicks)
            {
                var remainingMs = (dueTicks - clock.ElapsedTicks)
                    * 1000.0 / Stopwatch.Frequency;
                // With more than 2 ms left, the loop sleeps one millisecond short of the deadline;
                // 5.7 ms remaining gives a 4 ms delay. The last stretch is covered by yielding, so
                // the send is not late.
                if (remainingMs > 2)
                {
                    await Task.Delay(Math.Max(1, (int)remainingMs - 1), ct);
                    continue;
                }
                await Task.Yield();
            }

            var block = new byte[chunkSamples];
            int count = 0;
            if (_txSilentTest)
            {
                // 128 is the U8 midpoint, i.e. silence, so the reported peak is zero.
                Array.Fill(block, (byte)128);
                count = block.Length;
                Interlocked.Exchange(ref _txPeak, 0);
            }
            else if (_txTestTone)
            {
                for (var i = 0; i < block.Length; i++)
                {
                    var frequency = 700.0;
                    // In toggle mode half is 5760 samples, half a second. Whole half-seconds
                    // elapsed decide the pitch: samples 0–5759 use 700 Hz and 5760–11519 use 1000
                    // Hz. Phase carries across the switch, so the waveform stays continuous.
                    if (_txToggleTone)
                    {
                        var half = Math.Max(1, WindowsWasapiTxInput.TxSampleRate / 2);
                        frequency = _txToneSamples / half % 2 == 0 ? 700.0 : 1000.0;
                    }
                    // At 700 Hz the phase advances about 0.382 rad per sample. An amplitude of 32
                    // keeps bytes between 96 and 160, and wrapping at τ keeps the phase small.
                    var increment = Math.Tau * frequency / WindowsWasapiTxInput.TxSampleRate;
                    block[i] = (byte)Math.Clamp((int)Math.Round(128 + 32 * Math.Sin(_txTonePhase)), 0, 255);
                    _txTonePhase += increment;
                    if (_txTonePhase >= Math.Tau) _txTonePhase -= Math.Tau;
                    _txToneSamples++;
                }
                count = block.Length;
                // The fixed tone amplitude is reported as the peak, which the status shows as
                // about −12.0 dBFS (20·log10(32/127)).
                Interlocked.Exchange(ref _txPeak, 32);
            }
            else
            {
                lock (_txQueueLock)
                {
                    while (count < block.Length && _txQueue.Count > 0)
                        block[count++] = _txQueue.Dequeue();
                }
                // A short read counts as an underrun. An empty queue skips the write, but
                // dueSamples has already advanced, so the schedule does not wait for audio. A
                // partial block is trimmed to the bytes read.
                if (count < block.Length)
                {
                    Interlocked.Increment(ref _txUnderruns);
                    if (count == 0) continue;
                    Array.Resize(ref block, count);
                }
            }

            // Cancellation here surfaces as OperationCanceledException, which StopTxPacerAsync
            // absorbs.
            await _txWriteLock.WaitAsync(ct);
            try
            {
                await _transport.WriteTxAudioAsync(block, ct);
                // Counted only after the write returns without throwing.
                Interlocked.Add(ref _txSamplesSent, block.Length);
            }
            finally { _txWriteLock.Release(); }
        }
    }

    private async Task SyncPlaybackSuspensionAsync()
    {
        // Sets this page's RX playback suspension to match whether the monitor runs. It is called
        // from finally blocks, so the suspension is recomputed after every start or stop, whether
        // it succeeded or failed.
        try { await _rxPlayback.SetSuspendedAsync(this, _micMonitor.IsRunning); }
        catch (Exception ex) { TxAudioStatusLabel.Text = $"Audio output error: {ex.Message}"; }
    }

    private async Task StopAllTxAsync(string status)
    {
        // Capture stops first so no new bytes arrive. Its errors are swallowed so teardown
        // continues. Errors from the pacer or the transport propagate to the caller's catch.
        try { await _wasapiTxInput.StopAsync(); }
        catch { }
        try { await _audioInput.StopAsync(); }
        catch { }
        await StopTxPacerAsync();
        await _transport.StopTxAudioAsync();
        _txTestTone = _txToggleTone = _txSilentTest = false;
        TxAudioButton.Text = "Start TX Audio";
        TxToneButton.Text = "700 Hz";
        TxToggleToneButton.Text = "700/1000";
        TxSilenceButton.Text = "Silent TX";
        TxAudioStatusLabel.Text = status;
    }

    /// <summary>
    /// Acts as a toggle: a running stream of any kind, including a test, is stopped. Otherwise it
    /// checks the CAT connection and the input selection.
    /// </summary>
    private async void TxAudioButton_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (_transport.IsTxAudioStreaming)
            {
                await StopAllTxAsync("RX · TX audio stopped");
                return;
            }
            if (!_radio.IsConnected) throw new InvalidOperationException("Connect CAT first.");
            if (InputPicker.SelectedIndex < 0) throw new InvalidOperationException("Select an audio input.");
            if (_micMonitor.IsRunning) await _micMonitor.StopAsync();
            await _rxPlayback.SetSuspendedAsync(this, true);
            ResetTxCounters();
            _txTestTone = _txToggleTone = _txSilentTest = false;
            _wasapiTxInput.Gain = (float)TxGainSlider.Value;
            // Transport streaming must be on before the pacer starts, because the loop exits at
            // once otherwise, and OnSamplesAvailable discards input until streaming begins.
            await _transport.StartTxAudioAsync();
            StartTxPacer();
            // When the monitor reports an active input device id, TX captures from that device
            // instead of the picker's index.
            if (!string.IsNullOrWhiteSpace(_micMonitor.ActiveInputDeviceId))
                await _wasapiTxInput.StartByDeviceIdAsync(_micMonitor.ActiveInputDeviceId);
            else
                await _wasapiTxInput.StartAsync(InputPicker.SelectedIndex);
            TxAudioButton.Text = "Stop TX audio";
            TxAudioStatusLabel.Text = $"TX LIVE · {_wasapiTxInput.NativeEncoding} {_wasapiTxInput.NativeSampleRate} Hz → U8 · 11520 S/s";
        }
        catch (Exception ex)
        {
            // If teardown itself throws, the original error is still shown.
            try { await StopAllTxAsync($"TX audio error: {ex.Message}"); }
            catch { TxAudioStatusLabel.Text = $"TX audio error: {ex.Message}"; }
        }
        finally { await SyncPlaybackSuspensionAsync(); }
    }
    /// <summary>
    /// Each test button starts its own mode, but any of them stops whatever stream is running, live
    /// TX included.
    /// </summary>
    private async void TxToneButton_Clicked(object? sender, EventArgs e) => await StartTestAsync(false, false);
    private async void TxToggleToneButton_Clicked(object? sender, EventArgs e) => await StartTestAsync(true, false);
    private async void TxSilenceButton_Clicked(object? sender, EventArgs e) => await StartTestAsync(false, true);

    private async Task StartTestAsync(bool toggle, bool silent)
    {
        try
        {
            if (_transport.IsTxAudioStreaming)
            {
                await StopAllTxAsync("RX · test stopped");
                return;
            }
            if (!_radio.IsConnected) throw new InvalidOperationException("Connect CAT first.");
            if (_micMonitor.IsRunning) await _micMonitor.StopAsync();
            await _rxPlayback.SetSuspendedAsync(this, true);
            ResetTxCounters();
            // Silent mode clears the tone flag. The pacer also checks silence first.
            _txSilentTest = silent;
            _txTestTone = !silent;
            _txToggleTone = toggle;
            await _transport.StartTxAudioAsync();
            StartTxPacer();
            TxAudioButton.Text = "Stop TX audio";
            if (silent)
            {
                TxSilenceButton.Text = "Stop silent TX";
                TxAudioStatusLabel.Text = "TX SILENT · U8 0x80";
            }
            else if (toggle)
            {
                TxToggleToneButton.Text = "Stop toggle test";
                TxAudioStatusLabel.Text = "TX TEST · 700/1000 Hz · 500 ms";
            }
            else
            {
                TxToneButton.Text = "Stop test tone";
                TxAudioStatusLabel.Text = "TX TEST · 700 Hz";
            }
        }
        catch (Exception ex)
        {
            try { await StopAllTxAsync($"TX test error: {ex.Message}"); }
            catch { TxAudioStatusLabel.Text = $"TX test error: {ex.Message}"; }
        }
        finally { await SyncPlaybackSuspensionAsync(); }
    }

    private void UpdateDiagnostics()
    {
        // The timer keeps ticking while the page is hidden, so UI updates are skipped until it is
        // loaded with a handler.
        if (!IsLoaded || Handler is null) return;
        if (_micMonitor.IsRunning)
        {
            MicMonitorStatusLabel.Text = $"WASAPI LIVE · {_micMonitor.SampleRate} Hz · Peak {_micMonitor.PeakDbfs:0.0} dBFS · RMS {_micMonitor.RmsDbfs:0.0} dBFS";
        }
        if (!_transport.IsTxAudioStreaming) return;
        int queued;
        lock (_txQueueLock) queued = _txQueue.Count;
        // For example, 2400 queued bytes show as about 208 ms.
        var queueMs = queued * 1000.0 / WindowsWasapiTxInput.TxSampleRate;
        // CompareExchange with equal values acts as an atomic read.
        var peak = Interlocked.CompareExchange(ref _txPeak, 0, 0);
        // The level is relative to the largest U8 deviation of 127, so a peak of 64 shows as −6.0
        // dBFS. Zero maps to −99 because the log of zero is undefined.
        var peakDb = peak > 0 ? 20 * Math.Log10(peak / 127.0) : -99;
        var txMode = _txSilentTest ? "TX SILENT 0x80"
            : _txToggleTone ? "TX TEST 700/1000 Hz"
            : _txTestTone ? "TX TEST 700 Hz" : "TX LIVE";
        var captureInfo = string.Empty;
        // Capture and pipeline details apply only to live microphone TX while the WASAPI input is
        // capturing.
        if (!_txTestTone && !_txSilentTest && _wasapiTxInput.IsCapturing)
        {
            captureInfo =
                $" · MicPk {_wasapiTxInput.CapturePeakDbfs:0.0} dBFS" +
                $" · MicRMS {_wasapiTxInput.CaptureRmsDbfs:0.0} dBFS" +
                $" · PCM {_wasapiTxInput.CaptureMinPcm16}/{_wasapiTxInput.CaptureMaxPcm16}" +
                $" · TXPeak {_wasapiTxInput.TxPeakDbfs:0.0} dBFS" +
                $" · Clip {_wasapiTxInput.ClipCount}" +
                $" · LP {_wasapiTxInput.FilterCutoffHz / 1000.0:0.0} kHz";
        }
        var txPipeline = string.Empty;
        if (!_txTestTone && !_txSilentTest && _wasapiTxInput.IsCapturing)
        {
            txPipeline =
                $" · Pacer {_txChunkSamples}" +
                $" · CB {_wasapiTxInput.CallbackCount}" +
                $" · In {_wasapiTxInput.InputFrames:N0}" +
                $" · Res {_wasapiTxInput.OutputSamples:N0}" +
                $" · QIn {Interlocked.Read(ref _txQueueInputSamples):N0}" +
                $" · CAT {Interlocked.Read(ref _txSamplesSent):N0}";
        }
        TxAudioStatusLabel.Text = $"{txMode} · 11520 S/s · Queue {queueMs:0} ms · Underrun {_txUnderruns} · Drop {_txDropped} · Peak {peakDb:0.0} dBFS{captureInfo}{txPipeline}";
    }
}
