/*
 * View model contract that exposes an edit command for stack item views.
 */
using System.Windows.Input;

namespace MireVel.ViewModels {
	interface IStackItemViewVm {
		ICommand EditCommand { get; }
	}
}
