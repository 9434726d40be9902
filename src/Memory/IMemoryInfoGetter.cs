/*
 * Platform hook that returns memory figures as a MemoryInfo value.
 */
namespace MireVel.Memory {
	public interface IMemoryInfoGetter {
		MemoryInfo GetMemoryInfo();
	}
}
