using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using System.Linq;
using System;
using qrvCAT.Radio;
using qrvCAT.Services;
using qrvCAT.Audio;
using qrvCAT.Logbook;

namespace qrvCAT.Views;

public partial class SettingsPage : ContentPage
{
    private readonly ICatTransport _transport;
    private readonly IAudioOutput _audioOutput;
    private readonly RxAudioPlayback _rxPlayback;
    private const string AudioOutputKey = "AudioOutputDeviceIndex";
    private const string AudioOutputEnabledKey = "AudioOutputEnabled";
    private const string HardwareKey = "RadioHardware";
    private const string BandStartKey = "BandStartFrequency";
    private const string SidetoneFrequencyKey = "SidetoneFrequencyHz";
    private const string AudioAutoStartKey = "AudioAutoStart";
    private const string RadioSpeakerUsbAudioKey = "RadioSpeakerUsbAudio";
    private bool _deviceListsLoaded;
    private bool _loadingControls = true;
    private readonly LogbookStore _logbookStore;
    private bool _logbookBusy;

    public SettingsPage(ICatTransport transport, IAudioOutput audioOutput, LogbookStore logbookStore, RxAudioPlayback rxPlayback)
    {
        InitializeComponent();
        FirmwarePicker.SelectedIndex = 0;
        _transport = transport;
        _audioOutput = audioOutput;
        _rxPlayback = rxPlayback;
        _logbookStore = logbookStore;

        bool audioOutputEnabled = Preferences.Default.Get(AudioOutputEnabledKey, true);
        AudioOutputEnabledCheckBox.IsChecked = audioOutputEnabled;
        AudioAutoStartSwitch.IsToggled = Preferences.Default.Get(AudioAutoStartKey, false);
        RadioSpeakerUsbAudioSwitch.IsToggled = Preferences.Default.Get(RadioSpeakerUsbAudioKey, false);
        string savedHw = Preferences.Default.Get(HardwareKey, "Lo");
        HardwarePicker.SelectedIndex = savedHw == "Hi" ? 1 : savedHw == "Classic" ? 2 : 0;
        string savedBandStart = Preferences.Default.Get(BandStartKey, "QRP CW");
        BandStartPicker.SelectedIndex = savedBandStart == "QRP SSB" ? 1 : 0;
        int sidetoneHz = Math.Clamp(Preferences.Default.Get(SidetoneFrequencyKey, 600), 300, 1000);
        SidetoneFrequencySlider.Value = sidetoneHz;
        SidetoneFrequencyLabel.Text = $"{sidetoneHz} Hz";
#if ANDROID
        AndroidUsbDiagnosticsSection.IsVisible = true;
#else
        AndroidUsbDiagnosticsSection.IsEnabled = false;
        AndroidUsbDiagnosticsSection.Opacity = 0.42;
        UsbDiagnosticsEditor.Text = "Android USB diagnostics are available on Android only.";
#endif

        int savedBaud = Preferences.Default.Get("CatBaud", 115200);

        BaudPicker.SelectedIndex = savedBaud == 38400 ? 0 : 1;
        _loadingControls = false;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // The log is independent of USB permission and is always current.
            await RefreshLogbookAsync();

            // Device lists require USB permission. Permission can be delayed
            // after an update or after opening Settings before the transport is
            // preconfigured; missing devices must therefore be refreshable later.
            if (_deviceListsLoaded)
                return;

            await RefreshPortsAsync();
            await RefreshAudioOutputsAsync();
            _deviceListsLoaded = true;
        }
        catch (Exception ex)
        {
            _deviceListsLoaded = false;
            CatInfoLabel.Text = "Device refresh failed: " + ex.Message;
            AudioTuningTrace.Log($"SettingsPage appearance failed: {ex}");
        }
    }

    private async void About_Clicked(object sender, EventArgs e)
    {
        if (!AboutButton.IsEnabled)
            return;

        AboutButton.IsEnabled = false;
        try
        {
            await Shell.Current.GoToAsync("AboutPage");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("About", ex.Message, "OK");
        }
        finally
        {
            AboutButton.IsEnabled = true;
        }
    }

    private async Task RefreshPortsAsync()
    {
        string savedPort = Preferences.Default.Get("CatPort", "");

        var ports = await Task.Run(async () =>
            await _transport.GetPortsAsync());

        PortPicker.ItemsSource = ports.ToList();

        int savedIndex = ports.ToList().FindIndex(x =>
            x == savedPort ||
            x.StartsWith(savedPort + " ", StringComparison.OrdinalIgnoreCase));

        if (savedIndex >= 0)
            PortPicker.SelectedIndex = savedIndex;
        else if (ports.Count > 0)
            PortPicker.SelectedIndex = 0;

        CatInfoLabel.Text = ports.Count == 0
            ? "No CAT/USB device found."
            : $"{ports.Count} device(s) found.";
    }







    private async void RefreshPorts_Clicked(object sender, EventArgs e)
    {
        try
        {
            await RefreshPortsAsync();
        }
        catch (Exception ex)
        {
            CatInfoLabel.Text = "Device refresh failed: " + ex.Message;
        }
    }

    private async void UsbDiagnostics_Clicked(object sender, EventArgs e)
    {
#if ANDROID
        UsbDiagnosticsEditor.Text = "Scanning USB devices...";

        var report = await Task.Run(() =>
            Platforms.Android.AndroidCatTransport.GetUsbDiagnostics());

        UsbDiagnosticsEditor.Text = report;
#else
        UsbDiagnosticsEditor.Text = "USB diagnostics are available in the Android version only.";
        await Task.CompletedTask;
#endif
    }



    private void PortPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (PortPicker.SelectedItem is not string selected)
            return;

        string port = selected.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].Trim();

        Preferences.Default.Set("CatPort", port);

        CatInfoLabel.Text = $"CAT port {port} saved.";
    }




    private void HardwarePicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (HardwarePicker.SelectedItem is string selected)
            Preferences.Default.Set(HardwareKey, selected);
    }

    private void BandStartPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (BandStartPicker.SelectedItem is string selected)
            Preferences.Default.Set(BandStartKey, selected);
    }

    private void SidetoneFrequencySlider_ValueChanged(object sender, Microsoft.Maui.Controls.ValueChangedEventArgs e)
    {
        // Snap the drag to 50 Hz steps between 300 and 1000 Hz and persist it immediately.
        int hz = (int)Math.Round(e.NewValue / 50.0) * 50;
        hz = Math.Clamp(hz, 300, 1000);
        if (Math.Abs(SidetoneFrequencySlider.Value - hz) > 0.1)
            SidetoneFrequencySlider.Value = hz;
        SidetoneFrequencyLabel.Text = $"{hz} Hz";
        Preferences.Default.Set(SidetoneFrequencyKey, hz);
    }

    private void BaudPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (BaudPicker.SelectedItem is string selected &&
            int.TryParse(selected, out int baud))
        {
            Preferences.Default.Set("CatBaud", baud);
            CatInfoLabel.Text = $"Baud rate {baud} saved.";
        }
    }

    private async Task RefreshAudioOutputsAsync()
    {
        var devices = await Task.Run(async () =>
            await _audioOutput.GetDevicesAsync());
        AudioOutputPicker.ItemsSource = devices.ToList();
        int savedDevice = Preferences.Default.Get(AudioOutputKey, 0);
        if (devices.Count > 0)
            AudioOutputPicker.SelectedIndex = Math.Clamp(savedDevice, 0, devices.Count - 1);
        AudioOutputPicker.IsEnabled = AudioOutputEnabledCheckBox.IsChecked &&
                                      _audioOutput.IsAvailable &&
                                      devices.Count > 0;
        AudioOutputInfoLabel.Text = devices.Count == 0
            ? "No output device available."
            : $"{devices.Count} output device(s) found.";
    }

    private async void RefreshAudioOutputs_Clicked(object sender, EventArgs e)
    {
        await RefreshAudioOutputsAsync();
    }

    private void AudioAutoStartSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        Preferences.Default.Set(AudioAutoStartKey, e.Value);

        // Enabling receive audio while the communication is already open
        // must take effect immediately; the next Open is not required.
