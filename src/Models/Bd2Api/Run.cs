/*
 * A run model exchanged with the API: truck and trailers, pickup and dropoff points and times,
 * status, docket rules and a set of JobOption fields. GetKey passes MireVelId, Id and LobId to
 * KeyHelper.Format, the same inputs LobbedId.GetKey uses, so LobbedId lists can be matched against
 * runs by key. AddStatusChange copies the current status fields into StatusChanges with the
 * current time. GetStatusRegion finds the StatusRegions entry that applies to a given status
 * Order, and SortComparison orders runs by Pickup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MireVel.ViewModels;

namespace MireVel.Models.Bd2Api
{
    public class Run : IUpdateable
    {
        public static class KnownJobTypeCodes
        {
            public const string Cartage = "CARTAGE";
            public const string Service = "SERVICE";
        }

        /// <summary>
        /// Created anew for each object, so two Run objects with the same key still produce
        /// different GetDebugId values.
        /// </summary>
        private readonly Guid _instanceId = Guid.NewGuid(); // For debugging only

        public string GetKey()
        {
            return KeyHelper.Format(MireVelId, Id, LobId);
        }

        /// <summary>
        /// Gives the key and the per-object GUID joined by ':', which tells apart copies of the
        /// same run.
        /// </summary>
        public string GetDebugId() // For debugging only
        {
            return $"{GetKey()}:{_instanceId}";
        }

        /// <summary>
        /// Nullable, so GetKey may pass a null MireVelId to KeyHelper.Format.
        /// </summary>
        public Guid? MireVelId { get; set; }
        public Guid Id { get; set; }
        public Guid LobId { get; set; }
        public DateTimeOffset? UpdatedOn { get; set; }
        public Guid TruckId { get; set; }
        public string TruckFleetNo { get; set; }
        public Guid? Trailer1Id { get; set; }
        public string Trailer1FleetNo { get; set; }
        public Guid? Trailer2Id { get; set; }
        public string Trailer2FleetNo { get; set; }
        public string JobTypeCode { get; set; }
        public bool IsVisible { get; set; }
        public string ReadOnlyMessage { get; set; }
        public string CrewName { get; set; }
        public string CustomerName { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset Pickup { get; set; }
        public string PickupName { get; set; }
        public string PickupAddress { get; set; }
        public double? PickupLat { get; set; }
        public double? PickupLon { get; set; }
        public double? PickupAccessLat { get; set; }
        public double? PickupAccessLon { get; set; }
        public string PickupNotes { get; set; }
        public DateTimeOffset? DropoffStart { get; set; }
        public DateTimeOffset Dropoff { get; set; }
        public string DropoffName { get; set; }
        public string DropoffAddress { get; set; }
        public double? DropoffLat { get; set; }
        public double? DropoffLon { get; set; }
        public double? DropoffAccessLat { get; set; }
        public double? DropoffAccessLon { get; set; }
        public string DropoffNotes { get; set; }
        public DateTimeOffset? End { get; set; }
        public DateTimeOffset? RecursUntil { get; set; }
        /// <summary>
        /// The four offsets in minutes are named after the consecutive gaps between Start, Pickup,
        /// DropoffStart, Dropoff and End; each is nullable.
        /// </summary>
        public int? RecurrenceStartToPickupMins { get; set; }
        public int? RecurrencePickupToDropoffStartMins { get; set; }
        public int? RecurrenceDropoffStartToDropoffMins { get; set; }
        public int? RecurrenceDropoffToEndMins { get; set; }
        public bool RecursCompleted { get; set; }
        public Guid? RecurrenceOf { get; set; }
        public string Notes { get; set; }
        public Guid? ProductId { get; set; }
        public Product[] Products { get; set; }
        public string StatusCode { get; set; }
        public string SubStatusCode { get; set; }
        public string StatusComment { get; set; }
        public List<RunStatusChange> StatusChanges { get; set; }
        public RunStatusRegion[] StatusRegions { get; set; }
        public double? DispatchQty { get; set; }
        public string DispatchUnitsCode { get; set; }
        public string DocketUnitsCode { get; set; }
        public int? DocketDecimals { get; set; }
        public bool AllowDocketPaperNo { get; set; }
        public bool DocketPaperNoAllowLetters { get; set; }
        public int? DocketPaperNoMaxLength { get; set; }
        public bool RequireDocketQty { get; set; }
        public bool AllowDocketKg { get; set; }
        public bool RequireDocketKg { get; set; }
        public bool AllowDocketCargoPhotos { get; set; }
        public bool RequireDocketCargoPhotos { get; set; }
        public bool AllowDocketPaperPhoto { get; set; }
        public bool RequireDocketPaperPhoto { get; set; }
        public bool PhotosSubmitted { get; set; }
        /// <summary>
        /// Each JobOption field group has an Id or a value plus Required and Visible flags. The
        /// CMPT, SET and SRC_TEMP_C groups also have a numeric step, and EU_ELIG has only a value
        /// and a Visible flag.
        /// </summary>
        public Guid? JoId_GRADE { get; set; }
        public bool IsJoRequired_GRADE { get; set; }
        public bool IsJoVisible_GRADE { get; set; }
        public Guid? JoId_SPECIES { get; set; }
        public bool IsJoRequired_SPECIES { get; set; }
        public bool IsJoVisible_SPECIES { get; set; }
        public Guid? JoId_LENGTH { get; set; }
        public bool IsJoRequired_LENGTH { get; set; }
        public bool IsJoVisible_LENGTH { get; set; }
        public string JoValue_CMPT { get; set; }
        public double? JoValueStep_CMPT { get; set; }
        public bool IsJoRequired_CMPT { get; set; }
        public bool IsJoVisible_CMPT { get; set; }
        public string JoValue_SET { get; set; }
        public double? JoValueStep_SET { get; set; }
        public bool IsJoRequired_SET { get; set; }
        public bool IsJoVisible_SET { get; set; }
        public string JoValue_SRC_TEMP_C { get; set; }
        public double? JoValueStep_SRC_TEMP_C { get; set; }
        public bool IsJoRequired_SRC_TEMP_C { get; set; }
        public bool IsJoVisible_SRC_TEMP_C { get; set; }
        public string JoValue_EU_ELIG { get; set; }
        public bool IsJoVisible_EU_ELIG { get; set; }
        public JobOption[] JobOptions { get; set; }
        public CleaningMatrixCell[] CleaningMatrixCells { get; set; }
        public RemoteActions? PendingRemoteAction { get; set; }

        /// <summary>
        /// Sorts ascending by Pickup, with DateTimeOffset comparing instants across offsets. Runs
        /// with equal pickup times compare equal, and List.Sort is unstable, so their relative
        /// order is not kept.
        /// </summary>
        public static Comparison<Run> SortComparison { get; } = (a, b) => a.Pickup.CompareTo(b.Pickup);

        public void AddStatusChange()
        {
            // StatusChanges may be null; it is created on first use, so callers need not set it
            // up.
            if (StatusChanges == null) StatusChanges = new List<RunStatusChange>();
            // Records the status already on this Run, so set StatusCode, SubStatusCode and
            // StatusComment before calling. The comment is trimmed and passed to _string.DyToNull,
            // and a null StatusComment stays null.
            StatusChanges.Add(new RunStatusChange
            {
                Effective = DateTimeOffset.Now,
                StatusCode = StatusCode,
                SubStatusCode = SubStatusCode,
                Comment = StatusComment == null ? null : _string.DyToNull(StatusComment.Trim())
            });
        }

        public RunStatusRegion GetStatusRegion(RunStatus status)
        {
            // Takes the last region whose MinStatusOrder is at or below the status Order, which
            // gives the nearest lower bound only when StatusRegions is in ascending
            // MinStatusOrder. Example: with regions at 100, 500 and 700, Order 600 gives the 500
            // region and Order 50 gives null. A null status turns every comparison false, so the
            // result is null. StatusRegions must not be null, because LastOrDefault throws on a
            // null source.
            return StatusRegions.LastOrDefault(a => a.MinStatusOrder <= status?.Order);
        }
    }
}
