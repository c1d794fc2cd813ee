/*
 * Suppresses steady background noise in unsigned 8-bit receive audio as it streams, returning one
 * output byte per input byte. ProcessU8 gathers samples in 64-sample hops. Each full hop triggers
 * ProcessFrame, which transforms the latest 256 samples and tracks a per-bin noise estimate from
 * windowed minima and a frame-to-frame coherence test. It then applies smoothed Wiener gains and
 * overlap-adds the result into the next 64 output samples. One lock guards all state, and
 * ResetCore clears it when Enabled or Mode changes or Strength switches to or from zero.
 */
using System.Numerics;

namespace qrvCAT.Audio;

/// <summary>Spectral noise suppression for PCM-U8 receive audio.</summary>
public sealed class RxNoiseReduction
{
    private const int N = 256;
    private const int Hop = 64;
    /// <summary>
    /// 129 bins cover 0 through the Nyquist bin 128; the upper half of a real signal's spectrum
    /// mirrors them.
    /// </summary>
    private const int Bins = N / 2 + 1;
    /// <summary>
    /// Frame position i enters 255 - i samples before its frame completes and is emitted i samples
    /// after, so every sample leaves 255 samples after it enters.
    /// </summary>
    public const int LatencySamples = N - 1;
    /// <summary>
    /// 50 frames of 64 samples make 3200 samples per minimum-tracking window.
    /// </summary>
    private const int MinimumWindowFrames = 50;
    private readonly object _sync = new();
    private readonly double[] _window = new double[N];
    private readonly double[] _input = new double[N];
    private readonly double[] _ola = new double[N];
    private readonly Complex[] _fft = new Complex[N];
    private readonly double[] _noisePower = new double[Bins];
    private readonly double[] _smoothPower = new double[Bins];
    private double[] _currentMinimum = new double[Bins];
    private double[] _previousMinimum = new double[Bins];
    private double[] _olderMinimum = new double[Bins];
    private readonly double[] _previousCleanPower = new double[Bins];
    private readonly double[] _targetGain = new double[Bins];
    private readonly double[] _gain = new double[Bins];
    /// <summary>
    /// Holds the neighbour bins k±2 through k±6, at most five on each side.
    /// </summary>
    private readonly double[] _neighbors = new double[2 * 5];
    /// <summary>
    /// Four frames of spectra kept as a ring, so the slot read back is from four hops (256 samples)
    /// earlier, a frame that does not overlap the current one.
    /// </summary>
    private readonly Complex[] _history = new Complex[4 * Bins];
    private readonly Complex[] _crossPower = new Complex[Bins];
    private readonly double[] _presentPower = new double[Bins];
    private readonly double[] _delayedPower = new double[Bins];
    private readonly double[] _output = new double[Hop];
    private int _pending, _outputRead, _outputCount;
    private int _strength = 45;
    private int _minimumFrames;
    private int _samplesSeen;
    private int _historyPosition;
    private bool _noiseInitialized;
    private bool _enabled;
    private RxNoiseReductionMode _mode;

    public RxNoiseReduction()
    {
        // Periodic square-root Hann used at both analysis and synthesis, so the combined window is
        // Hann, whose copies at 64-sample offsets sum to 2; the emitted samples are halved to undo
        // that.
        for (var i = 0; i < N; i++) _window[i] = Math.Sqrt(.5 - .5 * Math.Cos(2 * Math.PI * i / N));
        ResetCore();
    }

    public bool Enabled { get { lock (_sync) return _enabled; } set { lock (_sync) { if (_enabled == value) return; _enabled = value; ResetCore(); } } }
    /// <summary>
    /// Only a switch between zero and nonzero resets state: 45 to 60 keeps the learned noise, 45 to
    /// 0 clears it.
    /// </summary>
    public int Strength { get { lock (_sync) return _strength; } set { lock (_sync) { var next = Math.Clamp(value, 0, 100); if ((_strength == 0) != (next == 0)) ResetCore(); _strength = next; } } }
    public RxNoiseReductionMode Mode { get { lock (_sync) return _mode; } set { lock (_sync) { if (_mode == value) return; _mode = value; ResetCore(); } } }

