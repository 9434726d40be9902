/*
 * When the RunGcOnPageAppearing setting is on, forces a full garbage collection as each page
 * appears and then logs device memory.
 */
namespace MireVel;

public class MemoryHelper
{
	public static void OnAppearing(ContentPage page)
	{
		if (AppSettings.Instance.RunGcOnPageAppearing)
		{
			Log.Info($"MemoryHelper.OnAppearing() running GC and logging memory info (page='{page.GetType()}')");
			GC.Collect();
			Log.LogMemoryInfo();
		}
	}
}
