/*
 * Base for the panels of a run's details page: each keeps its owning RunVm and a Run whose change
 * calls InitFromModel, and the default navigation hook lets Shell navigation proceed.
 */
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels
{
	public abstract class RunInnerVmBase : VmBase
	{
		private Run _run;

		public abstract void InitFromModel();

		public RunVm RunVm { get; }

		public Run Run
		{
			get => _run;
			set => SetProperty(ref _run, value, InitFromModel);
		}

		public RunInnerVmBase(RunVm runVm)
		{
			RunVm = runVm;
			// In RunVm the panels are built before its Run is assigned, so this first read can be
			// null; RunVm.InitFromModel hands each panel the Run afterwards.
			Run = RunVm.Run;
		}

		public virtual void OnRunDetailsAppearing()
		{
		}

		public virtual void OnRunDetailsDisappearing()
		{
		}

		public virtual Task<bool> OnShellNavigatingAsync()
		{
			return Task.FromResult(true);
		}
	}
}
