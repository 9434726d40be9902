using System.Windows.Input;

namespace MireVel.Views;

/// <summary>
/// One bordered item of a stack list; a tap runs EditCommand. Content2 is the item's body.
/// </summary>
public partial class StackItemView : ContentView
{
	/// <summary>
	/// Null keeps the default field border.
	/// </summary>
	public static readonly BindableProperty BorderStyleProperty = BindableProperty.Create(nameof(BorderStyle), typeof(Style), typeof(StackItemView));

	public static readonly BindableProperty EditCommandProperty = BindableProperty.Create(nameof(EditCommand), typeof(ICommand), typeof(StackItemView));

	/// <summary>
	/// Padding inside the border (Padding itself is the view's own, outside it).
	/// </summary>
	public static readonly BindableProperty Padding2Property = BindableProperty.Create(nameof(Padding2), typeof(Thickness), typeof(StackItemView));

	public static readonly BindableProperty Content2Property = BindableProperty.Create(nameof(Content2), typeof(View), typeof(StackItemView));

	public Style BorderStyle
	{
		get => (Style)GetValue(BorderStyleProperty);
		set => SetValue(BorderStyleProperty, value);
	}

	public ICommand EditCommand
	{
		get => (ICommand)GetValue(EditCommandProperty);
		set => SetValue(EditCommandProperty, value);
	}

	public Thickness Padding2
	{
		get => (Thickness)GetValue(Padding2Property);
		set => SetValue(Padding2Property, value);
	}

	public View Content2
	{
		get => (View)GetValue(Content2Property);
		set => SetValue(Content2Property, value);
	}

	private readonly Style _defaultBorderStyle;

	public StackItemView()
	{
		InitializeComponent();
		_defaultBorderStyle = _border.Style;
	}

	protected override void OnPropertyChanged(string propertyName = null)
	{
		base.OnPropertyChanged(propertyName);

		if (_string.DyIsEmptyOrMatches(propertyName, BorderStyleProperty))
		{
			_border.Style = BorderStyle ?? _defaultBorderStyle;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, EditCommandProperty))
		{
			_tap.Command = EditCommand;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, Padding2Property))
		{
			_border.Padding = Padding2;
		}
		if (_string.DyIsEmptyOrMatches(propertyName, Content2Property))
		{
			_content.Content = Content2;
		}
	}
}
