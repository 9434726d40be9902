/*
 * Inspection records one filter inspection, filter change or filter-not-required entry for a truck
 * and its trailers, with a lookup name beside each ID. It uses the same key scheme as Cleaning:
 * GetKey formats MireVelId, Id and LobId through KeyHelper.Format, and GetDebugId appends a
 * per-instance GUID. KnownTypes pairs each type code with a display name, and SortComparison puts
 * the latest Performed first.
 */
using System;

namespace MireVel.Models.Bd2Api;

public class Inspection : IUpdateable
{
    public static class KnownTypeCodes
    {
        public const string FilterChange= "FILTER_CHANGE";
        public const string FilterInspection = "FILTER_INSPECTION";
        public const string FilterNotRequired = "FILTER_NOT_REQD";
    }

    public Guid? MireVelId { get; set; }
    public Guid Id { get; set; }
    public Guid LobId { get; set; }
    public string LobName { get; set; }
    public DateTimeOffset? UpdatedOn { get; set; }
    public Guid TruckId { get; set; }
    public string TruckFleetNo { get; set; }
    public Guid Trailer1Id { get; set; }
    public string Trailer1FleetNo { get; set; }
    public Guid? Trailer2Id { get; set; }
    public string Trailer2FleetNo { get; set; }
    public Guid? DriverId { get; set; }
    public string DriverName { get; set; }
    /// <summary>
    /// Unlike in Cleaning, the location is optional here, so LocationId may be null.
    /// </summary>
    public Guid? LocationId { get; set; }
    public string LocationName { get; set; }
    public string TypeCode { get; set; }
    public DateTimeOffset Performed { get; set; }
    public RemoteActions? PendingRemoteAction { get; set; }

    public string GetKey()
    {
        return KeyHelper.Format(MireVelId, Id, LobId);
    }
    private readonly Guid _instanceId = Guid.NewGuid();
    public string GetDebugId() => $"{GetKey()}:{_instanceId}";

    public static readonly NamedCode[] KnownTypes = [
        new NamedCode(KnownTypeCodes.FilterChange, "Filter Change"),
        new NamedCode(KnownTypeCodes.FilterInspection, "Filter Inspection"),
        new NamedCode(KnownTypeCodes.FilterNotRequired, "Filter Not Required"),
        ];

    /// <summary>
    /// The comparison is negated, so an inspection on the 2nd sorts ahead of one on the 1st.
    /// </summary>
    public static Comparison<Inspection> SortComparison { get; } = (a, b) => -a.Performed.CompareTo(b.Performed);
}
