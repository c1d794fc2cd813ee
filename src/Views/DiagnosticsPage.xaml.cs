/*
 * Collects audio bytes from the transport into a bounded queue and, once a second on a dispatcher
 * timer, computes level, run, histogram, step, grid and clipping statistics over a copy of that
 * queue and writes them to the labels. The event handler and the timer share the byte counter,
 * which is updated with Interlocked, and the queue, which is guarded by _lock. The copy button
 * rebuilds text from the labels, so it reports the values of the last tick.
 */
using System.Numerics;
namespace qrvCAT.Views
{

    public partial class DiagnosticsPage : ContentPage
    {
        /// <summary>
        /// Upper bound on buffered bytes; the oldest bytes are dropped first once it is exceeded.
        /// </summary>
        private const int MaxSamples = 40000;
        private readonly object _lock = new();
        private readonly Queue<byte> _raw = new();
        private long _bytes;
        private DateTime _started = DateTime.UtcNow;
        private readonly IDispatcherTimer _timer;

        public DiagnosticsPage(Radio.ICatTransport transport)
        {
            InitializeComponent();
            transport.AudioBytesReceived += (_, b) =>
            {
                Interlocked.Add(ref _bytes, b.Length);
                lock (_lock)
                {
                    foreach (var v in b)
                    {
                        _raw.Enqueue(v);
                        while (_raw.Count > MaxSamples) _raw.Dequeue();
                    }
                }
            };
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (_, _) => UpdateDiagnostics();
            _timer.Start();
        }

        private void UpdateDiagnostics()
        {
            // While the page is not loaded, _bytes keeps growing and _started is not reset, so the
            // first rate after returning averages over the whole gap.
            if (!IsLoaded || Handler == null)
                return;

            var elapsed = (DateTime.UtcNow - _started).TotalSeconds;
            // The counter is swapped to zero atomically. For example, 8000 bytes over 1.0 s shows
            // 8000.
            var b = Interlocked.Exchange(ref _bytes, 0); _started = DateTime.UtcNow;
            RateLabel.Text = $"Bytes/s: {(elapsed > 0 ? b / elapsed : 0):0}";
            byte[] raw;
            lock (_lock) raw = _raw.ToArray();
            // With fewer than two samples every label below keeps its previous text.
            if (raw.Length < 2) return;
            // One pass builds the histogram, min and max, and the sum and squared sum of offsets
            // from the 128 midpoint.
            var hist = new int[256]; int mn = 255, mx = 0, flats = 0, flatSamples = 0, run = 1; double sum = 0, sq = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                int v = raw[i]; hist[v]++; mn = Math.Min(mn, v); mx = Math.Max(mx, v); double s = v - 128.0; sum += s; sq += s * s;
                // A run of three or more equal bytes is a flat top. For example, 5,5,5,7 gives one
                // run covering three samples.
                if (i > 0 && raw[i] == raw[i - 1]) run++; else { if (run >= 3) { flats++; flatSamples += run; } run = 1; }
            }
            // Closes a run that lasts to the final sample.
            if (run >= 3) { flats++; flatSamples += run; }
            RangeLabel.Text = $"5s Min/Max/P-P: {mn} / {mx} / {mx - mn}";
            RmsLabel.Text = $"RMS: {Math.Sqrt(sq / raw.Length):0.0} U8 · DC: {sum / raw.Length:+0.0;-0.0;0.0}";
            FlatLabel.Text = $"Flat-Tops: {flats} Runs · {(100.0 * flatSamples / raw.Length):0.00} % Samples";
            int unique = hist.Count(x => x > 0);
            UniqueLabel.Text = $"Byte values: {unique} of 256";
            CommonLabel.Text = "Most common: " + string.Join(", ", Enumerable.Range(0, 256).Where(i => hist[i] > 0).OrderByDescending(i => hist[i]).Take(5).Select(i => $"{i} ({100.0 * hist[i] / raw.Length:0.0}%)"));
            // The absolute difference of two bytes is 0..255, so it always indexes the array.
            var steps = new int[256]; for (int i = 1; i < raw.Length; i++) steps[Math.Abs(raw[i] - raw[i - 1])]++;
            int diffs = Math.Max(1, raw.Length - 1); int ge8 = Enumerable.Range(8, 248).Sum(i => steps[i]);
            StepLabel.Text = $"Step sizes: 0={100.0 * steps[0] / diffs:0.0}% · 1={100.0 * steps[1] / diffs:0.0}% · 2={100.0 * steps[2] / diffs:0.0}% · ≥8={100.0 * ge8 / diffs:0.0}%";
            int g = 0, p = -1;
            // Takes the GCD of the gaps between used byte values. For example, 120, 124 and 132
            // give gaps 4 and 8, so g = 4. With one used value g stays 0.
            for (int i = 0; i < 256; i++) if (hist[i] > 0) { if (p >= 0) g = Gcd(g, i - p); p = i; }
            QuantLabel.Text = g > 1 ? $"Quantization: grid ×{g}" : "Quantization: no coarse byte grid detected";
            // Clipping counts the extreme values 0 and 255, and near clipping also adds 1 and 254.
            int clip = hist[0] + hist[255]; int near = clip + hist[1] + hist[254];
            ClipLabel.Text = $"CLIP: {100.0 * clip / raw.Length:0.000}% (0/255) · Near clipping: {100.0 * near / raw.Length:0.000}%"; ClipLabel.TextColor = clip > 0 ? Color.FromArgb("#B42318") : Color.FromArgb("#267A3E");
            TuneTraceLabel.Text = Radio.AudioTuningTrace.Snapshot(80);
        }
        private async void CopyDiagnostics_Clicked(object sender, EventArgs e)
        {
            try
            {
                var text = BuildDiagnosticsText();
                await Clipboard.Default.SetTextAsync(text);
                await DisplayAlertAsync("Diagnostics", "Diagnostics data was copied to the clipboard.", "OK");
            }
            catch (Exception ex)
            {
                // The handler is async void, so exceptions are caught here and shown as an alert.
                await DisplayAlertAsync("Diagnostics", "Copy failed: " + ex.Message, "OK");
            }
        }
        private string BuildDiagnosticsText()
        {
            return string.Join(Environment.NewLine, new[]
            {
                $"qrvCAT {AppInfo.Current.VersionString} (Build {AppInfo.Current.BuildString}) DEBUG", $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                RateLabel.Text ?? string.Empty, RangeLabel.Text ?? string.Empty, RmsLabel.Text ?? string.Empty, FlatLabel.Text ?? string.Empty,
                UniqueLabel.Text ?? string.Empty, CommonLabel.Text ?? string.Empty, StepLabel.Text ?? string.Empty, QuantLabel.Text ?? string.Empty,
                ClipLabel.Text ?? string.Empty, string.Empty, "Frequency changes / audio trace", Radio.AudioTuningTrace.Snapshot(300)
            });
        }
        /// <summary>
        /// Euclid's algorithm. Gcd(0, b) returns |b|, which is how the first gap seeds g.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            return a;
        }
    }
}
