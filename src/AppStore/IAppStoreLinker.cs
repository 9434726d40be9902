/*
 * Lets shared code ask whether the install came from an app store, and open the store.
 */
namespace MireVel.AppStore {
	public interface IAppStoreLinker {
		bool IsFromAppStore();
		void GoToAppStore();
	}
}
