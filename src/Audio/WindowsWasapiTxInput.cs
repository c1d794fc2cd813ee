/*
 * Captures a WASAPI microphone and turns it into the transmit byte stream. OnData decodes each
 * block and averages its channels to mono. ProcessIncoming low-pass filters and linearly resamples
 * the block to 11520 Hz under _lock. AddTxSample applies gain and quantises each output sample to
 * unsigned 8-bit before SamplesAvailable fires. The FIR delay line and the fractional resampler
 * position carry over between callbacks, so block edges add no discontinuity. StartByDeviceIdAsync
 * and StopAsync reset that state.
 */
namespace qrvCAT.Audio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

public sealed class WindowsWasapiTxInput : IAudioInput
{
    /// <summary>
    /// The Nyquist limit at 11520 Hz is 5760 Hz, which the 5400 Hz ceiling in SetFilterCutoff stays
    /// under.
    /// </summary>
    public const int TxSampleRate = 11520;
    private const int FirTaps = 63;
    private readonly object _lock = new();
    /// <summary>
    /// Circular history of the last 63 mono inputs, written at _firPos.
    /// </summary>
    private readonly double[] _firDelay = new double[FirTaps];
    private double[] _firCoeffs = CreateLowPass(FirTaps, 5200, 48000);
    private double _filterCutoffHz = 5200;
    private int _firPos;
    /// <summary>
    /// Fractional read position in input samples. Between blocks, 0 means the previous block's last
    /// sample and 1 means the next block's first sample.
    /// </summary>
    private double _sourcePosition;
    private double _previousFiltered;
    private bool _havePreviousFiltered;
    private float _gain = 0.7f;

    public double FilterCutoffHz => _filterCutoffHz;

    /// <summary>
    /// Out-of-range requests are clamped, so 6000 becomes 5400. Coefficients are replaced under the
    /// lock, so a block being filtered never mixes two sets. The delay line is kept, so filtering
    /// continues without a reset.
    /// </summary>
    public void SetFilterCutoff(double cutoffHz)
    {
        // Voice-safe range: keep passband below the TX nyquist.
        cutoffHz = Math.Clamp(cutoffHz, 2500, 5400);
        lock (_lock)
        {
            _filterCutoffHz = cutoffHz;
            _firCoeffs = CreateLowPass(FirTaps, cutoffHz, NativeSampleRate > 0 ? NativeSampleRate : 48000);
        }
    }
    private MMDevice? _device;
    private WasapiCapture? _capture;
    /// <summary>
    /// These counters change only through Interlocked and are read the same way by their
    /// properties.
    /// </summary>
    private long _clipCount;
    private long _inputFrames;
    private long _outputSamples;
    private long _callbackCount;

    public bool IsAvailable
    {
        get
        {
            using var e = new MMDeviceEnumerator();
            // Enumerates the endpoints on every read rather than caching the result.
            return e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Count > 0;
        }
    }
    public bool IsCapturing => _capture is not null;
    /// <summary>
    /// Setting 2.0 stores 1.5, and setting 0 stores 0.05.
    /// </summary>
    public float Gain { get => _gain; set => _gain = Math.Clamp(value, 0.05f, 1.5f); }
    public event EventHandler<byte[]>? SamplesAvailable;

    public int NativeSampleRate { get; private set; }
    public int NativeChannels { get; private set; }
    public int NativeBits { get; private set; }
    public string NativeEncoding { get; private set; } = "";
    public float CapturePeakDbfs { get; private set; } = -99;
    public float CaptureRmsDbfs { get; private set; } = -99;
    public float TxPeakDbfs { get; private set; } = -99;
    public short CaptureMinPcm16 { get; private set; }
    public short CaptureMaxPcm16 { get; private set; }
    public long ClipCount => Interlocked.Read(ref _clipCount);
    public long InputFrames => Interlocked.Read(ref _inputFrames);
    public long OutputSamples => Interlocked.Read(ref _outputSamples);
    public long CallbackCount => Interlocked.Read(ref _callbackCount);

    public Task<IReadOnlyList<string>> GetDevicesAsync()
    {
        using var e = new MMDeviceEnumerator();
        return Task.FromResult<IReadOnlyList<string>>(e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(x => x.FriendlyName).ToArray());
    }

    /// <summary>
    /// Windowed-sinc design: with 63 taps the centre tap is index 31. fc is the cutoff as a
    /// fraction of the rate, for example 5200/48000 ≈ 0.108. Each tap is a sinc value weighted by a
    /// Hamming window.
    /// </summary>
    private static double[] CreateLowPass(int taps, double cutoffHz, double sampleRate)
    {
        var h = new double[taps];
        int m = taps - 1;
        double fc = cutoffHz / sampleRate;
        double sum = 0;
        for (int i = 0; i < taps; i++)
        {
            double x = i - m / 2.0;
            // Only the centre tap has x = 0, so it takes the sinc's limit of 2·fc instead of
            // dividing by zero.
            double sinc = Math.Abs(x) < 1e-12 ? 2 * fc : Math.Sin(2 * Math.PI * fc * x) / (Math.PI * x);
            double hamming = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / m);
            h[i] = sinc * hamming;
            sum += h[i];
        }

