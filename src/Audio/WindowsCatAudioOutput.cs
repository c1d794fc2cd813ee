/*
 * Plays unsigned 8-bit receive audio arriving at 7825 samples per second on a WinMM device. AddU8
 * converts each chunk to 16-bit with input gain, tune muting and fade-in, then queues it in a
 * four-second buffer. A resampler drains that buffer at 48000 Hz for playback. Playback starts
 * only once 300 ms is queued, and it pauses to refill whenever the queue drops below 80 ms. Every
 * start fades back in. One lock covers device state, and any failure while adding audio shuts the
 * device down.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using qrvCAT.Radio;
using System.Linq;

namespace qrvCAT.Audio;

/// <summary>WinMM/NAudio receive playback at the radio's 7825 Hz content rate.</summary>
public sealed class WindowsCatAudioOutput : IAudioOutput, IDisposable
{
    private readonly object _outputSync = new();
    private BufferedWaveProvider? _buffer;
    private WaveOutEvent? _output;
    private IWaveProvider? _waveProvider;
    private float _volume = 0.75f;
    private float _inputGain = 1f;
    private bool _playStarted;
    private int _fadeInSamplesRemaining;
    private const int FadeInSamples = 157; // a little more than 20 ms at 7825 sps
    private const int TuneMuteMilliseconds = 200;
    /// <summary>
    /// -1 marks a timestamp not yet set.
    /// </summary>
    private long _lastHandledTuneMs = -1, _lastAddMs = -1, _reprimeStartedMs = -1;
    private long _reprimeInputBytes;
    private long _underruns, _overflows;

    public int BufferedMilliseconds { get { lock (_outputSync) return (int)(_buffer?.BufferedDuration.TotalMilliseconds ?? 0); } }
    public long Underruns => Interlocked.Read(ref _underruns);
    public long Overflows => Interlocked.Read(ref _overflows);
    public bool IsAvailable => WaveOut.DeviceCount > 0;
    public bool IsPlaying { get { lock (_outputSync) return _output?.PlaybackState == PlaybackState.Playing; } }
    public bool IsReady { get { lock (_outputSync) return _output is not null && _buffer is not null; } }
    public float InputGain { get { lock (_outputSync) return _inputGain; } set { lock (_outputSync) _inputGain = Math.Clamp(value, .1f, 1.5f); } }
    public float Volume { get { lock (_outputSync) return _volume; } set { lock (_outputSync) { _volume = Math.Clamp(value, 0f, 1f); if (_output is not null) _output.Volume = _volume; } } }
    public Task<IReadOnlyList<string>> GetDevicesAsync() => Task.FromResult<IReadOnlyList<string>>(Enumerable.Range(0, WaveOut.DeviceCount).Select(i => $"{i}: {WaveOut.GetCapabilities(i).ProductName}").ToArray());

    public Task StartAsync(int deviceIndex)
    {
        lock (_outputSync)
        {
            StopCore();
            if (deviceIndex < 0 || deviceIndex >= WaveOut.DeviceCount) throw new ArgumentOutOfRangeException(nameof(deviceIndex));
            try
            {
                var source = new WaveFormat(TruSdxAudioStream.RxSampleRate, 16, 1);
                // ReadFully makes reads from an empty buffer return silence instead of ending the
                // stream.
                _buffer = new(source) { BufferDuration = TimeSpan.FromSeconds(4), DiscardOnBufferOverflow = false, ReadFully = true };
                var sampleProvider = new WdlResamplingSampleProvider(new Pcm16BitToSampleProvider(_buffer), 48000);
                _waveProvider = new SampleToWaveProvider16(sampleProvider);
                _output = new WaveOutEvent { DeviceNumber = deviceIndex, DesiredLatency = 180, NumberOfBuffers = 3 };
                _output.Volume = _volume;
                _output.Init(_waveProvider);
                // Starts in the priming state: nothing plays until 300 ms is queued.
                _playStarted = false; _fadeInSamplesRemaining = FadeInSamples; _reprimeStartedMs = AudioTuningTrace.NowMs; _reprimeInputBytes = 0;
                Interlocked.Exchange(ref _underruns, 0);
                Interlocked.Exchange(ref _overflows, 0);
                _lastAddMs = -1; _lastHandledTuneMs = -1;
                return Task.CompletedTask;
            }
            catch { StopCore(); throw; }
        }
    }

    public void AddU8(byte[] data)
    {
        lock (_outputSync)
        {
            // Chunks arriving before StartAsync or after a stop are dropped.
            if (_buffer is null || _output is null || data.Length == 0) return;
            // A failure stops and releases the device before rethrowing, so IsReady is false
            // afterwards.
            try
            {
                AddCore(data);
            }
            catch { StopCore(); throw; }
        }
    }

    private void AddCore(byte[] data)
    {
        var buffer = _buffer!;
        var output = _output!;
        // Stopped after playback began means the device ended on its own; the Paused state set on
        // underrun does not trip this.
        if (_playStarted && output.PlaybackState == PlaybackState.Stopped) throw new IOException("Windows audio output stopped unexpectedly.");
        var now = AudioTuningTrace.NowMs;
        var previous = Interlocked.Exchange(ref _lastAddMs, now);
        // Gaps of more than 60 ms between chunks are logged with the current buffer depth.
        if (previous >= 0 && now - previous > 60) AudioTuningTrace.Log($"OUTPUT input GAP {now - previous} ms · buffer {buffer.BufferedDuration.TotalMilliseconds:0} ms");
        DiagnosticsTuneAudio(data, now);
        _reprimeInputBytes += data.Length;

        // Mute the local transient shortly after a tune event, then fade back in.
        var tuneAge = AudioTuningTrace.TuneAgeMs;
        // A negative age counts as no tune.
        var transient = tuneAge >= 0 && tuneAge < TuneMuteMilliseconds;
        var tune = AudioTuningTrace.LastTuneMs;
        // Each distinct tune timestamp re-arms the fade only once.
        if (tune >= 0 && tune != _lastHandledTuneMs)
        {
            _lastHandledTuneMs = tune; _fadeInSamplesRemaining = FadeInSamples;
            AudioTuningTrace.Log($"OUTPUT TUNE MUTE {TuneMuteMilliseconds} ms");
        }
        var converted = new byte[data.Length * 2];
        var offset = 0;
        foreach (var b in data)
        {
            var centered = (b - 128f) * _inputGain;
            float gain = 1;
            // While muted, the fade counter is not consumed, so the full 157-sample ramp follows
            // the mute; the ramp runs from 0 up to 156/157.
            if (transient) gain = 0;
            else if (_fadeInSamplesRemaining > 0) { gain = (FadeInSamples - _fadeInSamplesRemaining) / (float)FadeInSamples; _fadeInSamplesRemaining--; }
            // Byte 255 at gain 1 gives 127 × 256 = 32512; at gain 1.5 it gives 48768, which clamps
            // to 32767.
            var s = (short)Math.Clamp((int)MathF.Round(centered * 256f * gain), short.MinValue, short.MaxValue);
            converted[offset++] = (byte)(s & 0xff); converted[offset++] = (byte)((s >> 8) & 0xff);
        }
        // A chunk that does not fit whole is dropped and counted, never partly queued.
        if (converted.Length > buffer.BufferLength - buffer.BufferedBytes) { Interlocked.Increment(ref _overflows); return; }
        buffer.AddSamples(converted, 0, converted.Length);
        if (!_playStarted && buffer.BufferedDuration.TotalMilliseconds >= 300)
        {
            // Elapsed milliseconds since priming began, held to at least 1 so the logged byte rate
            // cannot divide by zero.
            var seconds = _reprimeStartedMs >= 0 ? Math.Max(1, now - _reprimeStartedMs) : 0;
            var inputRate = seconds > 0 ? _reprimeInputBytes * 1000.0 / seconds : 0;
            output.Play(); _playStarted = true;
            AudioTuningTrace.Log($"OUTPUT PLAY · buffer {buffer.BufferedDuration.TotalMilliseconds:0} ms · fade {FadeInSamples * 1000.0 / 7825:0} ms · UA2 {inputRate:0} B/s · source 7825 Hz · output 48000 Hz");
        }
        // Below 80 ms, playback pauses and priming restarts, so it resumes only at 300 ms again
        // with a fresh fade.
        if (_playStarted && buffer.BufferedDuration.TotalMilliseconds < 80)
        {
            Interlocked.Increment(ref _underruns);
            AudioTuningTrace.Log($"OUTPUT UNDERRUN/PAUSE · buffer {buffer.BufferedDuration.TotalMilliseconds:0} ms");
            output.Pause(); _playStarted = false; _fadeInSamplesRemaining = FadeInSamples; _reprimeStartedMs = now; _reprimeInputBytes = 0;
        }
    }

    private void DiagnosticsTuneAudio(byte[] data, long nowMs)
    {
    }

    public Task StopAsync() { lock (_outputSync) StopCore(); return Task.CompletedTask; }
    private void StopCore()
    {
        // Fields are cleared before stopping, so the instance is left stopped even if Stop or
        // Dispose throws; those errors are logged rather than rethrown.
        var output = _output; _output = null;
        _buffer = null; _waveProvider = null;
        _playStarted = false;
        if (output is null) return;
        try { output.Stop(); } catch (Exception ex) { AudioTuningTrace.Log("Windows audio stop failed: " + ex.Message); }
        try { output.Dispose(); } catch (Exception ex) { AudioTuningTrace.Log("Windows audio disposal failed: " + ex.Message); }
    }
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
