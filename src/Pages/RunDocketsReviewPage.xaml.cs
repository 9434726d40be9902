/*
 * Builds the review page only through Show, which hands the page to the view model and then makes
 * that model the BindingContext; appearing and disappearing events are passed on to it.
 */
namespace MireVel.Pages;

using ViewModels;
using Views;

public partial class RunDocketsReviewPage : ContentPage {
	private RunDocketsReviewPage() {
        InitializeComponent();
	}

    public static RunDocketsReviewPage Show(RunInnerDocketsVm vm) {
		var page = new RunDocketsReviewPage();
        // This hook runs before BindingContext is assigned, so the page has no context yet at this
        // point.
        vm.OnRunDocketsReviewBinding(page);
		page.BindingContext = vm;
		return page;
	}

	protected override void OnAppearing() {
		base.OnAppearing();
		MemoryHelper.OnAppearing(this);
		((RunInnerDocketsVm) BindingContext).OnRunDocketsReviewAppearing();
	}

    protected override void OnDisappearing() {
        ((RunInnerDocketsVm) BindingContext).OnRunDocketsReviewDisappearing();
        base.OnDisappearing();
    }
}
