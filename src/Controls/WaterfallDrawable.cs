/*
 * Keeps a rolling history of spectrum rows and paints them as a colour waterfall, with the newest
 * row at the top. AddRow and Draw take the same lock, so rows can be added from another thread
 * while the view draws. Each cell's dB value is mapped through a floor, a range and a gamma curve
 * onto a precomputed 256-colour palette.
 */
using Microsoft.Maui.Graphics;

namespace qrvCAT.Controls;

public sealed class WaterfallDrawable : IDrawable
{
    private readonly object _sync = new();
    private readonly List<float[]> _rows = new();
    public int MaxRows { get; set; } = 110;
    public int SampleRate { get; set; } = 8000;
    public int MaxFrequencyHz { get; set; } = 4000;
    public float FloorDb { get; set; } = -90f;
    public float RangeDb { get; set; } = 55f;
    public float Gamma { get; set; } = 0.72f;
    private static readonly Color[] Palette = Enumerable
        .Range(0, 256)
        .Select(i => WaterfallColor(i / 255f))
        .ToArray();

    public void AddRow(float[] row)
    {
        lock (_sync)
        {
            // The row is copied, so the caller may reuse its buffer; the history holds at most
            // MaxRows rows, clamped to 1–256, and drops the oldest from the end.
            _rows.Insert(0, row.ToArray());
            while (_rows.Count > Math.Clamp(MaxRows, 1, 256)) _rows.RemoveAt(_rows.Count - 1);
        }
    }

    public void Draw(ICanvas c, RectF r)
    {
        c.FillColor = Color.FromArgb("#0D1317"); c.FillRectangle(r);
        var plot = new RectF(r.Left + 48, r.Top, MathF.Max(1, r.Width - 48 - 8), MathF.Max(1, r.Height));
        lock (_sync)
        {
            if (_rows.Count == 0) return;
            // Row height divides the plot by MaxRows, not by the number of rows held, so a partly
            // filled history leaves the bottom empty.
            var rowHeight = MathF.Max(1f, plot.Height / MaxRows);
            for (var y = 0; y < _rows.Count; y++)
            {
                var row = _rows[y];
                var width = Math.Max(1, (int)plot.Width);
                // As in the spectrum trace, only bins up to MaxFrequencyHz are shown; each row
                // needs at least two bins, or the clamp bounds cross and Math.Clamp throws.
                var maximumIndex = Math.Clamp((int)Math.Round((row.Length - 1) * MaxFrequencyHz / (SampleRate / 2d)), 1, row.Length - 1);
                for (var x = 0; x < width; x++)
                {
                    var index = Math.Clamp((int)(x / (double)Math.Max(1, width - 1) * maximumIndex), 0, maximumIndex);
                    // Example with the defaults: -62 dB gives (-62 + 90) / 55 ≈ 0.51, and gamma
                    // 0.72 lifts it to about 0.62, palette entry 156; a gamma below 1 brightens
                    // weak signals. RangeDb is floored at 10 and Gamma at 0.2.
                    var normalized = Math.Clamp((row[index] - FloorDb) / Math.Max(10, RangeDb), 0f, 1f);
                    normalized = MathF.Pow(normalized, Math.Max(0.2f, Gamma));
                    c.FillColor = Palette[Math.Clamp((int)(normalized * 255), 0, 255)];
                    // Cells are one pixel wide and half a pixel taller than the row pitch, so
                    // fractional row heights leave no gaps.
                    c.FillRectangle(plot.Left + x, plot.Top + y * rowHeight, 1, rowHeight + 0.5f);
                }
            }
        }
    }

    private static Color WaterfallColor(float n)
    {
        // Four linear ramps join the RGB stops (5,10,25), (15,40,115), (25,150,215), (235,230,45)
        // and (255,255,255) at 0, 0.25, 0.5, 0.75 and 1.
        n = Math.Clamp(n, 0, 1);
        if (n < 0.25f)
        {
            var p = n / 0.25f;
            return Color.FromRgb((byte)(5 + 10 * p), (byte)(10 + 30 * p), (byte)(25 + 90 * p));
        }
        if (n < 0.5f)
        {
            var p = (n - 0.25f) / 0.25f;
            return Color.FromRgb((byte)(15 + 10 * p), (byte)(40 + 110 * p), (byte)(115 + 100 * p));
        }
        if (n < 0.75f)
        {
            var p = (n - 0.5f) / 0.25f;
            return Color.FromRgb((byte)(25 + 210 * p), (byte)(150 + 80 * p), (byte)(215 - 170 * p));
        }
        var q = (n - 0.75f) / 0.25f;
        return Color.FromRgb((byte)(235 + 20 * q), (byte)(230 + 25 * q), (byte)(45 + 210 * q));
    }
}
