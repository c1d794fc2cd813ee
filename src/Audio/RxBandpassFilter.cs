/*
 * Filters 8-bit unsigned RX samples to a pass band. Configure clamps the band and rebuilds the
 * filter stages, while ProcessU8 turns each byte into a sample near ±1, runs it through the stages
 * and turns it back into a byte. Both take the same lock, so a band change never lands in the
 * middle of a buffer.
 */
using qrvCAT.Radio;

namespace qrvCAT.Audio;

/// <summary>
/// Second-order high-pass and low-pass Butterworth filters applied cascaded
/// (four-pole response in total) to RX audio. The cut frequencies follow
/// the operator-selected pass band; the maximum is 3911 Hz.
/// </summary>
public sealed class RxBandpassFilter
{
    private const double SampleRate = TruSdxAudioStream.RxSampleRate;
    /// <summary>
    /// 3911 stays just below the Nyquist frequency of 7825 / 2 = 3912.5 Hz.
    /// </summary>
    public const int MaxFrequencyHz = 3911;
    private readonly object _sync = new();
    private Biquad _hp1 = MakeHighPass(300);
    private Biquad _hp2 = MakeHighPass(300);
    private Biquad _lp1 = MakeLowPass(900);
    private Biquad _lp2 = MakeLowPass(900);
    private int _lowHz = 300;
    private int _highHz = 900;
    private bool _enabled = true;

    public bool Enabled { get { lock (_sync) return _enabled; } set { lock (_sync) _enabled = value; } }
    public int LowHz => _lowHz;
    public int HighHz => _highHz;

    public void Configure(int lowHz, int highHz)
    {
        lowHz = Math.Clamp(lowHz, 1, MaxFrequencyHz - 1);
        // The band always keeps at least 1 Hz of width: Configure(900, 300) becomes 900–901 and
        // Configure(0, 5000) becomes 1–3911.
        highHz = Math.Clamp(highHz, lowHz + 1, MaxFrequencyHz);
        lock (_sync)
        {
            // New stages start with zeroed history, so returning early when nothing changed keeps
            // the running filter state.
            if (lowHz == _lowHz && highHz == _highHz) return;
            _lowHz = lowHz;
            _highHz = highHz;
            _hp1 = MakeHighPass(lowHz);
            _hp2 = MakeHighPass(lowHz);
            _lp1 = MakeLowPass(highHz);
            _lp2 = MakeLowPass(highHz);
        }
    }

    public byte[] ProcessU8(byte[] input)
    {
        lock (_sync)
        {
            // Disabled or empty input returns the same array instance, not a copy.
            if (!_enabled || input.Length == 0) return input;
            var output = new byte[input.Length];
            for (var i = 0; i < input.Length; i++)
            {
                // Byte 128 maps to 0.0, byte 0 to -1.0 and byte 255 to about 0.992.
                var sample = (input[i] - 128.0) / 128.0;
                sample = _hp2.Process(_hp1.Process(sample));
                sample = _lp2.Process(_lp1.Process(sample));
                // Filter overshoot can exceed ±1, so the result is rounded and clamped to 0..255.
                output[i] = (byte)Math.Clamp((int)Math.Round(128.0 + sample * 128.0), 0, 255);
            }
            return output;
        }
    }

    private static Biquad MakeLowPass(double hz)
    {
        var w0 = 2 * Math.PI * hz / SampleRate;
        var cos = Math.Cos(w0);
        var sin = Math.Sin(w0);
        // alpha is sin(w0) / (2Q) with the Butterworth Q of 1/√2; for 300 Hz, w0 ≈ 0.241, sin ≈
        // 0.239 and alpha ≈ 0.169.
        var alpha = sin / (2 * (1 / Math.Sqrt(2)));
        var b0 = (1 - cos) / 2;
        var b1 = 1 - cos;
        var b2 = (1 - cos) / 2;
        var a0 = 1 + alpha;
        var a1 = -2 * cos;
        var a2 = 1 - alpha;
        // All coefficients are divided by a0, which is why Process has no a0 term.
        return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }

    private static Biquad MakeHighPass(double hz)
    {
        var w0 = 2 * Math.PI * hz / SampleRate;
        var cos = Math.Cos(w0);
        var sin = Math.Sin(w0);
        var alpha = sin / (2 * (1 / Math.Sqrt(2)));
        var b0 = (1 + cos) / 2;
        var b1 = -(1 + cos);
        var b2 = (1 + cos) / 2;
        var a0 = 1 + alpha;
        var a1 = -2 * cos;
        var a2 = 1 - alpha;
        return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }

    /// <summary>
    /// One direct-form-I section that keeps its own last two inputs and outputs, so each cascaded
    /// stage needs its own instance; the parameterless constructor passes input through unchanged.
    /// </summary>
    private sealed class Biquad
    {
        private readonly double b0, b1, b2, a1, a2;
        private double x1, x2, y1, y2;
        public Biquad() { b0 = 1; }
        public Biquad(double b0, double b1, double b2, double a1, double a2)
        {
            this.b0 = b0; this.b1 = b1; this.b2 = b2; this.a1 = a1; this.a2 = a2;
        }
        public double Process(double x)
        {
            var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            return y;
        }
    }
}
