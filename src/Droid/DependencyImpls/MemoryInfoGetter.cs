using Android.App;
using MireVel.Memory;
using System;
using Application = Android.App.Application;

namespace MireVel.Droid.DependencyImpls;

public class MemoryInfoGetter : Java.Lang.Object, IMemoryInfoGetter
{
    public MemoryInfo GetMemoryInfo()
    {
        // The Android values are in bytes. Dividing by 1048576 converts them to MiB, so 2147483648
        // becomes 2048.
        var am = (ActivityManager)Application.Context.GetSystemService(Android.Content.Context.ActivityService)!;
        var mi = new ActivityManager.MemoryInfo();
        am.GetMemoryInfo(mi);

        return new MemoryInfo
        {
            DeviceTotalMib = ((double)mi.TotalMem) / 1048576.0,
            DeviceAvailableMib = ((double)mi.AvailMem) / 1048576.0,
            DeviceLowThresholdMib = ((double)mi.Threshold) / 1048576.0
        };
    }
}
