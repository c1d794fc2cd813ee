/*
 * Plays a chosen capture device through a chosen render device while metering each captured block.
 * StartAsync stops any running session, creates a WASAPI capture and a 2-second buffer in the
 * capture's own format, and feeds that buffer to a shared-mode WasapiOut. OnData runs for every
 * captured block: it updates peak, RMS, minimum and maximum from that block alone, then queues the
 * raw bytes for playback. StopAsync disposes capture and output and clears every device reference,
 * so Start and Stop can be repeated.
 */
namespace qrvCAT.Audio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

public sealed class WindowsMicMonitor : IDisposable
{
    private MMDevice? _captureDevice;
    private MMDevice? _renderDevice;
    private WasapiCapture? _capture;
    private BufferedWaveProvider? _buffer;
    private WasapiOut? _output;

    public bool IsRunning => _capture is not null;
    public string? ActiveInputDeviceId { get; private set; }
    public float MinSample { get; private set; }
    public float MaxSample { get; private set; }
    public float PeakDbfs { get; private set; } = -99;
    public float RmsDbfs { get; private set; } = -99;
    public long Samples { get; private set; }
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public int BitsPerSample { get; private set; }
    /// <summary>
    /// Reports queued but not yet played audio. It is 0 when stopped.
    /// </summary>
    public int BufferedMilliseconds => _buffer == null ? 0 : (int)_buffer.BufferedDuration.TotalMilliseconds;

    public Task<IReadOnlyList<string>> GetInputDevicesAsync()
    {
        using var e = new MMDeviceEnumerator();
        // The position of a name in this list is the index StartAsync expects, as long as the set
        // of active devices doesn't change in between.
        return Task.FromResult<IReadOnlyList<string>>(e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(d => d.FriendlyName).ToArray());
    }

    public Task<IReadOnlyList<string>> GetOutputDevicesAsync()
    {
        using var e = new MMDeviceEnumerator();
        return Task.FromResult<IReadOnlyList<string>>(e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(d => d.FriendlyName).ToArray());
    }

    public Task StartAsync(int inputDevice, int outputDevice)
    {
        // The previous session is torn down before the indexes are checked. An out-of-range index
        // therefore throws with the monitor already stopped.
        StopAsync().GetAwaiter().GetResult();
        using (var e = new MMDeviceEnumerator())
        {
            var inputs = e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToArray();
            var outputs = e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToArray();
            if (inputDevice < 0 || inputDevice >= inputs.Length)
                throw new ArgumentOutOfRangeException(nameof(inputDevice));
            if (outputDevice < 0 || outputDevice >= outputs.Length)
                throw new ArgumentOutOfRangeException(nameof(outputDevice));
            _captureDevice = inputs[inputDevice];
            _renderDevice = outputs[outputDevice];
            ActiveInputDeviceId = _captureDevice.ID;
        }

        _capture = new WasapiCapture(_captureDevice);
        var format = _capture.WaveFormat;
        SampleRate = format.SampleRate;
        Channels = format.Channels;
        BitsPerSample = format.BitsPerSample;
        // When 2 s are queued, new data is dropped instead of throwing. ReadFully makes reads
        // return silence when the buffer is empty, so playback keeps running through gaps.
        _buffer = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
        // Shared mode with event-driven callbacks and a requested latency of 100 ms.
        _output = new WasapiOut(_renderDevice!, AudioClientShareMode.Shared, true, 100);
        _output.Init(_buffer);
        // Meters restart from their silent values for each new session.
        PeakDbfs = RmsDbfs = -99;
        MinSample = MaxSample = 0;
        Samples = 0;
        _capture.DataAvailable += OnData;
        _capture.StartRecording();
        _output.Play();
        return Task.CompletedTask;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Callbacks that arrive after StopAsync has cleared the fields, or that carry no data, are
        // ignored.
        if (_buffer is null || _capture is null || e.BytesRecorded <= 0)
            return;
        var fmt = _capture.WaveFormat;
        double sumSquares = 0;
        double peak = 0;
        float min = 1f;
        float max = -1f;
        long count = 0;

        // Only 32-bit IEEE float and 16-bit data are metered. For any other format count stays 0,
        // so the meters keep their previous values, but the bytes are still queued for playback.
        if (fmt.Encoding == WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32)
        {
            // Interleaved channels are metered together as one stream of samples.
            for (int i = 0; i + 3 < e.BytesRecorded; i += 4)
            {
                float v = BitConverter.ToSingle(e.Buffer, i);
                // NaN and infinite samples are skipped and not counted in the RMS.
                if (float.IsNaN(v) || float.IsInfinity(v))
                    continue;
                v = Math.Clamp(v, -1f, 1f);
                float abs = Math.Abs(v);
                if (abs > peak) peak = abs;
                if (v < min) min = v;
                if (v > max) max = v;
                sumSquares += (double)v * v;
                count++;
            }
        }
        else if (fmt.BitsPerSample == 16)
        {
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                // Little-endian decode: bytes 0x00 and 0x80 give -32768, which becomes -1.0.
                short raw = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));
                float v = raw / 32768f;
                float abs = Math.Abs(v);
                if (abs > peak) peak = abs;
                if (v < min) min = v;
                if (v > max) max = v;
                sumSquares += (double)v * v;
                count++;
            }
        }

        if (count > 0)
        {
            // A peak of 0.5 gives about -6.02 dBFS. A silent block reports -99.
            PeakDbfs = peak > 0 ? (float)(20.0 * Math.Log10(peak)) : -99f;
            double rms = Math.Sqrt(sumSquares / count);
            RmsDbfs = rms > 0 ? (float)(20.0 * Math.Log10(rms)) : -99f;
            MinSample = min;
            MaxSample = max;
            Samples += count;
        }

        // Raw bytes go to playback whatever their format, after metering.
        _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
    }

    public Task StopAsync()
    {
        if (_capture is not null)
        {
            // A failing StopRecording is ignored so the handler is still detached and both objects
            // are still disposed.
            try { _capture.StopRecording(); } catch { }
            _capture.DataAvailable -= OnData;
            _capture.Dispose();
            _capture = null;
        }
        if (_output is not null)
        {
            try { _output.Stop(); } catch { }
            _output.Dispose();
            _output = null;
        }
        _buffer = null;
        _captureDevice = null;
        _renderDevice = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// StopAsync finishes synchronously, so blocking on it here does not wait on any other thread.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
