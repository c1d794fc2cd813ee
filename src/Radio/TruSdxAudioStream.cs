/*
 * Keeps the most recent seconds of receive audio from an ICatTransport in a fixed-size ring buffer
 * and tracks a running count, a per-second rate and min/max byte statistics. Bytes arrive through
 * the transport's AudioBytesReceived event, are appended under one lock, then re-raised as
 * SamplesReceived; consumers pull them with Read or ReadAvailable. A state change that ends
 * receive streaming or starts transmit audio clears the buffer and statistics. Start and stop
 * delegate to the transport, and disposing unsubscribes and stops any running stream.
 */
using System.Threading.Channels;

namespace qrvCAT.Radio;

/// <summary>Buffered stream of the radio's 7825 Hz 8-bit TruSDX audio.</summary>
public sealed class TruSdxAudioStream : IAsyncDisposable
{
    public const int RxSampleRate = 7825;
    private const int DefaultBufferSeconds = 4;
    private readonly ICatTransport _transport;
    private readonly object _sync = new();
    /// <summary>
    /// Sized to bufferSeconds of samples but never under one second: 4 s gives 31300 bytes, and 0
    /// or a negative value gives 7825.
    /// </summary>
    private readonly byte[] _ring;
    /// <summary>
    /// _read is the oldest sample, _write the next free slot and _count the number held; all three
    /// change only under _sync.
    /// </summary>
    private int _read;
    private int _write;
    private int _count;
    private DateTime _rateWindowStartedUtc = DateTime.UtcNow;
    /// <summary>
    /// Set once by DisposeAsync; StartAsync and StopAsync check it.
    /// </summary>
    private bool _disposed;

    public TruSdxAudioStream(ICatTransport transport, int bufferSeconds = DefaultBufferSeconds)
    {
        _transport = transport;
        _ring = new byte[Math.Max(RxSampleRate, RxSampleRate * bufferSeconds)];
        _transport.AudioBytesReceived += OnAudioBytesReceived;
        _transport.AudioStateChanged += OnAudioStateChanged;
    }

    /// <summary>
    /// The transport also raises this when a reader ends during a pause for a command or query, so
    /// that pause can clear the buffer as well.
    /// </summary>
    private void OnAudioStateChanged(object? sender, EventArgs e)
    {
        // Drop buffered RX audio when streaming stops or TX takes over.
        if (!_transport.IsAudioStreaming || _transport.IsTxAudioStreaming)
            Clear();
    }

    public TruSdxAudioMode Mode => _transport.AudioMode;
    public bool IsStreaming => _transport.IsAudioStreaming;

    /// <summary>
    /// Traces timing and level gaps before buffering: blocks arriving 70 ms apart log a GAP, and a
    /// block ending at 200 followed by one starting at 100 logs a jump of 100.
    /// </summary>
    private void OnAudioBytesReceived(object? sender, byte[] data)
    {
        if (data.Length == 0)
            return;

        var nowMs = AudioTuningTrace.NowMs;
        // Swapped atomically because the field lives outside the lock; -1 means no earlier block,
        // so the first block never logs a gap.
        var previousMs = Interlocked.Exchange(ref _lastBlockMs, nowMs);
        if (previousMs >= 0 && nowMs - previousMs > 50)
            AudioTuningTrace.Log($"RX audio GAP {nowMs - previousMs} ms · block {data.Length} B");

        if (_lastByte is { } lastByte)
        {
            var jump = Math.Abs(data[0] - lastByte);
            if (jump >= 80)
                AudioTuningTrace.Log($"RX boundary jump {jump} · {lastByte}->{data[0]}");
        }
        // Kept so the next block's first byte can be compared against it.
        _lastByte = data[^1];

        // Audio is order-sensitive, so keep every byte in FIFO order.
        lock (_sync)
        {
            foreach (var sample in data)
            {
                _ring[_write] = sample;
                _write = (_write + 1) % _ring.Length;
                // When the buffer is full, the oldest slot is overwritten and _read moves past it,
                // so the buffer always holds the newest bytes.
                if (_count < _ring.Length) _count++;
                else _read = (_read + 1) % _ring.Length; // keep latest-seconds window
                // Min and max cover every byte since the last Clear, not only what is still
                // buffered.
                if (sample < _minSample) _minSample = sample;
                if (sample > _maxSample) _maxSample = sample;
            }
        }

        // Once at least a second has passed, the rate divides the window's count by its real
        // length: 8000 bytes over 1.02 s gives 7843. The rate only updates when bytes arrive, so
        // it holds its last value after a stop until Clear.
        lock (_sync)
        {
            _totalSamples += data.Length;
            _samplesThisWindow += data.Length;
            var now = DateTime.UtcNow;
            var elapsed = (now - _rateWindowStartedUtc).TotalSeconds;
            if (elapsed >= 1)
            {
                _samplesPerSecond = (long)Math.Round(_samplesThisWindow / elapsed);
                _samplesThisWindow = 0;
                _rateWindowStartedUtc = now;
            }
        }
        // Raised outside the lock with the same array the transport supplied.
        SamplesReceived?.Invoke(this, data);
    }
    private long _totalSamples;
    private long _samplesThisWindow;
    private long _samplesPerSecond;
    /// <summary>
    /// The starting values let the first byte set both extremes; the getters report 0 until any
    /// byte arrives.
    /// </summary>
    private byte _minSample = 255, _maxSample;
    private byte? _lastByte;
    private long _lastBlockMs = -1;

