/*
 * Code-behind for a XAML content view that only loads its markup.
 */
namespace MireVel.Views;

public partial class RunInnerCartageDocketsWeighingViewM : ContentView
{
    public RunInnerCartageDocketsWeighingViewM()
    {
        InitializeComponent();
    }
}
