/*
 * Shows received audio and drives transmit audio for a radio page. A 20 ms consumer loop takes
 * audio bytes from the CAT audio stream and runs them through the bandpass, then noise reduction,
 * then playback. It also sends the raw, unfiltered bytes through a channel to a separate analyzer
 * loop. Analyzer frames are throttled onto the main thread to redraw the spectrum, waterfall and
 * time views. On transmit, TxPacerLoop fills chunks from silence, a test tone, or the shared
 * `_txQueue` (guarded by `_txQueueLock`) and writes them at 11,520 samples/s. StopTxPacerAsync
 * must cancel and await that loop before it clears the queue.
 */
using qrvCAT.Audio;
using qrvCAT.Radio;
using qrvCAT.Models;
using System;

namespace qrvCAT.Views;

public partial class AnalyzerPage : ContentPage
{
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

        // The token source is disposed only after the loop task has finished, so the loop never
        // sees a disposed token.
        _txPacerCts.Dispose();
        _txPacerCts = null;
        _txPacerTask = null;

        // The queue is cleared only after the pacer has stopped dequeuing, so leftover bytes from
        // this transmission cannot leak into the next one.
        lock (_txQueueLock)
            _txQueue.Clear();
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
        long chunkIndex = 0;

        // Each chunk paces itself against the cumulative sample count due by its own
        // timestamp, so the long-run rate is 11,520 Hz regardless of how accurately
        // the OS wakes us. Already-late chunks write immediately to catch up.
        while (!ct.IsCancellationRequested && _transport.IsTxAudioStreaming)
        {
            // The chunk size is re-read every chunk, so a picker change takes effect on the next
            // block; the floor of 1 keeps a zero size from stalling the schedule.
            var chunkSamples = Math.Max(1, _txChunkSamples);
            int filled;

            // Chunk n is due once n × chunkSamples samples' worth of time has passed. With 240
            // samples and a 10,000,000 Hz Stopwatch, chunk 1 is due at 208,333 ticks (20.8 ms) and
            // chunk 2 at 41.7 ms, so a chunk is written only after its own duration has elapsed.
            var dueTicks = (long)((double)((++chunkIndex) * chunkSamples) * System.Diagnostics.Stopwatch.Frequency / 11520.0);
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
                    var step = 2 * Math.PI * frequency / 11520.0;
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
                    // chunkIndex has already advanced, so a skipped slot still uses its time and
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
        var devices = await _audioOutput.GetDevicesAsync();
        OutputPicker.ItemsSource = devices.ToList();
        // An empty device list leaves the current selection as it was.
        if (devices.Count > 0)
            OutputPicker.SelectedIndex = 0;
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
                var mode = useUsbAudio ? TruSdxAudioMode.UsbAudio : TruSdxAudioMode.Speaker;
                await _catAudio.StartAsync(mode);
                StatusLabel.Text = $"LIVE · UA{(int)_catAudio.Mode} · U8 · {7825} Hz · FFT {_analyzer.FftSize}";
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

        // Any text other than "Voice" selects Stationary.
        _rxNoiseReduction.Mode = text == "Voice"
            ? RxNoiseReductionMode.Voice
            : RxNoiseReductionMode.Stationary;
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
        var high = Math.Min(3911, center + (bandwidth - halfLow));
        if (high <= low)
            high = Math.Min(3911, low + 1);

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
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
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
                    var samplesPerInterval = (int)Math.Ceiling(7825 * 80 / 1000.0);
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
            var queueMs = queued * 1000.0 / 11520.0;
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
                         $"{11520} Hz · LP {_wasapiTxInput.FilterCutoffHz / 1000.0:0.0} kHz";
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
                $"{mode} · {11520} S/s · " +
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
            5 => TxMaxQueuedSamples,
            _ => 1000
        };
        // Index 5 uses the value of TxMaxQueuedSamples as the window, and no selection falls back
        // to 1,000.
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
}
