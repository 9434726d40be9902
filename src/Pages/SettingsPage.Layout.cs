/*
 * Builds the settings page in code, stacking popups and busy overlays over the list.
 */
using MireVel.ViewModels;
using MireVel.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

public partial class SettingsPage : ContentPage
{
	/// <summary>
	/// Later rootGrid children draw on top, so adding order sets overlay layering.
	/// </summary>
	private void InitializeComponent()
	{
		static Style FindStyle(string key) => (Style)Application.Current!.Resources[key];

		var resources = new ResourceDictionary();
		Resources = resources;
		resources.Add("editTemplateS", CreateSettingsTemplate());
		resources.Add("editTemplateM", new DataTemplate(BuildSettingsFormTemplate));

		var reloadItem = new ToolbarItem();
		reloadItem.SetBinding(MenuItem.CommandProperty, "ReloadCommand");
		reloadItem.Text = "Reload";
		ToolbarItems.Add(reloadItem);

		var titleView = new TitleView();
		titleView.SetValue(TitleView.TitleProperty, "Settings");
		Shell.SetTitleView(this, titleView);

		var rootGrid = new Grid();
		rootGrid.Style = FindStyle("rootGridStyle");

		var mainGrid = new Grid
		{
			Padding = new Thickness(20, 0, 20, 20),
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
		};

		var itemsLayout = new VerticalStackLayout();
		itemsLayout.SetBinding(BindableLayout.ItemTemplateSelectorProperty, "TemplateSelector");
		itemsLayout.SetBinding(BindableLayout.ItemsSourceProperty, "ThisArray");
		var itemsScrollView = new ScrollView { Content = itemsLayout };
		mainGrid.Children.Add(itemsScrollView);

		var clientDetailsLabel = new Label();
		Grid.SetRow(clientDetailsLabel, 1);
		clientDetailsLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
		clientDetailsLabel.HorizontalOptions = LayoutOptions.Center;
		clientDetailsLabel.LineBreakMode = LineBreakMode.TailTruncation;
		clientDetailsLabel.SetBinding(Label.TextProperty, new Binding("ClientDetails", source: SecureSettingsVm.Instance));
		mainGrid.Children.Add(clientDetailsLabel);

		var apiDetailsLabel = new Label();
		Grid.SetRow(apiDetailsLabel, 2);
		apiDetailsLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
		apiDetailsLabel.HorizontalOptions = LayoutOptions.Center;
		apiDetailsLabel.LineBreakMode = LineBreakMode.TailTruncation;
		apiDetailsLabel.SetBinding(Label.TextProperty, new Binding("ApiDetails", source: GlobalVm.Instance));
		mainGrid.Children.Add(apiDetailsLabel);

		rootGrid.Children.Add(mainGrid);

		var loadingBorder = new Border();
		loadingBorder.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLoading", source: GlobalVm.Instance));
		loadingBorder.Style = FindStyle("busyBorderStyle");
		rootGrid.Children.Add(loadingBorder);

		var loadingIndicator = new ActivityIndicator();
		loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsLoading", source: GlobalVm.Instance));
		rootGrid.Children.Add(loadingIndicator);

		// Enter password popup
		var enterPasswordPopup = new ContentView();
		enterPasswordPopup.SetBinding(VisualElement.IsVisibleProperty, "IsEnterPasswordPopupVisible");
		enterPasswordPopup.Style = FindStyle("popupContentViewStyle");

		var enterPasswordOuterGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)),
		};
		enterPasswordOuterGrid.GestureRecognizers.Add(new TapGestureRecognizer());

		var enterPasswordScrollView = new ScrollView();
		Grid.SetColumn(enterPasswordScrollView, 1);
		enterPasswordScrollView.HorizontalOptions = LayoutOptions.Center;
		enterPasswordScrollView.VerticalOptions = LayoutOptions.Start;

		var enterPasswordBorder = new Border();
		enterPasswordBorder.Style = FindStyle("popupBorderStyle");
		enterPasswordBorder.WidthRequest = 400.0;

		var enterPasswordGrid = new Grid
		{
			Padding = new Thickness(20),
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 10.0,
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Star)),
			RowSpacing = 10.0,
		};

		var enterPasswordMessageLabel = new Label();
		Grid.SetColumnSpan(enterPasswordMessageLabel, 2);
		enterPasswordMessageLabel.Padding = new Thickness(10);
		enterPasswordMessageLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
		enterPasswordMessageLabel.HorizontalTextAlignment = TextAlignment.Center;
		enterPasswordMessageLabel.SetBinding(VisualElement.StyleProperty, "EnterPasswordMessageLabelStyle");
		enterPasswordMessageLabel.SetBinding(Label.TextProperty, "EnterPasswordMessageLabelText");
		enterPasswordGrid.Children.Add(enterPasswordMessageLabel);

		var passwordEntry = new LabeledEntryView();
		Grid.SetRow(passwordEntry, 1);
		Grid.SetColumnSpan(passwordEntry, 2);
		passwordEntry.SetValue(LabeledEntryView.IsPasswordProperty, true);
		passwordEntry.SetValue(LabeledEntryView.IsTopLabelVisibleProperty, false);
		passwordEntry.SetValue(LabeledEntryView.LabelProperty, "Password");
		passwordEntry.SetBinding(LabeledEntryView.TextProperty, "Password");
		enterPasswordGrid.Children.Add(passwordEntry);

		var cancelEnterPasswordButton = new Button();
		Grid.SetRow(cancelEnterPasswordButton, 2);
		cancelEnterPasswordButton.Margin = new Thickness(0, 10, 0, 0);
		cancelEnterPasswordButton.SetBinding(Button.CommandProperty, "CancelEnterPasswordCommand");
		cancelEnterPasswordButton.HorizontalOptions = LayoutOptions.FillAndExpand;
		cancelEnterPasswordButton.Style = FindStyle("secondaryButtonStyle");
		cancelEnterPasswordButton.Text = "Cancel";
		enterPasswordGrid.Children.Add(cancelEnterPasswordButton);

		var commitEnterPasswordButton = new Button();
		Grid.SetRow(commitEnterPasswordButton, 2);
		Grid.SetColumn(commitEnterPasswordButton, 1);
		commitEnterPasswordButton.Margin = new Thickness(0, 10, 0, 0);
		commitEnterPasswordButton.SetBinding(Button.CommandProperty, "CommitEnterPasswordCommand");
		commitEnterPasswordButton.HorizontalOptions = LayoutOptions.FillAndExpand;
		commitEnterPasswordButton.Text = "Continue";
		enterPasswordGrid.Children.Add(commitEnterPasswordButton);

		enterPasswordBorder.Content = enterPasswordGrid;
		enterPasswordScrollView.Content = enterPasswordBorder;
		enterPasswordOuterGrid.Children.Add(enterPasswordScrollView);
		enterPasswordPopup.Content = enterPasswordOuterGrid;
		rootGrid.Children.Add(enterPasswordPopup);

		// Set up tag popup
		var setUpTagPopup = new ContentView();
		setUpTagPopup.SetBinding(VisualElement.IsVisibleProperty, "IsSetUpTagPopupVisible");
		setUpTagPopup.Style = FindStyle("popupContentViewStyle");

		var setUpTagOuterGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)),
		};
		setUpTagOuterGrid.GestureRecognizers.Add(new TapGestureRecognizer());

		var setUpTagScrollView = new ScrollView();
		Grid.SetColumn(setUpTagScrollView, 1);
		setUpTagScrollView.HorizontalOptions = LayoutOptions.Center;
		setUpTagScrollView.VerticalOptions = LayoutOptions.Start;

		var setUpTagBorder = new Border();
		setUpTagBorder.Style = FindStyle("popupBorderStyle");
		setUpTagBorder.WidthRequest = 400.0;

		var setUpTagGrid = new Grid
		{
			Padding = new Thickness(20),
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 10.0,
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Star)),
			RowSpacing = 10.0,
		};

		var setUpTagMessageLabel = new Label();
		Grid.SetColumnSpan(setUpTagMessageLabel, 2);
		setUpTagMessageLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
		setUpTagMessageLabel.HorizontalTextAlignment = TextAlignment.Center;
		setUpTagMessageLabel.SetBinding(VisualElement.StyleProperty, "SetUpTagMessageLabelStyle");
		setUpTagMessageLabel.SetBinding(Label.TextProperty, "SetUpTagMessageLabelText");
		setUpTagGrid.Children.Add(setUpTagMessageLabel);

		var setUpTagImage = new Image();
		Grid.SetRow(setUpTagImage, 1);
		Grid.SetColumnSpan(setUpTagImage, 2);
		setUpTagImage.Margin = new Thickness(40);
		setUpTagImage.HeightRequest = 200.0;
		setUpTagImage.SetBinding(Image.IsAnimationPlayingProperty, "IsSetUpTagAnimationPlaying");
		setUpTagImage.Source = ImageSource.FromFile("set_up_tag.gif");
		setUpTagImage.WidthRequest = 200.0;
		setUpTagGrid.Children.Add(setUpTagImage);

		var cancelSetUpTagButton = new Button();
		Grid.SetRow(cancelSetUpTagButton, 2);
		cancelSetUpTagButton.SetBinding(Button.CommandProperty, "CancelSetUpTagCommand");
		cancelSetUpTagButton.HorizontalOptions = LayoutOptions.FillAndExpand;
		cancelSetUpTagButton.Style = FindStyle("secondaryButtonStyle");
		cancelSetUpTagButton.Text = "Cancel";
		setUpTagGrid.Children.Add(cancelSetUpTagButton);

		var clearTagButton = new Button();
		Grid.SetRow(clearTagButton, 2);
		Grid.SetColumn(clearTagButton, 1);
		clearTagButton.SetBinding(Button.CommandProperty, "ClearTagCommand");
		clearTagButton.HorizontalOptions = LayoutOptions.FillAndExpand;
		clearTagButton.Style = FindStyle("secondaryButtonStyle");
		clearTagButton.Text = "Clear Tag";
		setUpTagGrid.Children.Add(clearTagButton);

		setUpTagBorder.Content = setUpTagGrid;
		setUpTagScrollView.Content = setUpTagBorder;
		setUpTagOuterGrid.Children.Add(setUpTagScrollView);
		setUpTagPopup.Content = setUpTagOuterGrid;
		rootGrid.Children.Add(setUpTagPopup);

		var busyBorder = new Border();
		busyBorder.SetBinding(VisualElement.IsVisibleProperty, "IsBusyAtAll");
		busyBorder.Style = FindStyle("busyBorderStyle");
		rootGrid.Children.Add(busyBorder);

		var busyIndicator = new ActivityIndicator();
		busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusyAtAll");
		rootGrid.Children.Add(busyIndicator);

		Content = rootGrid;
	}
}
