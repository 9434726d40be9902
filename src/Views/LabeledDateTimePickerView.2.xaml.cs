using MireVel.Services;
using MireVel.ViewModels;
using System.Runtime.CompilerServices;

namespace MireVel.Views;

public partial class LabeledDateTimePickerView : VisualElement
{
    /// <summary>
    /// Picker that edits one DateTime through separate Date and Time parts, with a 12/24-hour
    /// toggle driven by the shared LocalSettings.TimeFormat and a ✓/✗ marker fed by
    /// IsValidDateTime.
    /// </summary>
    public LabeledDateTimePickerView()
	{
		InitializeComponent();
		// Runs Refresh once immediately and again whenever TimeFormat changes, so the button text
		// matches the setting before first display.
		LocalSettings.SubscribeToAndNowWithAction(this, nameof(LocalSettings.TimeFormat), (_) => Refresh());
		OnPropertyChanged(nameof(Date));
		OnPropertyChanged(nameof(Time));
    }
	/// <summary>
	/// Two-way by default, so a binding without an explicit mode writes edits back to the view
	/// model.
	/// </summary>
	public static readonly BindableProperty DateTimeProperty =
        BindableProperty.Create(nameof(DateTime), typeof(DateTime), typeof(LabeledDateTimePickerView), propertyChanged: OnDateTimeChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty LabelProperty =
            BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledDateTimePickerView));
    public static readonly BindableProperty DatePlaceholderProperty =
            BindableProperty.Create(nameof(DatePlaceholder), typeof(string), typeof(LabeledDateTimePickerView), "Select...");
    public static readonly BindableProperty TimePlaceholderProperty =
            BindableProperty.Create(nameof(TimePlaceholder), typeof(string), typeof(LabeledDateTimePickerView), "Select...");

    public static readonly BindableProperty IsRequiredProperty =
            BindableProperty.Create(nameof(IsRequired), typeof(bool), typeof(LabeledDateTimePickerView), false);

    public static readonly BindableProperty RequiredRedProperty =
        BindableProperty.Create(nameof(RequiredRed), typeof(Color), typeof(LabeledDateTimePickerView), Colors.Red);

    public static readonly BindableProperty IsValidDateTimeProperty
        = BindableProperty.Create(nameof(IsValidDateTime), typeof(bool), typeof(LabeledDateTimePickerView), propertyChanged: OnIsValidDateTimeChanged);

    public static readonly BindableProperty DateTimeElementHeightProperty
        = BindableProperty.Create(nameof(DateTimeElementHeight), typeof(double), typeof(LabeledDateTimePickerView), 20.0,
            propertyChanged: (d, o, n) => ((LabeledDateTimePickerView)d).RecalculateDateTimeElements());

    /// <summary>
    /// IsValidDateTime has no default value, so the marker text stays unset until the property is
    /// first assigned.
    /// </summary>
    private static void OnIsValidDateTimeChanged(BindableObject d, object oldV, object newV)
    {
        var v = (LabeledDateTimePickerView)d;
        v.validDateTimeState.Text = (bool)newV ? "✓" : "✗";
        v.validDateTimeState.TextColor = (bool)newV ? Colors.Green : Colors.Red;
    }

    public DateTime DateTime
    {
        get => (DateTime)GetValue(DateTimeProperty);
        set => SetValue(DateTimeProperty, value);
    }
    public DateTime? Date
    {
        get
        {
            DateTime dt = DateTime;

            // Date always carries midnight and DateTimeKind.Utc regardless of the source Kind; it
            // is never null even though the type is nullable.
            return new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, 0, DateTimeKind.Utc);
        }
        // A null value stores default(DateTime) (year 1), which the DateTime change handler then
        // lifts into year 2000 or later.
        set => DateTime = value?.Date.Add(Time ?? System.DateTime.Today.TimeOfDay) ?? default;
    }
    public TimeSpan? Time
    {
        get
        {
            DateTime dt = DateTime;
            // Only the time-of-day components survive; Day and Ticks beyond milliseconds are
            // dropped.
            return new TimeSpan(0, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        }
        set => DateTime = Date?.Add(value ?? System.DateTime.Today.TimeOfDay) ?? default;
    }
    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
    public string DatePlaceholder
    {
        get => (string)GetValue(DatePlaceholderProperty);
        set => SetValue(DatePlaceholderProperty, value);
    }
    public string TimePlaceholder
    {
        get => (string)GetValue(TimePlaceholderProperty);
        set => SetValue(TimePlaceholderProperty, value);
    }
    public bool IsRequired
    {
        get => (bool)GetValue(IsRequiredProperty);
        set => SetValue(IsRequiredProperty, value);
    }
    public Color RequiredRed
    {
        get => (Color)GetValue(RequiredRedProperty);
        set => SetValue(RequiredRedProperty, value);
    }
    public bool IsValidDateTime
    {
        get => (bool)GetValue(IsValidDateTimeProperty);
        set => SetValue(IsValidDateTimeProperty, value);
    }
    public double DateTimeElementHeight
    {
        get => (double)GetValue(DateTimeElementHeightProperty);
        set => SetValue(DateTimeElementHeightProperty, value);
    }
    public static void OnDateTimeChanged(BindableObject bindable, object o, object n)
    {
        // The property type is non-nullable DateTime, so this guard only matters if a null is
        // pushed in some other way.
        var newDate = n as DateTime?;
        if (newDate is null) return;
        if (bindable is LabeledDateTimePickerView view)
        {
            view.OnPropertyChanged(nameof(Date));
            view.OnPropertyChanged(nameof(Time));
        }
    }
    private bool isValidTime = true;
    public bool IsValidTime { get => isValidTime; set => OnIsValidTimeChanged(value); }
    private void OnIsValidTimeChanged(bool isValid)
    {
        isValidTime = isValid;
        Microsoft.Maui.Graphics.Color textColor = isValidTime ? Colors.Black : Colors.Red;
        LabelTime.TextColor = textColor;
        TimePicker.TextColor = textColor;
    }
    private void RecalculateDateTimeElements()
    {
        DateTimeElementHeight = DateTimeElements.Height;
        // Time is built from a non-nullable DateTime, so it is never null and both elements always
        // get End.
        TimeFormatButton.VerticalOptions = Time is not null ? LayoutOptions.End : LayoutOptions.Center;
        TimePicker.VerticalOptions = Time is not null ? LayoutOptions.End : LayoutOptions.Center;
        // Width is -1 until the label has been laid out, so sizing is skipped before the first
        // layout pass.
        if (TimeFormatButtonStr.Width >= 0)
        {
            double padding = Time is null ? 20.0 : 40.0;
            // Width is clamped to 30..80. Example: a 25-wide measure plus 40 padding gives 65.
            TimeFormatButton.WidthRequest = Math.Min(80, Math.Max(30, TimeFormatButtonStr.Measure(double.MaxValue, DateTimeElementHeight).Width + padding));
        }
    }
    private void Refresh()
    {
        // Only the two known formats are handled; any other value leaves the button text and the
        // picker as they are.
        switch (LocalSettings.Instance.TimeFormat)
        {
            case TimeFormat.Format12hours:
                TimeFormatButtonStr.Text = "AM";
                RedrawTime();
                break;
            case TimeFormat.Format24hours:
                TimeFormatButtonStr.Text = "24";
                RedrawTime();
                break;
        }
    }
    /// <summary>
    /// Toggling the font family forces the TimePicker to re-render in the new hour format.
    /// </summary>
    private void RedrawTime() => // Hack to redraw TimePicker
            TimePicker.FontFamily = TimePicker.FontFamily == "Consolas" ? "Arial" : "Consolas";

    protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        switch (propertyName)
        {
            case nameof(DateTime):
                {
                    OnPropertyChanged(nameof(Date));
                    OnPropertyChanged(nameof(Time));
                    // Assigning DateTime here raises this handler again; the second pass sees a
                    // year of 2000 or later and stops. Example: year 1 becomes year 2000.
                    if (DateTime is { Year: < 2000 }) DateTime = DateTime.AddYears(2000 - DateTime.Year);
                    break;
                }
            case nameof(Date):
            case nameof(Time):
                // Recombines the parts and converts the result to UTC. A Local or Unspecified
                // value shifts by the device offset each time Date or Time is raised.
                DateTime = Date.GetValueOrDefault().Add(Time ?? System.DateTime.Now.TimeOfDay).ToUniversalTime();
                break;
        }
    }
    private void TimeFormatClicked(object sender, EventArgs e)
    {
        // Anything other than 12-hour switches to 12-hour, so an unknown setting resolves to
        // 12-hour on the first click.
        LocalSettings.Instance.TimeFormat = LocalSettings.Instance.TimeFormat switch
        {
            TimeFormat.Format12hours => TimeFormat.Format24hours,
            _ => TimeFormat.Format12hours
        };
    }

    private void TimeFormatResizeButtonText(object sender, EventArgs e) => RecalculateDateTimeElements();
}
