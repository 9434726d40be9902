/*
 * Diagnostics page that builds its DiagnosticsVm with itself as argument, then forwards appearing,
 * disappearing and timer ticks to it.
 */
using MireVel.DataTemplateSelectors;
using MireVel.Models;
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class DiagnosticsPage : GlobalVm.ITimerListener {
    DiagnosticsPage() {
        InitializeComponent();
        BindingContext = new DiagnosticsVm(this);
    }
	/// <summary>
	/// Each call returns a new page, since the constructor is private.
	/// </summary>
	public static DiagnosticsPage Show() {
		return new();
	}

	protected override void OnAppearing() {
		base.OnAppearing();
		MemoryHelper.OnAppearing(this);
		((DiagnosticsVm)BindingContext).OnDiagnosticsAppearing();
	}
	protected override void OnDisappearing() {
		((DiagnosticsVm)BindingContext).OnDiagnosticsDisappearing();
		base.OnDisappearing();
	}
    /// <summary>
    /// Ticks arriving through GlobalVm.ITimerListener go straight to the view model.
    /// </summary>
    public void OnTimer() {
        ((DiagnosticsVm)BindingContext).OnTimer();
    }
}
