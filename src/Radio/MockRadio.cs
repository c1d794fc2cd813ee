/*
 * Simulates a radio in memory. Changes update State and raise StateChanged synchronously with
 * State.Clone(), and every call returns an already completed task.
 */
using qrvCAT.Models;

namespace qrvCAT.Radio;

public sealed class MockRadio : IRadio
{
    public RadioState State { get; } = new();
    public bool IsConnected => State.IsConnected;

    public event EventHandler<RadioState>? StateChanged;

    public Task ConnectAsync()
    {
        State.IsConnected = true;
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        State.IsConnected = false;
        State.Ptt = false;
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    public Task<long> GetFrequencyAsync() => Task.FromResult(State.Frequency);

    public Task SetFrequencyAsync(long frequency)
    {
        // Out-of-range values are clamped, so 70_000_000 is stored as 60_000_000 and 50_000 as
        // 100_000. This also applies while disconnected.
        State.Frequency = Math.Clamp(frequency, 100_000, 60_000_000);
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    public Task<RadioMode> GetModeAsync() => Task.FromResult(State.Mode);

    public Task SetModeAsync(RadioMode mode)
    {
        State.Mode = mode;
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    public Task SetPttAsync(bool enabled)
    {
        // Keying is ignored while disconnected, and no event is raised.
        if (!State.IsConnected)
            return Task.CompletedTask;

        State.Ptt = enabled;
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    private void RaiseStateChanged()
        => StateChanged?.Invoke(this, State.Clone());
}
