/*
 * Builds the radio's audio analysis page entirely in code and keeps it in step with the shared
 * connection, audio stream, settings and transmit services. The constructor builds the controls,
 * seeds the pickers and subscribes to shared change events. Those events, plus appearing and size
 * changes, lead to ApplyStreamState, the one place that copies service state into labels, sliders
 * and plot redraws. User gestures flow the other way: handlers write to the shared services or
 * queue bandpass updates. Nearly every handler first returns when IsBackgrounded is set, so a
 * hidden page neither reads nor changes shared state.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using qrvCAT.Controls;
using qrvCAT.Services;

namespace qrvCAT.Views;

public partial class AnalyzerPage : ContentPage
{
    /// <summary>
    /// Read by most handlers and by ApplyStreamState: while true, control events are not sent back
    /// to the services, and slider values are not overwritten from service state.
    /// </summary>
    bool updating;

    /// <summary>
    /// Builds the controls and seeds the pickers before subscribing to the services, then runs
    /// ApplyStreamState once so the first frame already reflects current state.
    /// </summary>
    public AnalyzerPage()
    {
        InitializeComponent();

        // Index 2 selects "2048" from the FFT item list; the selection event then reaches
        // FftPicker_Changed, which applies 2048 unless updating or IsBackgrounded blocks it.
        FftPicker.SelectedIndex = 2;

        TxFilterPicker.ItemsSource = TxPipelineEngine.FilterModeChoices;
        TxFilterPicker.SelectedItem = TxPipelineEngine.DefaultFilterModeId;

        TxPacerPicker.ItemsSource = TxPipelineEngine.PacerModeChoices;
        TxPacerPicker.SelectedItem = TxPipelineEngine.DefaultPacerModeId;

        ApplyStreamState();

        // Shared singletons raise these events; the page stays subscribed for its lifetime, and
        // each handler checks IsBackgrounded itself.
        RigConnection.Shared.Changed += OnConnectionChanged;
        AudioStreamService.Shared.StateChanged += OnAudioChanged;
        AudioStreamService.Shared.DiagnosticsChanged += OnAudioChanged;
        AudioStreamService.Shared.HistoryChanged += OnHistoryChanged;
        UsAudioSettings.Shared.Changed += OnAudioSettingsChanged;

        // Keeps the delegate attached to SizeChanged in a field, so the same instance stays
        // referenced by the page.
        sizeChanged = OnSizeChanged;
        SizeChanged += sizeChanged;
    }

    EventHandler? sizeChanged;

    /// <summary>
    /// Order matters: the edge commit runs first, transmit and WASAPI devices are stopped before
    /// the device lists are rebuilt, and the UI is refreshed last from the resulting state.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        TriggerEdgeCommit();
        StopTxPipeline();
        StopWasapiDevices();
        RefreshTxOutputs();
        RefreshTxInputs();
        ApplyStreamState();
    }

    /// <summary>
    /// Stops local devices and the transmit pipeline before the base call, so nothing keeps playing
    /// or sending once the page is hidden.
    /// </summary>
    protected override void OnDisappearing()
    {
        StopWasapiDevices();
        StopTxPipeline();
        base.OnDisappearing();
    }

    /// <summary>
    /// The event may come from any thread, so the whole refresh is posted to the main thread; it
    /// also stops transmit because the connection underneath it changed.
    /// </summary>
    void OnConnectionChanged(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            TriggerEdgeCommit();
            StopTxPipeline();
            RefreshTxOutputs();
            RefreshTxInputs();
            ApplyStreamState();
        });
    }

    /// <summary>
    /// Shared by StateChanged and DiagnosticsChanged; both only need a UI refresh, posted to the
    /// main thread.
    /// </summary>
    void OnAudioChanged(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        MainThread.BeginInvokeOnMainThread(ApplyStreamState);
    }

    void OnSizeChanged(object? sender, EventArgs e) => TriggerEdgeCommit();

    /// <summary>
    /// Asks the audio service to evaluate a snapshot of the three plot views, then uses the result
    /// for the stream button. After that it rewrites every label from service and settings state
    /// and ends by pushing bandpass and RX processing settings. Slider values are left alone while
    /// updating is set, so a user drag is not fought.
    /// </summary>
    void ApplyStreamState()
    {
        if (IsBackgrounded) return;
        var result = AudioStreamService.Shared.HandleEdgeTransition(
            AudioEdgeSnapshot.Capture(SpectrumView, WaterfallView, TimeView));
        bool running = result.StreamRunning;

        StreamButton.Text = running ? "Stop Audio Stream" : "Start Audio Stream";
        StreamButton.IsEnabled = result.ButtonEnabled;
        AudioStreamToggleButton.IsEnabled = result.ButtonEnabled;
        // A running stream forces the stream section open, but it is never collapsed from here;
        // only the toggle button closes it.
        if (running) AudioStreamContent.IsVisible = true;

        var s = AudioStreamService.Shared;
        // Setting SelectedItem raises FftPicker_Changed; that handler applies the same size again
        // unless updating is set.
        FftPicker.SelectedItem = s.FftSize.ToString(CultureInfo.InvariantCulture);

        // Three states: "off" when nothing is received; otherwise the label depends on whether the
        // stream rate equals the transmit engine's default sample rate.
        string audioState = !s.IsReceiving ? "off" :
                            s.SampleRate == TxPipelineEngine.DefaultSampleRate ? "preserved / orig" : "resampled / orig";
        AudioLevelToggleButton.Text = AudioLevelContent.IsVisible ? "▼" : "▶";
        // Percent text from a 0..1 setting, e.g. Volume 0.75 → Math.Round(75.0) → "75 %";
        // InputGain 1.5 gives "150 %".
        VolumeLabel.Text = $"{(int)System.Math.Round(UsAudioSettings.Shared.Volume * 100)} %";
        if (!updating) VolumeSlider.Value = UsAudioSettings.Shared.Volume;
        InputGainLabel.Text = $"{(int)System.Math.Round(UsAudioSettings.Shared.InputGain * 100)} %";
        if (!updating) InputGainSlider.Value = UsAudioSettings.Shared.InputGain;
        // Finds the current floor in the option table, so the picker shows the persisted floor
        // rather than its initial index.
        WaterfallFloorPicker.SelectedIndex = WaterfallDisplayRange.IndexOf(WaterfallDisplayRange.CurrentFloorDbX10);
        ClipStatusLabel.Text = UsAudioSettings.Shared.ClippingHeld ? "⚠ CLIPPING" : "ok";
        ClipStatusLabel.TextColor = UsAudioSettings.Shared.ClippingHeld ? Color.FromArgb("#B91C1C") : Color.FromArgb("#31414C");

        DisplaySettingsToggleButton.Text = DisplaySettingsContent.IsVisible ? "▼" : "▶";
        BandwidthLabel.Text = $"{s.SpectrumBandwidthHz} Hz";
        if (!updating) BandwidthSlider.Value = s.SpectrumBandwidthHz;
        SmoothingLabel.Text = $"{(int)System.Math.Round(s.SpectrumSmoothing * 100)} %";
        if (!updating) SmoothingSlider.Value = s.SpectrumSmoothing;
        WaterfallContrastLabel.Text = $"{s.WaterfallContrastDb} dB";
        if (!updating) WaterfallContrastSlider.Value = s.WaterfallContrastDb;

        DisplaysToggleButton.Text = DisplaysContent.IsVisible ? "▼" : "▶";

        double bandwidth = s.SpectrumBandwidthHz;
        SpectrumTitleLabel.Text = $"Spectrum  0 … {bandwidth:0} Hz";

        // When the plot section is open the control sections above it are hidden, and the
        // waterfall is redrawn only when visible; spectrum and time views are always invalidated.
        bool displaysVisible = DisplaysContent.IsVisible;

        AnalyzerControlsPanel.IsVisible = !displaysVisible;
        SpectrumView.Invalidate();
        if (displaysVisible) WaterfallView.Invalidate();
        TimeView.Invalidate();

        string status = BuildAnalyzerStatusMessage();
        StatusLabel.Text = status;
        AudioDiagnosticsLabel.Text = $"US: {audioState} · {s.BytesPerSecond} B/s · Buffer {s.BufferFillPercent} % · Min/Max {s.RecentMinimum}/{s.RecentMaximum} · Samples {s.SampleCount}";
        MicMonitorButton.Text = WasapiAudioDeviceService.Shared.LocalMonitorEnabled ? "Monitor On" : "Mic Monitor";
        MicMonitorStatusLabel.Text = WasapiAudioDeviceService.Shared.LocalMonitorEnabled ? "WASAPI monitor on" : "WASAPI monitor off";

        ApplyBandpassSettings();
        ApplyRxProcessingSettings();
    }

    /// <summary>
    /// Checks run in priority order and the first match wins: busy CAT, no connection, radio
    /// without stream support, a non-empty service error, stream not started, then receiving, else
    /// a waiting message.
    /// </summary>
    string BuildAnalyzerStatusMessage()
    {
        var radio = RigConnection.Shared;
        var s = AudioStreamService.Shared;

        if (radio.IsBusy)
            return "Waiting for CAT response…";

        if (!radio.IsConnected)
            return "Connect the radio, then start the audio stream.";

        if (!radio.SupportsAudioStream)
            return radio.Info.Capabilities.AudioStreamStatus;

        if (s.LastError is { Length: > 0 } err)
            return err;

        if (!radio.IsStreamRunning)
            return "Start the audio stream to see frequency content.";

        if (s.IsReceiving)
            return $"Receiving U8 audio at {s.Peak} Hz · 0 … 4000 Hz";

        return "Waiting for audio data…";
    }

    /// <summary>
    /// Commas are removed before parsing, so "4,096" would parse as 4096; NumberStyles.Integer also
    /// accepts surrounding whitespace.
    /// </summary>
    void FftPicker_Changed(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        if (!updating && FftPicker.SelectedItem is string text &&
            int.TryParse(text.Replace(",", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int size))
            AudioStreamService.Shared.ApplyFftSize(size);
    }

    /// <summary>
    /// The edge commit runs before the visibility flip, so it sees the layout as it was before the
    /// section toggles.
    /// </summary>
    void AudioStream_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TriggerEdgeCommit();
        AudioStreamContent.IsVisible = !AudioStreamContent.IsVisible;
        AudioStreamToggleButton.Text = AudioStreamContent.IsVisible ? "▼" : "▶";
    }

    /// <summary>
    /// Sends the checkbox state to the radio as "ON" or "OFF"; the returned task is not awaited, so
    /// the handler returns at once.
    /// </summary>
    void BandpassEnabled_Changed(object? sender, CheckedChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        bool enabled = e.Value;
        _ = RigConnection.Shared.SetRxAudioBPFStateAsync(enabled ? "ON" : "OFF");
    }

    void BandpassControl_Changed(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        QueueBandpassUpdate();
    }

    /// <summary>
    /// Unchecking the previous radio in the group also raises this event, so only the newly checked
    /// button (e.Value true) is handled. The preset text is parsed as the width in hertz. The
    /// center is recomputed from the tap cursor, or the current center if no cursor exists, so the
    /// filter stays around the same frequency. When CenterForCursor returns null the filter is left
    /// as is, but an update is still queued.
    /// </summary>
    void BandpassPreset_Changed(object? sender, CheckedChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating || !e.Value) return;
        if (sender is not RadioButton radio || radio.Value is not string text)
            return;

        double size = Convert.ToDouble(text, CultureInfo.InvariantCulture);
        double cursor = AudioStreamService.Shared.BandpassCursorHz ?? AudioStreamService.Shared.Bandpass.Center;
        var center = BandpassFilter.CenterForCursor(cursor, size, BandpassFilter.Shared.CenterStepHz);
        if (center != null)
        {
            BandpassFilter.Shared.Center = center.Value;
            BandpassFilter.Shared.Size = SnapBandpassWidth(size);
            SyncFilterControls();
        }
        QueueBandpassUpdate();
    }

    /// <summary>
    /// Taps outside a resolvable position yield null and are ignored; otherwise the tap x-position
    /// is converted to hertz over the displayed spectrum bandwidth.
    /// </summary>
    void SpectrumTapped(object? sender, TappedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (e.GetPosition(SpectrumView) is not Point point) return;

        double cursor = XToFrequency(SpectrumView, point.X, AudioStreamService.Shared.SpectrumBandwidthHz);
        ApplyBandpassCursor(cursor);
    }

    /// <summary>
    /// Dragging is only honored while no stream is running or receiving, and only for an enabled
    /// filter with a known size and center.
    /// </summary>
    void SpectrumPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (RigConnection.Shared.IsStreamRunning || AudioStreamService.Shared.IsReceiving) return;
        if (!BandpassFilter.Shared.Enabled || BandpassFilter.Shared.Size == null || BandpassFilter.Shared.Center == null) return;

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                // Remembers the center at drag start so each Running update is relative to that,
                // not to the previous step.
                bandpassDragCenterStart = BandpassFilter.Shared.Center;
                break;
            case GestureStatus.Running:
                if (bandpassDragCenterStart == null) return;
                // TotalX is the drag distance since the start, scaled by hertz per pixel; e.g.
                // start 600 Hz, view 400 px wide, 4000 Hz shown, drag 50 px → 600 + 50/400*4000 =
                // 1100 Hz. Math.Max(1, …) keeps a zero or negative width from dividing by zero.
                double newHz = bandpassDragCenterStart.Value + e.TotalX / Math.Max(1, SpectrumView.Width) * AudioStreamService.Shared.SpectrumBandwidthHz;
                ApplyBandpassCursor(newHz);
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                bandpassDragCenterStart = null;
                return;
        }
    }

    void WaterfallTapped(object? sender, TappedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (e.GetPosition(WaterfallView) is not Point point) return;

        double cursor = XToFrequency(WaterfallView, point.X, AudioStreamService.Shared.SpectrumBandwidthHz);
        ApplyBandpassCursor(cursor);
    }

    /// <summary>
    /// Like the preset handler, but it stores the raw parsed width without SnapBandpassWidth, sets
    /// size before center, and does not filter out unchecked events.
    /// </summary>
    void BandpassInWidth_Changed(object? sender, CheckedChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        if (sender is not RadioButton radio || radio.Value is not string text)
            return;

        double size = Convert.ToDouble(text, CultureInfo.InvariantCulture);
        var center = BandpassFilter.CenterForCursor(AudioStreamService.Shared.BandpassCursorHz ?? AudioStreamService.Shared.Bandpass.Center, size, BandpassFilter.Shared.CenterStepHz);
        if (center != null)
        {
            BandpassFilter.Shared.Size = size;
            BandpassFilter.Shared.Center = center.Value;
            SyncFilterControls();
        }
        QueueBandpassUpdate();
    }

    /// <summary>
    /// Each noise-reduction handler sends all three settings, replacing only the changed one with
    /// current service values.
    /// </summary>
    void NoiseReductionEnabled_Changed(object? sender, CheckedChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        var s = AudioStreamService.Shared;
        s.ApplyRxProcessingSettings(e.Value, s.NoiseReductionMode, s.NoiseReductionStrength);
    }

    void NoiseReductionMode_Changed(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        // Index 0 is "CW" and 1 is "Voice"; no selection (-1) passes null as the mode.
        string? mode = NoiseReductionModePicker.SelectedIndex switch
        {
            0 => "CW",
            1 => "Voice",
            _ => null
        };
        var s = AudioStreamService.Shared;
        s.ApplyRxProcessingSettings(s.NoiseReductionEnabled, mode, s.NoiseReductionStrength);
    }

    void NoiseReductionStrength_Changed(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        var s = AudioStreamService.Shared;
        // Slider values are rounded to whole percent, e.g. 45.6 → 46.
        s.ApplyRxProcessingSettings(s.NoiseReductionEnabled, s.NoiseReductionMode, (int)Math.Round(e.NewValue));
    }

    void PlaybackCheckBox_Changed(object? sender, CheckedChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        _ = RigConnection.Shared.SetUSAudioOutAsync(e.Value);
    }

    /// <summary>
    /// Clamped to 0.05..1.0 to match the slider range; the value is both stored in settings and
    /// applied live to the transmit engine. The label check guards against the handler running
    /// before TxGainLabel is created.
    /// </summary>
    void TxGainSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;

        double gain = Math.Clamp(e.NewValue, 0.05, 1.0);
        UsAudioSettings.Shared.TxDriveLevel = gain;

        if (TxGainLabel != null)
            TxGainLabel.Text = $"{(int)System.Math.Round(gain * 100)} %";

        TxPipelineEngine.Shared.SetDriveLevel(gain);
    }

    /// <summary>
    /// The engine normalizes the picked item, so an unknown or null selection becomes an id the
    /// engine accepts.
    /// </summary>
    void TxFilterPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TxPipelineEngine.Shared.FilterMode = TxPipelineEngine.Shared.NormalizeFilterModeId(TxFilterPicker.SelectedItem);
    }

    void TxPacerPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TxPipelineEngine.Shared.PacerMode = TxPipelineEngine.Shared.NormalizePacerModeId(TxPacerPicker.SelectedItem);
    }

    /// <summary>
    /// "250 ms" becomes "250 " after removing "ms"; the trailing space is accepted by
    /// NumberStyles.Integer, giving 250.
    /// </summary>
    void TimeWindowPicker_Changed(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        if (!updating && TimeWindowPicker.SelectedItem is string text &&
            int.TryParse(text.Replace("ms", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int size))
            AudioStreamService.Shared.SetTimeWindowMs(size);
    }

    void BandwidthSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        AudioStreamService.Shared.SpectrumBandwidthHz = (int)Math.Round(e.NewValue);
    }

    void SmoothingSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        AudioStreamService.Shared.SpectrumSmoothing = e.NewValue;
    }

    void WaterfallContrastSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        AudioStreamService.Shared.WaterfallContrastDb = (int)Math.Round(e.NewValue);
    }

    /// <summary>
    /// A negative index means no selection and is ignored. The chosen option is applied to the live
    /// display range and also written to settings and saved to file, so it persists.
    /// </summary>
    void WaterfallFloorPicker_Changed(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        if (updating) return;
        if (WaterfallFloorPicker.SelectedIndex < 0) return;

        int value = WaterfallDisplayRange.OptionsDbX10[WaterfallFloorPicker.SelectedIndex];
        WaterfallDisplayRange.CurrentFloorDbX10 = value;

        UsAudioSettings.Shared.WaterfallFloorDbX10 = value;
        UsAudioSettings.Shared.SaveToFile();
    }

    void VolumeSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        // Clamped to 0..1, matching the slider. The input gain below is clamped to 0..1.5,
        // although its slider starts at 0.25.
        UsAudioSettings.Shared.Volume = Math.Clamp(e.NewValue, 0.0, 1.0);
    }

    void InputGainSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (IsBackgrounded) return;
        UsAudioSettings.Shared.InputGain = Math.Clamp(e.NewValue, 0.0, 1.5);
    }

    void AudioLevel_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TriggerEdgeCommit();
        AudioLevelContent.IsVisible = !AudioLevelContent.IsVisible;
        AudioLevelToggleButton.Text = AudioLevelContent.IsVisible ? "▼" : "▶";
    }

    void DisplaySettings_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TriggerEdgeCommit();
        DisplaySettingsContent.IsVisible = !DisplaySettingsContent.IsVisible;
        DisplaySettingsToggleButton.Text = DisplaySettingsContent.IsVisible ? "▼" : "▶";
    }

    void RxProcessing_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TriggerEdgeCommit();
        RxProcessingContent.IsVisible = !RxProcessingContent.IsVisible;
        RxProcessingToggleButton.Text = RxProcessingContent.IsVisible ? "▼" : "▶";
    }

    void RefreshOutputs_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        RefreshTxOutputs();
    }

    void RefreshInputs_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        RefreshTxInputs();
    }

    /// <summary>
    /// Forces silent test mode so the toggle sends microphone audio rather than a tone.
    /// </summary>
    void TxAudioButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TxPipelineEngine.Shared.TxTestSignalMode = TxPipelineEngine.TxTestModeSilent;
        _ = ToggleTxAudioAsync();
    }

    /// <summary>
    /// The test mode is written before the running check, so the check reads the mode just chosen;
    /// the same button then either stops the pipeline or starts it.
    /// </summary>
    void TxToneButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TxPipelineEngine.Shared.TxTestSignalMode = TxPipelineEngine.TxTestMode700;
        var s = TxPipelineEngine.Shared;
        bool running = s.IsRunning && s.TxTestSignalMode != TxPipelineEngine.TxTestModeSilent;
        if (running) StopTxPipeline(); else _ = StartTxPipelineAsync();
    }

    void TxToggleToneButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TxPipelineEngine.Shared.TxTestSignalMode = TxPipelineEngine.TxTestMode700_1000;
        var s = TxPipelineEngine.Shared;
        bool running = s.IsRunning && s.TxTestSignalMode != TxPipelineEngine.TxTestModeSilent;
        if (running) StopTxPipeline(); else _ = StartTxPipelineAsync();
    }

    /// <summary>
    /// Unlike the other transmit buttons this one only starts the pipeline and never stops it.
    /// </summary>
    void TxSilenceButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        TxPipelineEngine.Shared.TxTestSignalMode = TxPipelineEngine.TxTestModeSilent;
        _ = StartTxPipelineAsync();
    }

    /// <summary>
    /// Flips the local monitor. On failure the service's status message is shown under the transmit
    /// panel; the refresh afterward updates the button text either way.
    /// </summary>
    void MicMonitorButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        bool enabled = !WasapiAudioDeviceService.Shared.LocalMonitorEnabled;
        bool ok = WasapiAudioDeviceService.Shared.SetLocalMonitorEnabled(enabled);
        if (!ok)
            TxAudioStatusLabel.Text = WasapiAudioDeviceService.Shared.StatusMessage;
        ApplyStreamState();
    }

    /// <summary>
    /// Stopping goes through the audio service, while starting is a CAT request through the rig
    /// connection whose task is not awaited.
    /// </summary>
    void StreamButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBackgrounded) return;
        if (AudioStreamService.Shared.IsRunning)
            AudioStreamService.Shared.Stop();
        else
            _ = RigConnection.Shared.StartStreamAsync();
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
        TxAudioButton.Clicked += TxAudioButton_Clicked;
        TxAudioButton.BackgroundColor = Color.FromArgb("#DCE7ED");
        TxAudioButton.TextColor = buttonTextColor;

        TxToneButton = new Button { Text = "700 Hz" };
        TxToneButton.Clicked += TxToneButton_Clicked;
        TxToneButton.BackgroundColor = headerBackground;
        TxToneButton.TextColor = buttonTextColor;

        TxToggleToneButton = new Button { Text = "700/1000" };
        TxToggleToneButton.Clicked += TxToggleToneButton_Clicked;
        TxToggleToneButton.BackgroundColor = headerBackground;
        TxToggleToneButton.TextColor = buttonTextColor;

        TxSilenceButton = new Button { Text = "Silent TX" };
        TxSilenceButton.Clicked += TxSilenceButton_Clicked;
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
