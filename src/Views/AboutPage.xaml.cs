/*
 * Fills the About page's two code-set labels when it is built. The version label gets the app
 * version trimmed to three dot parts plus the build string, and the build-date label gets the
 * program file's last write time. InitializeComponent must run first because it creates the named
 * labels, and any error reading the file shows "unknown" instead of throwing.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using qrvCAT.Controls;

namespace qrvCAT.Views;

public partial class AboutPage : ContentPage
{
    public AboutPage()
    {
        InitializeComponent();

        VersionLabel.Text = GetDisplayVersion();

		// Get the assembly build time from the DLL file's metadata
		BuildDateLabel.Text = GetBuildDate();
    }

    /// <summary>
    /// Retrieves the build date of the currently executing assembly by querying the last write time of the
    /// assembly file.
    /// </summary>
    /// <returns>A string representing the build date in the format 'yyyy-MM-dd HH:mm:ss'. Returns "unknown" if the build
    /// date cannot be determined.</returns>
    private static string GetBuildDate()
    {
        try
        {
            var filePath = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                // Local time of the file's last write, so copying or reinstalling the file can
                // change the date shown.
                var lastWrite = File.GetLastWriteTime(filePath);
                // you can format it as you like:
                return lastWrite.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
        catch
        {
            // ignore and fall through to return "unknown"
        }

        return "unknown";
    }

    private static string GetDisplayVersion()
    {
        var version = AppInfo.Current.VersionString;
        var parts = version.Split('.');

        if (parts.Length >= 3)
            return $"{string.Join(".", parts.Take(3))} (Build {AppInfo.Current.BuildString})";

        return $"{version} (Build {AppInfo.Current.BuildString})";
    }
}
