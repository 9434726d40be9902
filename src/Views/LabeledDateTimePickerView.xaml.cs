/*
 * Keeps one two-way bindable DateTime in sync with a date picker and a time picker, and shows a
 * label and a required marker beside them. Edits in either picker are combined into DateTime. A
 * change to DateTime is written back to both pickers in OnPropertyChanged, with a flag that stops
 * the picker handlers from writing it again. Date and Time are computed from DateTime, and
 * OnDateTimeChanged raises change notifications for both.
 */
using System.ComponentModel;

namespace MireVel.Views;

public partial class LabeledDateTimePickerView : ContentView
{
    public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledDateTimePickerView));
    public string Label
    {
        get => (string) GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly BindableProperty DateTimeProperty = BindableProperty.Create(nameof(DateTime), typeof(DateTime), typeof(LabeledDateTimePickerView), propertyChanged: OnDateTimeChanged, defaultBindingMode: BindingMode.TwoWay);
    public DateTime DateTime
    {
        get => (DateTime) GetValue(DateTimeProperty);
        set => SetValue(DateTimeProperty, value);
    }
    public DateTime? Date
    {
        get
        {
            DateTime dt = DateTime;

            // The kind is always Utc, whatever kind is stored; a value at 14:30 gives the same day
            // at 00:00.
            return new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, 0, DateTimeKind.Utc);
        }
        // A null value stores default(DateTime) (year 1).
        set => DateTime = value?.Date.Add(Time ?? System.DateTime.Today.TimeOfDay) ?? default;
    }
    public TimeSpan? Time
    {
        get
        {
            DateTime dt = DateTime;
            // The day part is dropped, so 14:30:05.250 gives a span of 14:30:05.250.
            return new TimeSpan(0, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        }
        // The Date getter never returns null, so the new time is added to the stored day at
        // midnight.
        set => DateTime = Date?.Add(value ?? System.DateTime.Today.TimeOfDay) ?? default;
    }
    public static void OnDateTimeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var newDate = newValue as DateTime?;
        // This is null only when newValue is not a DateTime.
        if (newDate is null) return;
        if (bindable is LabeledDateTimePickerView view)
        {
            // Raising these lets bindings on Date and Time read their values again, since both are
            // computed from DateTime.
            view.OnPropertyChanged(nameof(Date));
            view.OnPropertyChanged(nameof(Time));
        }
    }

    public static readonly BindableProperty IsRequiredProperty = BindableProperty.Create(nameof(IsRequired), typeof(bool), typeof(LabeledDateTimePickerView));
    public bool IsRequired
    {
        get => (bool) GetValue(IsRequiredProperty);
        set => SetValue(IsRequiredProperty, value);
    }

    /// <summary>
    /// This is set while DateTime is pushed into the pickers, so the picker events those writes
    /// raise do not feed back into DateTime.
    /// </summary>
    private bool _ignoreDateTimeChanged = false;

    public LabeledDateTimePickerView()
    {
        InitializeComponent();
    }

    private void OnDatePickerDateSelected(object sender, DateChangedEventArgs e)
    {
        if (!_ignoreDateTimeChanged)
        {
            Log.Debug($"LabeledDateTimePickerView.OnDateSelected() '{Label}' DateTime={e.NewDate + _timePicker.Time}");
            // The date picker yields midnight, so adding the picker's time joins both halves into
            // one value. Either picker may be cleared (null); the value then stays as it was.
            DateTime = e.NewDate + _timePicker.Time ?? DateTime;
        }
    }

    private void OnTimePickerPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (!_ignoreDateTimeChanged && _string.DyIsEmptyOrMatches(e.PropertyName, TimePicker.TimeProperty))
        {
            Log.Debug($"LabeledDateTimePickerView.OnTimePropertyChanged() '{Label}' DateTime={_datePicker.Date + _timePicker.Time}");
            // This uses the same date-plus-time join as the date handler, taking the date picker's
            // current date.
            DateTime = _datePicker.Date + _timePicker.Time ?? DateTime;
        }
    }

    protected override void OnPropertyChanged(string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        if (_string.DyIsEmptyOrMatches(propertyName, LabelProperty))
        {
            _label.Text = Label;
        }

        if (_string.DyIsEmptyOrMatches(propertyName, DateTimeProperty))
        {
            _ignoreDateTimeChanged = true;
            _datePicker.Date = DateTime.Date;
            // Subtracting midnight from the value leaves its time of day, e.g. 14:30 for a value
            // at 14:30.
            _timePicker.Time = DateTime - DateTime.Date;
            _ignoreDateTimeChanged = false;
        }

        if (_string.DyIsEmptyOrMatches(propertyName, IsRequiredProperty))
        {
            _requiredLabel.IsVisible = IsRequired;
        }
    }
}
