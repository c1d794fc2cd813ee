/*
 * Keeps the contact log as one JSON list in logbook.json under the given directory. Every load,
 * change and archive waits on a single semaphore, so each read-modify-write runs alone. Add,
 * update and delete all read the whole file, change the list in memory and write it back through a
 * temporary file. Archiving copies the current file and an AdifExporter export into a new
 * timestamped folder, optionally passes the .adi path to a callback, and then writes an empty
 * list. QsoFormValues checks raw form input, gathers every error, and builds a QsoEntry only when
 * there are none.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using qrvCAT.Models;

namespace qrvCAT.Logbook;

public sealed record QsoEntry
{
    /// <summary>
    /// A new entry gets a fresh Id, and UpdateAsync and DeleteAsync find entries by this Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset StartedUtc { get; init; }
    public string Call { get; init; } = "";
    string _name = "", _qth = "";
    /// <summary>
    /// Null Name or Qth, from JSON or a caller, is stored as an empty string.
    /// </summary>
    public string Name { get => _name; init => _name = value ?? ""; }
    public string Qth { get => _qth; init => _qth = value ?? ""; }
    public long FrequencyHz { get; init; }
    public string Mode { get; init; } = "";
    public string RstSent { get; init; } = "";
    public string RstReceived { get; init; } = "";
    public string Notes { get; init; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary => $"{Call} · {(FrequencyHz / 1000.0m):0.###} kHz · {Mode}";
    [System.Text.Json.Serialization.JsonIgnore]
    public string Details => $"{StartedUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC · TX {RstSent} / RX {RstReceived}";
    [System.Text.Json.Serialization.JsonIgnore]
    public string ContactDetails => string.Join(" · ", new[] { Name, Qth }.Where(value => !string.IsNullOrWhiteSpace(value)));
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasContactDetails => !string.IsNullOrWhiteSpace(ContactDetails);
}

public sealed class LogbookStore
{
    readonly string _directory, _path;
    /// <summary>
    /// Holds one slot, so only one read or write through this instance runs at a time.
    /// </summary>
    readonly SemaphoreSlim _gate;

    public LogbookStore(string directory)
    { _directory = directory; _path = Path.Combine(_directory, "logbook.json"); _gate = new(1, 1); }

    public async Task<IReadOnlyList<QsoEntry>> LoadAsync()
    { await _gate.WaitAsync(); try { return await ReadAsync(); } finally { _gate.Release(); } }

    public Task AddAsync(QsoEntry entry) => ChangeAsync(entries => entries.Add(entry));
    public Task UpdateAsync(QsoEntry entry) => ChangeAsync(entries =>
    {
        // If the Id is missing, the exception leaves ChangeAsync before WriteAsync, so the file
        // stays unchanged.
        var index = entries.FindIndex(existing => existing.Id == entry.Id);
        if (index < 0)
            throw new InvalidOperationException("This QSO is no longer in the logbook.");
        entries[index] = entry;
    });
    /// <summary>
    /// Deleting an unknown Id removes nothing but still rewrites the file.
    /// </summary>
    public Task DeleteAsync(Guid id) => ChangeAsync(entries => entries.RemoveAll(entry => entry.Id == id));

    public async Task<LogbookArchive> ArchiveAndResetAsync(Func<string, Task>? saveAdifBackup = null)
    {
        await _gate.WaitAsync();
        try
        {
            var entries = await ReadAsync();
            // Throwing here means no archive folder is created. A missing file also counts as
            // empty, so the copy below only runs when the file exists.
            if (entries.Count == 0)
                throw new InvalidOperationException("The logbook is already empty.");

            var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff'Z'", CultureInfo.InvariantCulture);
            // The millisecond stamp plus a GUID gives each archive its own folder, so the copies
            // below with overwrite false do not collide.
            var directory = Path.Combine(_directory, "logbook-archives", $"{stamp}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(directory);
            var jsonPath = Path.Combine(directory, $"qrvCAT-logbook-{stamp}.json");
            var adifPath = Path.Combine(directory, $"qrvCAT-logbook-{stamp}.adi");
            File.Copy(_path, jsonPath, overwrite: false);
            await File.WriteAllTextAsync(adifPath, AdifExporter.Export(entries), new UTF8Encoding(false));
            // The callback runs before the log is cleared. If it throws, the archive files stay
            // and the log keeps its entries.
            if (saveAdifBackup is not null) await saveAdifBackup(adifPath);
            await WriteAsync([]);
            return new LogbookArchive(jsonPath, adifPath, entries.Count);
        }
        finally { _gate.Release(); }
    }

    async Task ChangeAsync(Action<List<QsoEntry>> change)
    {
        await _gate.WaitAsync();
        try { var entries = await ReadAsync(); change(entries); await WriteAsync(entries); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The JSON goes to a .tmp file first and is then moved over the log, so a failed write leaves
    /// the old file in place. The finally removes any leftover temporary file.
    /// </summary>
    async Task WriteAsync(List<QsoEntry> entries)
    {
        Directory.CreateDirectory(_directory);
        var temporary = _path + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary,
                JsonSerializer.Serialize(entries, LogbookJsonContext.Default.ListQsoEntry),
                Encoding.UTF8);
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// No file yields an empty list. A JSON null or a null element is rejected. Entries are
    /// returned newest first, so every rewrite saves them in that order.
    /// </summary>
    async Task<List<QsoEntry>> ReadAsync()
    {
        if (!File.Exists(_path)) return [];
        var text = await File.ReadAllTextAsync(_path);
        var entries = JsonSerializer.Deserialize(text, LogbookJsonContext.Default.ListQsoEntry);
        if (entries is null)
            throw new InvalidDataException("The logbook file is invalid.");
        if (entries.Any(entry => entry is null))
            throw new InvalidDataException("The logbook file contains an invalid entry.");
        return [.. entries.OrderByDescending(entry => entry.StartedUtc)];
    }
}

/// <param name="Call">Callsign (leading/trailing whitespace ignored, converted to uppercase).</param>
/// <param name="Date">The UTC date of the contact — only its Year/Month/Day are used.</param>
/// <param name="Time">The UTC time of the contact — must lie within one day.</param>
/// <param name="FrequencyKhz">Operating frequency in kHz, as entered (supports fractional kHz).</param>
/// <param name="Mode">Transceiver mode (one of the RadioMode names).</param>
/// <param name="RstSent">RST sent — free text, typically "599" or "59".</param>
/// <param name="RstReceived">RST received — free text, typically "599" or "59".</param>
/// <param name="Name">Optional operator name.</param>
/// <param name="Qth">Optional operator location.</param>
/// <param name="Notes">Optional freeform note (leading/trailing whitespace ignored).</param>
public sealed record QsoFormValues(
    string Call,
    DateTime? Date,
    TimeSpan? Time,
    string FrequencyKhz,
    string Mode,
    string RstSent,
    string RstReceived,
    string? Name = null,
    string? Qth = null,
    string? Notes = null)
{
    /// <summary>Conventional default RST for a given transceiver mode: 59 for CW, 599 otherwise.</summary>
    public static string DefaultRst(string mode) =>
        string.Equals(mode, "CW", StringComparison.OrdinalIgnoreCase) ? "59" : "599";

    /// <summary>
    /// Collects every error instead of stopping at the first one. The result has a null entry
    /// whenever any error is found.
    /// </summary>
    public QsoFormValidation Validate(Guid? existingId = null)
    {
        var errors = new List<string>();
        var call = (Call ?? "").Trim().ToUpperInvariant();
        // The call sign is trimmed and uppercased before checking, so " ab1cd/p " becomes
        // "AB1CD/P" and passes, while "1234" fails because it has no letter.
        if (call.Length == 0)
            errors.Add("Callsign is required.");
        else if (!call.All(c => char.IsAsciiLetterOrDigit(c) || c == '/') || !call.Any(char.IsAsciiLetter))
            errors.Add("Callsign must contain letters and use only letters, digits and /.");

        if (Date is null) errors.Add("QSO date (UTC) is required.");
        if (Time is null)
            errors.Add("QSO time (UTC) is required.");
        else if (Time < TimeSpan.Zero || Time >= TimeSpan.FromDays(1))
            errors.Add("QSO time must be between 00:00 and 23:59:59 UTC.");

        // A comma is read as the decimal point, so "7030,5" parses as 7030.5. AllowDecimalPoint
        // alone rejects signs and thousands separators.
        var freqText = (FrequencyKhz ?? "").Trim().Replace(',', '.');
        // Stays 0 when parsing fails. It is only used after every check has passed.
        decimal frequency = 0;
        if (freqText.Length == 0)
            errors.Add("Frequency (kHz) is required.");
        else if (!decimal.TryParse(freqText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out frequency)
                 || frequency <= 0 || frequency > 300_000
                 || frequency * 1000 != decimal.Truncate(frequency * 1000))
            errors.Add("Frequency must be above 0 and up to 300000 kHz, with at most three decimal places.");

        // Matches RadioMode names case-sensitively after uppercasing.
        var mode = (Mode ?? "").Trim().ToUpperInvariant();
        if (mode.Length == 0)
            errors.Add("Mode is required.");
        else if (!Enum.GetNames<RadioMode>().Contains(mode, StringComparer.Ordinal))
            errors.Add("Select a valid mode.");

        // RST values are free text and only need to be non-blank.
        var rstSent = (RstSent ?? "").Trim();
        var rstReceived = (RstReceived ?? "").Trim();
        if (rstSent.Length == 0) errors.Add("RST sent (TX) is required.");
        if (rstReceived.Length == 0) errors.Add("RST received (RX) is required.");

        if (errors.Count > 0)
            return new QsoFormValidation(null, errors);

        // existingId keeps the Id when an edit is saved. Date.Date drops any time part before Time
        // is added, and the UTC kind gives a zero offset. The three-decimal check makes the Hz
        // value exact, for example 7030.5 kHz becomes 7030500 Hz.
        var entry = new QsoEntry
        {
            Id = existingId ?? Guid.NewGuid(),
            Call = call,
            StartedUtc = new DateTimeOffset(DateTime.SpecifyKind(Date!.Value.Date + Time!.Value, DateTimeKind.Utc)),
            FrequencyHz = (long)(frequency * 1000),
            Mode = mode,
            RstSent = rstSent,
            RstReceived = rstReceived,
            Name = (Name ?? "").Trim(),
            Qth = (Qth ?? "").Trim(),
            Notes = (Notes ?? "").Trim()
        };
        return new QsoFormValidation(entry, []);
    }
}

/// <summary>
/// Returned by ArchiveAndResetAsync with the two archive file paths and the number of entries
/// archived.
/// </summary>
public sealed record LogbookArchive(string JsonPath, string AdifPath, int EntryCount);
