/*
 * A truck position entry: fleet number, address, nullable Lat and Lon, and an optional Generated
 * time.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class TruckMarker
    {
        public Guid Id { get; set; }
        public string FleetNo { get; set; }
        public string Address { get; set; }
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public DateTimeOffset? Generated { get; set; }
    }
}
