/*
 * Page that forwards its appearing and disappearing events to the BarcodeVm it is bound to, and
 * also notifies MemoryHelper when it appears.
 */
namespace MireVel.Pages;

public partial class BarcodePage : ContentPage
{
	public BarcodePage()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The lifecycle overrides cast BindingContext to BarcodeVm, so the page should be created
	/// through this method.
	/// </summary>
	public static BarcodePage Show(ViewModels.BarcodeVm vm) => new BarcodePage {BindingContext = vm};

	protected override void OnAppearing()
	{
		base.OnAppearing();
		MemoryHelper.OnAppearing(this);
		((ViewModels.BarcodeVm)BindingContext).OnAppearing();
	}


	protected override void OnDisappearing()
	{
		((ViewModels.BarcodeVm)BindingContext).OnDisappearing();
		base.OnDisappearing();
	}
}
