/*
 * Stand-in for the MAUI platform host: the Essentials services the platform sets before the app
 * runs, which throw on plain net10.0 until set. Preferences live in a JSON file in the data folder,
 * the app's folders under it; Launcher, Share and Clipboard print what they were asked to do.
 * The setters are internal to MAUI and are reached by reflection.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace qrvCAT.Host;

static class Essentials
{
    public static void Install(string dataFolder, UiThread ui)
    {
        SetInternal(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(dataFolder, "preferences.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new FolderFileSystem(dataFolder));
        SetInternal(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        SetInternal(typeof(Launcher), "SetDefault", new PrintingLauncher());
        SetInternal(typeof(Share), "SetDefault", new PrintingShare());
        SetInternal(typeof(Clipboard), "SetDefault", new PrintingClipboard());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [(Func<bool>)(() => !ui.IsDispatchRequired), (Action<Action>)(action => ui.Dispatch(action))]);
    }

    static void SetInternal(Type type, string name, object implementation) =>
        type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(m => m.Name == name && m.GetParameters().Length == 1)
            .Invoke(null, [implementation]);

    /// <summary>
    /// Every value is kept as an invariant-culture string in one JSON file that is rewritten on
    /// each change, and Set takes any type, where MAUI's Preferences throw NotSupportedException
    /// for types they do not store.
    /// </summary>
    sealed class JsonPreferences(string path) : IPreferences
    {
        readonly object _lock = new();
        readonly Dictionary<string, string> _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();

        static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_lock) return _values.ContainsKey(Key(key, sharedName));
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_lock) { _values.Remove(Key(key, sharedName)); Save(); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_lock)
            {
                foreach (var key in _values.Keys.Where(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                    _values.Remove(key);
                Save();
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_lock)
            {
                if (value is null) _values.Remove(Key(key, sharedName));
                else _values[Key(key, sharedName)] = value switch
                {
                    DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
                    DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
                    _ => Convert.ToString(value, CultureInfo.InvariantCulture)!,
                };
                Save();
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            string? text;
            lock (_lock)
                if (!_values.TryGetValue(Key(key, sharedName), out text)) return defaultValue;
            try
            {
                object value = typeof(T) == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                return (T)value;
            }
            catch (FormatException) { return defaultValue; }
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    sealed class FolderFileSystem(string root) : IFileSystem
    {
        /// <summary>
        /// Both folders sit under the data folder given to Install instead of the platform's
        /// per-app locations.
        /// </summary>
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "appdata")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    sealed class HostAppInfo : IAppInfo
    {
        static readonly Assembly App = typeof(qrvCAT.MauiProgram).Assembly;
        public string PackageName => "qrvCAT";
        public string Name => "qrvCAT";
        public Version Version => App.GetName().Version ?? new Version(1, 0);
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Fixed at Light here; the platform reports the system's current theme.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        public void ShowSettingsUI() => Console.WriteLine("[app settings] (none on this host)");
    }

    sealed class PrintingLauncher : ILauncher
    {
        /// <summary>
        /// Every URI counts as openable, and opening a URI or file only prints it and reports
        /// success.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Console.WriteLine($"[launcher] open {uri}"); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { Console.WriteLine($"[launcher] open file {request.File?.FullPath}"); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    sealed class PrintingShare : IShare
    {
        /// <summary>
        /// Sharing prints the request instead of showing the system share sheet.
        /// </summary>
        public Task RequestAsync(ShareTextRequest request) { Console.WriteLine($"[share] {request.Title}: {request.Text ?? request.Uri}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareFileRequest request) { Console.WriteLine($"[share] {request.Title}: {request.File?.FullPath}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            Console.WriteLine($"[share] {request.Title}: {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");
            return Task.CompletedTask;
        }
    }

    sealed class PrintingClipboard : IClipboard
    {
        /// <summary>
        /// Copied text stays in this object and is printed; the system clipboard is never read or
        /// written.
        /// </summary>
        string? _text;
        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task<string?> GetTextAsync() => Task.FromResult(_text);

        public Task SetTextAsync(string? text)
        {
            _text = text;
            Console.WriteLine($"[clipboard] {text?.Split('\n').Length ?? 0} line(s) copied:");
            Console.WriteLine(text);
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}
