/*
 * Drives the transceiver over a text command link where each command ends in a semicolon: ID for
 * identity, FA for frequency, MD for mode, and TX0 or RX for transmit. ConnectAsync opens the port
 * and retries the ID query, then reads state once and starts a one-second polling loop that calls
 * the same refresh. User setters change State at once. Frequency writes are merged into a single
 * background sender, while mode and PTT writes go straight out. Every exchange on the link takes
 * _radioLock, and revision counters plus pending-write checks keep a poll that overlapped a user
 * change from overwriting it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using qrvCAT.Models;

namespace qrvCAT.Radio;

public sealed class TruSdxRadio : IRadio
{
    private readonly ICatTransport _transport;
    /// <summary>
    /// Serializes exchanges on the link so polling, tuning, mode and PTT commands do not interleave
    /// on the wire.
    /// </summary>
    private readonly SemaphoreSlim _radioLock = new(1, 1);
    /// <summary>
    /// _stateSync guards State together with the revision counters; _frequencySync guards the
    /// queued frequency and the handoff to the sender.
    /// </summary>
    private readonly object _stateSync = new();
    private readonly object _frequencySync = new();
    /// <summary>
    /// Latest frequency waiting to be written; 0 means nothing is queued, which works because
    /// accepted frequencies start at 100000.
    /// </summary>
    private long _pendingFrequency;
    /// <summary>
    /// Set to 1 while a SendPendingFrequencyAsync loop owns the queue; it is claimed with
    /// CompareExchange, so at most one sender runs.
    /// </summary>
    private int _frequencySenderRunning;
    /// <summary>
    /// Each user set bumps the matching counter; a read records the value before querying and drops
    /// its result if the value changed meanwhile.
    /// </summary>
    private long _frequencyRevision, _modeRevision;
    /// <summary>
    /// A counter rather than a flag, because several SetModeAsync calls can be waiting on the lock
    /// at once.
    /// </summary>
    private int _modeWritesPending;
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;
    public RadioState State { get; } = new();
    public bool IsConnected => State.IsConnected;
    public event EventHandler<RadioState>? StateChanged;

    public TruSdxRadio(ICatTransport transport)
        => _transport = transport;

    public async Task ConnectAsync()
    {
        // A reconnect cancels the monitor between UI-triggered radio commands.
        // Await cancellation so the late idle command cannot close our handle.
        await StopMonitoringAsync();
        State.IsConnected = false;
        lock (_frequencySync)
            _pendingFrequency = 0;

        // Port and baud come from saved preferences, defaulting to an empty port name and 115200.
        string? port = Microsoft.Maui.Storage.Preferences.Default.Get("CatPort", "");
        int baud = Microsoft.Maui.Storage.Preferences.Default.Get("CatBaud", 115200);
        Exception? lastError = null;

        // WinRT may fail if one handle is reopened only milliseconds after
        // reading/Dispose. A full close catches this race and retries once.
        for (int openCycle = 0; openCycle < 2; openCycle++)
        {
            try
            {
                if (_transport.IsOpen)
                    await _transport.CloseAsync();
                await _transport.OpenAsync(port, baud);
                // The first cycle waits 1100 ms after opening before its first query, and the
                // retry cycle waits 700 ms.
                await Task.Delay(openCycle == 0 ? 1100 : 700);

                // A boundary/stale partial byte is legitimately discarded during the
                // first command; retry on the open handle rather than closing it.
                string? id = null;
                // The first cycle tries three ID queries with timeouts of 1000, 1400 and 1800 ms;
                // the retry cycle tries four, going up to 3000 ms.
                int[] timeouts = openCycle == 0 ? [1000, 1400, 1800] : [1200, 1800, 2500, 3000];
                for (int attempt = 0; attempt < timeouts.Length; attempt++)
                {
                    try
                    {
                        id = await _transport.QueryAsync("ID;", timeouts[attempt]);
                        // Only a reply starting with ID020 is accepted; any other reply is
                        // recorded as the last error and retried like a timeout.
                        if (id.StartsWith("ID020", StringComparison.OrdinalIgnoreCase))
                        {
                            State.IsConnected = true;
                            State.Ptt = false;
                            // IsConnected is set first because RefreshAsync returns without
                            // querying while disconnected.
                            await RefreshAsync();
                            Raise();
                            StartMonitoring();
                            return;
                        }
                        lastError = new InvalidOperationException("Unexpected CAT ID: " + id);
                    }
                    catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException)
                    {
                        lastError = ex;
                    }
                    // The pause between attempts grows as 300, 500, then 700 ms, and there is none
                    // after the last attempt.
                    if (attempt < timeouts.Length - 1)
                        await Task.Delay(300 + attempt * 200);
                }
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException)
            {
                lastError = ex;
            }
            // Close errors are ignored so the second cycle and the final exception still run.
            try { await _transport.CloseAsync(); } catch { }
            if (openCycle == 0)
                await Task.Delay(650);
        }
        State.IsConnected = false;
        State.Ptt = false;
        Raise();
        // The last error becomes InnerException, and its message is appended after a line break.
        throw new InvalidOperationException("No valid CAT response from (tr)uSDX after automatic reconnect." + (lastError == null ? "" : Environment.NewLine + lastError.Message), lastError);
    }

    public async Task DisconnectAsync()
    {
        await StopMonitoringAsync();
        // Ptt is captured before anything is cleared, because the finally block below resets it.
        bool wasTransmitting = State.Ptt;
        // Clearing this before taking the lock means a queued frequency sender or mode write that
        // gets the lock next skips its command.
        State.IsConnected = false;
        lock (_frequencySync)
            _pendingFrequency = 0;
        await _radioLock.WaitAsync();
        try
        {
            // Never abandon firmware in TX. Without this command, closing the
            // serial ports leaves the radio carrier/audio stuck in transmit.
            if (wasTransmitting && !_transport.IsTxAudioStreaming)
            {
                try { await _transport.WriteAsync("RX;"); } catch { }
            }
            await _transport.CloseAsync();
        }
        finally
        {
            // Reset in finally, so a failing close still leaves Ptt false and still notifies
            // listeners.
            State.Ptt = false;
            _radioLock.Release();
            Raise();
        }
    }

    public async Task<long> GetFrequencyAsync()
    {
        EnsureConnected();
        // The revision is read before the 800 ms query, so a SetFrequencyAsync landing during the
        // wait voids the State update; the parsed value is still returned to the caller.
        long revision = Interlocked.Read(ref _frequencyRevision);
        long f;
        await _radioLock.WaitAsync();
        try { f = ParseFrequency(await _transport.QueryAsync("FA;", 800)); }
        finally { _radioLock.Release(); }
        bool changed = false;
        lock (_stateSync)
        {
            // Ignore a read that began before/while a user write remained unacknowledged;
            // a short USB I/O timeout must not snap the UI back to the previous tune.
            if (revision == _frequencyRevision && !FrequencyWritePending)
            {
                changed = State.Frequency != f;
                State.Frequency = f;
            }
        }
        if (changed) Raise();
        return f;
    }

    public Task SetFrequencyAsync(long frequency)
    {
        // Out-of-range input is pinned to the range ParseFrequency accepts; for example, 50000
        // becomes 100000.
        frequency = Math.Clamp(frequency, 100_000, 99_999_999);
        bool start = false;
        lock (_stateSync)
        {
            // Setting the current frequency does nothing: no revision bump, no event and no write.
            if (State.Frequency == frequency)
                return Task.CompletedTask;
            _frequencyRevision++;
            State.Frequency = frequency;
            // The newest value overwrites any unsent one, and only the caller that flips the
            // running flag from 0 to 1 starts a sender.
            if (IsConnected) { lock (_frequencySync) { _pendingFrequency = frequency; start = Interlocked.CompareExchange(ref _frequencySenderRunning, 1, 0) == 0; } }
        }
        Raise();
        // Returns before the write happens, so a completed task does not mean the radio has tuned.
        if (start) _ = Task.Run(SendPendingFrequencyAsync);
        return Task.CompletedTask;
    }

    private async Task SendPendingFrequencyAsync()
    {
        try
        {
            while (IsConnected)
            {
                long hz;
                // Take-and-clear: values set while a write was in progress collapse into the
                // latest one, so fast wheel stepping sends only the most recent frequency.
                lock (_frequencySync) { hz = _pendingFrequency; _pendingFrequency = 0; }
                if (hz == 0) break;
                await _radioLock.WaitAsync();
                try
                {
                    // Disconnect can overlap a pending frequency write.
                    if (!IsConnected) return;
                    AudioTuningTrace.Tune(hz);
                    // The frequency is zero-padded to 11 digits; for example, 7074000 Hz goes out
                    // as FA00007074000;.
                    await _transport.WriteAsync($"FA{hz:00000000000};");
                }
                catch { return; }
                finally { _radioLock.Release(); }
                await Task.Delay(15); // let newest UI selection replace/hold it
            }
        }
        finally
        {
            Interlocked.Exchange(ref _frequencySenderRunning, 0);
            // A frequency queued while this sender was finishing would otherwise
            // stay pending. Re-check after releasing the sender slot.
            lock (_frequencySync)
                if (_pendingFrequency != 0 && IsConnected && Interlocked.CompareExchange(ref _frequencySenderRunning, 1, 0) == 0)
                    _ = Task.Run(SendPendingFrequencyAsync);
        }
    }

    public async Task<RadioMode> GetModeAsync()
    {
        EnsureConnected();
        // Uses the same revision test as GetFrequencyAsync, with the count of in-flight mode
        // writes in place of the frequency queue.
        long revision = Interlocked.Read(ref _modeRevision);
        RadioMode m;
        await _radioLock.WaitAsync();
        try { m = ParseMode(await _transport.QueryAsync("MD;", 800)); }
        finally { _radioLock.Release(); }
        bool changed = false;
        lock (_stateSync)
        {
            if (revision == _modeRevision && _modeWritesPending == 0)
            {
                changed = State.Mode != m;
                State.Mode = m;
            }
        }
        if (changed) Raise();
        return m;
    }

    public async Task SetModeAsync(RadioMode mode)
    {
        bool connected;
        lock (_stateSync)
        {
            // The revision and pending count change under the same lock as State.Mode, so a
            // concurrent read sees all three changes together.
            _modeRevision++;
            State.Mode = mode;
            connected = IsConnected;
            if (connected)
                _modeWritesPending++;
        }
        Raise();
        // While disconnected, only local state and the event change; nothing is sent.
        if (!connected)
            return;
        try
        {
            await _radioLock.WaitAsync();
            try
            {
                if (IsConnected)
                    await _transport.WriteAsync($"MD{ToCatMode(mode)};");
            }
            finally { _radioLock.Release(); }
        }
        finally
        {
            // The decrement runs even if the lock wait or the write throws; otherwise a stuck
            // nonzero count would make every later mode read skip updating State.
            lock (_stateSync)
                _modeWritesPending--;
        }
    }

    public async Task SetPttAsync(bool enabled)
    {
        // Unlike the other setters, State.Ptt changes only after the command is written, so a
        // failed write leaves it as it was and throws to the caller; while disconnected the call
        // quietly does nothing.
        await _radioLock.WaitAsync();
        try
        {
            if (!IsConnected) return;
            await _transport.WriteAsync(enabled ? "TX0;" : "RX;");
            State.Ptt = enabled;
            Raise();
        }
        finally { _radioLock.Release(); }
    }

    public Task RefreshAsync() => RefreshAsync(CancellationToken.None);

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // The lock wait is cancellable, so stopping the monitor does not hang behind a long user
        // command.
        await _radioLock.WaitAsync(cancellationToken);
        try
        {
            // No poll runs while transmitting or while any user write is still queued or in
            // flight.
            if (!IsConnected || State.Ptt || _transport.IsTxAudioStreaming || FrequencyWritePending || Volatile.Read(ref _modeWritesPending) != 0)
                return;
            long frequencyRevision = Interlocked.Read(ref _frequencyRevision);
            long modeRevision = Interlocked.Read(ref _modeRevision);
            // Both queries go out in one call under the same lock, and the responses are indexed
            // in request order.
            IReadOnlyList<string?> responses = await _transport.QueryManyAsync(["FA;", "MD;"], 800, cancellationToken);
            long frequency = ParseFrequency(responses[0]);
            RadioMode mode = ParseMode(responses[1]);
            // A cancellation that arrives during the exchange throws here, so the sample is
            // dropped before it touches State.
            cancellationToken.ThrowIfCancellationRequested();
            bool changed = false;
            lock (_stateSync)
            {
                // A monitor sample can span a user change or include the adapter's
                // first glitch response. Keep the selected state until its write
                // confirms and do not raise an event for that stale response.
                if (frequencyRevision == _frequencyRevision && !FrequencyWritePending)
                {
                    // changed accumulates with |=, so one event covers a change to either field.
                    changed |= State.Frequency != frequency;
                    State.Frequency = frequency;
                }
                if (modeRevision == _modeRevision && _modeWritesPending == 0)
                {
                    changed |= State.Mode != mode;
                    State.Mode = mode;
                }
            }
            if (changed) Raise();
        }
        finally { _radioLock.Release(); }
    }

    private bool FrequencyWritePending
    {
        // Stays true from queuing until the sender clears its running flag, which includes the 15
        // ms pause after each write.
        get { lock (_frequencySync) return _pendingFrequency != 0 || Volatile.Read(ref _frequencySenderRunning) != 0; }
    }

    private void StartMonitoring()
    {
        // The loop captures this local cts rather than the field, so clearing the field later does
        // not affect a running loop.
        var cts = new CancellationTokenSource();
        _monitorCts = cts;
        _monitorTask = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // The delay comes first, so the first poll runs a second after ConnectAsync's
                    // own refresh.
                    await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
                    try { await RefreshAsync(cts.Token); }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }
                    // An outside front panel can change frequency/mode without the
                    // app, but one failed/timed-out poll must not evict the UI. A
                    // later successful poll can still resume updating.
                    catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException)
                    {
                        AudioTuningTrace.Log("CAT state refresh failed: " + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        });
    }

    private async Task StopMonitoringAsync()
    {
        if (_monitorCts == null)
        {
            return;
        }

        // Cancels and then awaits the loop, so no refresh still holds the link when the caller
        // goes on to close or reopen it.
        _monitorCts.Cancel();
        if (_monitorTask != null)
        {
            await _monitorTask;
        }

        _monitorCts.Dispose();
        _monitorCts = null;
        _monitorTask = null;
    }

    private static long ParseFrequency(string? response)
    {
        // Needs FA, digits only (NumberStyles.None rejects signs and spaces), and a trailing
        // semicolon, within 100000 to 99999999 Hz; for example, FA00007074000; gives 7074000.
        if (!response!.StartsWith("FA", StringComparison.Ordinal) ||
            !response.EndsWith(';') ||
            !long.TryParse(response.AsSpan(2, response.Length - 3), NumberStyles.None, CultureInfo.InvariantCulture, out long f) ||
            f is < 100_000 or > 99_999_999)
        {
            throw new InvalidOperationException("Invalid FA response: " + response);
        }

        return f;
    }

    private static RadioMode ParseMode(string? response)
    {
        // Passes only exactly MD, one digit from 1 to 5 and a semicolon; for example, MD3; maps to
        // CW.
        if (response!.Length != 4 ||
            !response.StartsWith("MD", StringComparison.Ordinal) ||
            response[3] != ';' ||
            response[2] is < '1' or > '5')
        {
            throw new InvalidOperationException("Invalid MD response: " + response);
        }

        return FromCatMode(response[2] - '0');
    }

    /// <summary>
    /// The codes mirror FromCatMode, and an unlisted mode is sent as 2, the USB code.
    /// </summary>
    private static int ToCatMode(RadioMode m) => m switch
    {
        RadioMode.LSB => 1,
        RadioMode.USB => 2,
        RadioMode.CW => 3,
        RadioMode.FM => 4,
        RadioMode.AM => 5,
        _ => 2
    };

    /// <summary>
    /// ParseMode only passes 1 to 5, so the USB fallback is never reached from there.
    /// </summary>
    private static RadioMode FromCatMode(int n) => n switch
    {
        1 => RadioMode.LSB,
        2 => RadioMode.USB,
        3 => RadioMode.CW,
        4 => RadioMode.FM,
        5 => RadioMode.AM,
        _ => RadioMode.USB
    };

    private void EnsureConnected()
    {
        if (!IsConnected) throw new InvalidOperationException("Radio is not connected.");
    }

    /// <summary>
    /// Handlers run on the calling thread, which can be the monitor's thread-pool thread, and only
    /// after the state lock is released.
    /// </summary>
    private void Raise()
    {
        RadioState snapshot;
        lock (_stateSync) { snapshot = State.Clone(); }

        // Event consumers get a snapshot taken under the state lock.
        StateChanged?.Invoke(this, snapshot);
    }
}
