/*
 * Shows a frequency in hertz as eight digit boxes with points after the second and fifth digits,
 * so 7100000 Hz reads 07.100.000. The user picks a digit by tapping near it or by index, and the
 * step buttons add or subtract one unit of that digit's place. The value is always held between
 * 100000 and 60000000 Hz. Only stepping raises FrequencyChanged; setting Frequency updates the
 * digits without raising it.
 */
namespace qrvCAT.Controls;

public sealed class FrequencyControl : ContentView
{
    const int DigitCount = 8;
    /// <summary>
    /// Holds the digit boxes and the decimal points, and is exposed as TouchSurface.
    /// </summary>
    readonly Grid _display = new();
    readonly Label[] _labels = new Label[DigitCount];
    readonly Border[] _borders = new Border[DigitCount];
    long _frequency = 7_100_000;
    /// <summary>
    /// Index into the eight digits, counted from the left; 4 starts the steps at 1000 Hz.
    /// </summary>
    int _selectedDigit = 4;
    VerticalStackLayout? _root;
    Label? _unitLabel;
    Grid? _stepButtons;
    Label? _hintLabel;

    public bool CompactHeader
    {
        // True only after the step buttons exist and have been hidden by setting this property.
        get => _stepButtons?.IsVisible == false;
        set
        {
            if (_stepButtons is not null)
            {
                _stepButtons.IsVisible = !value;
            }

            if (_hintLabel is not null)
            {
                _hintLabel.IsVisible = !value;
            }

            if (_unitLabel is not null)
            {
                _unitLabel.IsVisible = !value;
            }

            for (int i = 0; i < DigitCount; i++)
            {
                if (_labels[i] is not null)
                {
                    _labels[i].FontSize = value ? 24 : 30;
                    _labels[i].HeightRequest = value ? 38 : 52;
                }

                if (_borders[i] is not null)
                {
                    // -1 clears the fixed height and restores automatic sizing.
                    _borders[i].HeightRequest = value ? 40 : -1;
                }
            }

            _display.HeightRequest = value ? 40 : -1;
            if (_root is not null)
            {
                _root.Spacing = value ? 0 : 2;
                _root.Padding = new Thickness(0);
                // Compact mode replaces the stack's children with one row: the display in a star
                // column, then two fixed 34-wide step buttons; leaving it restores them.
                if (value)
                {
                    var compactGrid = new Grid
                    {
                        ColumnSpacing = 3
                    };
                    compactGrid.ColumnDefinitions.Add(
                        new ColumnDefinition(GridLength.Star));
                    compactGrid.ColumnDefinitions.Add(
                        new ColumnDefinition(new GridLength(34)));
                    compactGrid.ColumnDefinitions.Add(
                        new ColumnDefinition(new GridLength(34)));
                    Grid.SetColumn(_display, 0);
                    Grid.SetRow(_display, 0);
                    var down = new Button
                    {
                        Text = "▼",
                        FontSize = 12,
                        HeightRequest = 38,
                        WidthRequest = 34,
                        Padding = new Thickness(0)
                    };
                    down.Clicked += (_, _) => StepSelectedDigit(-1);
                    var up = new Button
                    {
                        Text = "▲",
                        FontSize = 12,
                        HeightRequest = 38,
                        WidthRequest = 34,
                        Padding = new Thickness(0)
                    };
                    up.Clicked += (_, _) => StepSelectedDigit(1);
                    Grid.SetColumn(down, 1);
                    Grid.SetRow(down, 0);
                    Grid.SetColumn(up, 2);
                    Grid.SetRow(up, 0);
                    compactGrid.Children.Add(_display);
                    compactGrid.Children.Add(down);
                    compactGrid.Children.Add(up);
                    _root.Children.Clear();
                    _root.Children.Add(compactGrid);
                }
                else if (_display.Parent != _root)
                {
                    (_display.Parent as Grid)?.Children.Remove(_display);
                    _root.Children.Clear();
                    foreach (var view in new View[] { _display, _unitLabel!, _stepButtons!, _hintLabel! })
                        _root.Children.Add(view);
                }
            }
        }
    }

    public event EventHandler<long>? FrequencyChanged;

    public Grid TouchSurface => _display;

    public long Frequency
    {
        get => _frequency;
        set
        {
            // The labels are refreshed, but FrequencyChanged is not raised.
            _frequency = Math.Clamp(value, 100_000, 60_000_000);
            UpdateDigits();
        }
    }

    public FrequencyControl()
    {
        HorizontalOptions = LayoutOptions.Fill;
        // The boxes must exist before SelectDigit colours them and before UpdateDigits fills them
        // in.
        BuildDisplay();
        SelectDigit(_selectedDigit);
        _unitLabel = new Label
        {
            Text = "MHz",
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Color.FromArgb("#AAB6BE")
        };
        _stepButtons = CreateStepButtons();
        _hintLabel = new Label
        {
            Text = "Select a digit • swipe / mouse wheel / DOWN-UP",
            FontSize = 10,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Color.FromArgb("#C5CDD2")
        };
        _root = new VerticalStackLayout
        {
            Spacing = 2,
            HorizontalOptions = LayoutOptions.Fill,
            Children =
            {
                _display,
                _unitLabel,
                _stepButtons,
                _hintLabel
            }
        };
        Content = _root;
        UpdateDigits();
    }

