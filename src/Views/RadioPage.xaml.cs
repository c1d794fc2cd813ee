/*
 * Maps a stored hardware-variant preference to five band presets, labels the five band buttons
 * with them, and repaints the connection status, PTT colour and band and mode highlights from the
 * radio's reported state. Radio state events subscribe in Loaded and unsubscribe in Unloaded. Each
 * event is handed to the dispatcher and dropped if the page has unloaded or reloaded in the
 * meantime. Button handlers send mode, frequency and PTT commands to the radio. The connect
 * handler toggles the link and can then start audio streaming and refresh playback.
 */
using qrvCAT.Models;
using qrvCAT.Radio;

namespace qrvCAT.Views;

public partial class RadioPage : ContentPage
{
    private readonly IRadio _radio;
    private readonly TruSdxAudioStream _catAudio;
    private readonly Audio.RxAudioPlayback _rxPlayback;
    private readonly Button[] _bandButtons;
    /// <summary>
    /// Read by the state handler and again inside the dispatched callback; volatile keeps each of
    /// those reads current.
    /// </summary>
    private volatile bool _viewLoaded;
    /// <summary>
    /// Bumped on every Loaded and Unloaded. A queued update that captured 3 is dropped once the
    /// page unloads to 4, even if it reloads to 5.
    /// </summary>
    private int _viewRevision;

    /// <summary>
    /// CwHz is the CW preset and SsbHz the SSB preset; a null SsbHz makes the band fall back to CW.
    /// MinHz and MaxHz form an inclusive range used for highlighting and for skipping the retune.
    /// </summary>
    private sealed record BandDef(string Name, long CwHz, long? SsbHz, RadioMode SsbMode,
        long MinHz, long MaxHz);

    /// <summary>
    /// Stays empty only until the constructor calls ApplyHardwareSettings.
    /// </summary>
    private BandDef[] _bands = Array.Empty<BandDef>();

    public RadioPage(IRadio radio, TruSdxAudioStream catAudio, Audio.RxAudioPlayback rxPlayback)
    {
        InitializeComponent();
        _radio = radio;
        _catAudio = catAudio;
        _rxPlayback = rxPlayback;
        _bandButtons = new[]
        {
            Band1Button, Band2Button, Band3Button, Band4Button, Band5Button
        };
        Loaded += RadioPage_Loaded;
        Unloaded += RadioPage_Unloaded;
        // Runs after InitializeComponent so the buttons exist, and before UpdateUi so the band
        // highlight has ranges to search.
        ApplyHardwareSettings();
        UpdateUi(_radio.State);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Re-read on every appearance, so a changed hardware preference relabels the buttons
        // without recreating the page.
        ApplyHardwareSettings();
        UpdateUi(_radio.State);
    }

    void ApplyHardwareSettings()
    {
        // Any value other than "Hi" or "Classic", including the default "Lo", selects the last
        // table.
        var hardware = Preferences.Default.Get("RadioHardware", "Lo");
        BandDef[] bands = hardware switch
        {
            "Hi" => new[]
            {
                new BandDef("10m", 28_060_000, 28_360_000, RadioMode.USB, 28_000_000, 29_700_000),
                new BandDef("12m", 24_906_000, 24_950_000, RadioMode.USB, 24_890_000, 24_990_000),
                new BandDef("15m", 21_060_000, 21_285_000, RadioMode.USB, 21_000_000, 21_450_000),
                new BandDef("17m", 18_086_000, 18_130_000, RadioMode.USB, 18_068_000, 18_168_000),
                new BandDef("20m", 14_060_000, 14_285_000, RadioMode.USB, 14_000_000, 14_350_000)
            },
            "Classic" => new[]
            {
                new BandDef("10m", 28_060_000, 28_360_000, RadioMode.USB, 28_000_000, 29_700_000),
                new BandDef("15m", 21_060_000, 21_285_000, RadioMode.USB, 21_000_000, 21_450_000),
                new BandDef("20m", 14_060_000, 14_285_000, RadioMode.USB, 14_000_000, 14_350_000),
                new BandDef("40m",  7_030_000,  7_090_000, RadioMode.LSB,  7_000_000,  7_200_000),
                new BandDef("80m",  3_560_000,  3_690_000, RadioMode.LSB,  3_500_000,  3_800_000)
            },
            _ => new[]
            {
                new BandDef("20m", 14_060_000, 14_285_000, RadioMode.USB, 14_000_000, 14_350_000),
                new BandDef("30m", 10_116_000, null, RadioMode.CW, 10_100_000, 10_150_000),
                new BandDef("40m",  7_030_000,  7_090_000, RadioMode.LSB,  7_000_000,  7_200_000),
                new BandDef("60m",  5_354_000,  5_354_000, RadioMode.USB,  5_351_500,  5_366_500),
                new BandDef("80m",  3_560_000,  3_690_000, RadioMode.LSB,  3_500_000,  3_800_000)
            }
        };
        _bands = bands;
        // The loop is bounded by the five buttons, and every table holds exactly five entries. The
        // stored index is what Band_Clicked reads back.
        for (var i = 0; i < _bandButtons.Length; i++)
        {
            _bandButtons[i].Text = _bands[i].Name;
            _bandButtons[i].CommandParameter = i;
        }
    }

