/*
 * A content view for the navigation bar's title: Title is kept as a bindable property, and after
 * the base handler runs, OnPropertyChanged copies it into the _title element whenever
 * DyIsEmptyOrMatches accepts the changed property's name.
 */
namespace MireVel.Views;

/// <summary>
/// The page title shown in the shell's navigation bar.
/// </summary>
public partial class TitleView : ContentView
{
	public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(TitleView));

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public TitleView()
	{
		InitializeComponent();
	}

	protected override void OnPropertyChanged(string propertyName = null)
	{
		base.OnPropertyChanged(propertyName);

		if (_string.DyIsEmptyOrMatches(propertyName, TitleProperty))
		{
			_title.Text = Title;
		}
	}
}
