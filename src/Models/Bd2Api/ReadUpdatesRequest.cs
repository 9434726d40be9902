/*
 * A request carrying a LastUpdatedOn time and the LobbedId keys of the items already held.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class ReadUpdatesRequest
    {
        public DateTimeOffset LastUpdatedOn { get; set; }
        public LobbedId[] KnownItemIds { get; set; }
    }
}
