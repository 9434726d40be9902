/*
 * Record contract with a Guid Id, a read-only LobId, an optional update time and an optional
 * pending upsert or delete.
 */
using System;

namespace MireVel.Models.Bd2Api {
	public enum RemoteActions {
		Upsert,
		Delete
	}

	public interface IUpdateable {
		string GetKey();
		string GetDebugId();
		Guid Id { get; set; }
		Guid LobId { get; }
		DateTimeOffset? UpdatedOn { get; set; }
		RemoteActions? PendingRemoteAction { get; set; }
	}
}
