/*
 * Decides when received audio plays through the output device and starts or stops the device to
 * match. Playback runs only while it is enabled, not suspended and not disposed, and while the
 * transport is open, streaming RX audio and not streaming TX audio. Every change, whether
 * enabling, device choice, suspension or a transport audio-state event, goes through one
 * semaphore, so start and stop calls on the output never overlap. Failures from event-driven
 * refreshes and from StopAfterFailureAsync are logged and raised through Failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using qrvCAT.Radio;

namespace qrvCAT.Audio;

public sealed class RxAudioPlayback : IAsyncDisposable
{
    private readonly ICatTransport _transport;
    private readonly IAudioOutput _output;
    private readonly SemaphoreSlim _changes = new(1, 1);
    /// <summary>
    /// Playback stays suspended while any owner is in this set; suspending the same owner twice
    /// counts once.
    /// </summary>
    private readonly HashSet<object> _suspensions = new();
    private volatile bool _enabled;
    private volatile bool _suspended;
    private volatile bool _disposed;
    private int _deviceIndex;

    public RxAudioPlayback(ICatTransport transport, IAudioOutput output, bool enabled, int deviceIndex)
    {
        _transport = transport;
        _output = output;
        _enabled = enabled;
        _deviceIndex = Math.Max(0, deviceIndex);
        _transport.AudioStateChanged += AudioStateChanged;
    }

    public bool Enabled => _enabled;
    /// <summary>
    /// True only once the output has actually started, so callers can drop samples until then.
    /// </summary>
    public bool CanAcceptSamples => ShouldPlay && _output.IsReady;
    public event EventHandler<Exception>? Failed;

    private bool ShouldPlay => !_disposed && _enabled && !_suspended && _transport.IsOpen && _transport.IsAudioStreaming
        && !_transport.IsTxAudioStreaming;

    public Task RefreshAsync() => ChangeAsync(() => { });

    public Task SetEnabledAsync(bool enabled) => ChangeAsync(() => _enabled = enabled);

    public async Task SetDeviceAsync(int index)
    {
        await _changes.WaitAsync();
        try
        {
            // A negative index counts as 0; choosing the current device does nothing, otherwise
            // the output is stopped so the refresh below restarts it on the new device.
            if (_disposed || _deviceIndex == Math.Max(0, index)) return;
            _deviceIndex = Math.Max(0, index);
            await _output.StopAsync();
        }
        finally { _changes.Release(); }

        // Runs after the semaphore is released, because ChangeAsync takes it again and
        // SemaphoreSlim is not reentrant.
        await RefreshAsync();
    }

    public Task SetSuspendedAsync(object owner, bool suspended) => ChangeAsync(() =>
    {
        if (suspended) _suspensions.Add(owner);
        else _suspensions.Remove(owner);
        _suspended = _suspensions.Count != 0;
    });

    private async Task ChangeAsync(Action change)
    {
        await _changes.WaitAsync();
        try
        {
            if (_disposed) return;
            change();
            // ShouldPlay is checked again after each await, since transport state can change
            // meanwhile; if it turns false right after StartAsync, the output is stopped again.
            if (!ShouldPlay) await _output.StopAsync();
            if (ShouldPlay && !_output.IsReady && _output.IsAvailable)
            {
                var devices = await _output.GetDevicesAsync();
                if (!ShouldPlay || devices.Count == 0) return;
                // The saved index is clamped to the device list: index 5 with three devices starts
                // device 2.
                await _output.StartAsync(Math.Clamp(_deviceIndex, 0, devices.Count - 1));
                if (!ShouldPlay) await _output.StopAsync();
            }
        }
        finally { _changes.Release(); }
    }

    /// <summary>
    /// An async void event handler has no caller to receive its errors, so they are caught here and
    /// reported through Failed.
    /// </summary>
    private async void AudioStateChanged(object? sender, EventArgs e)
    {
        try { await RefreshAsync(); }
        catch (Exception error) { ReportFailure(error); }
    }

    public async Task StopAfterFailureAsync(Exception error)
    {
        await _changes.WaitAsync();
        try { await _output.StopAsync(); }
        catch (Exception stopError) { AudioTuningTrace.Log("RX output cleanup failed: " + stopError.Message); }
        finally { _changes.Release(); }

        ReportFailure(error);
    }

    private void ReportFailure(Exception error)
    {
        AudioTuningTrace.Log("RX playback failed: " + error.Message);
        Failed?.Invoke(this, error);
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops new refreshes, and setting _disposed under the semaphore makes
        // any change already waiting return early.
        _transport.AudioStateChanged -= AudioStateChanged;
        await _changes.WaitAsync();
        try
        {
            _disposed = true;
            await _output.StopAsync();
        }
        finally { _changes.Release(); }
    }
}
