namespace MireVel.Views;

public partial class RunInnerServiceDetailsViewS : ContentView
{
	/// <summary>
	/// Panel has no code of its own; content comes from bindings to RunInnerDetailsVm.
	/// </summary>
	public RunInnerServiceDetailsViewS()
	{
		InitializeComponent();
	}
}
