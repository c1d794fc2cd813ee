/*
 * Draws a spectrum plot from an array of dB values: a dark background, a labelled dB and frequency
 * grid, an optional shaded pass band, and the spectrum as one line. Data is read as bins spanning
 * 0 Hz to half of SampleRate, and only the part up to MaxFrequencyHz is stretched across the plot
 * width. XToFrequency uses the same 48 and 8 pixel side margins as Draw, so a pointer position
 * maps to the frequency drawn under it.
 */
using Microsoft.Maui.Graphics;

namespace qrvCAT.Controls;

public sealed class SpectrumDrawable : IDrawable
{
    public float[] Data { get; set; } = Array.Empty<float>();
    public double PeakFrequencyHz { get; set; }
    public float PeakDb { get; set; }
    public int SampleRate { get; set; } = 8000;
    public int MaxFrequencyHz { get; set; } = 4000;
    public float MinDb { get; set; } = -100;
    public float MaxDb { get; set; } = 0;
    public bool BandpassEnabled { get; set; } = true;
    public int BandpassLowHz { get; set; } = 300;
    public int BandpassHighHz { get; set; } = 900;
    public double XToFrequency(float x, float viewWidth)
    {
        var left = 48f;
        var right = 8f;
        var plotWidth = MathF.Max(1, viewWidth - left - right);
        // The shown range is capped at the Nyquist frequency and is at least 300 Hz; Math.Clamp
        // throws when SampleRate is below 600 because its bounds cross. Example: a view width of
        // 456 gives a 400 pixel plot, so x = 248 maps to 0.5 × 4000 = 2000 Hz.
        double maxFrequency = Math.Clamp(MaxFrequencyHz, 300, SampleRate / 2);
        return Math.Clamp((x - left) / plotWidth, 0, 1) * maxFrequency;
    }
    public void Draw(ICanvas c, RectF r)
    {
        c.FillColor = Color.FromArgb("#11181D"); c.FillRectangle(r);
        var left = 48f; var top = 8f; var right = 8f;
        var plot = new RectF(r.Left + left, r.Top + top, MathF.Max(1, r.Width - left - right), MathF.Max(1, r.Height - top - 24));
        c.StrokeColor = Color.FromArgb("#35434B"); c.StrokeSize = 1f; c.FontColor = Color.FromArgb("#AAB6BE"); c.FontSize = 10f;
        // Six horizontal lines split the dB range into five steps; with the defaults they are
        // labelled 0, -20, -40, -60, -80 and -100.
        for (var i = 0; i <= 5; i++)
        {
            var dbValue = MaxDb - (MaxDb - MinDb) * i / 5f;
            var y = plot.Top + plot.Height * i / 5f;
            c.DrawLine(plot.Left, y, plot.Right, y);
            c.DrawString($"{dbValue:0}", r.Left + 2, y - 7, 42, 14, HorizontalAlignment.Right, VerticalAlignment.Center);
        }
        double maxFrequency = Math.Clamp(MaxFrequencyHz, 300, SampleRate / 2);
        // Label spacing rounds an eighth of the range up to a whole hundred, with 100 as the
        // floor: 4000 Hz gives 500 and 1000 Hz gives 200, so there are at most nine labels.
        var step = Math.Max(100, (int)Math.Ceiling(maxFrequency / 8d / 100d) * 100);
        for (var hz = 0; hz <= maxFrequency; hz += 100)
        {
            var x = plot.Left + (float)(hz / maxFrequency) * plot.Width;
            // The loop walks in 100 Hz steps and draws only multiples of the label spacing, which
            // is itself a multiple of 100.
            if (hz % step != 0 && hz != 0) continue;
            c.DrawLine(x, plot.Top, x, plot.Bottom);
            c.DrawString($"{hz}", x - 25, plot.Bottom + 3, 50, 16, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        c.DrawString("dBFS", r.Left + 2, plot.Top, 42, 14, HorizontalAlignment.Left, VerticalAlignment.Top);
        c.DrawString("Hz", plot.Right - 28, plot.Bottom + 3, 28, 16, HorizontalAlignment.Right, VerticalAlignment.Center);
        if (BandpassEnabled)
        {
            var left2 = plot.Left + (float)(BandpassLowHz / maxFrequency) * plot.Width;
            var right2 = plot.Left + (float)(BandpassHighHz / maxFrequency) * plot.Width;
            // Band edges outside the shown range are pinned to the plot edges, and the fill keeps
            // at least one pixel of width.
            left2 = Math.Clamp(left2, plot.Left, plot.Right);
            right2 = Math.Clamp(right2, plot.Left, plot.Right);
            c.FillColor = Color.FromRgba(255, 209, 102, 38);
            c.FillRectangle(left2, plot.Top, Math.Max(1, right2 - left2), plot.Height);
            c.StrokeColor = Color.FromArgb("#FFD166");
            c.StrokeSize = 2;
            c.DrawLine(left2, plot.Top, left2, plot.Bottom);
            c.DrawLine(right2, plot.Top, right2, plot.Bottom);
            c.FontColor = Color.FromArgb("#FFD166");
            c.FontSize = 10;
            // The label box is at least 70 pixels wide, so on a narrow band the text runs past the
            // right edge.
            c.DrawString($"{BandpassLowHz}–{BandpassHighHz} Hz", left2 + 3, plot.Top + 3, Math.Max(70, right2 - left2 - 6), 14, HorizontalAlignment.Left, VerticalAlignment.Center);
        }
        if (Data.Length > 1)
        {
            var path = new PathF();
            var width = Math.Max(1, (int)plot.Width);
            for (var i = 0; i < width; i++)
            {
                // maximumIndex is the last bin at or below the shown maximum, assuming the bins
                // span 0 to Nyquist: 257 bins with 8000 Hz sampling and a 2000 Hz maximum give 256
                // × 2000 / 4000 = 128. The lower bound of 1 needs at least two bins, which the
                // length check above guarantees.
                var maximumIndex = Math.Clamp((int)Math.Round((Data.Length - 1) * maxFrequency / (SampleRate / 2d)), 1, Data.Length - 1);
                // Each pixel column picks one bin by linear position, so bins are skipped or
                // repeated rather than averaged.
                var index = Math.Clamp((int)(i / (double)Math.Max(1, width - 1) * maximumIndex), 0, maximumIndex);
                // Values are clamped to the dB range and scaled to 0..1, so -50 dB with the
                // defaults sits halfway up.
                var value = (Math.Clamp(Data[index], MinDb, MaxDb) - MinDb) / (MaxDb - MinDb);
                var y = plot.Bottom - value * plot.Height;
                if (i == 0) path.MoveTo(plot.Left + i, y); else path.LineTo(plot.Left + i, y);
            }
            c.StrokeColor = Color.FromArgb("#7FD7FF"); c.StrokeSize = 1.5f; c.DrawPath(path);
        }
    }
}
