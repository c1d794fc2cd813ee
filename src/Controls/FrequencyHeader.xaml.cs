/*
 * Shows a frequency in hertz as eight digit tiles, highlights one selected tile, and steps the
 * radio's frequency by that tile's place value. On load it gets the radio from the handler's
 * services, subscribes to its state changes and, once, hands the tile borders plus select and step
 * callbacks to a platform binder. Unloading unsubscribes. State updates are moved to the UI thread
 * and dropped if the view has unloaded or reloaded since.
 */
using qrvCAT.Models;
using qrvCAT.Radio;

namespace qrvCAT.Controls;

public partial class FrequencyHeader : ContentView
{
  IRadio? _radio;
  int _selectedDigit = 4;
  bool _platformInputAttached;
  volatile bool _loaded;
  /// <summary>
  /// Bumped on every load and unload, so a dispatch queued during an earlier lifetime sees a
  /// different value and does nothing.
  /// </summary>
  int _viewRevision;
  Label[] _digits = Array.Empty<Label>();
  Border[] _borders = Array.Empty<Border>();

  public FrequencyHeader()
  {
    InitializeComponent();
    _digits = new[] { D0, D1, D2, D3, D4, D5, D6, D7 };
    _borders = new[] { B0, B1, B2, B3, B4, B5, B6, B7 };
    // Runs after both arrays are filled, because SelectDigit recolours through them.
    SelectDigit(_selectedDigit);
    Loaded += FrequencyHeader_Loaded;
    Unloaded += FrequencyHeader_Unloaded;
  }

  void FrequencyHeader_Loaded(object? sender, EventArgs e)
  {
    _loaded = true;
    Interlocked.Increment(ref _viewRevision);
    _radio ??= Handler?.MauiContext?.Services.GetService<IRadio>();
    if (_radio is not null)
    {
      // Removing before adding keeps a single subscription when Loaded fires more than once.
      _radio.StateChanged -= Radio_StateChanged;
      _radio.StateChanged += Radio_StateChanged;
      UpdateFrequency(_radio.State.Frequency);
    }

#if WINDOWS
    if (!_platformInputAttached)
    {
      qrvCAT.Platforms.Windows.ShellFrequencyWheelBinder.Attach(
          _borders,
          SelectDigit,
          direction => _ = StepAsync(direction));
      _platformInputAttached = true;
    }
#endif
  }

  void FrequencyHeader_Unloaded(object? sender, EventArgs e)
  {
    _loaded = false;
    Interlocked.Increment(ref _viewRevision);
    if (_radio is not null) _radio.StateChanged -= Radio_StateChanged;
  }

  void Radio_StateChanged(object? sender, RadioState state)
  {
    if (!_loaded) return;
    var revision = Volatile.Read(ref _viewRevision);
    Dispatcher.Dispatch(() =>
    {
      // Checked again on the UI thread because the view may have unloaded, reloaded or lost its
      // handler after the event was queued.
      if (!_loaded || revision != Volatile.Read(ref _viewRevision) || Handler is null) return;
      if (_radio is not null) UpdateFrequency(_radio.State.Frequency);
    });
  }

  void UpdateFrequency(long hz)
  {
    // The clamp keeps the value within eight digits. For example, 7_074_000 becomes "07074000",
    // and 50_000 shows as "00100000".
    var display = Math.Clamp(hz, 100_000, 60_000_000).ToString("00000000");
    for (int i = 0; i < 8; i++) _digits[i].Text = display[i].ToString();
  }

  void SelectDigitFromRelativeX(double x)
  {
    double best = double.MaxValue;
    int selected = _selectedDigit;
    for (int i = 0; i < _borders.Length; i++)
    {
      var center = _borders[i].X + (_borders[i].Width / 2.0);
      var d = Math.Abs(center - x);
      if (d < best) { best = d; selected = i; }
    }
    SelectDigit(selected);
  }

  void SelectDigit(int index)
  {
    // Repaints every tile, so only the clamped index stays highlighted.
    _selectedDigit = Math.Clamp(index, 0, 7);
    for (int i = 0; i < _borders.Length; i++)
    {
      var selected = i == _selectedDigit;
      _borders[i].BackgroundColor = Color.FromArgb(selected ? "#64B5F6" : "#182026");
      _digits[i].TextColor = Color.FromArgb(selected ? "#102435" : "#F2F5F7");
    }
  }

  async Task StepAsync(int direction)
  {
    if (_radio is null) return;
    // Tile 4 gives 10^(7-4) = 1000, so an up step from 7_074_000 gives 7_075_000.
    var place = (long)Math.Pow(10, 7 - _selectedDigit);
    var next = Math.Clamp(_radio.State.Frequency + (direction * place), 100_000, 60_000_000);
    UpdateFrequency(next);
    // The new value is shown before the radio confirms it. On failure, the state handler repaints
    // the display from the radio's current state.
    try { await _radio.SetFrequencyAsync(next); }
    catch { Radio_StateChanged(this, _radio.State); }
  }

  async void Down_Clicked(object? sender, EventArgs e) => await StepAsync(-1);
  async void Up_Clicked(object? sender, EventArgs e) => await StepAsync(1);
  void D0_Tapped(object? sender, TappedEventArgs e) => SelectDigit(0);
  void D1_Tapped(object? sender, TappedEventArgs e) => SelectDigit(1);
  void D2_Tapped(object? sender, TappedEventArgs e) => SelectDigit(2);
  void D3_Tapped(object? sender, TappedEventArgs e) => SelectDigit(3);
  void D4_Tapped(object? sender, TappedEventArgs e) => SelectDigit(4);
  void D5_Tapped(object? sender, TappedEventArgs e) => SelectDigit(5);
  void D6_Tapped(object? sender, TappedEventArgs e) => SelectDigit(6);
  void D7_Tapped(object? sender, TappedEventArgs e) => SelectDigit(7);
}
