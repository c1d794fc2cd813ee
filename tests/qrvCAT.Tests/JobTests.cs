// One test a job, each through the app as it starts here: the host stand-in runs MauiProgram's app
// and the radio stand-in answers on a pseudo-terminal.
using System.Globalization;
using System.Text.RegularExpressions;

namespace qrvCAT.Tests;

public class JobTests
{
    /// <summary>
    /// Tab and tap each return at the next page, but the connected state arrives later, so it is
    /// polled with WaitFor.
    /// </summary>
    static void ConnectRadio(AppSession app)
    {
        app.Type("tab Radio");
        app.Type("tap ConnectButton");
        app.WaitFor("● CONNECTED");
    }

    static void StartAudioStream(AppSession app)
    {
        // The radio must be connected before the Audio tab's buttons are tapped.
        ConnectRadio(app);
        app.Type("tab Audio");
        app.Type("tap AudioStreamToggleButton");
        app.Type("tap StreamButton");
    }

    /// <summary>
    /// Takes the digits and dots after "FrequencyHeader" and drops the dots, so "14.074.000" gives
    /// 14074000; a page without a match fails in long.Parse.
    /// </summary>
    static long ShownFrequency(string screen) =>
        long.Parse(Regex.Match(screen, @"FrequencyHeader\s+([\d.]+)").Groups[1].Value.Replace(".", ""), CultureInfo.InvariantCulture);

    /// <summary>Shows the page until the spectrum's peak is the tone the radio sends on this frequency.</summary>
    static void WaitForPeakNear(AppSession app, long hz)
    {
        // No "Peak: N Hz" line counts as not near; a match counts within 15 Hz either way.
        bool Near() => Regex.Match(app.Screen, @"Peak: (\d+) Hz") is { Success: true } m && Math.Abs(long.Parse(m.Groups[1].Value) - hz) <= 15;
        // Polls with "show" like WaitFor, because the peak changes as audio keeps arriving.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!Near() && DateTime.UtcNow < deadline) app.Type("show");
        Assert.True(Near(), $"no peak near {hz} Hz:\n{app.Screen}");
    }

    [Fact]
    public void StartsWithTheShellTabs()
    {
        using var app = new AppSession(withRadio: false);
        // The session starts without a radio, and its first page is the Radio tab, shown in
        // brackets.
        Assert.Contains("tabs: [Radio] | Audio | Tx Audio | Logbook | Settings | Diagnostics", app.Screen);
        Assert.Contains("--- RadioPage", app.Screen);
    }

    [Fact]
    public void RadioTab_ConnectReadsTheRadio_AndBandAndModeChangeIt()
    {
        using var app = new AppSession();
        ConnectRadio(app);
        // The frequency shown after connecting is the one read from radio.py.
        Assert.Contains("14.074.000", app.Screen);
        Assert.Matches(@"UsbButton\s+\[USB\] \(highlighted\)", app.Screen);

        app.Type("tap Band3Button");
        // The earlier page shows "14.074.000", which has no "07.", so this waits for the new
        // band's frequency.
        app.WaitFor("07.");
        app.Type("tap CwButton");
        app.WaitFor("[CW] (highlighted)");
        // The Hz value the radio logged must equal the one on the page, parsed back with
        // ShownFrequency.
        Assert.Contains($"radio: frequency {ShownFrequency(app.Screen)} Hz", app.RadioLog);
        Assert.Contains("radio: mode 3", app.RadioLog);

        // While TX audio streams the link takes no CAT command: the app says so and goes on.
        app.Type("tab Tx Audio");
        // Starts the TX audio stream; it stays on to the end of the test and is ended with the app
        // in Dispose.
        app.Type("tap TxSilenceButton");
        app.Type("tab Radio");
        // The alert comes back as the page itself, and "OK" below dismisses it back to RadioPage.
        Assert.Contains("ALERT CAT: Stop TX audio before sending CAT commands.", app.Type("tap LsbButton"));
        Assert.Contains("--- RadioPage", app.Type("OK"));
    }

    [Fact]
    public void AudioTab_StreamShowsTheRadiosTone_WhichMovesWithTheFrequency()
    {
        using var app = new AppSession();
        StartAudioStream(app);
        // Without the speaker preference the stream reports UA2; the next test sets the preference
        // and expects UA1.
        app.WaitFor("LIVE · UA2");
        // Expected tone for 14,074,000 Hz: 14,074,000 % 3300 = 2800, so the peak must be near 3100
        // Hz.
        WaitForPeakNear(app, 300 + 14_074_000 % 3300);

        app.Type("tab Radio");
        app.Type("tap Band3Button");
        // WaitFor returns the page that already shows the new band, so the frequency is read from
        // it.
        var frequency = ShownFrequency(app.WaitFor("07."));
        app.Type("tab Audio");
        // The expected peak is worked out again from the new frequency with the same rule.
        WaitForPeakNear(app, 300 + frequency % 3300);
        Assert.Contains("receive audio on (UA2)", app.RadioLog);
    }

