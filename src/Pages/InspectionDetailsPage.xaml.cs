/*
 * Builds a detail screen in code whose rows are a vertical list bound to the view model's
 * ThisArray, with templates chosen by its TemplateSelector from four keyed page resources. Show
 * creates the page, hands it to the view model, then sets the binding context; appearing and
 * disappearing are forwarded to the view model.
 */
using MireVel.ViewModels;
using MireVel.Views;

namespace MireVel.Pages;

public partial class InspectionDetailsPage : ContentPage
{
	private InspectionDetailsPage()
	{
		InitializeComponent();
	}

	public static InspectionDetailsPage Show(InspectionVm vm)
	{
		var page = new InspectionDetailsPage();
		// Runs before BindingContext is assigned, so bindings evaluate only afterwards.
		vm.OnDetailsBinding(page);
		page.BindingContext = vm;
		return page;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		MemoryHelper.OnAppearing(this);

		(BindingContext as InspectionVm)!.OnDetailsAppearing();
	}

	protected override void OnDisappearing()
	{
		(BindingContext as InspectionVm)!.OnDetailsDisappearing();
		base.OnDisappearing();
	}

	/// <summary>
	/// Each DataTemplate calls its loader for every item it builds.
	/// </summary>
	private void InitializeComponent()
	{
		Resources = new ResourceDictionary
		{
			{ "editTemplateS", new DataTemplate(LoadEditTemplateS) },
			{ "editTemplateM", new DataTemplate(LoadEditTemplateM) },
			{ "viewTemplateS", new DataTemplate(LoadViewTemplateS) },
			{ "viewTemplateM", new DataTemplate(LoadViewTemplateM) },
		};

		var titleView = new TitleView();
		titleView.SetBinding(TitleView.TitleProperty, new Binding(nameof(InspectionVm.Title)));
		Shell.SetTitleView(this, titleView);

		var rootGrid = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
			},
			Style = (Style)Application.Current!.Resources["rootGridStyle"],
		};

		rootGrid.Children.Add(new SubtitleView());

		var itemsLayout = new VerticalStackLayout();
		itemsLayout.SetBinding(BindableLayout.ItemTemplateSelectorProperty, new Binding(nameof(InspectionVm.TemplateSelector)));
		itemsLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(nameof(InspectionVm.ThisArray)));

		var scrollView = new ScrollView { Content = itemsLayout };
		Grid.SetRow(scrollView, 1);
		rootGrid.Children.Add(scrollView);

		Content = rootGrid;
	}

	private object LoadEditTemplateS() => new InspectionFormTemplate().LoadDataTemplate();

	private object LoadEditTemplateM() => CreateInspectionView();

	private object LoadViewTemplateS() => new InspectionDetailsViewS();

	private object LoadViewTemplateM() => CreateInspectionDetailsView();
}

/// <summary>
/// The small view template's body, from InspectionDetailsPage.xaml.
/// </summary>
public partial class InspectionDetailsViewS : ContentView
{
	public InspectionDetailsViewS() => InitializeComponent();
}
