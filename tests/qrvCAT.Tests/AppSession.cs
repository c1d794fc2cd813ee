// Test helper: runs the app as a user starts it here (stubs/start.sh), with the radio stand-in on
// a pseudo-terminal and the host stand-in reading typed commands, and returns what it prints.
using System.Diagnostics;
using System.Text;

namespace qrvCAT.Tests;

sealed class AppSession : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binary's folder; the script and both C sources are
    /// resolved against it.
    /// </summary>
    static readonly string Repo = FindRepo();
    readonly Process? _radio;
    readonly Process _app;
    readonly StringBuilder _radioLog = new();
    /// <summary>
    /// Stdout and stderr lines of the app, merged in the order they arrive; the end of stdout
    /// closes the queue.
    /// </summary>
    readonly BlockingQueue _lines = new();
    public string DataFolder { get; }

    public AppSession(bool withRadio = true, params string[] preferences)
    {
        // Each session gets its own temporary data folder, passed with --data, so preferences and
        // logbook files of one test never reach another; Dispose deletes it.
        DataFolder = Directory.CreateTempSubdirectory("qrvcat-test-").FullName;
        var args = new List<string> { typeof(MauiProgram).Assembly.Location, "--data", DataFolder };
        // Each preference becomes its own "--pref" pair, so "RadioSpeakerUsbAudio=True" is passed
        // as two arguments.
        foreach (var preference in preferences) args.AddRange(["--pref", preference]);
        var app = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Reading Shell32.Value runs gcc on the first session of this test process and reuses the
        // built library afterwards.
        app.Environment["LD_LIBRARY_PATH"] = Path.GetDirectoryName(Shell32.Value);
        // Downloads go into the data folder, so the backup test can read the file from
        // DataFolder/Downloads.
        app.Environment["XDG_DOWNLOAD_DIR"] = Path.Combine(DataFolder, "Downloads");
        if (withRadio)
        {
            // Python runs with -u so its first line, the port, is not held in a buffer and reaches
            // the blocking ReadLine below.
            _radio = Start(new ProcessStartInfo("python3", ["-u", Path.Combine(Repo, "stubs/radio/radio.py")]) { RedirectStandardOutput = true, RedirectStandardError = true });
            // A null line means radio.py ended before printing its port.
            var port = _radio.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the radio stand-in did not start");
            var radio = _radio;
            // The rest of the radio output is drained on a background task into _radioLog under
            // the same lock RadioLog takes, so the pipe is always read.
            Task.Run(() => { while (radio.StandardOutput.ReadLine() is { } line) lock (_radioLog) _radioLog.AppendLine(line); });
            // The port radio.py printed becomes the CatPort preference the app connects to.
            args.AddRange(["--pref", "CatPort=" + port]);
            // The preloaded library is built and set only for sessions with a radio.
            app.Environment["LD_PRELOAD"] = ModemLines.Value;
        }
        // ArgumentList passes each element as one argument, so paths with spaces need no quoting.
        args.ForEach(app.ArgumentList.Add);
        _app = Start(app);
        // At the end of stdout e.Data is null, which BlockingQueue turns into CompleteAdding.
        _app.OutputDataReceived += (_, e) => _lines.Add(e.Data);
        // A null from stderr is dropped, so only the end of stdout closes the queue; stderr lines
        // are marked so they show up in failing pages.
        _app.ErrorDataReceived += (_, e) => { if (e.Data is not null) _lines.Add("stderr: " + e.Data); };
        // The handlers are attached before reading starts, so no early line is lost.
        _app.BeginOutputReadLine();
        _app.BeginErrorReadLine();
        // The constructor blocks until the first page, so Screen is already filled when it
        // returns.
        Screen = ReadScreen();
    }

    /// <summary>The last page the app printed, with anything it printed before it.</summary>
    public string Screen { get; private set; }

    public string RadioLog { get { lock (_radioLog) return _radioLog.ToString(); } }

    /// <summary>Ends the radio stand-in, as a radio that is switched off or unplugged.</summary>
    public void SwitchRadioOff() { _radio!.Kill(); _radio.WaitForExit(); }

    /// <summary>Types one line and returns what the app printed up to its next page.</summary>
    public string Type(string line)
    {
        _app.StandardInput.WriteLine(line);
        _app.StandardInput.Flush();
        // Flushing first makes sure the line reaches the app before ReadScreen waits for its
        // answer.
        return Screen = ReadScreen();
    }

    /// <summary>Types "show" until the page holds the text, for results that arrive over time.</summary>
    public string WaitFor(string text, int seconds = 15)
    {
        // The deadline is only checked between pages, so one slow "show" can run past it by up to
        // ReadScreen's 60 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Screen.Contains(text) && DateTime.UtcNow < deadline) Type("show");
        // Fails with the last page when the text never appeared.
        Assert.Contains(text, Screen);
        return Screen;
    }

    /// <summary>
    /// A page is every line up to a line that is exactly "&gt; ", the prompt, which is not
    /// included.
    /// </summary>
    string ReadScreen()
    {
        var text = new StringBuilder();
        // Take gives null after 60 seconds without a line, or at once when the app's output has
        // ended and the queue is empty.
        while (_lines.Take(TimeSpan.FromSeconds(60)) is { } line)
        {
            if (line == "> ") return text.ToString();
            text.AppendLine(line);
        }
        // The partial text is kept in the message to show what the app printed before it stopped.
        throw new TimeoutException("the app printed no page:\n" + text);
    }

    public void Dispose()
    {
        // An IOException here means the app's input is already closed.
        try { _app.StandardInput.WriteLine("quit"); _app.StandardInput.Close(); } catch (IOException) { }
        // Kill(true) also ends any child processes of the app.
        if (!_app.WaitForExit(10_000)) _app.Kill(true);
        // Only a radio that is still running is ended.
        if (_radio is { HasExited: false }) { _radio.Kill(); _radio.WaitForExit(5000); }
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }

    static Process Start(ProcessStartInfo info) => Process.Start(info) ?? throw new InvalidOperationException("cannot start " + info.FileName);

    /// <summary>
    /// Lazy builds each library at most once per test process, and all sessions share the result; a
    /// gcc failure is cached and thrown again on every later use.
    /// </summary>
    static readonly Lazy<string> ModemLines = new(() => BuildStandIn("stubs/radio/modemlines.c", "modemlines.so"));
    static readonly Lazy<string> Shell32 = new(() => BuildStandIn("stubs/shell/shell32.c", "shell32.dll.so"));

    /// <summary>Builds a native stand-in as stubs/start.sh does, into a folder of this test run.</summary>
    static string BuildStandIn(string source, string name)
    {
        // The folder is keyed by process id, so two test runs at once do not overwrite each
        // other's libraries.
        var output = Path.Combine(Path.GetTempPath(), $"qrvcat-stand-ins-{Environment.ProcessId}", name);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Builds a shared library from the C source, linking libdl.
        using var gcc = Start(new ProcessStartInfo("gcc", ["-shared", "-fPIC", "-o", output, Path.Combine(Repo, source), "-ldl"]));
        gcc.WaitForExit();
        return gcc.ExitCode == 0 ? output : throw new InvalidOperationException("gcc could not build " + name);
    }

    static string FindRepo()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs/radio/radio.py"))) return dir.FullName;
        throw new DirectoryNotFoundException("repository root");
    }

    /// <summary>
    /// Wraps BlockingCollection so a null line completes it and lines after that are dropped,
    /// because Add would throw once adding is completed.
    /// </summary>
    sealed class BlockingQueue
    {
        readonly System.Collections.Concurrent.BlockingCollection<string?> _items = new();
        public void Add(string? line) { if (line is null) _items.CompleteAdding(); else if (!_items.IsAddingCompleted) _items.Add(line); }
        /// <summary>
        /// Returns null both on timeout and when the collection is completed and empty.
        /// </summary>
        public string? Take(TimeSpan timeout) => _items.TryTake(out var line, timeout) ? line : null;
    }
}
