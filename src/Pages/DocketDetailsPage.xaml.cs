/*
 * Builds the docket details page and fills its two edit templates in code after the XAML loads.
 * Show creates the page and hands it to the view model before binding. Appearing and disappearing
 * events are passed on to that view model.
 */
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class DocketDetailsPage : ContentPage
{
    private DocketDetailsPage()
    {
        InitializeComponent();
        // The XAML declares both templates empty; their bodies are built in code.
        Resources["editTemplateS"] = new DataTemplate(CreateDocketTemplate);
        Resources["editTemplateM"] = new DataTemplate(new DocketFormTemplate().LoadDataTemplate);
    }

    public static DocketDetailsPage Show(DocketVm vm)
    {
        var page = new DocketDetailsPage();
        // This runs before BindingContext is set, so the view model gets the page before any
        // binding resolves against it.
        vm.OnDetailsBinding(page);
        page.BindingContext = vm;
        return page;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        ((DocketVm)BindingContext).OnDetailsAppearing();
    }

    protected override void OnDisappearing()
    {
        ((DocketVm)BindingContext).OnDetailsDisappearing();
        base.OnDisappearing();
    }

}