    public byte[] ProcessU8(byte[] input)
    {
        lock (_sync)
        {
            // The bypass returns the caller's array itself, not a copy.
            if (!_enabled || _strength == 0 || input.Length == 0) return input;
            var output = new byte[input.Length];
            for (var i = 0; i < input.Length; i++)
            {
                // Byte 0 maps to -1.0, 128 to 0 and 255 to about 0.992; new samples fill the last
                // hop of the frame buffer.
                _input[N - Hop + _pending] = (input[i] - 128) / 128.0;
                _samplesSeen = Math.Min(N, _samplesSeen + 1);
                // After processing, the frame slides left by one hop so the next 64 samples land
                // at the end.
                if (++_pending == Hop) { ProcessFrame(); Array.Copy(_input, Hop, _input, 0, N - Hop); _pending = 0; }
                // Until the first frame completes there is nothing to emit, so byte 128 (silence)
                // is written.
                var value = _outputCount > 0 ? _output[_outputRead++] : 0;
                if (_outputCount > 0) _outputCount--;
                // A value of 1.0 would give 256, so the result is clamped to 255.
                output[i] = (byte)Math.Clamp((int)Math.Round(128 + 128 * value), 0, 255);
            }
            return output;
        }
    }

    private void ProcessFrame()
    {
        // 256-point FFT, square-root Hann analysis/synthesis and 75 percent overlap-add.
        for (var n = 0; n < N; n++) _fft[n] = new Complex(_input[n] * _window[n], 0);
        Fft(_fft, false);
        // Until 256 samples have arrived since a reset, the frame is resynthesized without gains,
        // so estimation never sees the zeroed start.
        if (_samplesSeen == N)
        {
            for (var k = 0; k < Bins; k++)
            {
                var power = Power(_fft[k]);
                // The first measured frame seeds the 0.8/0.2 smoothing directly.
                _smoothPower[k] = _noiseInitialized ? .8 * _smoothPower[k] + .2 * power : power;
                _currentMinimum[k] = Math.Min(_currentMinimum[k], _smoothPower[k]);
            }
            for (var k = 0; k < Bins; k++)
            {
                // MCRA-style speech-presence test decides whether the noise estimate may move upward.
                var count = 0;
                // Skips k and its immediate neighbours; bin 0 gets 5 values (2..6), interior bins
                // get 10.
                for (var i = Math.Max(0, k - 6); i <= Math.Min(Bins - 1, k + 6); i++) if (Math.Abs(i - k) > 1) _neighbors[count++] = _smoothPower[i];
                Array.Sort(_neighbors, 0, count);
                // count/2 picks the upper of the two middle values, scaled by 1.4.
                var localNoise = 1.4 * _neighbors[count / 2];
                // Windows still at infinity drop out, so just after a reset only the current
                // window counts.
                var robustMinimum = Math.Min(_currentMinimum[k], Math.Min(_previousMinimum[k], _olderMinimum[k]));
                // Present/delayed cross-spectrum: coherent signals correlate between frames,
                // stochastic noise does not.
                var position = _historyPosition * Bins + k;
                // Reading before overwriting yields the spectrum from four frames back, zeros
                // until the ring has filled.
                var delayed = _history[position];
                _history[position] = _fft[k];
                _crossPower[k] = .85 * _crossPower[k] + .15 * _fft[k] * Complex.Conjugate(delayed);
                _presentPower[k] = .85 * _presentPower[k] + .15 * Power(_fft[k]);
                _delayedPower[k] = .85 * _delayedPower[k] + .15 * Power(delayed);
                // Magnitude-squared coherence above 0.64, i.e. coherence above 0.8; the 1e-20
                // floor keeps all-zero history from passing.
                var speech = Power(_crossPower[k]) > .64 * Math.Max(_presentPower[k] * _delayedPower[k], 1e-20);
                var candidate = Math.Max(1e-10, speech ? Math.Min(1.5 * robustMinimum, localNoise) : 1.5 * robustMinimum);
                // The first frame seeds from the local median; afterwards the estimate falls
                // toward the candidate at 12% per frame but rises only 1.5%, so bursts of signal
                // lift it slowly.
                if (!_noiseInitialized) _noisePower[k] = Math.Max(1e-10, localNoise);
                else _noisePower[k] += (candidate - _noisePower[k]) * (candidate < _noisePower[k] ? .12 : .015);
            }
            _historyPosition = (_historyPosition + 1) % 4;
            _noiseInitialized = true;

            // Every 50 frames, shift in a new minimum window while retaining the prior ones.
            if (++_minimumFrames == MinimumWindowFrames)
            {
                (_olderMinimum, _previousMinimum, _currentMinimum) = (_previousMinimum, _currentMinimum, _olderMinimum);
                // Rotating the three arrays reuses the oldest as the new current window, so minima
                // span up to 150 frames without allocating.
                Array.Fill(_currentMinimum, double.PositiveInfinity); _minimumFrames = 0;
            }
            var interpolation = _strength / 100.0;
            var cw = _mode == RxNoiseReductionMode.CW;
            // Strength 100 gives a -18 dB floor (about 0.126) for voice and -24 dB (about 0.063)
            // for CW; strength 45 voice gives -8.1 dB, about 0.39.
            var floor = Math.Pow(10, -(cw ? 24 : 18) * interpolation / 20);
            // Decision-directed a-priori SNR feeding a Wiener gain with a strength-dependent floor.
            double alpha = cw ? .85 : .96, overSubtraction = 1.0 + 2 * interpolation;
            for (var k = 0; k < Bins; k++)
            {
                var noise = Math.Max(_noisePower[k], 1e-10);
                var magnitude = Power(_fft[k]) / noise;
                // Blends the previous frame's gained power with the current excess over noise,
                // weighted 0.96 for voice and 0.85 for CW.
                var apriori = alpha * _previousCleanPower[k] / noise + (1 - alpha) * Math.Max(magnitude - 1, 0);
                // With an a-priori SNR of 1 at strength 50 (over-subtraction 2) this is 1/3; CW
                // takes the square root, about 0.577.
                var wiener = apriori / (apriori + overSubtraction);
                _targetGain[k] = Math.Clamp(cw ? Math.Sqrt(wiener) : wiener, floor, 1);
            }
            for (var k = 0; k < Bins; k++)
            {
                var target = _targetGain[k];
                // CW gains stay per bin; otherwise targets are smoothed across neighbouring bins.
                if (!cw) target = .25 * _targetGain[Math.Max(0, k - 1)] + .5 * target + .25 * _targetGain[Math.Min(Bins - 1, k + 1)];
                // Gains close 65% of the gap per frame when rising but only 10% (voice) or 18%
                // (CW) when falling.
                _gain[k] += (target - _gain[k]) * (target > _gain[k] ? .65 : cw ? .18 : .10);
                _previousCleanPower[k] = Power(_fft[k]) * _gain[k] * _gain[k];
                _fft[k] *= _gain[k];
                // Bins 1 to 127 have a mirror at N - k; bins 0 and 128 do not. Scaling both halves
                // keeps the inverse transform real.
                if (k > 0 && k < N - k) _fft[N - k] *= _gain[k];
            }
        }
        Fft(_fft, true);
        for (var n = 0; n < N; n++) _ola[n] += _fft[n].Real * _window[n];
        for (var i = 0; i < Hop; i++) _output[i] = _ola[i] / 2;
        _outputRead = 0; _outputCount = Hop;
        // Shifts the accumulator by one hop and zeroes the freed tail for the next frame's
        // contribution.
        Array.Copy(_ola, Hop, _ola, 0, N - Hop);
        Array.Clear(_ola, N - Hop, Hop);
    }

