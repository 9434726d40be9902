using System.Windows.Input;

namespace MireVel.Views;

/// <summary>
/// Labeled, required capable <see cref="Entry"/>. A non-null Step makes it a number entry.
/// </summary>
public partial class LabeledEntryView : ContentView
{
	public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledEntryView));

	/// <summary>
	/// TwoWay by default, so a plain binding on Text writes the user's typing back. Empty text is
	/// written as null, so a bound number becomes null when cleared.
	/// </summary>
	public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(LabeledEntryView), defaultBindingMode: BindingMode.TwoWay);

	public static readonly BindableProperty IsRequiredProperty = BindableProperty.Create(nameof(IsRequired), typeof(bool), typeof(LabeledEntryView));

	public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(LabeledEntryView));

	public static readonly BindableProperty IsPasswordProperty = BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(LabeledEntryView));

	/// <summary>
	/// False hides the caption above the entry; the label then shows only as the placeholder.
	/// </summary>
	public static readonly BindableProperty IsTopLabelVisibleProperty = BindableProperty.Create(nameof(IsTopLabelVisible), typeof(bool), typeof(LabeledEntryView), true);

	public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(LabeledEntryView), int.MaxValue);

	/// <summary>
	/// Typing a number above it is refused.
	/// </summary>
	public static readonly BindableProperty MaxValueProperty = BindableProperty.Create(nameof(MaxValue), typeof(double?), typeof(LabeledEntryView));

	/// <summary>
	/// Null for free text; otherwise the entry takes numbers, in steps that the view model checks.
	/// </summary>
	public static readonly BindableProperty StepProperty = BindableProperty.Create(nameof(Step), typeof(double?), typeof(LabeledEntryView));

	/// <summary>
	/// True lets a number entry rewrite its text in plain number form when it loses focus ("007.50"
	/// becomes "7.5"); false keeps the text as typed, as an identifier needs.
	/// </summary>
	public static readonly BindableProperty AllowNumberFormatProperty = BindableProperty.Create(nameof(AllowNumberFormat), typeof(bool), typeof(LabeledEntryView), true);

	public static readonly BindableProperty CompletedCommandProperty = BindableProperty.Create(nameof(CompletedCommand), typeof(ICommand), typeof(LabeledEntryView));

	public static readonly BindableProperty UnfocusedCommandProperty = BindableProperty.Create(nameof(UnfocusedCommand), typeof(ICommand), typeof(LabeledEntryView));

	public string Label
	{
		get => (string)GetValue(LabelProperty);
		set => SetValue(LabelProperty, value);
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public bool IsRequired
	{
		get => (bool)GetValue(IsRequiredProperty);
		set => SetValue(IsRequiredProperty, value);
	}

	public bool IsReadOnly
	{
		get => (bool)GetValue(IsReadOnlyProperty);
		set => SetValue(IsReadOnlyProperty, value);
	}

	public bool IsPassword
	{
		get => (bool)GetValue(IsPasswordProperty);
		set => SetValue(IsPasswordProperty, value);
	}

	public bool IsTopLabelVisible
	{
		get => (bool)GetValue(IsTopLabelVisibleProperty);
		set => SetValue(IsTopLabelVisibleProperty, value);
	}

	public int MaxLength
	{
		get => (int)GetValue(MaxLengthProperty);
		set => SetValue(MaxLengthProperty, value);
	}

	public double? MaxValue
	{
		get => (double?)GetValue(MaxValueProperty);
		set => SetValue(MaxValueProperty, value);
	}

	public double? Step
	{
		get => (double?)GetValue(StepProperty);
		set => SetValue(StepProperty, value);
	}

	public bool AllowNumberFormat
	{
		get => (bool)GetValue(AllowNumberFormatProperty);
		set => SetValue(AllowNumberFormatProperty, value);
	}

	public ICommand CompletedCommand
	{
		get => (ICommand)GetValue(CompletedCommandProperty);
		set => SetValue(CompletedCommandProperty, value);
	}

	public ICommand UnfocusedCommand
	{
		get => (ICommand)GetValue(UnfocusedCommandProperty);
		set => SetValue(UnfocusedCommandProperty, value);
	}

	private bool _ignoreTextChanged;

	public LabeledEntryView()
	{
		InitializeComponent();
	}

	public void HideKeyboard()
	{
		_entry.Unfocus();
	}

	private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
	{
		if (_ignoreTextChanged)
		{
			return;
		}
		if (Step != null && MaxValue != null && double.TryParse(e.NewTextValue, out double d) && d > MaxValue)
		{
			_entry.Text = e.OldTextValue;
			return;
		}
		Text = _string.DyToNull(e.NewTextValue);
	}

	private void OnEntryCompleted(object sender, EventArgs e) => Execute(CompletedCommand);

	private void OnEntryUnfocused(object sender, FocusEventArgs e)
	{
		if (Step != null && AllowNumberFormat && double.TryParse(Text, out double d))
		{
			Text = d.ToString();
		}
		Execute(UnfocusedCommand);
	}

	private static void Execute(ICommand command)
	{
		if (command?.CanExecute(null) == true)
		{
			command.Execute(null);
		}
	}

	/// <summary>
	/// Copies each bindable property onto the child controls whenever it changes.
	/// </summary>
	protected override void OnPropertyChanged(string propertyName = null)
	{
		base.OnPropertyChanged(propertyName);

		if (_string.DyIsEmptyOrMatches(propertyName, LabelProperty))
		{
			_label.Text = Label;
			_entry.Placeholder = Label;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, TextProperty) && _entry.Text != Text)
		{
			// The change came from the bound value, so the entry's resulting event must not copy
			// it back.
			_ignoreTextChanged = true;
			_entry.Text = Text;
			_ignoreTextChanged = false;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, IsRequiredProperty))
		{
			_requiredLabel.IsVisible = IsRequired;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, IsReadOnlyProperty))
		{
			_entry.IsReadOnly = IsReadOnly;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, IsPasswordProperty))
		{
			_entry.IsPassword = IsPassword;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, IsTopLabelVisibleProperty))
		{
			_label.IsVisible = IsTopLabelVisible;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, MaxLengthProperty))
		{
			_entry.MaxLength = MaxLength;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, StepProperty))
		{
			_entry.Keyboard = Step != null ? Keyboard.Numeric : Keyboard.Default;
		}
	}
}
