/*
 * Builds the status-bar version text from the app version, the platform build string and the
 * assembly's configuration attribute.
 */
using System.Reflection;

namespace qrvCAT.Controls;

public partial class VersionStatusBar : ContentView
{
    public VersionStatusBar()
    {
        InitializeComponent();

        // Show major.minor.patch (e.g. 1.2.3); drop the 4th-part Build Revision.
        // Append "DEBUG" only for Debug builds.
        var fullVersion = AppInfo.Current.VersionString; // 1.0.0.18
        var parts = fullVersion.Split('.');
        // A version with fewer than three parts is shown whole.
        var version = parts.Length >= 3 ? string.Join(".", parts.Take(3)) : fullVersion;
        var configuration = typeof(VersionStatusBar).Assembly
            .GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? string.Empty;
        var isDebug = string.Equals(configuration, "Debug", StringComparison.OrdinalIgnoreCase);
        VersionLabel.Text = $"{version} (Build {AppInfo.Current.BuildString}){(isDebug ? " DEBUG" : string.Empty)}";
    }
}
