/*
 * Code-behind for a XAML content view whose constructor only builds its layout.
 */
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;
namespace MireVel.Views;

public partial class RunInnerCartageDocketsViewM : ContentView
{
	public RunInnerCartageDocketsViewM()
	{
		// Builds the XAML-declared elements, which don't exist before this call.
		InitializeComponent();
	}
}
