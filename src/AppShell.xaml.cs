/*
 * Sets up the tab bar from the markup, registers the about page for route navigation, and adds two
 * extra tabs only when the assembly's configuration attribute reads Debug, ignoring case.
 */
using System.Reflection;
using qrvCAT.Radio;
using qrvCAT.Views;

namespace qrvCAT;

/// <summary>
/// Tabbed navigation shell — hosts the top-level pages.
/// </summary>
public partial class AppShell : Shell
{
    private readonly IRadio _radio;

    public AppShell(IRadio radio, AnalyzerPage analyzerPage)
    {
        InitializeComponent();

        // Route-only page (no shell tab).
        Routing.RegisterRoute(nameof(AboutPage), typeof(AboutPage));

        _radio = radio;

        // Tx Audio and Diagnostics tabs are only shown in debug builds.
        var configuration = typeof(AppShell).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyConfigurationAttribute>()
            ?.Configuration ?? string.Empty;
        // A missing attribute falls back to an empty string, so such builds get no extra tabs.
        if (string.Equals(configuration, "Debug", StringComparison.OrdinalIgnoreCase))
        {
            // Index 2 places Tx Audio after Radio and Audio and ahead of Logbook; Diagnostics then
            // lands after Settings.
            MainTabs.Items.Insert(2, new ShellContent
            {
                Title = "Tx Audio",
                ContentTemplate = new DataTemplate(typeof(TxAudioPage)),
            });
            MainTabs.Items.Add(new ShellContent
            {
                Title = "Diagnostics",
                ContentTemplate = new DataTemplate(typeof(DiagnosticsPage)),
            });
        }
    }
}
