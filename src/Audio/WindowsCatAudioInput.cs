/*
 * Captures 16-bit mono microphone audio from a WinMM device at 11520 Hz. Each captured block is
 * scaled by Gain, converted to unsigned 8-bit and passed to SamplesAvailable. The same callback
 * updates CapturePeakDbfs. StartAsync tears down any earlier capture before opening the new
 * device.
 */
using NAudio.Wave;
using System.Linq;

namespace qrvCAT.Audio;

/// <summary>WinMM capture of transmit audio at the radio's TX sample rate, converted to PCM-U8.</summary>
public sealed class WindowsCatAudioInput : IAudioInput, IDisposable
{
    public const int TxSampleRate = 11520;
    private WaveInEvent? _input;
    private float _gain = 0.7f;
    public bool IsAvailable => WaveIn.DeviceCount > 0;
    public bool IsCapturing => _input is not null;
    public float CapturePeakDbfs { get; private set; } = -99f;
    /// <summary>
    /// Reports the same pre-gain capture peak.
    /// </summary>
    public float ResampledPeakDbfs => CapturePeakDbfs;
    public float Gain { get => _gain; set => _gain = Math.Clamp(value, 0.05f, 1.5f); }
    public event EventHandler<byte[]>? SamplesAvailable;
    public Task<IReadOnlyList<string>> GetDevicesAsync() => Task.FromResult<IReadOnlyList<string>>(Enumerable.Range(0, WaveIn.DeviceCount).Select(i => $"{i}: {WaveIn.GetCapabilities(i).ProductName}").ToArray());

    public Task StartAsync(int deviceIndex)
    {
        StopAsync().GetAwaiter().GetResult();
        if (deviceIndex < 0 || deviceIndex >= WaveIn.DeviceCount) throw new ArgumentOutOfRangeException(nameof(deviceIndex));
        // If creating or starting the device fails, the partly built device is unhooked and
        // disposed, and the error is rethrown as InvalidOperationException naming the rate.
        try
        {
            _input = new WaveInEvent { DeviceNumber = deviceIndex, WaveFormat = new(TxSampleRate, 16, 1), BufferMilliseconds = 20, NumberOfBuffers = 4 };
            _input.DataAvailable += Input_DataAvailable; _input.StartRecording(); return Task.CompletedTask;
        }
        catch (Exception exception) { if (_input is not null) { _input.DataAvailable -= Input_DataAvailable; _input.Dispose(); _input = null; } throw new InvalidOperationException($"Audio device does not directly support {TxSampleRate} Hz: {exception.Message}", exception); }
    }
    private void Input_DataAvailable(object? sender, WaveInEventArgs e)
    {
        // A trailing odd byte is ignored.
        var sampleCount = e.BytesRecorded / 2; if (sampleCount <= 0) return;
        var output = new byte[sampleCount];
        var peak = 0f;
        for (var i = 0; i < sampleCount; i++)
        {
            // Little-endian 16-bit sample; -32768 maps to exactly -1.0.
            var raw = (short)(e.Buffer[i * 2] | (e.Buffer[i * 2 + 1] << 8)) / 32768f;
            peak = Math.Max(peak, Math.Abs(raw));
            var value = Math.Clamp(raw * _gain, -1f, 1f);
            // -1, 0 and +1 map to bytes 1, 128 and 255.
            output[i] = (byte)Math.Clamp((int)Math.Round(128 + value * 127), 0, 255);
        }
        // The peak is taken before gain: 0.5 gives about -6 dBFS, and silence reports -99.
        CapturePeakDbfs = peak > 0 ? 20 * MathF.Log10(peak) : -99f;
        SamplesAvailable?.Invoke(this, output);
    }
    public Task StopAsync()
    {
        // Stop failures are swallowed so the device is still unhooked and disposed.
        if (_input is not null) { try { _input.StopRecording(); } catch { } _input.DataAvailable -= Input_DataAvailable; _input.Dispose(); _input = null; }
        return Task.CompletedTask;
    }
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
