/*
 * Interfaces for capture and playback devices chosen by index from GetDevicesAsync. Inputs deliver
 * byte arrays through SamplesAvailable between StartAsync and StopAsync. Outputs accept unsigned
 * 8-bit data through AddU8 and report buffered time, underruns and overflows.
 */
namespace qrvCAT.Audio;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading.Tasks;

public interface IAudioInput : IDisposable
{
    bool IsAvailable { get; }
    bool IsCapturing { get; }
    float Gain { get; set; }
    /// <summary>
    /// In WindowsWasapiTxInput each raised array holds unsigned 8-bit mono samples at 11520 Hz.
    /// </summary>
    event EventHandler<byte[]> SamplesAvailable;
    Task<IReadOnlyList<string>> GetDevicesAsync();
    Task StartAsync(int deviceIndex);
    Task StopAsync();
}

public enum RxNoiseReductionMode
{
    CW,
    Voice
}

public interface IAudioOutput : IDisposable
{
    bool IsAvailable { get; }
    bool IsReady { get; }
    bool IsPlaying { get; }
    float Volume { get; set; }
    float InputGain { get; set; }
    Task<IReadOnlyList<string>> GetDevicesAsync();
    Task StartAsync(int deviceIndex);
    void AddU8(byte[] data);
    Task StopAsync();
    int BufferedMilliseconds { get; }
    long Underruns { get; }
    long Overflows { get; }
}
