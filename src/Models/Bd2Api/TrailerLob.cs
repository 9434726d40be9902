/*
 * A trailer entry per LobId with a fleet number and cleaning and inspection flags; ToString
 * returns FleetNo for display.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class TrailerLob
    {
        public Guid Id { get; set; }
        public Guid LobId { get; set; }
        public string FleetNo { get; set; }
        public bool RequiresClean { get; set; }
        public bool CanInspect { get; set; }

        public override string ToString()
        {
            return FleetNo;
        }
    }
}
