/*
 * Audio output that does nothing: it reports itself unavailable with zero buffering and counters,
 * lists one message string as its only device, discards samples and throws on start. Volume and
 * InputGain store values without clamping, and IsReady and IsPlaying stay false.
 */
namespace qrvCAT.Audio;

public sealed class NullAudioOutput : IAudioOutput
{
    public float Volume { get; set; } = 0.75f;
    public float InputGain { get; set; } = 1.0f; // accepted & ignored
    public int BufferedMilliseconds => 0;
    public long Underruns => 0;
    public long Overflows => 0;
    public bool IsAvailable => false;
    public bool IsReady { get; }
    public bool IsPlaying { get; }
    public Task<IReadOnlyList<string>> GetDevicesAsync() => Task.FromResult<IReadOnlyList<string>>(new[] { "Android audio output is not yet available" });
    public Task StartAsync(int i) => throw new NotSupportedException("Audio output is available on Windows only.");
    public void AddU8(byte[] d) { }
    public Task StopAsync() => Task.CompletedTask;
    public void Dispose() { }
}
