/*
 * Hooks the mouse wheel on each digit border of a frequency display. Scrolling over a border
 * selects that digit by its array index, then steps it by one: up for a positive wheel delta, down
 * for a negative one.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace qrvCAT.Platforms.Windows;

public static class ShellFrequencyWheelBinder
{
    public static void Attach(
        Microsoft.Maui.Controls.Border[] digitBorders,
        Action<int> selectDigit,
        Action<int> step)
    {
        foreach (var (border, digitIndex) in digitBorders.Select((border, index) => (border, index)))
        {
            border.HandlerChanged += (_, _) => Attach();
            // Attaches immediately when the border already has a handler, and again on every later
            // handler change.
            if (border.Handler != null)
                Attach();

            void Attach()
            {
                if (border.Handler?.PlatformView is not FrameworkElement native)
                    return;

                native.PointerWheelChanged -= OnPointerWheelChanged;
                native.PointerWheelChanged += OnPointerWheelChanged;

                void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
                {
                    int delta = e.GetCurrentPoint(native).Properties.MouseWheelDelta;
                    selectDigit(digitIndex);
                    if (delta > 0)
                        step(1);
                    else if (delta < 0)
                        step(-1);
                    // Marking the event handled stops it from routing on to parent elements.
                    e.Handled = true;
                }
            }
        }
    }
}
