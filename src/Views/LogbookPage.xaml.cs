/*
 * Runs a QSO entry form that starts a new contact with the current UTC time and the radio's
 * frequency and mode, or loads a saved entry picked from a modal list page, then validates the
 * form and sends it to the store as an add or an update. Store work and list navigation go through
 * RunAsync, whose _busy flag stops operations from overlapping and disables saving until the work
 * ends. Signal reports are typed on an overlay digit pad that keeps its working digits in fields
 * and writes them to the report button only on OK. Per-report flags record whether a report still
 * holds the mode default, so changing the mode refreshes only untouched reports.
 */
using System.Globalization;
using qrvCAT.Logbook;
using qrvCAT.Radio;

namespace qrvCAT.Views;

public partial class LogbookPage : ContentPage
{
    private readonly IRadio _radio;
    private readonly LogbookStore _store;
    /// <summary>
    /// Set only by RunAsync; most handlers return early while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while the modal QSO list is pushed, so OnAppearing skips its reload;
    /// FullscreenClosedAsync clears it and reloads itself.
    /// </summary>
    private bool _qsoListOpen;
    /// <summary>
    /// Last list read from the store; saved and selected entries are matched against it by Id.
    /// </summary>
    private IReadOnlyList<QsoEntry> _entries = [];
    /// <summary>
    /// Non-null means the form edits this saved entry: its Id goes to Validate and Save calls
    /// UpdateAsync instead of AddAsync.
    /// </summary>
    private QsoEntry? _editingEntry;
    /// <summary>
    /// True while the sent report still shows the mode default; ApplyReportDefaults overwrites only
    /// reports whose flag is set.
    /// </summary>
    private bool _sentReportIsDefault;
    private bool _receivedReportIsDefault;
    /// <summary>
    /// Digit pad state: the button being edited, the digit count required, the working digits, and
    /// whether the next digit replaces the whole value.
    /// </summary>
    private Button? _reportTarget;
    private int _reportLength;
    private string _reportDigits = "";
    private bool _replaceReportDigits;

