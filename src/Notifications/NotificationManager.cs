/*
 * NotificationManager connects push notifications to the app. The constructor sends Firebase
 * deliveries into NotificationStore, Connect subscribes to the cluster-wide topic and fetches the
 * device token, and CreateChannel passes channel setup to the Firebase service when one is
 * present.
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace MireVel.Notifications;

public class NotificationManager
{
    private static readonly string AllRecipientsFormatStr = "ALL_{0}";

    public string NotificationToken { get; set; }
    public IFirebaseService _firebaseService;


    public NotificationManager()
    {
        _firebaseService = DependencyService.Get<IFirebaseService>();
        // The callback assignment below is the only statement under this if, so without a Firebase
        // service no deliveries are stored here.
        if (_firebaseService != null)

            _firebaseService.NotificationReceived = (Models.Notifications.Notification n) =>
            {
                ViewModels.NotificationStore.Instance.Add(n);
                return true;
            };
    }

    public async Task Connect()
    {
        var notificationService = DependencyService.Get<INotificationService>();

        if (notificationService is null)
        {
            Log.Warn("Notification Dependency Service is unable to be found, No notifications will be received until the user restarts the application");
            return;
        }

        // A cluster named "east" gives the topic "ALL_east", and the token is fetched only after
        // subscribing.
        notificationService.SubscribeToTopic(string.Format(AllRecipientsFormatStr, ViewModels.GlobalVm.Instance.ClusterName));
        NotificationToken = await notificationService.GetTokenAsync();
    }

    public void CreateChannel(int notificationId,string channelId, string channelName)
    {
        _firebaseService?.CreateChannel(notificationId,channelId, channelName);
    }
}
