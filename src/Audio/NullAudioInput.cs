/*
 * Audio input for platforms without capture: it lists no devices, drops every SamplesAvailable
 * handler so none is ever raised, and throws on start, while stop and dispose do nothing.
 */
namespace qrvCAT.Audio;

public sealed class NullAudioInput : IAudioInput
{
    public bool IsAvailable => false;
    public bool IsCapturing => false;

    public float Gain { get; set; } = 1.0f;

    public event EventHandler<byte[]>? SamplesAvailable
    {
        add { }
        remove { }
    }

    public Task<IReadOnlyList<string>> GetDevicesAsync() => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    public Task StartAsync(int deviceIndex) => throw new PlatformNotSupportedException("Audio input is not yet available on this platform.");

    public Task StopAsync() => Task.CompletedTask;

    public void Dispose() { }
}
