/*
 * Paints an analyzer plot: a dark background, a grid, then one polyline through Data with one
 * point per pixel column. Spectrum mode reads each value as a level in dB; any other mode draws
 * the values as a waveform around the vertical centre. Time mode shows only the newest samples
 * that fit TimeWindowMs at SampleRate and labels the time axis below the plot.
 */
namespace qrvCAT.Controls;

public sealed class AnalyzerDrawable : IDrawable
{
    public float[] Data { get; set; } = [];
    public int SampleRate { get; set; } = 8000;
    public int TimeWindowMs { get; set; } = 1000;
    public AnalyzerDisplayMode Mode { get; set; }

    public void Draw(ICanvas c, RectF r)
    {
        c.FillColor = Color.FromArgb("#11181D");
        c.FillRectangle(r);
        // Time mode keeps this strip below the plot for the millisecond labels drawn at the end.
        float timeAxisHeight = 20f;
        float bottom = Mode == AnalyzerDisplayMode.Time
            ? r.Bottom - timeAxisHeight
            : r.Bottom;
        float plotHeight = Math.Max(1f, bottom - r.Top);
        c.StrokeColor = Color.FromArgb("#35434B");
        c.StrokeSize = 1f;
        // Four lines split the plot into five equal bands.
        for (int i = 1; i < 5; i++)
        {
            float y = r.Top + plotHeight * i / 5f;
            c.DrawLine(r.Left, y, r.Right, y);
        }
        for (int i = 0; i <= 4; i++)
        {
            float x = r.Left + r.Width * i / 4f;
            c.DrawLine(x, r.Top, x, bottom);
        }
        // With fewer than two samples only the grid is drawn.
        if (Data.Length >= 2)
        {
            int firstSample = 0;
            int visibleSamples = Data.Length;
            if (Mode == AnalyzerDisplayMode.Time)
            {
                // Keeps the newest samples that cover TimeWindowMs: 8000 Hz over 1000 ms gives
                // 8000, so a 10000-sample buffer starts at index 2000, and a shorter buffer is
                // shown whole.
                visibleSamples = Math.Min(
                    Math.Max(2, (int)Math.Round(
                        SampleRate * TimeWindowMs / 1000d)),
                    Data.Length);
                firstSample = Data.Length - visibleSamples;
            }

            var path = new PathF();
            int width = Math.Max(1, (int)r.Width);
            for (int x = 0; x < width; x++)
            {
                // Truncation spreads the samples over the columns so the last column reaches the
                // last sample: 401 columns over 8000 samples puts x = 400 on sample 7999.
                int relativeSampleIndex = Math.Clamp(
                    (int)(
                        x / (double)Math.Max(1, width - 1) *
                        (visibleSamples - 1)),
                    0, visibleSamples - 1);
                int sampleIndex = firstSample + relativeSampleIndex;
                float value;
                if (Mode == AnalyzerDisplayMode.Spectrum)
                {
                    // 0 dB maps to the top and -100 dB to the bottom, so -50 dB lands halfway.
                    float db = Math.Clamp(Data[sampleIndex], -100f, 0f);
                    value = bottom - ((db + 100f) / 100f * plotHeight);
                }
                else
                {
                    // Fit the submitted waveform window to the frame.
                    value = r.Top + plotHeight / 2f -
                        Data[sampleIndex] * plotHeight * 0.46f;
                }
                if (x == 0)
                {
                    path.MoveTo(r.Left + x, value);
                }
                else
                {
                    path.LineTo(r.Left + x, value);
                }
            }
            c.StrokeColor = Color.FromArgb("#7FD7FF");
            c.StrokeSize = 1.5f;
            c.DrawPath(path);
        }
        if (Mode == AnalyzerDisplayMode.Time)
        {
            c.FontColor = Color.FromArgb("#AAB6BE");
            c.FontSize = 10f;
            // Labels sit at quarters of TimeWindowMs, so 1000 ms gives 0, 250, 500, 750 and 1000
            // ms.
            for (int i = 0; i <= 4; i++)
            {
                int milliseconds = (int)Math.Round(
                    TimeWindowMs * i / 4d);
                float x = r.Left + r.Width * i / 4f;
                string label = $"{milliseconds} ms";
                HorizontalAlignment alignment = i switch
                {
                    0 => HorizontalAlignment.Left,
                    4 => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center
                };
                // The first box starts at its grid line and the last ends at its line, which keeps
                // both inside the frame; the middle boxes are centred on theirs.
                c.DrawString(
                    label,
                    x - (i == 0 ? 0 : i == 4 ? 55 : 35),
                    bottom + 2f,
                    i is 0 or 4 ? 55 : 70,
                    18f,
                    alignment,
                    VerticalAlignment.Center);
            }
        }
    }
}
