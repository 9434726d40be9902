/*
 * Shows a caption followed by a colon, with a text value either beside it or below it, depending
 * on orientation. The bindable properties hold all state. OnPropertyChanged copies each change
 * into the child views _label, _rightText and _bottomText. The constructor runs the layout step
 * once after InitializeComponent, so the starting visibility matches the default values.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MireVel.Views;

public partial class LabeledTextView : ContentView
{
	public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(LabeledTextView), StackOrientation.Horizontal, BindingMode.OneWay);
	public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledTextView), null, BindingMode.OneWay);
	public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(LabeledTextView), null, BindingMode.OneWay);
	public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(LabeledTextView), null, BindingMode.OneWay);
	public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), typeof(LineBreakMode), typeof(LabeledTextView), null, BindingMode.OneWay);

	public StackOrientation Orientation
	{
		get => (StackOrientation)GetValue(OrientationProperty);
		set => SetValue(OrientationProperty, value);
	}

	public string Label
	{
		get => (string)GetValue(LabelProperty);
		// Trimming happens only through this CLR setter; bindings and direct SetValue calls store
		// the value untrimmed.
		set => SetValue(LabelProperty, value?.Trim());
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value?.Trim());
	}

	public FontAttributes FontAttributes
	{
		get => (FontAttributes)GetValue(FontAttributesProperty);
		set => SetValue(FontAttributesProperty, value);
	}

	public LineBreakMode LineBreakMode
	{
		get => (LineBreakMode)GetValue(LineBreakModeProperty);
		set => SetValue(LineBreakModeProperty, value);
	}

	public LabeledTextView()
	{
		InitializeComponent();
		// Default values raise no property change, so this call sets the initial visibility and
		// text.
		UpdateOrientationAndText((StackOrientation)GetValue(OrientationProperty), (string)GetValue(TextProperty));
	}

	protected override void OnPropertyChanged(string propertyName = null)
	{
		base.OnPropertyChanged(propertyName);
		if (_string.DyIsEmptyOrMatches(propertyName, OrientationProperty))
		{
			// Visibility depends on both orientation and text, so changes to either one share this
			// update.
			UpdateOrientationAndText(Orientation, Text);
		}
		if (_string.DyIsEmptyOrMatches(propertyName, LabelProperty))
		{
			// A null Label still yields ":", because concatenation treats null as empty.
			_label.Text = Label + ":";
		}
		if (_string.DyIsEmptyOrMatches(propertyName, TextProperty))
		{
			UpdateOrientationAndText(Orientation, Text);
		}
		if (_string.DyIsEmptyOrMatches(propertyName, FontAttributesProperty))
		{
			// Only the two value views get these attributes; the caption keeps its own.
			_rightText.FontAttributes = _bottomText.FontAttributes = FontAttributes;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, LineBreakModeProperty))
		{
			_rightText.LineBreakMode = _bottomText.LineBreakMode = LineBreakMode;
		}
	}

	/// <summary>
	/// At most one value view is shown. For example, Vertical with "abc" shows _bottomText, while
	/// null or whitespace text hides both. Both views still receive the text.
	/// </summary>
	private void UpdateOrientationAndText(StackOrientation orientation, string text)
	{
		bool hasText = !string.IsNullOrWhiteSpace(text);
		if (orientation == StackOrientation.Horizontal)
		{
			_rightText.IsVisible = hasText;
			_bottomText.IsVisible = false;
		}
		else
		{
			_rightText.IsVisible = false;
			_bottomText.IsVisible = hasText;
		}
		_rightText.Text = _bottomText.Text = text;
	}
}
