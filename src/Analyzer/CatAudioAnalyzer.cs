/*
 * Turns unsigned 8-bit audio into a smoothed dB spectrum, a peak frequency and a rolling time
 * history. AddU8 converts bytes under a lock and runs Process once per 320-sample hop while at
 * least FftSize samples are queued. Process windows the frame, runs the radix-2 Fft, smooths the
 * result and raises FrameReady while the lock is still held.
 */
namespace qrvCAT.Analyzer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using qrvCAT.Radio;

public sealed class CatAudioAnalyzer
{
    /// <summary>
    /// At 7825 Hz, 40000 samples keep about 5.1 s of waveform for TimeData.
    /// </summary>
    private const int TimeHistorySamples = 40000;
    private readonly object _sync = new();
    private readonly Queue<float> _fifo = new();
    private readonly Queue<float> _timeHistory = new();
    private float[]? _smoothed;
    private int _frameCounter;
    private const int HopSamples = 320; // 25 Hz update at 7825 Hz

    public int FftSize { get; set; } = 1024;
    public int SampleRate => TruSdxAudioStream.RxSampleRate;
    public float[] SpectrumDb { get; private set; } = Array.Empty<float>();
    public float[] TimeData { get; private set; } = Array.Empty<float>();
    public double PeakFrequencyHz { get; private set; }
    public float PeakDb { get; private set; }
    public double Smoothing { get; set; } = 0.65;

    public event EventHandler? FrameReady;

    public void AddU8(byte[] bytes)
    {
        lock (_sync)
        {
            foreach (var u in bytes)
            {
                // Maps 0 to -1.0, 128 to 0 and 255 to about 0.992.
                float v = (u - 128f) / 128f;
                _fifo.Enqueue(v);
                _timeHistory.Enqueue(v);

                while (_timeHistory.Count > TimeHistorySamples)
                    _timeHistory.Dequeue();
            }

            // Frames overlap because only HopSamples are dropped per pass: with FftSize 1024,
            // consecutive frames share 704 samples. Fft needs FftSize to be a power of two.
            while (_fifo.Count >= FftSize)
            {
                var frame = _fifo.ToArray();
                var snapshot = new float[FftSize];
                Array.Copy(frame, snapshot, FftSize);

                int remove = Math.Min(HopSamples, _fifo.Count);
                for (int i = 0; i < remove; i++)
                    _fifo.Dequeue();

                Process(snapshot);
            }
        }
    }

    private void Process(float[] frame)
    {
        // TimeData is rebuilt only on frames 0, 4, 8 and so on, which limits the cost of copying
        // 40000 samples.
        if ((_frameCounter++ & 3) == 0)
            TimeData = _timeHistory.ToArray();

        var c = new Complex[FftSize];
        for (int i = 0; i < FftSize; i++)
        {
            double window = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FftSize - 1));
            c[i] = new Complex(frame[i] * window, 0);
        }

        Fft(c);

        var spectrum = new float[FftSize / 2];
        for (int i = 0; i < spectrum.Length; i++)
        {
            // Dividing by FftSize/2 normalises bin amplitude. The 1e-9 floor keeps silent bins at
            // -180 dB instead of negative infinity.
            double mag = c[i].Magnitude / (FftSize / 2.0);
            spectrum[i] = (float)(20.0 * Math.Log10(Math.Max(mag, 1e-9)));
        }

        // Exponential smoothing: with Smoothing 0.65, an old -60 dB and a new -40 dB give -60*0.65
        // + -40*0.35 = -53 dB. A change of FftSize restarts from the raw spectrum.
        if (_smoothed is null || _smoothed.Length != spectrum.Length)
            _smoothed = spectrum.ToArray();
        else
            for (int i = 0; i < spectrum.Length; i++)
                _smoothed[i] = (float)(_smoothed[i] * Smoothing + spectrum[i] * (1 - Smoothing));

        SpectrumDb = _smoothed.ToArray();

        // The search starts at bin 1, so the DC bin is never reported as the peak.
        int peakIndex = 1;
        for (int i = 2; i < SpectrumDb.Length; i++)
            if (SpectrumDb[i] > SpectrumDb[peakIndex])
                peakIndex = i;

        PeakDb = SpectrumDb.Length > 1 ? SpectrumDb[peakIndex] : -100;
        // Bin width is 7825/1024 ≈ 7.64 Hz, so bin 100 reports about 764 Hz.
        PeakFrequencyHz = peakIndex * ((double)SampleRate / FftSize);
        FrameReady?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// In-place iterative Cooley-Tukey: the first loop reorders the elements by bit-reversed index,
    /// then each stage combines blocks of len elements using twiddles stepped by e^(-2πi/len).
    /// </summary>
    private static void Fft(Complex[] a)
    {
        int n = a.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            while ((j & bit) != 0)
            {
                j ^= bit;
                bit >>= 1;
            }
            j ^= bit;
            if (i < j)
            {
                (a[i], a[j]) = (a[j], a[i]);
            }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            var wlen = new Complex(Math.Cos(ang), Math.Sin(ang));
            for (int i = 0; i < n; i += len)
            {
                Complex w = Complex.One;
                for (int j = 0; j < len / 2; j++)
                {
                    var u = a[i + j];
                    var v = a[i + j + len / 2] * w;
                    a[i + j] = u + v;
                    a[i + j + len / 2] = u - v;
                    w *= wlen;
                }
            }
        }
    }
}
