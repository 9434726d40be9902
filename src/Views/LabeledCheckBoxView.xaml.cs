/*
 * A reusable check box control exposes a label, help text, a two-way checked value and a read-only
 * flag as bindable properties. Property changes flow into the named child controls through
 * OnPropertyChanged, and user toggles flow back out through OnCheckBoxCheckedChanged into Value.
 */
namespace MireVel.Views;

public partial class LabeledCheckBoxView : ContentView
{
	public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledCheckBoxView));

	public static readonly BindableProperty HelpProperty = BindableProperty.Create(nameof(Help), typeof(string), typeof(LabeledCheckBoxView));
	
	/// <summary>
	/// Two-way by default, so a user toggle written to Value reaches the bound source without
	/// callers setting a mode.
	/// </summary>
	public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(bool), typeof(LabeledCheckBoxView), defaultBindingMode: BindingMode.TwoWay, defaultValue: false);
	
	public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(LabeledCheckBoxView));

	public string Label
	{
		get => (string)GetValue(LabelProperty);
		set => SetValue(LabelProperty, value);
	}

	public string Help
	{
		get => (string)GetValue(HelpProperty);
		set => SetValue(HelpProperty, value);
	}

	public bool Value
	{
		get => (bool)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public bool IsReadOnly
	{
		get => (bool)GetValue(IsReadOnlyProperty);
		set => SetValue(IsReadOnlyProperty, value);
	}

	public LabeledCheckBoxView()
	{
		InitializeComponent();
	}

	void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		// Setting Value re-enters OnPropertyChanged, which assigns IsChecked the same value it
		// already holds.
		Value = e.Value;
	}

	protected override void OnPropertyChanged(string? propertyName = null)
	{
		base.OnPropertyChanged(propertyName);

		// Each block runs when DyIsEmptyOrMatches accepts the changed name for its bindable
		// property.
		if (_string.DyIsEmptyOrMatches(propertyName, LabelProperty))
		{
			_label.Text = Label;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, HelpProperty))
		{
			_help.Text = Help;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, ValueProperty))
		{
			_checkBox.IsChecked = Value;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, IsReadOnlyProperty))
		{
			// Read-only is shown by disabling the check box, which stops the user from toggling
			// it.
			_checkBox.IsEnabled = !IsReadOnly;
		}
	}
}
