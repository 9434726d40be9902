/*
 * Builds the Current Work page in code. Five item templates go into the page's ResourceDictionary,
 * each DataTemplate's LoadTemplate delegating to a nested TemplateContent subclass that builds a
 * fresh view per item. The layout stacks three warning and status buttons above a scrollable run
 * list whose template is picked by the view model's TemplateSelector. A busy overlay above it is
 * bound to GlobalVm.Instance.IsLoading rather than to the page's view model. Style lookups go
 * through FindStaticResource, which searches the page's dictionary and then the application's.
 */
using MireVel.ViewModels;
using MireVel.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

public partial class CurrentWorkPage : ContentPage, GlobalVm.ITimerListener
{
    /// <summary>
    /// Templates are added to Resources before any control, so lookups made while building the
    /// controls already see them.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new ResourceDictionary();
        Resources = resources;

        var dateTemplate = new DataTemplate();
        var dateTemplateContent = new DateTemplateContent();
        dateTemplateContent.parentValues = new object[] { dateTemplate, resources, this };
        dateTemplateContent.root = this;
        dateTemplate.LoadTemplate = dateTemplateContent.LoadDataTemplate;
        resources.Add("dateTemplate", dateTemplate);

        var cartageTemplateS = new DataTemplate();
        var cartageTemplateSContent = new CartageTemplateSContent();
        cartageTemplateSContent.parentValues = new object[] { cartageTemplateS, resources, this };
        cartageTemplateSContent.root = this;
        cartageTemplateS.LoadTemplate = cartageTemplateSContent.LoadDataTemplate;
        resources.Add("cartageTemplateS", cartageTemplateS);

        var cartageTemplateM = new DataTemplate();
        var cartageTemplateMContent = new CartageTemplateMContent();
        cartageTemplateMContent.parentValues = new object[] { cartageTemplateM, resources, this };
        cartageTemplateMContent.root = this;
        cartageTemplateM.LoadTemplate = cartageTemplateMContent.LoadDataTemplate;
        resources.Add("cartageTemplateM", cartageTemplateM);

        var recurrenceCartageTemplate = new DataTemplate();
        var recurrenceCartageTemplateContent = new RecurrenceCartageTemplateContent();
        recurrenceCartageTemplateContent.parentValues = new object[] { recurrenceCartageTemplate, resources, this };
        recurrenceCartageTemplateContent.root = this;
        recurrenceCartageTemplate.LoadTemplate = recurrenceCartageTemplateContent.LoadDataTemplate;
        resources.Add("recurrenceCartageTemplate", recurrenceCartageTemplate);

        var serviceTemplate = new DataTemplate();
        var serviceTemplateContent = new ServiceTemplateContent();
        serviceTemplateContent.parentValues = new object[] { serviceTemplate, resources, this };
        serviceTemplateContent.root = this;
        serviceTemplate.LoadTemplate = serviceTemplateContent.LoadDataTemplate;
        resources.Add("serviceTemplate", serviceTemplate);

        var reloadItem = new ToolbarItem();
        reloadItem.SetBinding(MenuItem.CommandProperty, new Binding("ReloadCommand"));
        reloadItem.SetValue(MenuItem.TextProperty, "Reload");
        ToolbarItems.Add(reloadItem);

        var titleView = new TitleView();
        titleView.SetValue(TitleView.TitleProperty, "Current Work");
        SetValue(Shell.TitleViewProperty, titleView);

