/*
 * A .NET MAUI content view whose constructor only builds the layout declared in its XAML.
 */
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;


namespace MireVel.Views;

public partial class RunInnerCartageDocketsViewS : ContentView
{
    public RunInnerCartageDocketsViewS()
    {
        // This must run first, so the controls declared in XAML exist before any code uses them.
        InitializeComponent();
    }
}
