/*
 * Operations on a connected transceiver: connect and disconnect, frequency and mode, and PTT
 * keying. StateChanged carries each new RadioState.
 */
namespace qrvCAT.Radio
{
    using System;
    using System.Threading.Tasks;
    using qrvCAT.Models;

    public interface IRadio
    {
        bool IsConnected { get; }
        RadioState State { get; }
        event EventHandler<RadioState>? StateChanged;
        Task ConnectAsync();
        Task DisconnectAsync();
        Task<long> GetFrequencyAsync();
        Task SetFrequencyAsync(long frequency);
        Task<RadioMode> GetModeAsync();
        Task SetModeAsync(RadioMode mode);
        Task SetPttAsync(bool enabled);
    }
}