        var rootGrid = new Grid();
        rootGrid.RowDefinitions = new RowDefinitionCollection(
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Star));
        rootGrid.Style = FindStaticResource("rootGridStyle") as Style;
        rootGrid.Children.Add(new SubtitleView());

        var contentGrid = new Grid();
        Grid.SetRow(contentGrid, 1);

        var workGrid = new Grid();
        workGrid.RowDefinitions = new RowDefinitionCollection(
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Star));

        var inspectionDueButton = new Button();
        inspectionDueButton.SetBinding(Button.CommandProperty, new Binding("InspectionDueButtonCommand"));
        inspectionDueButton.CornerRadius = 0;
        inspectionDueButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInspectionDueButtonVisible"));
        inspectionDueButton.Style = FindStaticResource("warningButtonStyle") as Style;
        inspectionDueButton.Text = "Inspection Due";
        workGrid.Children.Add(inspectionDueButton);

        var cleaningDueButton = new Button();
        Grid.SetRow(cleaningDueButton, 1);
        cleaningDueButton.SetBinding(Button.CommandProperty, new Binding("CleaningDueButtonCommand"));
        cleaningDueButton.CornerRadius = 0;
        cleaningDueButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCleaningDueButtonVisible"));
        cleaningDueButton.Style = FindStaticResource("warningButtonStyle") as Style;
        cleaningDueButton.SetBinding(Button.TextProperty, new Binding("CleaningDueButtonText"));
        workGrid.Children.Add(cleaningDueButton);

        var lastCleanButton = new Button();
        Grid.SetRow(lastCleanButton, 2);
        lastCleanButton.SetBinding(Button.CommandProperty, new Binding("CleaningDueButtonCommand"));
        lastCleanButton.CornerRadius = 0;
        lastCleanButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLastCleanButtonVisible"));
        lastCleanButton.Style = FindStaticResource("textButtonStyle") as Style;
        lastCleanButton.SetBinding(Button.TextProperty, new Binding("LastCleanButtonText"));
        workGrid.Children.Add(lastCleanButton);

        var scrollView = new ScrollView();
        Grid.SetRow(scrollView, 3);
        var itemsStack = new VerticalStackLayout();
        itemsStack.Padding = new Thickness(20);
        BindableLayout.SetEmptyView(itemsStack, "No Runs To Display");
        itemsStack.SetBinding(BindableLayout.ItemTemplateSelectorProperty, new Binding("TemplateSelector"));
        itemsStack.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Items"));
        itemsStack.Spacing = 20;
        scrollView.Content = itemsStack;
        workGrid.Children.Add(scrollView);
        contentGrid.Children.Add(workGrid);

        var busyBorder = new Border();
        busyBorder.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLoading", source: GlobalVm.Instance));
        busyBorder.Style = FindStaticResource("busyBorderStyle") as Style;
        contentGrid.Children.Add(busyBorder);

        var busyIndicator = new ActivityIndicator();
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsLoading", source: GlobalVm.Instance));
        contentGrid.Children.Add(busyIndicator);

        rootGrid.Children.Add(contentGrid);
        Content = rootGrid;
    }

    /// <summary>
    /// Looks in the page's own resources first, then the application's; returns null when neither
    /// has the key, so styles fall back to defaults.
    /// </summary>
    private object FindStaticResource(string key)
    {
        // The page's dictionary is searched first, so a key defined at both levels resolves to the
        // page's entry.
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    /// <summary>
    /// What the page's DataTemplates load: each builds one item's view from the factory that holds
    /// its content.
    /// </summary>
    private abstract class TemplateContent
    {
        public object[] parentValues;
        /// <summary>
        /// Gives the nested builders access to the page's private FindStaticResource.
        /// </summary>
        public CurrentWorkPage root;
        public abstract object LoadDataTemplate();
    }

    private sealed class DateTemplateContent : TemplateContent
    {
        /// <summary>
        /// Each call creates new content, so every item gets its own controls.
        /// </summary>
        public override object LoadDataTemplate() => CreateDayHeaderTemplate().CreateContent();
    }

    private sealed class CartageTemplateSContent : TemplateContent
    {
        public override object LoadDataTemplate() => CreateCartageTemplateS().CreateContent();
    }

    private sealed class CartageTemplateMContent : TemplateContent
    {
        /// <summary>
        /// Unlike its siblings, this one returns the built view directly instead of calling
        /// CreateContent on a template.
        /// </summary>
        public override object LoadDataTemplate() => LoadRunItemTemplate();
    }

    private sealed class ServiceTemplateContent : TemplateContent
    {
        public override object LoadDataTemplate() => CreateRunItemTemplate().CreateContent();
    }

    /// <summary>
    /// A recurring run: its runs, listed through the page's own selector, then the buttons that
    /// repeat the run or end the series, shown under the root run's last group only.
    /// </summary>
    private sealed class RecurrenceCartageTemplateContent : TemplateContent
    {
        /// <summary>
        /// Builds a new stack on every load; the bindings resolve against the RunRecurrenceVm item
        /// that becomes its BindingContext.
        /// </summary>
        public override object LoadDataTemplate()
        {
            var runsStack = new VerticalStackLayout { Spacing = 20 };
            // The selector comes from the recurrence item's own TemplateSelector property, not
            // from the page, so the nested runs choose their templates independently of the outer
            // list.
            runsStack.SetBinding(BindableLayout.ItemTemplateSelectorProperty, new Binding(nameof(RunRecurrenceVm.TemplateSelector)));
            runsStack.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(nameof(RunRecurrenceVm.Items)));

            var addButton = new Button { Text = "Do Again" };
            addButton.SetBinding(Button.CommandProperty, new Binding(nameof(RunRecurrenceVm.AddRecurrenceCommand)));

            // The style is looked up through root, which is set before the template is registered;
            // if the key is missing, the cast yields null and the button keeps its default style.
            var completeButton = new Button { Text = "Finish", Style = root.FindStaticResource("secondaryButtonStyle") as Style };
            // Finish goes in the right column; Do Again stays in column 0 by default.
            Grid.SetColumn(completeButton, 1);
            completeButton.SetBinding(Button.CommandProperty, new Binding(nameof(RunRecurrenceVm.CompleteRecurrencesCommand)));

            var buttonsGrid = new Grid { ColumnSpacing = 10 };
            // Two star columns split the width equally between the buttons.
            buttonsGrid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star));
            // One flag shows or hides both buttons together.
            buttonsGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(RunRecurrenceVm.AreButtonsVisible)));
            buttonsGrid.Children.Add(addButton);
            buttonsGrid.Children.Add(completeButton);

            var recurrenceStack = new VerticalStackLayout { Spacing = 20 };
            recurrenceStack.Children.Add(runsStack);
            recurrenceStack.Children.Add(buttonsGrid);
            return recurrenceStack;
        }
    }
}
