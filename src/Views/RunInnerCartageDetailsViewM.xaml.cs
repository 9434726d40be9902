/*
 * Code-behind whose constructor only builds the view's XAML-declared layout.
 */
using MireVel.ViewModels;

namespace MireVel.Views;

public partial class RunInnerCartageDetailsViewM : ContentView
{
    public RunInnerCartageDetailsViewM()
    {
        // Without this call the controls declared in XAML are never created.
        InitializeComponent();
    }
}
