/*
 * Builds the run details page's visual tree in code: named data templates go into page resources,
 * then a title view, a subtitle row and a scrolling stack whose items and template selector come
 * from the binding context's InnerVms and InnerTemplateSelector. Two overlay popups share the
 * content grid's single cell with the scroll view and are added after it, so they draw on top of
 * it. Both popups use the same shape: a styled ContentView whose visibility is bound, a
 * three-column grid that centers a fixed-width bordered card, and buttons bound to commands.
 * Styles come from application-wide resources by key, so those keys must be registered before this
 * page is constructed.
 */
using MireVel.Models;
using MireVel.Services;
using MireVel.ViewModels;
using MireVel.Views;
using Microsoft.Maui.Media;
using ZXing.Net.Maui;
using MireVel.Models.Bd2Api;

namespace MireVel.Pages;

public partial class RunDetailsPage : ContentPage
{
    /// <summary>
    /// Every binding path here is a string resolved against the page's BindingContext at runtime,
    /// so a misspelled path produces no compile error and the bound property simply stays at its
    /// default.
    /// </summary>
    private void InitializeComponent()
    {
        Resources = new ResourceDictionary
        {
            { "cartageDetailsTemplateS", new DataTemplate(LoadCartageDetailsTemplateS) },
            { "cartageDetailsTemplateM", new DataTemplate(LoadCartageDetailsTemplateM) },
            { "serviceDetailsTemplateS", new DataTemplate(LoadServiceDetailsTemplateS) },
            { "serviceDetailsTemplateM", new DataTemplate(LoadServiceDetailsTemplateM) },
            { "statusTemplateS", new DataTemplate(LoadStatusTemplateS) },
            { "statusTemplateM", new DataTemplate(LoadStatusTemplateM) },
            { "cartageDocketsTemplateS", new DataTemplate(LoadCartageDocketsTemplateS) },
            { "cartageDocketsTemplateM", new DataTemplate(LoadCartageDocketsTemplateM) },
            { "cartageDocketsWeighingTemplateS", new DataTemplate(LoadCartageDocketsWeighingTemplateS) },
            { "cartageDocketsWeighingTemplateM", new DataTemplate(LoadCartageDocketsWeighingTemplateM) },
            { "emptyTemplate", new DataTemplate(LoadEmptyTemplate) },
        };

        var titleView = new TitleView();
        titleView.SetBinding(TitleView.TitleProperty, "Title");
        Shell.SetTitleView(this, titleView);

        var rootGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            Style = FindStyle("rootGridStyle"),
        };
        rootGrid.Children.Add(new SubtitleView());

        var contentGrid = new Grid();
        Grid.SetRow(contentGrid, 1);

        var innerVmsLayout = new VerticalStackLayout
        {
            Padding = new Thickness(20),
            Spacing = 20,
        };
        innerVmsLayout.SetBinding(BindableLayout.ItemTemplateSelectorProperty, "InnerTemplateSelector");
        innerVmsLayout.SetBinding(BindableLayout.ItemsSourceProperty, "InnerVms");
        contentGrid.Children.Add(new ScrollView { Content = innerVmsLayout });

        contentGrid.Children.Add(CreateReadOnlyPopup());
        contentGrid.Children.Add(CreateQueueStatusDetailsPopup());

