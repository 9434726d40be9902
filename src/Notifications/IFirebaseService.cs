/*
 * Creates a notification channel and exposes a settable callback that receives a notification and
 * returns a bool.
 */
using System;
using MireVel.Models.Notifications;

namespace MireVel.Notifications {
	public interface IFirebaseService {
		void CreateChannel(int notificationId, string channelId, string channelName);
		Func<Notification, bool> NotificationReceived { get; set; }
	}
}