    void RadioPage_Loaded(object? sender, EventArgs e)
    {
        _viewLoaded = true;
        Interlocked.Increment(ref _viewRevision);
        // Removing before adding keeps a single subscription if Loaded fires twice without
        // Unloaded between.
        _radio.StateChanged -= Radio_StateChanged;
        _radio.StateChanged += Radio_StateChanged;
        UpdateUi(_radio.State);
    }

    void RadioPage_Unloaded(object? sender, EventArgs e)
    {
        _viewLoaded = false;
        Interlocked.Increment(ref _viewRevision);
        _radio.StateChanged -= Radio_StateChanged;
    }

    void Radio_StateChanged(object? sender, RadioState state)
    {
        if (!_viewLoaded)
        {
            return;
        }
        // Captured before queuing so the callback can tell whether Loaded or Unloaded ran while it
        // waited.
        var revision = Volatile.Read(ref _viewRevision);
        Dispatcher.Dispatch(() =>
        {
            // A null Handler means the page has no native view. The callback re-reads _radio.State
            // instead of using the event argument, so it always paints the latest state.
            if (!_viewLoaded || revision != Volatile.Read(ref _viewRevision) ||
                Handler is null)
            {
                return;
            }
            UpdateUi(_radio.State);
        });
    }

    void UpdateUi(RadioState state)
    {
        // This overwrites any transient status text, such as the one set after connecting, on the
        // next state event.
        ConnectButton.Text = state.IsConnected ? "Disconnect" : "Connect";
        StatusLabel.Text = state.IsConnected ? "● CONNECTED" : "● OFFLINE";
        StatusLabel.TextColor = state.IsConnected ? Color.FromArgb("#66BB6A") : Color.FromArgb("#AAB6BE");
        PttButton.BackgroundColor = state.Ptt ? Color.FromArgb("#EF5350") : Color.FromArgb("#E5EAED");
        UpdateBandModeButtons(state);
    }

    // highlight the active band and mode so the currently tuned values are obvious at a glance
    void UpdateBandModeButtons(RadioState state)
    {
        foreach (var button in _bandButtons)
        {
            button.BackgroundColor = null;
            button.TextColor = null;
            button.FontAttributes = FontAttributes.None;
        }
        // Picks the first band whose inclusive range holds the frequency, or -1 for no highlight.
        // For example, 7_074_000 on the default table gives index 2 (40m, 7_000_000–7_200_000).
        var activeBand = Array.FindIndex(_bands,
            b => state.Frequency >= b.MinHz && state.Frequency <= b.MaxHz);
        if (activeBand >= 0)
        {
            var button = _bandButtons[activeBand];
            button.BackgroundColor = Color.FromArgb("#1976D2");
            button.TextColor = Colors.White;
            button.FontAttributes = FontAttributes.Bold;
        }

        // A mode missing from this map leaves every mode button unhighlighted.
        var modeButtons = new Dictionary<RadioMode, Button>
        {
            [RadioMode.LSB] = LsbButton,
            [RadioMode.USB] = UsbButton,
            [RadioMode.CW] = CwButton,
            [RadioMode.AM] = AmButton,
            [RadioMode.FM] = FmButton
        };
        foreach (var button in modeButtons.Values)
        {
            button.BackgroundColor = null;
            button.TextColor = null;
            button.FontAttributes = FontAttributes.None;
        }
        if (modeButtons.TryGetValue(state.Mode, out var active))
        {
            active.BackgroundColor = Color.FromArgb("#1976D2");
            active.TextColor = Colors.White;
            active.FontAttributes = FontAttributes.Bold;
        }
    }

