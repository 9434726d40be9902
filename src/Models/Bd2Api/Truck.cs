/*
 * A truck with a fleet number, up to two optional trailers held as id and fleet-number pairs, and
 * an IsPump flag; ToString returns FleetNo, the same pattern TrailerLob uses.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class Truck
    {
        public Guid Id { get; set; }
        public string FleetNo { get; set; }

        public Guid? Trailer1Id { get; set; }
        public string Trailer1FleetNo { get; set; }
        public Guid? Trailer2Id { get; set; }
        public string Trailer2FleetNo { get; set; }
        public bool IsPump { get; set; }

        public override string ToString()
        {
            return FleetNo;
        }
    }
}
