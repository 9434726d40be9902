/*
 * Builds the details page for a run, which callers obtain only through Show, since the constructor
 * is private. Show lets the RunVm hook the new page before making it the binding context, and the
 * page's appearing and disappearing events are passed on to that view model. The Load methods
 * supply the inner section views in S and M variants. Some variants reuse a stored template, some
 * build a new template on each call, and some construct the view directly.
 */
using MireVel.ViewModels;
using MireVel.Views;
using Microsoft.Maui.Controls.Internals;

namespace MireVel.Pages;

public partial class RunDetailsPage : ContentPage
{
	private RunDetailsPage()
	{
		InitializeComponent();
	}

    public static RunDetailsPage Show(RunVm vm)
    {
		var page = new RunDetailsPage();
		// The view model sees the page before BindingContext is assigned, so its hook runs before
		// any binding on the page resolves against it.
		vm.OnDetailsBinding(page);
		page.BindingContext = vm;

		return page;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);

        // The cast assumes the context set in Show; any other BindingContext throws
        // InvalidCastException here and in OnDisappearing.
        await ((RunVm)BindingContext).OnDetailsAppearingAsync();
	}
	protected override void OnDisappearing()
	{
        ((RunVm)BindingContext).OnDetailsDisappearing();

        base.OnDisappearing();
    }

    // The factories InitializeComponent puts under the keys RunInnerVmTemplateSelector picks.
    private object LoadCartageDetailsTemplateS() => innerCartageDetailsTemplate.CreateContent();
    private object LoadCartageDetailsTemplateM() => InnerCartageDetailsTemplate.CreateContent();
    // There is no M view for service details, so M shows the S view.
    private object LoadServiceDetailsTemplateS() => InnerServiceDetailsTemplate.CreateContent();
    private object LoadServiceDetailsTemplateM() => InnerServiceDetailsTemplate.CreateContent();
    private object LoadStatusTemplateS() => CreateInnerStatusViewS();
    private object LoadStatusTemplateM() => CreateInnerStatusTemplate().CreateContent();
    private object LoadCartageDocketsTemplateS() => _innerCartageDocketsTemplate.CreateContent();
    private object LoadCartageDocketsTemplateM() => CreateInnerCartageDocketsTemplate().CreateContent();
    private object LoadCartageDocketsWeighingTemplateS() => new RunInnerCartageDocketsWeighingViewS();
    private object LoadCartageDocketsWeighingTemplateM() => RunInnerCartageDocketsWeighingTemplate.CreateContent();
    // Service runs have no dockets section.
    private object LoadEmptyTemplate() => new ContentView();

    /// <summary>
    /// One template instance is kept for the page's lifetime, unlike the M property below, which
    /// builds a new DataTemplate on every read.
    /// </summary>
    private readonly DataTemplate innerCartageDetailsTemplate = new DataTemplate(() => new RunInnerCartageDetailsViewS());

	private DataTemplate InnerCartageDetailsTemplate => new DataTemplate(() => new RunInnerCartageDetailsViewM());

    public DataTemplate InnerServiceDetailsTemplate { get; } =
        new DataTemplate(() => new RunInnerServiceDetailsViewS());

    private static object CreateInnerStatusViewS() {
        var statusView = new RunInnerStatusViewS();
        // The string paths name the same properties that the M template reaches through nameof on
        // RunInnerStatusVm, and they resolve against the inherited binding context.
        statusView.SetBinding(RunInnerStatusViewBase.NextStatusProperty, new Binding("NextStatus"));
        statusView.SetBinding(RunInnerStatusViewBase.SelectedStatusProperty, new Binding("CombinedStatusWithAutosave"));
        statusView.SetBinding(RunInnerStatusViewBase.StatusesSourceProperty, new Binding("CombinedStatuses"));
        return statusView;
    }

    private static DataTemplate CreateInnerStatusTemplate()
    {
        return new DataTemplate(() =>
        {
            var statusView = new RunInnerStatusViewM();
            statusView.SetBinding(RunInnerStatusViewBase.NextStatusProperty, new Binding(nameof(RunInnerStatusVm.NextStatus)));
            statusView.SetBinding(RunInnerStatusViewBase.SelectedStatusProperty, new Binding(nameof(RunInnerStatusVm.CombinedStatusWithAutosave)));
            statusView.SetBinding(RunInnerStatusViewBase.StatusesSourceProperty, new Binding(nameof(RunInnerStatusVm.CombinedStatuses)));
            return statusView;
        });
    }

    private static DataTemplate CreateInnerCartageDocketsTemplate()
    {
        return new DataTemplate(() =>
        {
            RunInnerCartageDocketsViewM docketsView = new RunInnerCartageDocketsViewM();
            // Each created dockets view gets its own NameScope, so names inside it are looked up
            // apart from the page's names.
            NameScope docketsNameScope = new NameScope();
            NameScope.SetNameScope(docketsView, docketsNameScope);
            return docketsView;
        });
    }

    /// <summary>
    /// A new template is built on every read, so LoadCartageDocketsWeighingTemplateM never reuses
    /// one.
    /// </summary>
    DataTemplate RunInnerCartageDocketsWeighingTemplate => new DataTemplate(() => new RunInnerCartageDocketsWeighingViewM());
}