#if ANDROID
        if (IPlatformApplication.Current?.Application is qrvCAT.App app &&
            app.MainPage is qrvCAT.AppShell shell)
        {
            _ = shell.ApplyAudioAutoStartPreferenceAsync();
        }
#endif
    }

    private async void AudioAutoStartInfo_Clicked(object sender, EventArgs e)
    {
        await DisplayAlertAsync(
            "Audio Auto Start",
            "Audio receive on or off after COM connect.",
            "OK");
    }

    private void RadioSpeakerUsbAudioSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        Preferences.Default.Set(RadioSpeakerUsbAudioKey, e.Value);
    }

    private async void RadioSpeakerUsbAudioInfo_Clicked(object sender, EventArgs e)
    {
        await DisplayAlertAsync(
            "Radio Speaker During USB Audio",
            "Keep the (tr)uSDX speaker enabled while USB audio streaming is active.",
            "OK");
    }

    private async void AudioOutputEnabledCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (_loadingControls)
            return;
        Preferences.Default.Set(AudioOutputEnabledKey, e.Value);
        AudioOutputPicker.IsEnabled = e.Value && _audioOutput.IsAvailable && AudioOutputPicker.Items.Count > 0;
        try
        {
            await _rxPlayback.SetEnabledAsync(e.Value);
            AudioOutputInfoLabel.Text = _rxPlayback.Enabled ? "Audio output enabled." : "Audio output disabled.";
        }
        catch (Exception ex) { AudioOutputInfoLabel.Text = "Audio output error: " + ex.Message; }
    }

    private async void AudioOutputPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_loadingControls)
            return;
        if (AudioOutputPicker.SelectedIndex >= 0)
        {
            Preferences.Default.Set(AudioOutputKey, AudioOutputPicker.SelectedIndex);
            try
            {
                await _rxPlayback.SetDeviceAsync(AudioOutputPicker.SelectedIndex);
                AudioOutputInfoLabel.Text = "Output device saved.";
            }
            catch (Exception ex) { AudioOutputInfoLabel.Text = "Audio output error: " + ex.Message; }
        }
    }

    private void FirmwarePicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (FirmwarePicker.SelectedItem is string selected)
            Preferences.Default.Set("Firmware", selected);
    }

    private async void RadioTypeInfo_Clicked(object sender, EventArgs e)
        => await DisplayAlertAsync("Radio Type", "Supported radio. Currently only (tr)uSDX.", "OK");

    private async void HardwareInfo_Clicked(object sender, EventArgs e)
        => await DisplayAlertAsync("Hardware",
               "Filter configuration.\n\n" +
               "Band-Slot Assignment\n" +
               "                 K1    K2    K3    K4    K5\n" +
               "Lo               20m   30m   40m   60m   80m\n" +
               "Hi               10m   12m   15m   17m   20m\n" +
               "Classic          10m   15m   20m   40m   80m\n\n" +
               "Lo: Current standard\n" +
               "Hi: Only high bands\n" +
               "Classic: Classic bands without WARC", "OK");

    private async void FirmwareInfo_Clicked(object sender, EventArgs e)
        => await DisplayAlertAsync("Firmware", "Supported firmware.", "OK");

    private async void BandStartInfo_Clicked(object sender, EventArgs e)
        => await DisplayAlertAsync(
            "Band Start Frequency",
            "Sets the QRP frequency after the first band switch.",
            "OK");

    private async void SidetoneInfo_Clicked(object sender, EventArgs e)
        => await DisplayAlertAsync(
            "Sidetone Frequency",
            "Sidetone frequency, used as the initial bandpass filter center frequency.",
            "OK");

    private async Task RefreshLogbookAsync()
    {
        if (_logbookBusy) return;
        try
        {
            var entries = await _logbookStore.LoadAsync();
            LogbookCountLabel.Text = $"Saved QSOs: {entries.Count}";
            ShareAdifButton.IsEnabled = NewAdifButton.IsEnabled = entries.Count > 0;
        }
        catch (Exception ex)
        {
            LogbookCountLabel.Text = "Logbook unavailable";
            LogbookStatusLabel.Text = ex.Message;
            ShareAdifButton.IsEnabled = NewAdifButton.IsEnabled = false;
        }
    }

    private async void ShareAdif_Clicked(object sender, EventArgs e)
    {
        await RunLogbookActionAsync(async () =>
        {
            var entries = await _logbookStore.LoadAsync();
            if (entries.Count == 0) { LogbookStatusLabel.Text = "No QSOs to export yet."; return; }
            // Export to a unique cache file and share the path. Loading a private
            // app-data file into memory and sharing an unnamed stream can produce a
            // stream-sharing message from the Android provider before Save to Files.
            string folder = Path.Combine(FileSystem.CacheDirectory, "logbook-exports");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, $"qrvCAT-logbook-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.adi");
            await File.WriteAllTextAsync(path, AdifExporter.Export(entries), new System.Text.UTF8Encoding(false));
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "Share qrvCAT logbook as ADIF",
                File = new ShareFile(path, "application/octet-stream")
            });
            LogbookStatusLabel.Text = "ADIF file created. Choose a destination in the share dialog.";
        });
    }

    private async void NewAdif_Clicked(object sender, EventArgs e)
    {
        await RunLogbookActionAsync(async () =>
        {
            var entries = await _logbookStore.LoadAsync();
            if (entries.Count == 0) { LogbookStatusLabel.Text = "The logbook is already empty."; return; }
            bool confirmed = await DisplayAlertAsync(
                "Create a new ADIF logbook?",
                $"The {entries.Count} saved QSOs will be backed up with a UTC date and time. The ADIF backup will be saved to Downloads (on Android 6–9, select Downloads in the save dialog). An empty logbook will only be started after the backup succeeds.",
                "Back up and create", "Cancel");
            if (!confirmed) return;
            var archive = await _logbookStore.ArchiveAndResetAsync(DownloadArchive.SaveAsync);
            LogbookStatusLabel.Text = $"New logbook created. {archive.EntryCount} QSOs backed up as {Path.GetFileName(archive.AdifPath)} in Downloads (Android 6–9: your selected location).";
        });
    }

    private async Task RunLogbookActionAsync(Func<Task> action)
    {
        if (_logbookBusy) return;
        _logbookBusy = true;
        ShareAdifButton.IsEnabled = NewAdifButton.IsEnabled = false;
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            LogbookStatusLabel.Text = "Cancelled. The current logbook has not been cleared.";
        }
        catch (Exception ex)
        {
            LogbookStatusLabel.Text = "Operation failed. Existing entries have been preserved.";
            await DisplayAlertAsync("Logbook", ex.Message, "OK");
        }
        finally
        {
            _logbookBusy = false;
            await RefreshLogbookAsync();
        }
    }
}
