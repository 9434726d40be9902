/*
 * Code-behind for a content view that only loads its XAML markup.
 */
using MireVel.ViewModels;

namespace MireVel.Views;

public partial class RunInnerCartageDocketsWeighingViewS : ContentView
{
    public RunInnerCartageDocketsWeighingViewS()
    {
        InitializeComponent();
    }
}
