// Tests of the rules the jobs rest on, through the app's own classes.
using System.IO.Ports;
using System.Text;
using qrvCAT.Analyzer;
using qrvCAT.Audio;
using qrvCAT.Logbook;
using qrvCAT.Radio;

namespace qrvCAT.Tests;

public class TransportAndCatTests
{
    [Fact]
    public async Task PortListIsWhatTheSystemLists()
    {
        await using var transport = new SerialCatTransport();
        // The transport must return the system's port names in the same order.
        Assert.Equal(SerialPort.GetPortNames(), await transport.GetPortsAsync());
    }

    [Fact]
    public void ReplyParser_FindsThePrefixedReply_AfterNoiseAndControlBytes()
    {
        var parser = new CatResponseParser("FA;");
        string? reply = null;
        // Feed returns a reply only when one is complete; "?? reply" keeps the last one. The
        // stream holds an "MD2;" reply, a control byte 1 and "zz" before the FA reply, and all of
        // it must be skipped.
        foreach (var b in Encoding.ASCII.GetBytes("xMD2;").Concat(new byte[] { 1 }).Concat(Encoding.ASCII.GetBytes("zzFA00007074000;")))
            reply = parser.Feed(b) ?? reply;
        Assert.Equal("FA00007074000;", reply);
    }

    [Fact]
    public async Task AudioSession_SplitsSampleBurstsFromTheReply()
    {
        var audio = new List<byte>();
        var session = new CatAudioSession(samples => audio.AddRange(samples));
        // The query is started before any byte is fed, so it is waiting when the reply comes.
        var query = session.QueryAsync("FA;", _ => { }, 1000, CancellationToken.None);
        // The bytes between "US" and ";" must go to the audio callback, and the text after them to
        // the query.
        foreach (var b in Encoding.ASCII.GetBytes("US").Concat(new byte[] { 100, 200, 128 }).Concat(Encoding.ASCII.GetBytes(";FA00014074000;")))
            session.Feed(b);
        Assert.Equal("FA00014074000;", await query);
        Assert.Equal(new byte[] { 100, 200, 128 }, audio);
    }

    [Fact]
    public async Task AudioSession_FailsTheWaitingQuery_WhenTheReaderEnds()
    {
        var session = new CatAudioSession(_ => { });
        var query = session.QueryAsync("MD;", _ => { }, 5000, CancellationToken.None);
        // Ending the reader must fail the pending query and any later query with IOException.
        session.End();
        await Assert.ThrowsAsync<IOException>(() => query);
        await Assert.ThrowsAsync<IOException>(() => session.QueryAsync("MD;", _ => { }, 100, CancellationToken.None));
    }

    [Fact]
    public void Trace_KeepsTheLastLinesWithTimes_AndSnapshotGivesTheNewest()
    {
        // AudioTuningTrace is static, so this test counts on being the only writer while it runs.
        for (int i = 0; i < 310; i++) AudioTuningTrace.Log($"line {i}");
        var all = AudioTuningTrace.Snapshot(1000).Split(Environment.NewLine);
        Assert.Equal(300, all.Length);
        Assert.EndsWith("line 10", all[0]);
        Assert.Matches(@"^\s*\d+ ms  line 309$", all[^1]);
        Assert.Equal(["line 308", "line 309"], AudioTuningTrace.Snapshot(2).Split(Environment.NewLine).Select(l => l[^8..]));
    }
}

public class LogbookTests
{
    /// <summary>
    /// The kHz value uses a decimal comma, and the name has spaces on both sides, to check that
    /// both are normalised.
    /// </summary>
    static QsoFormValues Form(string call = "dl1abc", string khz = "7030,5", string mode = "cw") =>
        new(call, new DateTime(2026, 12, 24), new TimeSpan(8, 30, 0), khz, mode, "599", "579", " Zoë ", "Berlin", "");