    private static double Power(Complex value) => value.Real * value.Real + value.Imaginary * value.Imaginary;

    /// <summary>
    /// In-place transform; the length must be a power of two. The inverse uses the positive
    /// exponent and divides by n.
    /// </summary>
    private static void Fft(Complex[] a, bool inverse)
    {
        // Iterative Cooley-Tukey radix-2 transform.
        var n = a.Length;
        // Bit-reversal permutation: j tracks the bit-reversed index of i, and each pair is swapped
        // once.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (var length = 2; length <= n; length <<= 1)
        {
            var angle = 2 * Math.PI / length * (inverse ? 1 : -1);
            var root = new Complex(Math.Cos(angle), Math.Sin(angle));
            for (var i = 0; i < n; i += length)
            {
                var w = Complex.One;
                for (var j = 0; j < length / 2; j++)
                {
                    var u = a[i + j]; var v = a[i + j + length / 2] * w;
                    a[i + j] = u + v; a[i + j + length / 2] = u - v; w *= root;
                }
            }
        }
        if (inverse) for (var i = 0; i < n; i++) a[i] /= n;
    }

    public void Reset() { lock (_sync) ResetCore(); }
    private void ResetCore()
    {
        _pending = _outputRead = _outputCount = _minimumFrames = _samplesSeen = _historyPosition = 0; _noiseInitialized = false;
        Array.Clear(_input); Array.Clear(_ola); Array.Clear(_output); Array.Clear(_noisePower); Array.Clear(_smoothPower); Array.Clear(_previousCleanPower);
        Array.Clear(_history); Array.Clear(_crossPower); Array.Clear(_presentPower); Array.Clear(_delayedPower);
        // Gains restart at unity, so suppression eases in from no attenuation.
        Array.Fill(_gain, 1.0);
        Array.Fill(_currentMinimum, double.PositiveInfinity);
        Array.Fill(_previousMinimum, double.PositiveInfinity);
        Array.Fill(_olderMinimum, double.PositiveInfinity);
    }
}