    [Fact]
    public void AudioTab_SpeakerPreferenceChoosesTheReceiveAudioMode()
    {
        using var app = new AppSession(true, "RadioSpeakerUsbAudio=True");
        StartAudioStream(app);
        app.WaitFor("LIVE · UA1");
        Assert.Contains("receive audio on (UA1)", app.RadioLog);
    }

    [Fact]
    public void TxAudioTab_SilentTransmitSendsSamplesToTheRadio()
    {
        using var app = new AppSession();
        ConnectRadio(app);
        app.Type("tab Tx Audio");
        // No input devices exist here, and refreshing must report that on the page, not as an
        // unhandled error.
        Assert.DoesNotContain("unhandled", app.Type("tap ↻"));   // no input devices here: reported, not thrown
        app.Type("tap TxSilenceButton");
        // The stopwatch starts before the wait, so the elapsed time covers the whole stream.
        var streaming = System.Diagnostics.Stopwatch.StartNew();
        app.WaitFor("TX SILENT 0x80 · 11520 S/s");
        Thread.Sleep(2000);
        // The pacer is changed while streaming, so the rate check below covers both settings.
        app.Type("pick TxPacerPicker 3");   // larger chunks keep the rate
        Thread.Sleep(2000);
        var seconds = streaming.Elapsed.TotalSeconds;
        app.Type("tap TxSilenceButton");
        app.WaitFor("RX · test stopped");
        var sent = Regex.Match(app.RadioLog, @"TX audio ended after (\d+) bytes");
        Assert.True(sent.Success, app.RadioLog);
        // Only a lower bound, counting one byte per sample: after 4.5 seconds at least 0.75 ×
        // 11520 × 4.5 = 38880 bytes must have reached the radio.
        Assert.InRange(int.Parse(sent.Groups[1].Value, CultureInfo.InvariantCulture), 0.75 * 11520 * seconds, int.MaxValue);
        Assert.Contains("radio: transmit off", app.RadioLog);

        // A stream whose writes failed, because the radio went away, still ends on stop.
        app.Type("tap TxSilenceButton");
        // A second stream is started, and the radio is killed while it runs.
        app.WaitFor("TX SILENT 0x80 · 11520 S/s");
        app.SwitchRadioOff();
        Thread.Sleep(2000);
        // The pause lets writes fail first; stopping must then report the error on the page.
        Assert.Contains("TX test error", app.Type("tap TxSilenceButton"));
        Thread.Sleep(1500);
        // After the stop the page must no longer show the stream as running.
        Assert.DoesNotContain("TX SILENT", app.Type("show"));
    }

    static void SaveQso(AppSession app, string call)
    {
        app.Type("tab Logbook");
        app.Type($"set CallEntry {call}");
        // Saving answers with an alert, which "OK" then dismisses.
        Assert.Contains("ALERT Logbook: Entry stored.", app.Type("tap SaveButton"));
        app.Type("OK");
    }

    [Fact]
    public void Logbook_SavedQsoIsListed_EditedFromTheList_AndDeletedAfterConfirming()
    {
        using var app = new AppSession(withRadio: false);
        SaveQso(app, "dl1abc");
        // The call was typed lower case, but the list below shows it upper case.
        Assert.Contains("Saved QSOs (1)", app.Screen);
        var list = app.Type("tap Open the full-screen QSO list");
        Assert.Contains("QsoListPage", list);
        // With no radio the saved QSO has 7100 kHz and LSB, as typed nowhere in the form.
        Assert.Contains("0: DL1ABC · 7100 kHz · LSB", list);

        // Row 0's Edit opens the form under the call's title.
        Assert.Contains("\"Edit QSO: DL1ABC\"", app.Type("tap QsoList 0 Edit"));
        app.Type("set QthEntry Hamburg");
        Assert.Contains("ALERT Logbook: Changes stored.", app.Type("tap SaveButton"));
        // After the change is stored, the form goes back to a blank "New QSO".
        Assert.Contains("\"New QSO\"", app.Type("OK"));
        // The edited QTH shows in the row, which is still marked "[Edit QSO]".
        Assert.Matches(@"0: DL1ABC · .* · Hamburg \[Edit QSO\]", app.Type("tap Open the full-screen QSO list"));

        // Deleting asks first, and "yes" confirms.
        Assert.Contains("ALERT Delete QSO: Delete the QSO with DL1ABC?", app.Type("tap QsoList 0 Delete"));
        Assert.Contains("No QSOs saved yet.", app.Type("yes"));
        app.Type("tap BackButton");
        // The count on LogbookPage may update after the page returns, so it is polled.
        Assert.Contains("Saved QSOs (0)", app.WaitFor("LogbookPage"));
    }

