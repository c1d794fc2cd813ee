/*
 * Widens a text entry on WinUI so fifteen wide characters fit in its own font. The entry starts at
 * 230 wide, and it is measured again when its handler changes and when it loads.
 */
namespace qrvCAT.Controls;

public sealed class CallsignEntry : Entry
{
    const string VisibleCharacters = "WWWWWWWWWWWWWWW";

    public CallsignEntry()
    {
        WidthRequest = 230;
        HandlerChanged += (_, _) => SizeForCallsign();
        Loaded += (_, _) => SizeForCallsign();
    }

    void SizeForCallsign()
    {
#if WINDOWS
        // Without a WinUI TextBox there is no font to measure, so the width stays as it is.
        if (Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.TextBox platformView)
        {
            return;
        }

        var width = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = VisibleCharacters,
            FontFamily = platformView.FontFamily,
            FontSize = platformView.FontSize,
            FontWeight = platformView.FontWeight,
            CharacterSpacing = platformView.CharacterSpacing
        };
        width.Measure(new Windows.Foundation.Size(
            double.PositiveInfinity,
            double.PositiveInfinity));
        // The natural text width from the unconstrained measure, plus the TextBox's side padding
        // and 8.
        WidthRequest = width.DesiredSize.Width +
            platformView.Padding.Left +
            platformView.Padding.Right +
            8;
#endif
    }
}
