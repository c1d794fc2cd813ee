/*
 * Holds the radio's connection, frequency, mode and transmit state as settable values.
 */
using qrvCAT.Models;

namespace qrvCAT.Models;

public sealed class RadioState
{
    public bool IsConnected { get; set; }
    public long Frequency { get; set; } = 7_100_000;
    public RadioMode Mode { get; set; }
    public bool Ptt { get; set; }

    /// <summary>
    /// Copies all four values, so a snapshot keeps them when this instance later changes.
    /// </summary>
    public RadioState Clone() => new()
    {
        IsConnected = IsConnected,
        Frequency = Frequency,
        Mode = Mode,
        Ptt = Ptt
    };
}
