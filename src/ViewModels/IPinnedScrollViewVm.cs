/*
 * Lets a view model hold a read-write ScrollY value.
 */
namespace MireVel.ViewModels {
	interface IPinnedScrollViewVm {
		double ScrollY { get; set; }
	}
}
