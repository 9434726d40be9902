/*
 * Builds the inspection details page around a supplied view model for its bindings.
 */
using Microsoft.Maui.Controls;
using MireVel.ViewModels;

namespace MireVel.Pages
{
    public partial class InspectionDetailsPage : ContentPage
    {
        public InspectionDetailsPage(InspectionVm vm)
        {
            InitializeComponent();
            // Set after InitializeComponent, so bindings declared in the markup resolve against
            // vm.
            BindingContext = vm;
        }
    }
}
