/*
 * Exposes an IUpdateable item along with methods to schedule an upsert or a delete.
 */
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels {
	public interface IUpdateableVm {
		IUpdateable Item { get; }
		void ScheduleUpsert();
		void ScheduleDelete();
	}
}