        // Scaling the taps to sum to 1 gives unity gain at DC, so a constant input comes out
        // unchanged.
        if (Math.Abs(sum) > 1e-12)
            for (int i = 0; i < taps; i++)
                h[i] /= sum;
        return h;
    }

    /// <summary>
    /// The newest sample is written at _firPos, and the loop walks backwards with wrap from 0 to
    /// 62, so coefficient i multiplies the sample from i steps ago.
    /// </summary>
    private double FilterSample(double x)
    {
        _firDelay[_firPos] = x;
        double acc = 0;
        int idx = _firPos;
        for (int i = 0; i < FirTaps; i++)
        {
            acc += _firCoeffs[i] * _firDelay[idx];
            if (--idx < 0) idx = FirTaps - 1;
        }

        if (++_firPos >= FirTaps) _firPos = 0;
        return acc;
    }

    /// <summary>
    /// Converts an index in the GetDevicesAsync order into a device ID and starts by that ID.
    /// </summary>
    public Task StartAsync(int deviceIndex)
    {
        using var e = new MMDeviceEnumerator();
        var devices = e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToArray();
        if (deviceIndex < 0 || deviceIndex >= devices.Length)
            throw new ArgumentOutOfRangeException(nameof(deviceIndex));
        return StartByDeviceIdAsync(devices[deviceIndex].ID);
    }

    public Task StartByDeviceIdAsync(string deviceId)
    {
        StopAsync().GetAwaiter().GetResult();
        using (var e = new MMDeviceEnumerator())
            _device = e.GetDevice(deviceId);
        _capture = new WasapiCapture(_device);
        NativeSampleRate = _capture.WaveFormat.SampleRate;
        NativeChannels = _capture.WaveFormat.Channels;
        NativeBits = _capture.WaveFormat.BitsPerSample;
        NativeEncoding = _capture.WaveFormat.Encoding.ToString();
        // The low-pass is designed at the device's own rate, so its cutoff stays under the TX Nyquist.
        SetFilterCutoff(_filterCutoffHz);
        // State is reset before the handler is attached, so the first callback starts with an
        // empty filter history and no bridge sample.
        ResetProcessingState();
        _capture.DataAvailable += OnData;
        _capture.StartRecording();
        return Task.CompletedTask;
    }

    private void ResetProcessingState()
    {
        lock (_lock)
        {
            _firPos = 0;
            Array.Clear(_firDelay);
            _sourcePosition = 0;
            _previousFiltered = 0;
            _havePreviousFiltered = false;
        }

        Interlocked.Exchange(ref _inputFrames, 0);
        Interlocked.Exchange(ref _outputSamples, 0);
        Interlocked.Exchange(ref _callbackCount, 0);
        Interlocked.Exchange(ref _clipCount, 0);
        CapturePeakDbfs = -99;
        CaptureRmsDbfs = -99;
        CaptureMinPcm16 = 0;
        CaptureMaxPcm16 = 0;
        TxPeakDbfs = -99;
    }

    private void ProcessIncoming(IReadOnlyList<float> incoming)
    {
        if (incoming.Count == 0)
            return;

        byte[]? txBytes = null;
        lock (_lock)
        {
            // Capacity estimate: 480 frames at 48000 Hz give ceil(480·11520/48000) + 2 = 118
            // bytes.
            var output = new List<byte>(Math.Max(8, (int)Math.Ceiling(incoming.Count * (double)TxSampleRate / Math.Max(1, NativeSampleRate)) + 2));

            var filtered = new double[incoming.Count];
            for (int i = 0; i < incoming.Count; i++)
                filtered[i] = FilterSample(incoming[i]);

            // At 48000 Hz the step is 4.1667 input samples per output sample.
            double step = NativeSampleRate / (double)TxSampleRate;

            // Preserve fractional state across callback boundaries. This keeps the resampler continuous
            // instead of re-emitting/crossing the seam and creates cleaner audio/RMS behavior.
            if (_havePreviousFiltered)
            {
                // Interpolates between the previous block's last sample and this block's first.
                // Example: a carried position of 0.1667 emits one sample and moves to 4.3333,
                // which is then rebased to 3.3333 within this block.
                while (_sourcePosition < 1 && filtered.Length > 0)
                {
                    double y = _previousFiltered + (filtered[0] - _previousFiltered) * _sourcePosition;
                    AddTxSample(output, y);
                    _sourcePosition += step;
                }
                _sourcePosition -= 1;
            }

            // Interpolation needs both i and i+1, so the loop stops before the last sample. A
            // one-sample block produces nothing here.
            while (filtered.Length >= 2 && _sourcePosition < filtered.Length - 1)
            {
                int i = (int)Math.Floor(_sourcePosition);
                double frac = _sourcePosition - i;
                double y = filtered[i] + (filtered[i + 1] - filtered[i]) * frac;
                AddTxSample(output, y);
                _sourcePosition += step;
            }

            if (filtered.Length > 0)
            {
                // Rebasing makes the position relative to this block's last sample. A fresh
                // 480-sample block at step 4.1667 emits 115 samples and ends at 479.1667, which
                // leaves 0.1667 for the next bridge.
                _sourcePosition -= Math.Max(0, filtered.Length - 1);
                _previousFiltered = filtered[^1];
                _havePreviousFiltered = true;
            }

            if (output.Count > 0)
                txBytes = output.ToArray();
        }

        // The event fires after the lock is released, on the capture callback thread.
        if (txBytes is { Length: > 0 })
        {
            Interlocked.Add(ref _outputSamples, txBytes.Length);
            SamplesAvailable?.Invoke(this, txBytes);
        }
    }

    /// <summary>
    /// Each sample is scaled by the gain, counted as clipped at or above full scale, and turned
    /// into 8 bits by keeping the top byte of a 16-bit value offset by 128. Example: 0.5 at gain
    /// 0.7 gives 0.35, then 11469, then 44, then byte 172. The result for -0.35 is byte 83, because
    /// the shift rounds toward negative infinity.
    /// </summary>
    private void AddTxSample(List<byte> output, double y)
    {
        double amplified = y * _gain;
        double abs = Math.Abs(amplified);
        if (abs >= 1.0) Interlocked.Increment(ref _clipCount);
        float samplePeak = abs > 0 ? 20f * (float)Math.Log10(abs) : -99;
        // TxPeakDbfs only rises. It holds the highest peak since the last reset.
        if (samplePeak > TxPeakDbfs) TxPeakDbfs = samplePeak;
        // The upper bound is 32767/32768, so rounding never exceeds short.MaxValue.
        double clipped = Math.Clamp(amplified, -1.0, 0.999969482421875);
        short pcm16 = (short)Math.Round(clipped * 32768.0);
        byte u8 = (byte)((pcm16 >> 8) + 128);
        output.Add(u8);
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (_capture is null || e.BytesRecorded <= 0) return;
        Interlocked.Increment(ref _callbackCount);
        var fmt = _capture.WaveFormat;
        var incoming = new List<float>();
        float capturePeak = 0;
        int channels = Math.Max(1, fmt.Channels);

        // 32-bit data tagged IEEE float or WAVE_FORMAT_EXTENSIBLE (0xFFFE) is decoded as float.
        if (fmt.BitsPerSample == 32 && (fmt.Encoding == WaveFormatEncoding.IeeeFloat || fmt.Encoding == WaveFormatEncoding.Extensible))
        {
            int bytesPerFrame = 4 * channels;
            // Only whole frames are read. A trailing partial frame is dropped.
            for (int frame = 0; frame + bytesPerFrame <= e.BytesRecorded; frame += bytesPerFrame)
            {
                double mixed = 0;
                for (int ch = 0; ch < channels; ch++)
                {
                    float v = BitConverter.ToSingle(e.Buffer, frame + ch * 4);
                    // Unlike the monitor, a NaN or infinite value counts as 0 rather than being
                    // skipped.
                    if (float.IsNaN(v) || float.IsInfinity(v)) v = 0;
                    mixed += v;
                }

                // Averaging keeps the level within range: stereo values of 0.8 and 0.2 give 0.5.
                float mono = (float)Math.Clamp(mixed / channels, -1.0, 1.0);
                capturePeak = Math.Max(capturePeak, Math.Abs(mono));
                incoming.Add(mono);
            }
        }
        else if (fmt.BitsPerSample == 16)
        {
            int bytesPerFrame = 2 * channels;
            for (int frame = 0; frame + bytesPerFrame <= e.BytesRecorded; frame += bytesPerFrame)
            {
                double mixed = 0;
                for (int ch = 0; ch < channels; ch++)
                {
                    int byteIndex = frame + ch * 2;
                    short raw = (short)(e.Buffer[byteIndex] | (e.Buffer[byteIndex + 1] << 8));
                    mixed += raw / 32768.0;
                }

                float mono = (float)Math.Clamp(mixed / channels, -1.0, 1.0);
                capturePeak = Math.Max(capturePeak, Math.Abs(mono));
                incoming.Add(mono);
            }
        }
        else
        {
            // For any other format the callback is counted, but the meters and the output don't
            // change.
            return;
        }

        // CapturePeakDbfs is replaced on every callback, unlike TxPeakDbfs.
        CapturePeakDbfs = capturePeak > 0 ? 20f * (float)Math.Log10(capturePeak) : -99;
        Interlocked.Add(ref _inputFrames, incoming.Count);
        if (incoming.Count == 0) return;
        ProcessIncoming(incoming);
    }

    /// <summary>
    /// Counters and meters keep their last values after a stop. Only the filter and resampler state
    /// is cleared.
    /// </summary>
    public Task StopAsync()
    {
        if (_capture is not null)
        {
            try { _capture.StopRecording(); } catch { }
            _capture.DataAvailable -= OnData;
            _capture.Dispose();
            _capture = null;
        }
        _device?.Dispose();
        _device = null;
        lock (_lock)
        {
            _firPos = 0;
            Array.Clear(_firDelay);
            _sourcePosition = 0;
            _previousFiltered = 0;
            _havePreviousFiltered = false;
        }
        return Task.CompletedTask;
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