    /// <summary>
    /// Builds two equal-width buttons: the left one steps the selected digit down and the right one
    /// steps it up.
    /// </summary>
    Grid CreateStepButtons()
    {
        var down = new Button
        {
            Text = "▼  DOWN",
            HeightRequest = 42,
            FontSize = 13,
            Padding = new Thickness(12, 0),
            HorizontalOptions = LayoutOptions.Fill
        };
        down.Clicked += (_, _) => StepSelectedDigit(-1);

        var up = new Button
        {
            Text = "▲  UP",
            HeightRequest = 42,
            FontSize = 13,
            Padding = new Thickness(12, 0),
            HorizontalOptions = LayoutOptions.Fill
        };
        up.Clicked += (_, _) => StepSelectedDigit(1);

        var grid = new Grid
        {
            Margin = new Thickness(16, 3, 16, 1),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        Grid.SetColumn(down, 0);
        Grid.SetColumn(up, 1);
        grid.Children.Add(down);
        grid.Children.Add(up);
        return grid;
    }

    void BuildDisplay()
    {
        _display.HorizontalOptions = LayoutOptions.Fill;
        _display.ColumnSpacing = 1;

        // Ten columns: eight digits plus two narrow ones, at indices 2 and 6, for the decimal
        // points.
        for (int i = 0; i < 10; i++)
        {
            bool isDecimal = i == 2 || i == 6;
            _display.ColumnDefinitions.Add(
                new ColumnDefinition(isDecimal
                    ? new GridLength(0.32, GridUnitType.Star)
                    : new GridLength(1, GridUnitType.Star)));
        }

        var column = 0;
        for (int i = 0; i < DigitCount; i++)
        {
            // Placing a point before digits 2 and 5 puts the points in columns 2 and 6, the narrow
            // ones; digit 2 goes to column 3 and digit 7 to column 9.
            if (i == 2 || i == 5)
            {
                var decimalPoint = new FrequencyDigitLabel
                {
                    Text = ".",
                    FontSize = 24,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    InputTransparent = true
                };
                Grid.SetColumn(decimalPoint, column++);
                Grid.SetRow(decimalPoint, 0);
                _display.Children.Add(decimalPoint);
            }
            var label = new FrequencyDigitLabel
            {
                FontSize = 30,
                FontAttributes = FontAttributes.Bold,
                MinimumWidthRequest = 0,
                HeightRequest = 52,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromArgb("#F2F5F7"),
                InputTransparent = true
            };
            var border = new Border
            {
                BackgroundColor = Color.FromArgb("#182026"),
                Content = label,
                MinimumWidthRequest = 0,
                Padding = new Thickness(0),
                Stroke = Color.FromArgb("#34434C"),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
                InputTransparent = true
            };
            _labels[i] = label;
            _borders[i] = border;
            Grid.SetColumn(border, column++);
            Grid.SetRow(border, 0);
            _display.Children.Add(border);
        }
    }

    /// <summary>
    /// Takes x in the display's coordinates and picks the digit whose box centre is closest; if two
    /// are equally close, the lower index wins.
    /// </summary>
    public void SelectDigitFromRelativeX(double x)
    {
        // Before layout the boxes have no positions, so the selection stays unchanged.
        if (_display.Width <= 0)
        {
            return;
        }

        double nearest = double.MaxValue;
        var digit = _selectedDigit;
        for (int i = 0; i < DigitCount; i++)
        {
            double center = _borders[i].X + (_borders[i].Width / 2);
            double distance = Math.Abs(center - x);
            if (distance < nearest)
            {
                nearest = distance;
                digit = i;
            }
        }
        SelectDigit(digit);
    }

    public void SelectDigit(int index)
    {
        // Out-of-range indexes are pinned to the first or last digit.
        _selectedDigit = Math.Clamp(index, 0, DigitCount - 1);
        for (int i = 0; i < DigitCount; i++)
        {
            var selected = i == _selectedDigit;
            _borders[i].BackgroundColor = Color.FromArgb(
                selected ? "#64B5F6" : "#182026");
            _labels[i].TextColor = Color.FromArgb(
                selected ? "#102435" : "#F2F5F7");
        }
    }

    public void StepSelectedDigit(int direction)
    {
        // The place value of the selected digit: index 7 gives 1 Hz and index 0 gives 10000000 Hz.
        long place = (long)Math.Pow(
            10,
            DigitCount - _selectedDigit - 1);
        // From 7100000 with the default digit, one step up gives 7101000. Steps past either limit
        // stop at that limit.
        long next = Math.Clamp(
            _frequency + direction * place,
            100_000,
            60_000_000);
        // A step that changes nothing, such as stepping up at 60000000, raises no event.
        if (next == _frequency)
        {
            return;
        }
        _frequency = next;
        UpdateDigits();
        FrequencyChanged?.Invoke(this, _frequency);
    }

    void UpdateDigits()
    {
        // Returns while the digit labels have not been created yet.
        if (_labels[0] is null)
        {
            return;
        }
        // Zero-padding to eight places gives one character per box: 7100000 becomes "07100000".
        // The upper limit, 60000000, still fits in eight digits.
        string text = _frequency.ToString("00000000");
        for (int i = 0; i < DigitCount; i++)
        {
            _labels[i].Text = text[i].ToString();
        }
    }
}

/// <summary>
/// A single-line, non-wrapping label with no padding, margin or minimum size, so each digit or
/// point can fill its grid cell.
/// </summary>
public sealed class FrequencyDigitLabel : Label
{
    public FrequencyDigitLabel()
    {
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        HorizontalTextAlignment = TextAlignment.Center;
        VerticalTextAlignment = TextAlignment.Center;
        Padding = 0;
        Margin = 0;
        MinimumWidthRequest = 0;
        MinimumHeightRequest = 0;
        MaxLines = 1;
        LineBreakMode = LineBreakMode.NoWrap;
    }
}
