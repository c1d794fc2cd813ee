/*
 * Implements the CAT transport contract on a platform where it cannot work. Opening, writing,
 * querying and starting RX or TX audio fail with PlatformNotSupportedException, while closing and
 * stopping complete as no-ops. It reports no ports, is never open and never streams audio. Writes,
 * queries and close share one semaphore, so close waits for an in-flight call before it raises
 * AudioStateChanged.
 */
namespace qrvCAT.Radio;

public sealed class AndroidUsbCatTransport : ICatTransport, IAsyncDisposable
{
    private readonly SemaphoreSlim _ioLock = new(1, 1);

    public event EventHandler? AudioStateChanged;
    private void NotifyAudioStateChanged()
    {
        AudioStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private TruSdxAudioMode _audioMode;
    public TruSdxAudioMode AudioMode => _audioMode;
    public bool IsAudioStreaming => false;
    public bool IsTxAudioStreaming => false;

    public event EventHandler<byte[]>? AudioBytesReceived
    {
        // Handlers are discarded when added, so subscribers never receive audio.
        add { }
        remove { }
    }

    public bool IsOpen => false;
    public string Description => "Android USB Host";

    public Task<IReadOnlyList<string>> GetPortsAsync()
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    public async Task OpenAsync(
        string portName,
        int baudRate,
        CancellationToken ct = default)
    {
        // The yield makes the returned task complete asynchronously before it faults.
        await Task.Yield();
        throw new PlatformNotSupportedException();
    }

    public async Task CloseAsync()
    {
        // Taking the lock makes close wait for any write or query still holding it, and the event
        // fires even though nothing was open.
        await _ioLock.WaitAsync();
        try { }
        finally { _ioLock.Release(); NotifyAudioStateChanged(); }
    }

    public async Task WriteAsync(string command, CancellationToken ct = default)
    {
        await _ioLock.WaitAsync(ct);
        // Releasing in finally keeps the semaphore free after WriteCore throws, so later calls are
        // not blocked.
        try { WriteCore(command); }
        finally { _ioLock.Release(); }
    }

    public async Task<string> QueryAsync(
        string command,
        int timeoutMs = 800,
        CancellationToken ct = default)
    {
        var replies = await QueryManyAsync(new[] { command }, timeoutMs, ct);
        return replies[0];
    }

    public async Task<IReadOnlyList<string>> QueryManyAsync(
        IReadOnlyList<string> commands,
        int timeoutMs = 800,
        CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try { throw new PlatformNotSupportedException(); }
        finally { _ioLock.Release(); }
    }

    private void WriteCore(string command)
        => throw new PlatformNotSupportedException();

    public async Task StartAudioStreamAsync(
        TruSdxAudioMode mode = TruSdxAudioMode.RxSpeakerOff,
        CancellationToken cancellationToken = default)
    {
        // Because the method is async, the exception is stored in the returned task and is seen
        // when that task is awaited, not at the call.
        throw new PlatformNotSupportedException();
    }

    public async Task StopAudioStreamAsync(CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
    }

    public async Task StartTxAudioAsync(CancellationToken cancellationToken = default)
    {
        throw new PlatformNotSupportedException();
    }

    public async Task WriteTxAudioAsync(
        ReadOnlyMemory<byte> samples,
        CancellationToken cancellationToken = default)
    {
        throw new PlatformNotSupportedException();
    }

    public async Task StopTxAudioAsync(CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Closing first lets current lock holders finish before the semaphore is disposed. Any
        // later call that waits on it throws ObjectDisposedException.
        await CloseAsync();
        _ioLock.Dispose();
    }
}
