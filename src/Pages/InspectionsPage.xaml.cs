/*
 * Page that builds its view model around itself, passes its appearing and disappearing events to
 * that view model, and leaves the back button to AppShell by page type name.
 */
namespace MireVel.Pages;

using ViewModels;

public partial class InspectionsPage
{
    public InspectionsPage()
    {
        this.InitializeComponent();
        this.BindingContext = new InspectionsVm(this);
    }

    public static InspectionsPage Show() => new();

    protected override void OnAppearing()
    {
        base.OnAppearing();

        MemoryHelper.OnAppearing(this);

        // Queued rather than called directly, so the view model's OnAppearing runs after this
        // method returns.
        App.BeginInvokeOnMainThread(
            () => ((InspectionsVm)this.BindingContext).OnAppearing());
    }

    protected override void OnDisappearing()
    {
        ((InspectionsVm)this.BindingContext).OnDisappearing();
        
        base.OnDisappearing();
    }

    /// <summary>
    /// Returning true tells the platform the back press was handled.
    /// </summary>
    protected override bool OnBackButtonPressed() =>
        AppShell.OnBackButtonPressed(this.GetType().Name);
}