    async void Band_Clicked(object? sender, EventArgs e)
    {
        // Ignores senders that carry no int index and indexes outside the current table.
        if (sender is not Button { CommandParameter: int index } || index < 0 || index >= _bands.Length)
        {
            return;
        }
        var band = _bands[index];
        // current frequency is already inside the band: do nothing
        if (_radio.State.Frequency >= band.MinHz && _radio.State.Frequency <= band.MaxHz)
        {
            return;
        }
        // Only the exact value "QRP SSB" selects SSB presets. On the Classic table that tunes 40m
        // to LSB at 7_090_000. On the default 30m entry, which has no SSB preset, it still gives
        // CW at 10_116_000.
        var qrp = Preferences.Default.Get("BandStartFrequency", "QRP CW") == "QRP SSB";
        long targetHz;
        RadioMode targetMode;
        if (qrp && band.SsbHz is { } ssb)
        {
            targetHz = ssb;
            targetMode = band.SsbMode;
        }
        else
        {
            targetHz = band.CwHz;
            targetMode = RadioMode.CW;
        }
        // Sets the mode before the frequency; the highlight follows only once the radio reports
        // the new state.
        await RunCatCommandAsync(async () =>
        {
            await _radio.SetModeAsync(targetMode);
            await _radio.SetFrequencyAsync(targetHz);
        });
    }

    async void Connect_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (_radio.IsConnected)
            {
                // The button stays disabled while the call runs; the finally block re-enables it
                // on every path, including this early return.
                StatusLabel.Text = "● DISCONNECTING…";
                ConnectButton.IsEnabled = false;
                await _radio.DisconnectAsync();
                return;
            }
            StatusLabel.Text = "● CONNECTING…";
            ConnectButton.IsEnabled = false;
            await _radio.ConnectAsync();
            // This text lasts only until the next state event repaints the label.
            StatusLabel.Text = "● CONNECTED · ID020";
            // auto-start CAT audio when configured
            if (Preferences.Default.Get("AudioAutoStart", false))
            {
                if (!_catAudio.IsStreaming)
                {
                    // The RadioSpeakerUsbAudio preference chooses RxSpeakerOn, otherwise RxSpeakerOff.
                    var mode = Preferences.Default.Get("RadioSpeakerUsbAudio", false)
                        ? TruSdxAudioMode.RxSpeakerOn : TruSdxAudioMode.RxSpeakerOff;
                    await _catAudio.StartAsync(mode);
                }
                // Playback is refreshed whenever auto-start is on, even if streaming was already
                // running.
                await _rxPlayback.RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures from connecting, disconnecting, starting audio or refreshing playback all
            // land here.
            StatusLabel.Text = "● CAT ERROR";
            await DisplayAlertAsync("CAT", ex.Message, "OK");
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }

    async void Ptt_Clicked(object? sender, EventArgs e)
    {
        // Toggles from the last reported state; the PTT colour changes only when a state event
        // confirms it.
        await RunCatCommandAsync(() => _radio.SetPttAsync(!_radio.State.Ptt));
    }

    async void Lsb_Clicked(object? sender, EventArgs e) => await RunCatCommandAsync(() => _radio.SetModeAsync(RadioMode.LSB));
    async void Usb_Clicked(object? sender, EventArgs e) => await RunCatCommandAsync(() => _radio.SetModeAsync(RadioMode.USB));
    async void Cw_Clicked(object? sender, EventArgs e) => await RunCatCommandAsync(() => _radio.SetModeAsync(RadioMode.CW));
    async void Am_Clicked(object? sender, EventArgs e) => await RunCatCommandAsync(() => _radio.SetModeAsync(RadioMode.AM));
    async void Fm_Clicked(object? sender, EventArgs e) => await RunCatCommandAsync(() => _radio.SetModeAsync(RadioMode.FM));

    /// <summary>
    /// Runs a command from a button handler and shows its failure, such as a CAT write while TX
    /// audio streams, as an alert instead of letting it escape the async void handler.
    /// </summary>
    async Task RunCatCommandAsync(Func<Task> command)
    {
        try { await command(); }
        catch (Exception ex) { await DisplayAlertAsync("CAT", ex.Message, "OK"); }
    }
}
