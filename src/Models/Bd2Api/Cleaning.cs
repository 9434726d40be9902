/*
 * Cleaning records one wash of a truck and its trailers at a location, with a lookup name beside
 * each ID and optional chemical, temperature, titration, bay and per-trailer issue codes. GetKey
 * builds the record's key from MireVelId, Id and LobId through KeyHelper.Format, and GetDebugId
 * adds a per-instance GUID to that key. Static tables list the titration values and trailer issue
 * codes on offer, and SortComparison orders records newest first.
 */
using System;

namespace MireVel.Models.Bd2Api;

public class Cleaning : IUpdateable
{
    public static class KnownTrailerIssueCodes
    {
        public const string TankCracked = "TANK_CRACK";
        public const string SealPerished = "SEAL_PRSHD";
        public const string ValveLeak = "VALVE_LEAK";
        public const string ForeignMatter = "FRGN_MTTR";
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
    public Guid LocationId { get; set; }

    public string LocationName { get; set; }
    public string TypeCode { get; set; }
    public DateTimeOffset Performed { get; set; }
    public string ChemicalCode { get; set; }
    public int? TemperatureC { get; set; }
    public double? Titration { get; set; }
    public string Bay { get; set; }
    public string Trailer1IssueCode { get; set; }
    public string Trailer2IssueCode { get; set; }
    public RemoteActions? PendingRemoteAction { get; set; }
    public string GetKey()
    {
        return KeyHelper.Format(MireVelId, Id, LobId);
    }

    /// <summary>
    /// A new GUID is made for every object, so two copies carrying the same key still get different
    /// debug IDs.
    /// </summary>
    private readonly Guid _instanceId = Guid.NewGuid();
    public string GetDebugId() => $"{GetKey()}:{_instanceId}";

    /// <summary>
    /// Titration choices run from 0.1 to 0.9 in steps of 0.1.
    /// </summary>
    public static readonly double[] KnownTitrations = [
        0.1,
        0.2,
        0.3,
        0.4,
        0.5,
        0.6,
        0.7,
        0.8,
        0.9];

    public static readonly NamedCode[] KnownTrailerIssues = [
        new NamedCode(KnownTrailerIssueCodes.TankCracked, "Tank Cracked"),
        new NamedCode(KnownTrailerIssueCodes.SealPerished, "Seal Perished"),
        new NamedCode(KnownTrailerIssueCodes.ValveLeak, "Valve Leak"),
        new NamedCode(KnownTrailerIssueCodes.ForeignMatter, "Foreign Matter"),
        ];

    /// <summary>
    /// Negating CompareTo reverses the order, so a cleaning performed at 10:00 sorts ahead of one
    /// performed at 09:00.
    /// </summary>
    public static Comparison<Cleaning> SortComparison { get; } = (a, b) => -a.Performed.CompareTo(b.Performed);
}
