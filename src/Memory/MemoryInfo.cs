/*
 * Device memory figures in mebibytes: the total, the amount now available and the low-memory
 * threshold.
 */
namespace MireVel.Memory
{
    public class MemoryInfo
    {
        public double DeviceTotalMib { get; set; }
        public double DeviceAvailableMib { get; set; }
        public double DeviceLowThresholdMib { get; set; }
    }
}
