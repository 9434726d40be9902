/*
 * The only flag ViewOrEditVmTemplateSelector reads to choose between edit and view templates.
 */
namespace MireVel.ViewModels {
	public interface IViewOrEditVm {
		public bool CanEdit { get; }
	}
}
