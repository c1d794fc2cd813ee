/*
 * Drives a radio over one serial port: command writes, reply queries and transmit audio all pass
 * through a single async lock, while a background task may own reads and split incoming bytes into
 * receive audio and command replies. OpenAsync must come first, and most operations then check
 * that the port is open and refuse to run while transmit audio is active. When a receive mode is
 * remembered but its reader is stopped, writes and queries pause the reader, talk to the port
 * directly and restart it from that mode afterwards. Audio state changes are announced through an
 * event raised after the lock is released.
 */
using System.IO.Ports;
using System.Text;
using System.Runtime.CompilerServices;

namespace qrvCAT.Radio;

public sealed class SerialCatTransport : ICatTransport, IAsyncDisposable
{
    /// <summary>
    /// Null until OpenAsync and again after CloseAsync; IsOpen and EnsureOpen both test it.
    /// </summary>
    private SerialPort? _port;
    /// <summary>
    /// Binary semaphore guarding port I/O and audio state; every public async operation except
    /// OpenAsync takes it, and no private helper takes it again, so helpers must only be called
    /// with it held.
    /// </summary>
    private readonly SemaphoreSlim _ioLock = new(1, 1);
    /// <summary>
    /// The cancellation source, reader task and session below belong to one running reader;
    /// StartAudioReader sets all three together and PauseAudioReaderAsync clears them together.
    /// </summary>
    private CancellationTokenSource? _audioCts;
    private Task? _audioTask;
    private CatAudioSession? _audioSession;
    /// <summary>
    /// Remembered receive mode, kept while the reader is paused so writes and queries know whether
    /// to restart it.
    /// </summary>
    private TruSdxAudioMode _audioMode = TruSdxAudioMode.Off;
    /// <summary>
    /// Volatile because WriteTxAudioAsync reads it before taking the lock and the public getter
    /// reads it from any thread.
    /// </summary>
    private volatile bool _isTxAudioStreaming;

    public event EventHandler? AudioStateChanged;

    private void NotifyAudioStateChanged() => AudioStateChanged?.Invoke(this, EventArgs.Empty);

    public TruSdxAudioMode AudioMode => _audioMode;
    /// <summary>
    /// True only while a reader task exists and has not finished, so it can be false while
    /// AudioMode is not Off, e.g. during a pause for a query or after the read loop has ended.
    /// </summary>
    public bool IsAudioStreaming => _audioTask is { IsCompleted: false };
    public event EventHandler<byte[]>? AudioBytesReceived;
    public bool IsTxAudioStreaming => _isTxAudioStreaming;

    public bool IsOpen => _port?.IsOpen == true;
    public string Description => IsOpen ? $"Serial {_port!.PortName} @ {_port.BaudRate}" : "Serial";

    public Task<IReadOnlyList<string>> GetPortsAsync() =>
        Task.FromResult<IReadOnlyList<string>>(SerialPort.GetPortNames());

    /// <summary>
    /// Opens synchronously and returns a finished task; a call while already open does nothing, so
    /// a new port name or baud rate needs CloseAsync first. Both buffers are discarded right after
    /// opening so earlier bytes are not read as replies.
    /// </summary>
    public Task OpenAsync(string portName, int baudRate, CancellationToken cancellationToken = default)
    {
        if (IsOpen) return Task.CompletedTask;
        if (string.IsNullOrWhiteSpace(portName))
            throw new InvalidOperationException("No COM port selected.");

        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            DtrEnable = true,
            RtsEnable = false,
            ReadTimeout = 1000,
            WriteTimeout = 1000,
            Encoding = Encoding.ASCII,
            NewLine = ";"
        };
        _port.Open();
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The reader is stopped before Close so its loop ends through cancellation, and the inner
    /// finally disposes the port and resets state even if Close throws. The event fires after the
    /// lock is released, so handlers that call back into this transport do not wait on it.
    /// </summary>
    public async Task CloseAsync()
    {
        await _ioLock.WaitAsync();
        try
        {
            await PauseAudioReaderAsync();
            try
            {
                if (_port?.IsOpen == true) _port.Close();
            }
            finally
            {
                _port?.Dispose();
                _port         = null;
                _audioMode    = TruSdxAudioMode.Off;
                _isTxAudioStreaming = false;
            }
        }
        finally
        {
            _ioLock.Release();
            NotifyAudioStateChanged();
        }
    }

