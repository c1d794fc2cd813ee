/*
 * Works out the receive-audio button's label and whether it is enabled from four station flags.
 * When disconnected or transmitting, the button is disabled.
 */
namespace qrvCAT.Models;

internal readonly record struct AudioStreamButtonState(string Text, bool IsEnabled)
{
    /// <summary>
    /// Transmitting is checked before receiving, so while connected and transmitting the label
    /// reads paused even if receiving is true.
    /// </summary>
    public static AudioStreamButtonState From(
        bool connected,
        bool receiving,
        bool transmitting,
        bool busy) =>
        !connected
            ? new AudioStreamButtonState("Start Audio Stream", false)
            : transmitting
                ? new AudioStreamButtonState("RX Audio Paused (TX)", false)
                : new AudioStreamButtonState(receiving ? "Stop Audio Stream" : "Start Audio Stream", !busy);
}
