/*
 * Rules chosen by Run.GetStatusRegion for statuses from MinStatusOrder upward: bounds on docket
 * count, whether photos must be submitted, and a ForwardOnly flag.
 */
namespace MireVel.Models.Bd2Api
{
    public class RunStatusRegion
    {
        public int MinStatusOrder { get; set; }
        public int MinDocketCount { get; set; }
        public int MaxDocketCount { get; set; }
        public bool RequirePhotosSubmitted { get; set; }
        public bool ForwardOnly { get; set; }
    }
}
