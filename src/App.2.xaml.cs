using MireVel.ViewModels;
using Microsoft.Maui.Controls;

namespace MireVel
{
	public partial class App: Application
	{
		public App()
		{
			// The data store is initialised and migrated first so that nothing started later finds
			// the file store still in its old format.
			DataStore.InitAndMigrateFileStoreFormat();
			MauiExceptions.Enable();
			AndroidCrashes.Init();
			FirebaseCrashes.Init();

			InitializeComponent();

			// Dispatched so that OnAppConstructed runs after the constructor has returned, not
			// during it.
			Dispatcher.Dispatch(() => GlobalVm.Instance.OnAppConstructed());
		}

		protected override Window CreateWindow(IActivationState activationState)
		{
			return new Window(new MainPage());
		}
	}
}
