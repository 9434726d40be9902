using MireVel.Helpers;
using MireVel.ViewModels;
using CommunityToolkit.Maui.Views;
using ZXing.Net.Maui;

namespace MireVel.Pages;

public partial class DocketDetailsPage : ContentPage
{
    public DocketDetailsPage()
	{
		// Builds the XAML tree, HeaderLayout included, before anything on the page can touch it.
		InitializeComponent();
	}
    /// <summary>
    /// The header keeps its own DocketVm, so this copies the page's read-only flag, job-order
    /// settings for both stages and the delete, cancel and save actions across each time the page
    /// appears. It is a one-off copy: later changes on the page's model reach the header only on
    /// the next appearance. Both binding contexts must be DocketVm, or the null cast result throws
    /// here.
    /// </summary>
    void DocketDetailsPage_Appearing(object sender, EventArgs e)
    {
        (HeaderLayout.BindingContext as DocketVm).IsReadOnly = (BindingContext as DocketVm).IsReadOnly;
        (HeaderLayout.BindingContext as DocketVm).IsJoRequired_CMPT = (BindingContext as DocketVm).IsJoRequired_CMPT;
        (HeaderLayout.BindingContext as DocketVm).IsJoVisible_CMPT = (BindingContext as DocketVm).IsJoVisible_CMPT;
        (HeaderLayout.BindingContext as DocketVm).JoStep_CMPT = (BindingContext as DocketVm).JoStep_CMPT;
        (HeaderLayout.BindingContext as DocketVm).Jo_CMPT = (BindingContext as DocketVm).Jo_CMPT;

        (HeaderLayout.BindingContext as DocketVm).IsReadOnly = (BindingContext as DocketVm).IsReadOnly;
        (HeaderLayout.BindingContext as DocketVm).IsJoRequired_SET = (BindingContext as DocketVm).IsJoRequired_SET;
        (HeaderLayout.BindingContext as DocketVm).IsJoVisible_SET = (BindingContext as DocketVm).IsJoVisible_SET;
        (HeaderLayout.BindingContext as DocketVm).JoStep_SET = (BindingContext as DocketVm).JoStep_SET;
        (HeaderLayout.BindingContext as DocketVm).Jo_SET = (BindingContext as DocketVm).Jo_SET;

        (HeaderLayout.BindingContext as DocketVm).DeleteCommand = (BindingContext as DocketVm).DeleteCommand;
        (HeaderLayout.BindingContext as DocketVm).CanDelete = (BindingContext as DocketVm).CanDelete;

        (HeaderLayout.BindingContext as DocketVm).CancelCommand = (BindingContext as DocketVm).CancelCommand;
        (HeaderLayout.BindingContext as DocketVm).BeginSaveCommand = (BindingContext as DocketVm).BeginSaveCommand;
    }
}
