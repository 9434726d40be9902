// Stand-in for the Android host (see README): the Java/JNI runtime types the app names, its log,
// and the base of the generated resource ids.
namespace Java.Lang
{
    public class Object { }

    /// <summary>A Java string handed back to .NET code.</summary>
    public sealed class String : Object
    {
        readonly string _value;
        public String(string value) => _value = value;
        public override string ToString() => _value;
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception) => Exception = exception;
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised for an exception that escapes the main loop, before the app dies.</summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static bool Raise(Exception e)
        {
            var args = new RaiseThrowableEventArgs(e);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }
    }
}

namespace Android.Util
{
    public enum LogPriority { Verbose = 2, Debug, Info, Warn, Error, Assert }

    /// <summary>The device log (logcat) is standard error here.</summary>
    public static class Log
    {
        public static int WriteLine(LogPriority priority, string tag, string msg)
        {
            Console.Error.WriteLine($"{priority.ToString()[0]}/{tag}: {msg}");
            return msg.Length;
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public abstract class ResourceConstant { }
}
