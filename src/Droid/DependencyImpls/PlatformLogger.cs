/*
 * Writes app log lines to Android logcat under one fixed tag, mapping the app's four log levels to
 * logcat priorities. Any other level is logged at Warn, after an Error line that names the unknown
 * level.
 */
using ALogger = Android.Util.Log;
using LogPriority = Android.Util.LogPriority;

namespace MireVel.Droid.DependencyImpls;

internal class PlatformLogger : IPlatformLogger
{
    private const string _Tag = "MireVel";

    public void Message(Log.Levels level, string s)
    {
        if (!TryGetPriority(level, out var priority))
        {
            priority = LogPriority.Warn;
            ALogger.WriteLine(LogPriority.Error, _Tag, $"Unknown log level '{level}', using '{priority}'");
        }

        ALogger.WriteLine(priority, _Tag, s);
    }

    private static bool TryGetPriority(Log.Levels level, out LogPriority priority)
    {
        switch (level)
        {
            case Log.Levels.Debug:
                priority = LogPriority.Debug;
                return true;
            case Log.Levels.Info:
                priority = LogPriority.Info;
                return true;
            case Log.Levels.Warn:
                priority = LogPriority.Warn;
                return true;
            case Log.Levels.Error:
                priority = LogPriority.Error;
                return true;
            default:
                // This Info value is never used, because Message replaces it with Warn when the
                // lookup fails.
                priority = LogPriority.Info;
                return false;
        }
    }
}