    public LogbookPage(IRadio radio, LogbookStore store)
    {
        InitializeComponent();
        _radio = radio;
        _store = store;
        // Items are enum names, so SelectedItem values set from Mode.ToString() match an entry.
        ModePicker.ItemsSource = Enum.GetNames<qrvCAT.Models.RadioMode>();
        NewQso();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_busy || _qsoListOpen || ReportOverlay.IsVisible) return;
        await RunAsync(async () =>
        {
            await ReloadAsync();
            // The edited entry is gone from the reloaded list, so edit mode ends while the field
            // values stay and can be saved as a new QSO.
            if (_editingEntry is not null && !_entries.Any(entry => entry.Id == _editingEntry.Id))
            {
                ResetEditingState();
                FeedbackLabel.Text = "This QSO is no longer in the current logbook. You can save the form values as a new QSO.";
            }
        });
    }

    /// <summary>
    /// Leaves edit mode and restores the Save button's look; the form fields are not cleared here.
    /// </summary>
    private void ResetEditingState()
    {
        _editingEntry = null;
        FormTitle.Text = "New QSO";
        SaveButton.Source = "qso_save.png";
        ToolTipProperties.SetText(SaveButton, "Save QSO");
        SemanticProperties.SetDescription(SaveButton, "Save QSO");
        CancelEditButton.IsVisible = false;
    }

    private void NewQso()
    {
        ResetEditingState();
        var now = DateTime.UtcNow;
        QsoDate.Date = now.Date;
        // Seconds are dropped, so the time is whole minutes.
        QsoTime.Time = new TimeSpan(now.Hour, now.Minute, 0);
        CallEntry.Text = "";
        NameEntry.Text = QthEntry.Text = "";
        // The radio frequency is divided by 1000 for kHz, e.g. 7074500 becomes "7074.5", formatted
        // with the current culture's decimal separator.
        FrequencyEntry.Text = (_radio.State.Frequency / 1000m).ToString("0.###", CultureInfo.CurrentCulture);
        ModePicker.SelectedItem = _radio.State.Mode.ToString();
        // Both flags are set again before defaults apply, so a report changed on the previous QSO
        // is replaced too.
        _sentReportIsDefault = _receivedReportIsDefault = true;
        ApplyReportDefaults();
        NotesEditor.Text = "";
        RadioHint.Text = _radio.IsConnected
            ? "Frequency and mode copied from the radio (editable)."
            : "Radio offline: check frequency and mode before saving.";
    }

    private async void Qrz_Clicked(object? sender, EventArgs e)
    {
        // The callsign is trimmed, upper-cased and escaped before it goes into the URL path.
        var call = (CallEntry.Text ?? "").Trim().ToUpperInvariant();
        if (call.Length == 0) { await DisplayAlertAsync("QRZ.com", "Enter a callsign first.", "OK"); return; }
        try
        {
            var url = new Uri("https://www.qrz.com/db/" + Uri.EscapeDataString(call));
            if (!await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(url))
                await DisplayAlertAsync("QRZ.com", "Could not open QRZ.com in the browser.", "OK");
        }
        catch (Exception ex) { await DisplayAlertAsync("QRZ.com", ex.Message, "OK"); }
    }

    private void New_Clicked(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        NewQso();
        FeedbackLabel.Text = "New QSO: UTC time and radio values updated.";
    }

    private void CancelEdit_Clicked(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        // Discards the form's edits only; the store is not touched.
        NewQso();
        FeedbackLabel.Text = "Editing cancelled. The saved QSO is unchanged.";
    }

    /// <summary>
    /// Passed to QsoListPage as a callback. Date, time, frequency and mode are not checked because
    /// NewQso always fills them, and reports count only once the user has changed them.
    /// </summary>
    private bool HasFormInput =>
        _editingEntry is not null
        || !string.IsNullOrWhiteSpace(CallEntry.Text)
        || !string.IsNullOrWhiteSpace(NameEntry.Text)
        || !string.IsNullOrWhiteSpace(QthEntry.Text)
        || !string.IsNullOrWhiteSpace(NotesEditor.Text)
        || (!_sentReportIsDefault && !string.IsNullOrWhiteSpace(SentEntry.Text))
        || (!_receivedReportIsDefault && !string.IsNullOrWhiteSpace(ReceivedEntry.Text));

    private void Mode_Changed(object? sender, EventArgs e)
    {
        // Only new QSOs get new default reports, so loading a saved entry's mode keeps its stored
        // reports.
        if (_editingEntry is null && ModePicker.SelectedItem is string)
            ApplyReportDefaults();
    }

    private void ApplyReportDefaults()
    {
        var report = QsoFormValues.DefaultRst(ModePicker.SelectedItem as string);
        if (_sentReportIsDefault) SentEntry.Text = report;
        if (_receivedReportIsDefault) ReceivedEntry.Text = report;
    }

    private void SentReport_Clicked(object? sender, EventArgs e)
        => OpenReport(SentEntry, "RST sent");

    private void ReceivedReport_Clicked(object? sender, EventArgs e)
        => OpenReport(ReceivedEntry, "RST received");

    private void OpenReport(Button target, string title)
    {
        if (_busy || ReportOverlay.IsVisible) return;
        _reportTarget = target;
        // The required length follows the current mode's default report, e.g. a 3-character
        // default means 3 digits must be entered.
        _reportLength = QsoFormValues.DefaultRst(ModePicker.SelectedItem as string).Length;
        _reportDigits = target.Text ?? "";
        // The first digit replaces the shown report; Clear and backspace edit it instead.
        _replaceReportDigits = true;
        ReportTitle.Text = title;
        ReportHint.Text = $"Enter {_reportLength} digits. Typing replaces the current report.";
        RefreshReportPopup();
        ReportOverlay.IsVisible = true;
    }

    private void RefreshReportPopup()
    {
        // Missing positions show as dashes, e.g. length 3 with "5" shows "5––".
        ReportValue.Text = _reportDigits.PadRight(_reportLength, '–');
        ReportApplyButton.IsEnabled = _reportDigits.Length == _reportLength
            && _reportDigits.All(char.IsAsciiDigit);
    }

    private void ReportDigit_Clicked(object? sender, EventArgs e)
    {
        // Only single-digit button labels are accepted; digits beyond the required length are
        // ignored.
        if (sender is not Button button || button.Text is not ({ Length: 1 } text) || !char.IsAsciiDigit(text[0]))
            return;
        if (_replaceReportDigits) _reportDigits = "";
        _replaceReportDigits = false;
        if (_reportDigits.Length < _reportLength) _reportDigits += text;
        RefreshReportPopup();
    }

    private void ReportClear_Clicked(object? sender, EventArgs e)
    {
        _reportDigits = "";
        _replaceReportDigits = false;
        RefreshReportPopup();
    }

    private void ReportBackspace_Clicked(object? sender, EventArgs e)
    {
        // Does nothing on an empty value, but still turns off replace mode so the next digit
        // appends.
        if (_reportDigits.Length > 0) _reportDigits = _reportDigits[..^1];
        _replaceReportDigits = false;
        RefreshReportPopup();
    }

    private void ReportApply_Clicked(object? sender, EventArgs e)
    {
        // IsEnabled is checked again, so a value that is not complete cannot be applied.
        if (_reportTarget is null || !ReportApplyButton.IsEnabled) return;
        _reportTarget.Text = _reportDigits;
        // The button is matched by reference; any target other than SentEntry counts as the
        // received report. Either way, mode changes stop overwriting it.
        if (ReferenceEquals(_reportTarget, SentEntry)) _sentReportIsDefault = false;
        else _receivedReportIsDefault = false;
        CloseReportPopup();
    }

    private void ReportCancel_Clicked(object? sender, EventArgs e) => CloseReportPopup();

    private void CloseReportPopup()
    {
        ReportOverlay.IsVisible = false;
        // The target is kept before the field is cleared so focus can return to the button that
        // opened the pad.
        var target = _reportTarget;
        _reportTarget = null;
        target?.Focus();
    }

    protected override bool OnBackButtonPressed()
    {
        // With the pad open, Back closes the pad and the press is consumed.
        if (!ReportOverlay.IsVisible) return base.OnBackButtonPressed();
        CloseReportPopup();
        return true;
    }

    protected override void OnDisappearing()
    {
        // Closes the pad so it is not still open when the page comes back.
        if (ReportOverlay.IsVisible) CloseReportPopup();
        base.OnDisappearing();
    }

    private async Task LoadEntryForEditingAsync(QsoEntry entry)
    {
        // Set before ModePicker changes below, so Mode_Changed skips its defaults and the saved
        // reports survive.
        _editingEntry = entry;
        _sentReportIsDefault = _receivedReportIsDefault = false;
        FormTitle.Text = "Edit QSO: " + entry.Call;
        SaveButton.Source = "qso_apply.png";
        ToolTipProperties.SetText(SaveButton, "Save changes");
        SemanticProperties.SetDescription(SaveButton, "Save changes");
        CancelEditButton.IsVisible = true;
        CallEntry.Text = entry.Call;
        NameEntry.Text = entry.Name;
        QthEntry.Text = entry.Qth;
        QsoDate.Date = entry.StartedUtc.UtcDateTime.Date;
        // TimeOfDay keeps the saved seconds, unlike NewQso, which drops them.
        QsoTime.Time = entry.StartedUtc.UtcDateTime.TimeOfDay;
        FrequencyEntry.Text = (entry.FrequencyHz / 1000m).ToString("0.###", CultureInfo.CurrentCulture);
        ModePicker.SelectedItem = entry.Mode;
        SentEntry.Text = entry.RstSent;
        ReceivedEntry.Text = entry.RstReceived;
        NotesEditor.Text = entry.Notes;
        RadioHint.Text = "Saved QSO values loaded; the radio settings are unchanged.";
        FeedbackLabel.Text = "Save your changes or cancel editing.";
        // Scrolls to the top so the focused callsign field is in view.
        await QsoFormScroll.ScrollToAsync(0, 0, true);
        CallEntry.Focus();
    }

    private async void Fullscreen_Clicked(object? sender, EventArgs e)
    {
        if (_busy)
            return;

        await RunAsync(async () =>
        {
            // Set before the push; if the push throws, it is reset and the error is rethrown for
            // RunAsync to report.
            _qsoListOpen = true;
            try
            {
                // RunAsync ends once the push returns, so _busy is cleared while the list stays
                // open.
                await Navigation.PushModalAsync(new QsoListPage(_store, () => HasFormInput, FullscreenClosedAsync));
            }
            catch
            {
                _qsoListOpen = false;
                throw;
            }
        });
    }

    private Task FullscreenClosedAsync(QsoEntry? selected)
    {
        // Cleared before RunAsync, so the reload below runs even though the list page has closed.
        _qsoListOpen = false;
        return RunAsync(async () =>
        {
            await ReloadAsync();
            if (_editingEntry is not null && !_entries.Any(entry => entry.Id == _editingEntry.Id))
                NewQso();
            if (selected is not null)
            {
                // Loads the reloaded copy with the same Id, so the form shows the stored values
                // rather than the list page's object.
                var selectedEntry = _entries.FirstOrDefault(entry => entry.Id == selected.Id);
                if (selectedEntry is not null)
                    await LoadEntryForEditingAsync(selectedEntry);
                else
                    FeedbackLabel.Text = "This QSO is no longer in the logbook.";
            }
        });
    }

    private async void Save_Clicked(object? sender, EventArgs e)
    {
        await RunAsync(async () =>
        {
            var values = new QsoFormValues(
                CallEntry.Text,
                QsoDate.Date,
                QsoTime.Time,
                FrequencyEntry.Text,
                ModePicker.SelectedItem as string,
                SentEntry.Text,
                ReceivedEntry.Text,
                NameEntry.Text,
                QthEntry.Text,
                NotesEditor.Text);
            // The edit Id is null for a new QSO; Validate returns either an entry or a list of
            // errors.
            var validation = values.Validate(_editingEntry?.Id);
            var entry = validation.Entry;
            if (entry is null)
            {
                FeedbackLabel.Text = "Cannot save QSO. Complete or correct the listed fields.";
                await DisplayAlertAsync("Cannot save QSO", string.Join(Environment.NewLine,
                    validation.Errors.Select(error => "• " + error)), "OK");
                return;
            }

            var isEditing = _editingEntry is not null;
            if (isEditing) await _store.UpdateAsync(entry); else await _store.AddAsync(entry);
            // Reached only after the store call succeeds; if it throws, RunAsync reports the error
            // and the form keeps its values.
            NewQso();
            FeedbackLabel.Text = isEditing ? "QSO with " + entry.Call + " updated." : "QSO with " + entry.Call + " saved.";
            var message = (isEditing ? "Changes stored." : "Entry stored.") + Environment.NewLine + FeedbackLabel.Text;
            // A reload failure is added to the message instead of being thrown, because the entry
            // is already stored.
            try { await ReloadAsync(); }
            catch (Exception ex)
            {
                message += Environment.NewLine + Environment.NewLine + "The entry was saved, but the QSO list could not be refreshed: " + ex.Message;
                FeedbackLabel.Text = "Entry stored. The QSO list could not be refreshed.";
            }
            await DisplayAlertAsync("Logbook", message, "OK");
        });
    }

    private async Task ReloadAsync()
    {
        _entries = await _store.LoadAsync();
        SavedQsoCount.Text = $"Saved QSOs ({_entries.Count})";
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A request made while busy is dropped, not queued.
        if (_busy) return;
        _busy = true;
        SaveButton.IsEnabled = false;
        try { await action(); }
        catch (OperationCanceledException) { FeedbackLabel.Text = "Cancelled. The current logbook has not been cleared."; }
        catch (Exception ex) { FeedbackLabel.Text = "Operation failed. Existing entries have been preserved."; await DisplayAlertAsync("Logbook", ex.Message, "OK"); }
        finally { _busy = false; SaveButton.IsEnabled = true; }
    }
}
