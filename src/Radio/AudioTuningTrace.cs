/*
 * Records when the last tune happened, in milliseconds on a stopwatch started with the type, so
 * callers can ask how long ago it was. Log keeps the last MaxLines lines, each stamped with that
 * clock, and Snapshot returns the most recent of them, oldest first.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace qrvCAT.Radio;

public static class AudioTuningTrace
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly ConcurrentQueue<string> Lines = new();
    private const int MaxLines = 300;

    /// <summary>
    /// A value of -1 means no tune has happened yet, and TuneAgeMs then reports -1.
    /// </summary>
    private static long _tuneStart = -1;

    public static long NowMs => Clock.ElapsedMilliseconds;

    public static long LastTuneMs => Interlocked.Read(ref _tuneStart);

    public static long TuneAgeMs
    {
        get
        {
            var start = Interlocked.Read(ref _tuneStart);
            return start < 0 ? -1 : NowMs - start;
        }
    }

    public static void Tune(long hz)
    {
        Interlocked.Exchange(ref _tuneStart, NowMs);
        Log($"FA {hz} Hz (t=0)");
    }

    public static void Log(string text)
    {
        Lines.Enqueue($"{NowMs,8} ms  {text}");
        while (Lines.Count > MaxLines && Lines.TryDequeue(out _)) { }
    }

    public static string Snapshot(int maxLines = 80)
    {
        var lines = Lines.ToArray();
        return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - maxLines)));
    }
}
