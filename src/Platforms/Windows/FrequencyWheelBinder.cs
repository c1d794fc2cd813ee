/*
 * Lets the mouse wheel tune a FrequencyControl on Windows: the pointer's horizontal position picks
 * a digit, and each wheel event steps it up or down by one. The native wheel handler is hooked
 * whenever the control's MAUI handler changes.
 */
using qrvCAT.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace qrvCAT.Platforms.Windows;

public static class FrequencyWheelBinder
{
    public static void Attach(FrequencyControl control)
    {
        control.TouchSurface.HandlerChanged += (_, _) =>
        {
            if (control.TouchSurface.Handler?.PlatformView is not FrameworkElement native)
                return;

            native.PointerWheelChanged -= OnPointerWheelChanged;
            native.PointerWheelChanged += OnPointerWheelChanged;

            void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
            {
                PointerPoint point = e.GetCurrentPoint(native);
                int delta = point.Properties.MouseWheelDelta;
                // The digit is selected before stepping, so the digit under the pointer changes;
                // any nonzero delta steps exactly once.
                control.SelectDigitFromRelativeX(point.Position.X);
                if (delta > 0)
                    control.StepSelectedDigit(1);
                else if (delta < 0)
                    control.StepSelectedDigit(-1);
                e.Handled = true;
            }
        };
    }
}
