/*
 * A change set for a truck. For runs, dockets, cleanings and inspections it holds the updated
 * items and the LobbedId keys of deleted ones, plus truck markers. Every array starts empty.
 */
using System.Linq;

namespace MireVel.Models.Bd2Api
{
    public class TruckUpdateData
    {
        public Run[] UpdatedRuns { get; set; } = System.Array.Empty<Run>();
        public LobbedId[] DeletedRunIds { get; set; } = System.Array.Empty<LobbedId>();

        public Docket[] UpdatedDockets { get; set; } = System.Array.Empty<Docket>();
        public LobbedId[] DeletedDocketIds { get; set; } = System.Array.Empty<LobbedId>();

        public Cleaning[] UpdatedCleanings { get; set; } = System.Array.Empty<Cleaning>();
        public LobbedId[] DeletedCleaningIds { get; set; } = System.Array.Empty<LobbedId>();

        public Inspection[] UpdatedInspections { get; set; } = System.Array.Empty<Inspection>();
        public LobbedId[] DeletedInspectionIds { get; set; } = System.Array.Empty<LobbedId>();

        public TruckMarker[] TruckMarkers { get; set; } = System.Array.Empty<TruckMarker>();

        /// <summary>
        /// True when any of the nine arrays has an element; a single deleted id is enough. A fresh
        /// instance gives false. No array may be null here, since Enumerable.Any throws on a null
        /// source.
        /// </summary>
        public bool Any()
        {
            return UpdatedRuns.Any() || DeletedRunIds.Any() ||
                UpdatedDockets.Any() || DeletedDocketIds.Any() ||
                UpdatedCleanings.Any() || DeletedCleaningIds.Any() ||
                UpdatedInspections.Any() || DeletedInspectionIds.Any() ||
                TruckMarkers.Any();
        }
    }
}
