/*
 * Stand-in for the MAUI platform host (WinUI / Android), which cannot run on this machine. It does
 * the platform's part only: sets the UI thread's dispatcher and the Essentials services, builds the
 * app through MauiProgram.CreateMauiApp(), opens the App's window, and reads typed commands from
 * standard input, one a line.
 * Start: dotnet run --project src -- --data ./qrvcat-data [--pref CatPort=/dev/pts/N]
 */
using Microsoft.Maui.Dispatching;

namespace qrvCAT.Host;

static class Program
{
    public static int Main(string[] args)
    {
        var data = Environment.GetEnvironmentVariable("QRVCAT_DATA") ?? "qrvcat-data";
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--data") data = args[i + 1];
        data = Directory.CreateDirectory(data).FullName;

        var ui = new UiThread();
        DispatcherProvider.SetCurrent(ui);
        Essentials.Install(data, ui);
        // --pref KEY=VALUE saves a preference before the app starts, as its Settings page would.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--pref" && args[i + 1].Split('=', 2) is [var key, var value])
                Microsoft.Maui.Storage.Preferences.Default.Set(key, value);
        var window = new TextWindow(ui);
        ui.Dispatch(window.Open);

        var input = new Thread(() =>
        {
            string? line;
            while ((line = Console.ReadLine()) is not null)
            {
                if (!window.Accept(line)) break;
            }
            ui.Dispatch(ui.Stop);
        }) { IsBackground = true, Name = "stdin" };
        input.Start();
        ui.Run();
        return 0;
    }
}
