/*
 * Platform hook that receives a log message string together with its level.
 */
namespace MireVel {
	public interface IPlatformLogger {
		void Message(Log.Levels level, string s);
	}
}
