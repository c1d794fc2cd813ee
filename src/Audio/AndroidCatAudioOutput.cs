/*
 * Audio output for Android that reports itself unavailable and not ready, lists one default
 * device, discards samples and refuses to start. Volume and InputGain still store clamped values,
 * so settings keep their ranges.
 */
namespace qrvCAT.Audio;

public sealed class AndroidCatAudioOutput : IAudioOutput
{
    private float _volume = 0.75f;
    private float _inputGain = 1.0f;
    private const int TuneMuteMilliseconds = 200;
    private const int FadeInSamples = 157; // 20 ms @ 7825 Hz

    public bool IsAvailable => false;
    public bool IsPlaying => false;
    public bool IsReady => false;
    public float Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0f, 1f);
    }
    public float InputGain
    {
        get => _inputGain;
        // Input gain is kept within 0.1 to 1.5.
        set => _inputGain = Math.Clamp(value, 0.1f, 1.5f);
    }
    public int BufferedMilliseconds => 0;
    public long Underruns { get; private set; }
    public long Overflows => 0;

    public Task<IReadOnlyList<string>> GetDevicesAsync() => Task.FromResult<IReadOnlyList<string>>(["Android default output"]);

    /// <summary>
    /// Because IsAvailable is false, RxAudioPlayback.ChangeAsync never reaches this call.
    /// </summary>
    public async Task StartAsync(int deviceIndex) => throw new PlatformNotSupportedException();

    public void AddU8(byte[] data)
    {
    }

    public async Task StopAsync()
    {
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
