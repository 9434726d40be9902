/*
 * Builds a cleaning details page whose four templates are filled in code, and passes the page's
 * appearing and disappearing events on to its view model.
 */
using Microsoft.Maui.Controls;
using MireVel.ViewModels;
using MireVel.Models;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    private CleaningDetailsPage()
    {
        InitializeComponent();
        // The XAML declares the four templates empty; their bodies are built in code.
        Resources["editTemplateS"] = new DataTemplate(CreateCleaningForm);
        Resources["editTemplateM"] = new DataTemplate(LoadEditTemplateM);
        Resources["viewTemplateS"] = CreateCleaningDetailsTemplate();
        Resources["viewTemplateM"] = new DataTemplate(LoadCleaningDetailsTemplate);
        SetBackButtonBehavior();
    }

    /// <summary>
    /// Pages come only from here, since the constructor is private; the view model sees the page
    /// before becoming its binding context, so its hook runs before any bindings resolve.
    /// </summary>
    public static CleaningDetailsPage Show(CleaningVm vm)
    {
        var page = new CleaningDetailsPage();
        vm.OnDetailsBinding(page);
        page.BindingContext = vm;
        return page;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        ((CleaningVm)BindingContext).OnDetailsAppearing();
    }

    /// <summary>
    /// The view model is told before the base handler runs, the reverse of OnAppearing, where it is
    /// told last.
    /// </summary>
    protected override void OnDisappearing()
    {
        ((CleaningVm)BindingContext).OnDetailsDisappearing();
        base.OnDisappearing();
    }
}
