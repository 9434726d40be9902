/*
 * Reads the device's total memory, available memory and low-memory threshold from ActivityManager
 * and converts each from bytes to mebibytes.
 */
using Android.App;
using MireVel.Memory;
using System;
using Application = Android.App.Application;

namespace MireVel.Droid.DependencyImpls;

public class MemoryInfoGetter : Java.Lang.Object, IMemoryInfoGetter
{
    public MemoryInfo GetMemoryInfo()
    {
        var am = (ActivityManager)Application.Context.GetSystemService(Android.Content.Context.ActivityService)!;
        var mi = new ActivityManager.MemoryInfo();
        am.GetMemoryInfo(mi);

        return new MemoryInfo
        {
            DeviceTotalMib = mi.TotalMem / 1048576.0,
            DeviceAvailableMib = mi.AvailMem / 1048576.0,
            DeviceLowThresholdMib = mi.Threshold / 1048576.0
        };
    }
}