    [Fact]
    public void Settings_ShareAdifHandsOnAnExportOfTheLogbook()
    {
        using var app = new AppSession(withRadio: false);
        SaveQso(app, "W1AW");
        app.Type("tab Settings");
        // The share line names the written .adi file; its path is captured and read directly.
        var shared = Regex.Match(app.Type("tap ShareAdifButton"), @"\[share\] .*: (\S+\.adi)");
        Assert.True(shared.Success, app.Screen);
        var adif = File.ReadAllText(shared.Groups[1].Value);
        // ADIF fields carry their length, so W1AW is written as CALL:4.
        Assert.Contains("<CALL:4>W1AW <QSO_DATE:8>", adif);
        // 7100 kHz is written in MHz as 7.1, and LSB as mode SSB with submode LSB.
        Assert.Contains("<FREQ:3>7.1 <MODE:3>SSB <SUBMODE:3>LSB", adif);
    }

    [Fact]
    public void Settings_NewAdifBacksUpTheLogbookToDownloads_AndEmptiesIt()
    {
        using var app = new AppSession(withRadio: false);
        SaveQso(app, "DL1ABC");
        SaveQso(app, "DL2ABC");
        app.Type("tab Settings");
        Assert.Contains("ALERT Create a new ADIF logbook?: The 2 saved QSOs", app.Type("tap NewAdifButton"));
        // Cancel leaves both QSOs in place.
        Assert.Contains("Saved QSOs: 2", app.Type("Cancel"));

        app.Type("tap NewAdifButton");
        // The backup's file name is relative to Downloads, which XDG_DOWNLOAD_DIR placed in the
        // data folder.
        var status = Regex.Match(app.Type("Back up and create"), @"New logbook created\. 2 QSOs backed up as (\S+\.adi) in Downloads");
        Assert.True(status.Success, app.Screen);
        Assert.Contains("Saved QSOs: 0", app.Screen);
        var adif = File.ReadAllText(Path.Combine(app.DataFolder, "Downloads", status.Groups[1].Value));
        Assert.Contains("<CALL:6>DL1ABC", adif);
        Assert.Contains("<CALL:6>DL2ABC", adif);
        Assert.Contains("Saved QSOs (0)", app.Type("tab Logbook"));
    }

    [Fact]
    public void Settings_BaudChoiceIsSavedForTheNextStart()
    {
        using var app = new AppSession(withRadio: false);
        app.Type("tab Settings");
        app.Type("pick BaudPicker 0");
        // The file is read right after the pick returns, so the choice must already be written by
        // then.
        var saved = File.ReadAllText(Path.Combine(app.DataFolder, "preferences.json"));
        Assert.Contains("\"CatBaud\": \"38400\"", saved);
    }

    [Fact]
    public void About_OpensFromSettings_AndBackReturns()
    {
        using var app = new AppSession(withRadio: false);
        app.Type("tab Settings");
        var about = app.Type("tap AboutButton");
        // About is pushed onto the Settings stack, and "back" pops it off again.
        Assert.Contains("--- AboutPage \"About\" (pushed", about);
        Assert.Matches(@"VersionLabel\s+""1\.0\.0 \(Build 0\)""", about);
        Assert.Contains("--- SettingsPage", app.Type("back"));
    }

    [Fact]
    public void Diagnostics_ShowTheStreamAndTheTuneTrace_AndCopyThem()
    {
        using var app = new AppSession();
        StartAudioStream(app);
        app.Type("tab Radio");
        app.Type("tap Band3Button");
        app.Type("tab Diagnostics");
        // Polls until the tune trace shows the band change's "(t=0)" entry.
        app.WaitFor("(t=0)");
        // The entry holds a time in ms and the FA frequency, which after Band3Button is 7 and six
        // more digits.
        Assert.Matches(@"TuneTraceLabel\s+"".*\d+ ms  FA 7\d{6} Hz \(t=0\)", app.Screen);
        Assert.Matches(@"RangeLabel\s+""5s Min/Max/P-P: \d+ / \d+", app.Screen);
        // Copying prints a clipboard line that carries the trace text.
        var copied = app.Type("tap Copy Diagnostics");
        Assert.Contains("[clipboard]", copied);
        Assert.Contains("FA 7", copied);
    }
}
