using MireVel.ViewModels;
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    public CleaningDetailsPage(CleaningVm vm)
    {
        // Setting the binding context before InitializeComponent lets bindings resolve
        // immediately.
        BindingContext = vm;
        InitializeComponent();
    }
}