    public int BufferedSamples { get { lock (_sync) return _count; } }
    /// <summary>
    /// For example, 15650 buffered samples report 2 seconds.
    /// </summary>
    public TimeSpan BufferedDuration =>
        TimeSpan.FromSeconds(BufferedSamples / (double)RxSampleRate);

    public long TotalSamples { get { lock (_sync) return _totalSamples; } }
    public long SamplesPerSecond { get { lock (_sync) return _samplesPerSecond; } }
    public byte MinSample { get { lock (_sync) return _totalSamples == 0 ? (byte)0 : _minSample; } }
    public byte MaxSample { get { lock (_sync) return _totalSamples == 0 ? (byte)0 : _maxSample; } }
    public double BufferFillPercent
    {
        get { lock (_sync) return 100.0 * _count / _ring.Length; }
    }
    public event EventHandler<byte[]>? SamplesReceived;

    /// <summary>
    /// The buffer is cleared even when the transport is already streaming in the same mode and
    /// therefore does nothing.
    /// </summary>
    public Task StartAsync(
        TruSdxAudioMode mode = TruSdxAudioMode.RxSpeakerOff,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (mode == TruSdxAudioMode.Off) return StopAsync(cancellationToken);
        // Drop stale samples before streaming starts.
        Clear();
        return _transport.StartAudioStreamAsync(mode, cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _transport.StopAudioStreamAsync(cancellationToken);
    }

    /// <summary>Copies up to <paramref name="destination"/>.Length samples.</summary>
    public int Read(Span<byte> destination)
    {
        // Copies oldest first and removes what it copies; an empty buffer returns 0, and 100
        // buffered with 64 requested returns 64 and leaves 36.
        lock (_sync)
        {
            var copied = Math.Min(destination.Length, _count);
            for (var i = 0; i < copied; i++)
            {
                destination[i] = _ring[_read];
                _read = (_read + 1) % _ring.Length;
            }
            _count -= copied;
            return copied;
        }
    }

    /// <summary>Reads available samples without blocking.</summary>
    public byte[] ReadAvailable(int maxSamples = int.MaxValue)
    {
        int available;
        lock (_sync) available = Math.Min(_count, maxSamples);
        // An empty buffer, or maxSamples of zero or less, gives an empty array.
        if (available <= 0) return [];
        var data = new byte[available];
        var copied = Read(data);
        // Read takes the lock again, and Clear may run in between, so the array is trimmed to what
        // was actually copied.
        return copied == data.Length ? data : data[..copied];
    }

    public void Clear()
    {
        // Resets positions and every statistic together and restarts the rate window from now; the
        // gap and jump trace state is kept.
        lock (_sync)
        {
            _read = _write = _count = 0;
            _totalSamples = _samplesThisWindow = _samplesPerSecond = 0;
            _rateWindowStartedUtc = DateTime.UtcNow;
            _minSample = 255;
            _maxSample = 0;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once; unsubscribing before the stop means its state event no
        // longer reaches this instance.
        if (_disposed) return;
        _disposed = true;
        _transport.AudioBytesReceived -= OnAudioBytesReceived;
        _transport.AudioStateChanged -= OnAudioStateChanged;
        if (_transport.IsAudioStreaming)
            await _transport.StopAudioStreamAsync();
    }
}
