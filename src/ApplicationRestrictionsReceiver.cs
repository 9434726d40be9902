/*
 * Forwards restriction-change broadcasts to the MainActivity it was last registered with. Register
 * stores the activity and registers this receiver on it. Unregister undoes both, and OnReceive
 * does nothing while no activity is stored.
 */
using Android.App;
using Android.Content;

namespace MireVel;

[BroadcastReceiver(Exported = true)]
[IntentFilter(new string[] { Intent.ActionApplicationRestrictionsChanged })]
public class ApplicationRestrictionsReceiver : BroadcastReceiver
{
	public override void OnReceive(Context context, Intent intent)
	{
		Log.Info($"ApplicationRestrictionsReceiver.OnReceive() Action='{intent.Action}'");
		if (intent.Action == Intent.ActionApplicationRestrictionsChanged)
		{
			_mainActivity?.OnActionApplicationRestrictionsChanged();
		}
	}

	public void Register(MainActivity mainActivity)
	{
		Log.Info($"ApplicationRestrictionsReceiver.Register() mainActivity={mainActivity}");
		_mainActivity = mainActivity;

		_mainActivity?.RegisterReceiver(this, _intentFilter);
	}

	public void Unregister()
	{
		Log.Info($"ApplicationRestrictionsReceiver.Unregister() mainActivity={_mainActivity}");
		// Calling this twice is harmless because the stored activity is cleared after the first
		// call.
		_mainActivity?.UnregisterReceiver(this);
		_mainActivity = null;
	}

	readonly IntentFilter _intentFilter = new IntentFilter(Intent.ActionApplicationRestrictionsChanged);
	MainActivity? _mainActivity;
}
