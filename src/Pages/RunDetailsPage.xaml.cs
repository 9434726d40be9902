using MireVel.Helpers;
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class RunDetailsPage : ContentPage
{
	/// <summary>
	/// Private so pages come only from Show, which always sets a RunVm as BindingContext for the
	/// casts below.
	/// </summary>
	private RunDetailsPage()
	{
		InitializeComponent();
	}

    public static RunDetailsPage Show(RunVm vm)
    {
		var namePage = new RunDetailsPage();
		vm.OnDetailsBinding(namePage);
		namePage.BindingContext = vm;

		return namePage;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);

        await ((RunVm)BindingContext).OnDetailsAppearingAsync();
	}
	protected override void OnDisappearing()
	{
        ((RunVm)BindingContext).OnDetailsDisappearing();

        base.OnDisappearing();
    }
}
