/*
 * Code-behind for a XAML content view whose constructor just builds the markup-defined layout.
 */
namespace MireVel.Views;

public partial class SubtitleView : ContentView
{
	public SubtitleView()
	{
		InitializeComponent();
	}
}
