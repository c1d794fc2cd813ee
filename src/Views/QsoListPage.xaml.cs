/*
 * Shows the saved contacts from a LogbookStore as a searchable list in a modal page, then hands
 * control back to its opener when it closes. The initial load and every button action go through
 * RunAsync. RunAsync lets only one run at a time, disables Back and the list while it runs, and
 * turns any exception into an alert. The full load is kept in _allEntries, and searching only
 * re-filters it into the bound collection. Closing pops the page first and then calls the opener's
 * callback.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.ApplicationModel;
using qrvCAT.Logbook;

namespace qrvCAT.Views;

public partial class QsoListPage : ContentPage
{
    private readonly LogbookStore _store;
    private readonly ObservableCollection<QsoEntry> _entries = new();
    private readonly Func<bool> _hasDraft;
    private readonly Func<QsoEntry, Task> _onClosed;
    private IReadOnlyList<QsoEntry> _allEntries = Array.Empty<QsoEntry>();
    private bool _busy;
    /// <summary>
    /// Set once a pop starts, so RunAsync ignores further actions while the page leaves. It is
    /// cleared only if the pop throws.
    /// </summary>
    private bool _closing;

    public QsoListPage(LogbookStore store, Func<bool> hasDraft, Func<QsoEntry, Task> onClosed)
    {
        InitializeComponent();
        _store = store;
        _hasDraft = hasDraft;
        _onClosed = onClosed;
        QsoList.ItemsSource = _entries;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on every appearance and reapplies any search text still in the bar.
        await RunAsync(ReloadAsync);
    }

    protected override bool OnBackButtonPressed()
    {
        Back_Clicked(this, EventArgs.Empty);
        // Returning true keeps the platform from popping the page itself, so hardware Back also
        // reaches the callback.
        return true;
    }

    private async void Back_Clicked(object sender, EventArgs e)
        => await RunAsync(() => CloseAsync());

    private async Task CloseAsync(QsoEntry? editEntry = null)
    {
        _closing = true;
        try { await Navigation.PopModalAsync(); }
        catch { _closing = false; throw; }

        // A null editEntry means a plain close; otherwise the opener is asked to load that entry.
        await _onClosed(editEntry);
    }

    private async void Edit_Clicked(object sender, EventArgs e)
    {
        if (_busy || sender is not ImageButton { CommandParameter: QsoEntry entry }) return;

        await RunAsync(async () =>
        {
            // The prompt appears only when the opener reports unsaved input. Choosing Back leaves
            // this page open.
            if (_hasDraft() && !await DisplayAlertAsync("Edit QSO", "Discard the current form values and load the selected QSO?", "Discard", "Back")) return;
            await CloseAsync(entry);
        });
    }

    private async void Delete_Clicked(object sender, EventArgs e)
    {
        if (_busy || sender is not ImageButton { CommandParameter: QsoEntry entry }) return;

        await RunAsync(async () =>
        {
            if (!await DisplayAlertAsync("Delete QSO", $"Delete the QSO with {entry.Call}?", "Delete", "Cancel")) return;
            await _store.DeleteAsync(entry.Id);
            // Reloading from the store keeps the counts and the filter in line with the stored
            // state.
            await ReloadAsync();
        });
    }

    private async void Qrz_Clicked(object sender, EventArgs e)
    {
        if (_busy || sender is not ImageButton { CommandParameter: QsoEntry entry }) return;

        await RunAsync(async () =>
        {
            // " ab1cd " becomes "AB1CD" before it is escaped into the URL path; a missing callsign
            // counts as empty.
            var call = entry.Call?.Trim().ToUpperInvariant() ?? "";
            if (call.Length == 0) throw new InvalidOperationException("No callsign is available for QRZ.com.");
            if (!await Launcher.Default.OpenAsync(new Uri("https://www.qrz.com/db/" + Uri.EscapeDataString(call))))
                throw new InvalidOperationException("Could not open QRZ.com in the browser.");
        });
    }

    private async Task ReloadAsync()
    {
        _allEntries = await _store.LoadAsync();
        ApplyFilter();
    }

    private void Search_TextChanged(object? sender, TextChangedEventArgs e) => ApplyFilter(e.NewTextValue);

    private void ApplyFilter() => ApplyFilter(QsoSearch.Text);

    private void ApplyFilter(string? text)
    {
        // Null text becomes empty, which keeps every entry. Otherwise an entry is kept on a
        // case-insensitive substring match in Call or Notes, and a null field never matches.
        var query = text?.Trim() ?? string.Empty;
        _entries.Clear();
        foreach (var entry in _allEntries)
        {
            if (query.Length != 0
                && entry.Call?.Contains(query, StringComparison.OrdinalIgnoreCase) != true
                && entry.Notes?.Contains(query, StringComparison.OrdinalIgnoreCase) != true)
                continue;
            _entries.Add(entry);
        }
        // With 10 stored entries and 3 hits, this reads "Saved QSOs (3 of 10)".
        CountLabel.Text = query.Length == 0
            ? $"Saved QSOs ({_allEntries.Count})"
            : $"Saved QSOs ({_entries.Count} of {_allEntries.Count})";
        QsoList.IsVisible = _entries.Count > 0;
        // This text tells an empty logbook apart from a search with no hits.
        EmptyLabel.Text = _allEntries.Count == 0 ? "No QSOs saved yet." : "No matching QSOs.";
        EmptyLabel.IsVisible = _entries.Count == 0;
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Overlapping calls are dropped, not queued, and the caller gets no signal that they were.
        if (_busy || _closing) return;
        _busy = true;
        BackButton.IsEnabled = QsoList.IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { await DisplayAlertAsync("QSO list", ex.Message, "OK"); }
        finally { _busy = false; BackButton.IsEnabled = QsoList.IsEnabled = true; }
    }
}
