/*
 * The full data set for a truck: lookup arrays of business lines, statuses, sub-statuses,
 * locations and trailers, lists of runs, dockets, cleanings and inspections, and truck markers.
 * Each collection starts empty rather than null, so a fresh instance can be enumerated without
 * null checks.
 */
using System.Collections.Generic;

namespace MireVel.Models.Bd2Api
{
    public class TruckData
    {
        public LineOfBusiness[] Lobs { get; set; } = System.Array.Empty<LineOfBusiness>();
        public RunStatus[] RunStatuses { get; set; } = System.Array.Empty<RunStatus>();
        public RunStatus[] RunSubStatuses { get; set; } = System.Array.Empty<RunStatus>();
        public Location[] Locations { get; set; } = System.Array.Empty<Location>();
        public TrailerLob[] TrailerLobs { get; set; } = System.Array.Empty<TrailerLob>();

        /// <summary>
        /// These four item kinds match the four updated and deleted pairs in TruckUpdateData; they
        /// are lists rather than arrays, so items can be added and removed in place.
        /// </summary>
        public List<Run> Runs { get; set; } = new List<Run>();
        public List<Docket> Dockets { get; set; } = new List<Docket>();
        public List<Cleaning> Cleanings { get; set; } = new List<Cleaning>();
        public List<Inspection> Inspections { get; set; } = new List<Inspection>();

        public TruckMarker[] TruckMarkers { get; set; } = System.Array.Empty<TruckMarker>();
    }
}