        rootGrid.Children.Add(contentGrid);
        Content = rootGrid;
    }

    /// <summary>
    /// Read-only notice card: shown while IsReadOnly is true, it displays ReadOnlyMessage with a Go
    /// Back button bound to CloseCommand.
    /// </summary>
    private ContentView CreateReadOnlyPopup()
    {
        var popup = new ContentView { Style = FindStyle("popupContentViewStyle") };
        popup.SetBinding(VisualElement.IsVisibleProperty, "IsReadOnly");

        // The two Star columns split the leftover width equally around the Auto middle column,
        // which keeps the card horizontally centered at any window width.
        var overlayGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
        };
        overlayGrid.GestureRecognizers.Add(new TapGestureRecognizer());

        var scrollView = new ScrollView
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
        };
        Grid.SetColumn(scrollView, 1);

        // The Auto column sizes to this 400-unit width request, so the card stays that width while
        // the outer columns absorb the rest.
        var border = new Border
        {
            Style = FindStyle("popupBorderStyle"),
            WidthRequest = 400,
        };

        // With no column definitions both children share one column; the message sits in row 0 and
        // the button in row 1.
        var popupGrid = new Grid
        {
            Padding = new Thickness(20),
            ColumnSpacing = 20,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star),
            },
            RowSpacing = 20,
        };

        var messageLabel = new Label { HorizontalOptions = LayoutOptions.CenterAndExpand };
        messageLabel.SetBinding(Label.TextProperty, "ReadOnlyMessage");
        popupGrid.Children.Add(messageLabel);

        var goBackButton = new Button
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Text = "Go Back",
        };
        Grid.SetRow(goBackButton, 1);
        goBackButton.SetBinding(Button.CommandProperty, "CloseCommand");
        popupGrid.Children.Add(goBackButton);

        border.Content = popupGrid;
        scrollView.Content = border;
        overlayGrid.Children.Add(scrollView);
        popup.Content = overlayGrid;
        return popup;
    }

    /// <summary>
    /// Queue status card: visible while StatusVm.IsQueueStatusDetailsPopupVisible is true, and
    /// every binding in it goes through the StatusVm property of the page's context.
    /// </summary>
    private ContentView CreateQueueStatusDetailsPopup()
    {
        var popup = new ContentView { Style = FindStyle("popupContentViewStyle") };
        popup.SetBinding(VisualElement.IsVisibleProperty, "StatusVm.IsQueueStatusDetailsPopupVisible");

        var overlayGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
        };
        overlayGrid.GestureRecognizers.Add(new TapGestureRecognizer());

        var scrollView = new ScrollView
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
        };
        Grid.SetColumn(scrollView, 1);

        var border = new Border
        {
            Style = FindStyle("popupBorderStyle"),
            WidthRequest = 400,
        };

        // Layout is two equal columns by four rows: header, reason picker and comment each span
        // both columns in rows 0 to 2, and Cancel and Save sit side by side in row 3.
        var popupGrid = new Grid
        {
            Padding = new Thickness(20),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 20,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star),
            },
            RowSpacing = 20,
        };

        var headerLabel = new Label
        {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            Text = "Queue Status Details",
        };
        Grid.SetColumnSpan(headerLabel, 2);
        popupGrid.Children.Add(headerLabel);

        var reasonPicker = new LabeledPickerView { HorizontalOptions = LayoutOptions.FillAndExpand };
        Grid.SetRow(reasonPicker, 1);
        Grid.SetColumnSpan(reasonPicker, 2);
        // SetValue assigns fixed values, unlike SetBinding, so the required flag and the label
        // text do not follow the view model.
        reasonPicker.SetValue(LabeledPickerView.IsRequiredProperty, true);
        reasonPicker.SetBinding(LabeledPickerView.ItemsSourceProperty, "StatusVm.QueueReasonSubStatuses");
        reasonPicker.SetValue(LabeledPickerView.LabelProperty, "Reason");
        // Options come from StatusVm.QueueReasonSubStatuses, and the chosen reason is tied to
        // StatusVm.SubStatus.
        reasonPicker.SetBinding(LabeledPickerView.SelectedItemProperty, "StatusVm.SubStatus");
        popupGrid.Children.Add(reasonPicker);

        var commentEntry = new LabeledEntryView();
        Grid.SetRow(commentEntry, 2);
        Grid.SetColumnSpan(commentEntry, 2);
        commentEntry.SetValue(LabeledEntryView.LabelProperty, "Comment");
        commentEntry.SetBinding(LabeledEntryView.TextProperty, "StatusVm.StatusComment");
        popupGrid.Children.Add(commentEntry);

        var cancelButton = new Button
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Style = FindStyle("secondaryButtonStyle"),
            Text = "Cancel",
        };
        // Cancel sets no column, so it takes column 0, to the left of Save in column 1.
        Grid.SetRow(cancelButton, 3);
        cancelButton.SetBinding(Button.CommandProperty, "StatusVm.CancelQueueStatusChangeCommand");
        popupGrid.Children.Add(cancelButton);

        var saveButton = new Button
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Text = "Save",
        };
        Grid.SetRow(saveButton, 3);
        Grid.SetColumn(saveButton, 1);
        saveButton.SetBinding(Button.CommandProperty, "StatusVm.CommitQueueStatusChangeCommand");
        popupGrid.Children.Add(saveButton);

        border.Content = popupGrid;
        scrollView.Content = border;
        overlayGrid.Children.Add(scrollView);
        popup.Content = overlayGrid;
        return popup;
    }

    /// <summary>
    /// A key missing from Application.Current.Resources makes the indexer throw, and a resource of
    /// any type other than Style makes the cast throw, so the page fails while being built.
    /// </summary>
    private static Style FindStyle(string key)
    {
        return (Style)Application.Current.Resources[key];
    }
}
