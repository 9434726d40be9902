/*
 * Code-behind that only builds this content view's XAML-declared layout.
 */
using MireVel.ViewModels;

namespace MireVel.Views;

public partial class RunInnerCartageDetailsViewS : ContentView
{
    public RunInnerCartageDetailsViewS()
    {
        InitializeComponent();
    }
}