    public async Task WriteAsync(string command, CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureOpen();
            if (_isTxAudioStreaming) throw new InvalidOperationException("Stop TX audio before sending CAT commands.");
            if (IsAudioStreaming)
            {
                // Commands share the byte stream with live PCM; the reader keeps running.
                _port!.Write(Normalize(command));
                return;
            }

            // Captured before pausing so the finally block restarts the reader only when a receive
            // mode was set; StartAudioReader sends the UA command for that stored mode again.
            var resumeAudio = _audioMode != TruSdxAudioMode.Off;
            await PauseAudioReaderAsync();
            try
            {
                // No reply is read here, so stale input is simply dropped before writing.
                _port!.DiscardInBuffer();
                _port.Write(Normalize(command));
            }
            finally
            {
                if (resumeAudio && IsOpen) StartAudioReader();
            }
        }
        finally { _ioLock.Release(); }
    }

    /// <summary>
    /// Single-command form of QueryManyAsync; one command always yields a one-entry list.
    /// </summary>
    public async Task<string> QueryAsync(string command, int timeoutMs = 800,
        CancellationToken cancellationToken = default)
        => (await QueryManyAsync([command], timeoutMs, cancellationToken))[0];

    /// <summary>
    /// Replies come back in command order. With a live reader, each command is handed to the
    /// session, which picks its reply out of the mixed audio stream; otherwise the blocking serial
    /// reads run on a pool thread.
    /// </summary>
    public async Task<IReadOnlyList<string>> QueryManyAsync(IReadOnlyList<string> commands,
        int timeoutMs = 800, CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureOpen();
            if (_isTxAudioStreaming) throw new InvalidOperationException("CAT queries are unavailable while TX audio is streaming.");
            if (IsAudioStreaming && _audioSession is { } session)
            {
                // The background reader owns serial reads while audio is active.
                var replies = new List<string>(commands.Count);
                foreach (var command in commands)
                    replies.Add(await session.QueryAsync(command, text => _port!.Write(Normalize(text)), timeoutMs, cancellationToken));
                return replies;
            }
            var resumeAudio = _audioMode != TruSdxAudioMode.Off;
            await PauseAudioReaderAsync();
            try
            {
                return await Task.Run<IReadOnlyList<string>>(() =>
                {
                    // With a receive mode set, UA0; is sent and input is drained before querying,
                    // so leftover audio bytes do not reach the reply parser.
                    if (resumeAudio)
                    {
                        _port!.Write("UA0;");
                        DrainInput(cancellationToken);
                    }
                    var replies = new List<string>(commands.Count);
                    foreach (var command in commands)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        replies.Add(QueryCore(command, timeoutMs, cancellationToken));
                    }
                    return replies;
                }, cancellationToken);
            }
            finally
            {
                // The restart also runs after a timeout or cancellation, as long as the port is
                // still open.
                if (resumeAudio && IsOpen) StartAudioReader();
            }
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Reads one byte at a time with a 20 ms read timeout, so cancellation and the overall deadline
    /// are checked between bytes; the parser built from the command returns a reply once it
    /// recognises one. With timeoutMs 800 and a silent radio, roughly forty empty reads pass before
    /// the TimeoutException. The shorter ReadTimeout stays set afterwards.
    /// </summary>
    private string QueryCore(string command, int timeoutMs, CancellationToken cancellationToken)
    {
        _port!.DiscardInBuffer();
        _port.ReadTimeout = 20;
        _port.Write(Normalize(command));
        var parser = new CatResponseParser(command);
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var next = _port.ReadByte();
                if (next < 0) continue;
                var reply = parser.Feed((byte)next);
                if (reply is not null) return reply;
            }
            catch (TimeoutException) { }
        }
        throw new TimeoutException("No CAT response to " + command);
    }

    /// <summary>
    /// Throws bytes away until one read waits the full 20 ms or 200 ms have passed, then discards
    /// whatever the driver still holds; a continuous stream stops at the 200 ms cap.
    /// </summary>
    private void DrainInput(CancellationToken cancellationToken)
    {
        _port!.ReadTimeout = 20;
        var gapDeadline = Environment.TickCount64 + 200;
        while (Environment.TickCount64 < gapDeadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { _ = _port.ReadByte(); }
            catch (TimeoutException) { break; }
        }
        _port.DiscardInBuffer();
    }

    /// <summary>
    /// Cancels the reader and waits up to two seconds. The filter swallows the loop's exception
    /// only once the task has finished, so a wait timeout propagates and the fields keep their
    /// values. _audioMode is left untouched so callers can restart in the same mode.
    /// </summary>
    private async Task PauseAudioReaderAsync()
    {
        _audioCts?.Cancel();
        if (_audioTask is not null)
        {
            try { await _audioTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception) when (_audioTask.IsCompleted) { }
        }
        _audioCts?.Dispose();
        _audioCts = null; _audioTask = null; _audioSession = null;
    }

    /// <summary>
    /// Needs the lock held and any previous reader paused. Sends UA with the numeric value of
    /// _audioMode and runs AudioReadLoop on a pool thread with locally captured token and session,
    /// so a later restart cannot change what this loop uses. The continuation raises
    /// AudioStateChanged again whenever the loop ends.
    /// </summary>
    private void StartAudioReader()
    {
        _port!.DiscardInBuffer();
        _port.ReadTimeout = 20;
        _port.Write($"UA{(int)_audioMode};");
        var cts = new CancellationTokenSource();
        var session = new CatAudioSession(data => AudioBytesReceived?.Invoke(this, data));
        _audioCts = cts;
        _audioSession = session;
        _audioTask = Task.Run(() => AudioReadLoop(session, cts.Token));
        _audioTask.ContinueWith(completed =>
        {
            // Observe the fault so a stream shutdown does not go unobserved.
            _ = completed.Exception;
            NotifyAudioStateChanged();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        NotifyAudioStateChanged();
    }

    /// <summary>
    /// Off goes to StopAudioStreamAsync before the lock is taken, because that method takes the
    /// lock itself. A running reader in the same mode is left alone; any other change pauses it and
    /// starts a fresh reader with a new session.
    /// </summary>
    public async Task StartAudioStreamAsync(
        TruSdxAudioMode mode = TruSdxAudioMode.RxSpeakerOff,
        CancellationToken cancellationToken = default)
    {
        if (mode == TruSdxAudioMode.Off) { await StopAudioStreamAsync(cancellationToken); return; }
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureOpen();
            if (_isTxAudioStreaming) throw new InvalidOperationException("Stop TX audio before starting RX audio.");
            if (IsAudioStreaming && _audioMode == mode) return;
            await PauseAudioReaderAsync();
            _audioMode = mode;
            StartAudioReader();
        }
        finally
        {
            _ioLock.Release();
            NotifyAudioStateChanged();
        }
    }

    /// <summary>
    /// Read timeouts only recheck the loop condition. Any other exception ends the loop quietly
    /// only once cancellation was requested; otherwise it faults the task, and the continuation
    /// observes it. session.End runs on every exit.
    /// </summary>
    private void AudioReadLoop(CatAudioSession session, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _port?.IsOpen == true)
            {
                try
                {
                    var next = _port.ReadByte();
                    if (next >= 0) session.Feed((byte)next);
                }
                catch (TimeoutException) { }
                catch when (ct.IsCancellationRequested) { return; }
            }
        }
        finally { session.End(); }
    }

    /// <summary>
    /// Returns quietly when the port is closed. The reader is stopped before input is discarded and
    /// UA0; is written, and the mode becomes Off so later writes and queries do not restart it.
    /// </summary>
    public async Task StopAudioStreamAsync(CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            if (!IsOpen) return;
            if (_isTxAudioStreaming) throw new InvalidOperationException("Stop TX audio before stopping RX audio.");
            await PauseAudioReaderAsync();
            _port!.DiscardInBuffer();
            _port.Write("UA0;");
            _audioMode = TruSdxAudioMode.Off;
        }
        finally
        {
            _ioLock.Release();
            NotifyAudioStateChanged();
        }
    }

    /// <summary>
    /// Stops the receive reader without restarting it, writes UA1;TX0; and records RxSpeakerOn.
    /// Until StopTxAudioAsync runs, writes, queries and receive start or stop throw.
    /// </summary>
    public async Task StartTxAudioAsync(CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureOpen();
            if (_isTxAudioStreaming) return;
            await PauseAudioReaderAsync();
            _port!.DiscardInBuffer();
            _port.Write("UA1;TX0;");
            _audioMode = TruSdxAudioMode.RxSpeakerOn;
            _isTxAudioStreaming = true;
        }
        finally { _ioLock.Release(); NotifyAudioStateChanged(); }
    }

    /// <summary>
    /// The flag is checked before the lock to fail fast and again under it, because
    /// StopTxAudioAsync may have cleared it meanwhile; in that case the samples are dropped
    /// silently.
    /// </summary>
    public async Task WriteTxAudioAsync(ReadOnlyMemory<byte> samples,
        CancellationToken cancellationToken = default)
    {
        if (!_isTxAudioStreaming) throw new InvalidOperationException("TX audio stream is not active.");
        if (samples.Length == 0) return;
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            if (!_isTxAudioStreaming) return;
            _port!.Write(samples.ToArray(), 0, samples.Length);
        }
        finally { _ioLock.Release(); }
    }

    /// <summary>
    /// Clears the flag first so queued WriteTxAudioAsync calls drop their data. It then sends a
    /// lone ';' and RX; three times, pausing 510 ms in total, discards input, and restarts the
    /// reader in a mode taken from the RadioSpeakerUsbAudio preference (false by default, giving
    /// RxSpeakerOff). If cancelled midway, the flag stays cleared and no reader is started.
    /// </summary>
    public async Task StopTxAudioAsync(CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            if (!IsOpen || !_isTxAudioStreaming) return;
            _isTxAudioStreaming = false;
            await Task.Delay(120, cancellationToken);
            _port!.Write(";");
            await Task.Delay(40, cancellationToken);
            _port.Write("RX;");
            await Task.Delay(100, cancellationToken);
            _port.Write("RX;");
            await Task.Delay(100, cancellationToken);
            _port.Write("RX;");
            await Task.Delay(150, cancellationToken);
            _port.DiscardInBuffer();
            _audioMode = Microsoft.Maui.Storage.Preferences.Default.Get("RadioSpeakerUsbAudio", false)
                ? TruSdxAudioMode.RxSpeakerOn
                : TruSdxAudioMode.RxSpeakerOff;
            StartAudioReader();
        }
        finally { _ioLock.Release(); NotifyAudioStateChanged(); }
    }

    /// <summary>
    /// Appends ';' only when missing, e.g. "ID" becomes "ID;" while "ID;" is sent unchanged.
    /// </summary>
    private static string Normalize(string command) =>
        command.EndsWith(';') ? command : command + ";";

    private void EnsureOpen()
    {
        if (_port?.IsOpen != true)
            throw new InvalidOperationException("CAT port is not open.");
    }

    /// <summary>
    /// CloseAsync runs first because it needs the semaphore that is disposed next.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        _ioLock.Dispose();
    }
}