    [Fact]
    public void Validation_NormalisesAValidForm()
    {
        var entry = Form().Validate().Entry!;
        Assert.Equal("DL1ABC", entry.Call);
        // "7030,5" kHz becomes 7,030,500 Hz.
        Assert.Equal(7_030_500, entry.FrequencyHz);
        Assert.Equal("CW", entry.Mode);
        Assert.Equal("Zoë", entry.Name);
        // Date and time are joined and read as UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 24, 8, 30, 0, TimeSpan.Zero), entry.StartedUtc);
    }

    [Fact]
    public void Validation_CollectsEveryError()
    {
        var result = new QsoFormValues("1234", null, TimeSpan.FromHours(25), "7030.0001", "SSTV", " ", "59").Validate();
        Assert.Null(result.Entry);
        // Exactly six errors and no entry, so validation does not stop at the first fault.
        Assert.Equal(6, result.Errors.Count);
    }

    [Fact]
    public void Adif_WritesSidebandAsSsbWithSubmode_AndKeepsNonAsciiInIntlFields()
    {
        var adif = AdifExporter.Export([Form(mode: "usb").Validate().Entry!]);
        // NAME keeps ASCII only, with ë written as '?'; NAME_INTL keeps the text as typed, and
        // both have length 3.
        Assert.Contains("<CALL:6>DL1ABC <NAME:3>Zo? <NAME_INTL:3>Zoë <QTH:6>Berlin <QSO_DATE:8>20261224 <TIME_ON:6>083000 ", adif);
        // 7030.5 kHz is written in MHz as 7.0305, and USB as mode SSB with submode USB.
        Assert.Contains("<FREQ:6>7.0305 <MODE:3>SSB <SUBMODE:3>USB <RST_SENT:3>599 <RST_RCVD:3>579 <EOR>", adif);
    }

    [Fact]
    public async Task Store_KeepsAddsUpdatesAndDeletesAcrossInstances()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var first = Form().Validate().Entry!;
        var second = Form(call: "w1aw").Validate().Entry!;
        var store = new LogbookStore(folder);
        await store.AddAsync(first);
        await store.AddAsync(second);
        // The changed copy keeps the first entry's Id, and second is deleted by its Id.
        await store.UpdateAsync(first with { Notes = "fine" });
        await store.DeleteAsync(second.Id);
        // A new store on the same folder proves the changes were written; exactly one entry with
        // the new notes must be left.
        var loaded = await new LogbookStore(folder).LoadAsync();
        Assert.Equal("fine", Assert.Single(loaded).Notes);
    }
}

public class AudioTests
{
    /// <summary>
    /// Unsigned 8-bit samples around 128 with amplitude 60, where sample i falls at i/7825 of a
    /// second.
    /// </summary>
    static byte[] Tone(double hz, int count) =>
        Enumerable.Range(0, count).Select(i => (byte)Math.Round(128 + 60 * Math.Sin(2 * Math.PI * hz * i / 7825))).ToArray();

    /// <summary>
    /// Only the second half is measured, so the filter's start does not count.
    /// </summary>
    static double Rms(byte[] samples) => Math.Sqrt(samples.Skip(samples.Length / 2).Average(s => (s - 128.0) * (s - 128.0)));

    [Fact]
    public void Analyzer_FindsTheTonesFrequency()
    {
        var analyzer = new CatAudioAnalyzer();
        analyzer.AddU8(Tone(1000, 4096));
        // 4096 samples of a 1000 Hz tone must give a peak within 15 Hz.
        Assert.InRange(analyzer.PeakFrequencyHz, 985, 1015);
    }

    [Fact]
    public void Bandpass_PassesTheBand_AndCutsOutsideIt_OnlyWhenEnabled()
    {
        var filter = new RxBandpassFilter { Enabled = false };
        filter.Configure(450, 750);
        var outside = Tone(2000, 4000);
        // When disabled, the filter must hand back the very same array.
        Assert.Same(outside, filter.ProcessU8(outside));
        filter.Enabled = true;
        // The input tone has RMS 60/√2 ≈ 42, so inside 450–750 Hz more than 15 must pass, while at
        // 2000 Hz less than 3 may pass.
        Assert.True(Rms(filter.ProcessU8(Tone(600, 4000))) > 15);
        Assert.True(Rms(filter.ProcessU8(Tone(2000, 4000))) < 3);
    }
}
