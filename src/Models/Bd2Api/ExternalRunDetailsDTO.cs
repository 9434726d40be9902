/*
 * Plain data shapes for one run's details: the run record, its pickup, delivery and drop-off
 * stops, their contacts and addresses, bin counts, and two enums. They hold no logic. Every
 * reference-typed member is nullable, so readers must handle missing stops, addresses, contacts
 * and bin lists.
 */
using System;

namespace MireVel.Models.Bd2Api;

/// <summary>
/// The details of one current run, with its stops, as the fake current-work repository gives them.
/// </summary>
public class ExternalRunDetailsDTO
{
    public int RunId { get; set; }
    /// <summary>
    /// A value that is never assigned stays at DateTimeOffset.MinValue rather than null.
    /// </summary>
    public DateTimeOffset PickupPlannedAt { get; set; }
    public string? TruckConfiguration { get; set; }
    public string? CrewName { get; set; }
    public string? Title { get; set; }
    public string? CustomerName { get; set; }
    public StopDTO? Pickup { get; set; }
    public StopDTO? Delivery { get; set; }
    public StopDTO[]? DropOffs { get; set; }
    public NamedObject? Product { get; set; }
    public string? QuantityStr { get; set; }
    public string? DispatchUnitsDescription { get; set; }
    public decimal ProductAmount { get; set; }
    public decimal AverageUnitsPerCI { get; set; }
    /// <summary>
    /// The enum's default is its first member, so a run whose DispatchUnits is never set reads as
    /// Cartons.
    /// </summary>
    public DispatchUnits DispatchUnits { get; set; }
    public bool IsRigReady { get; set; }
    /// <summary>
    /// These counts are nullable, so an unset count stays distinct from a count of zero, unlike
    /// ProductDumpsCompleted and ProductBinCountRequested.
    /// </summary>
    public int? ProductBinCountStart { get; set; }
    public int ProductDumpsCompleted { get; set; }
    public int? ProductBinCountComplete { get; set; }
    public int ProductBinCountRequested { get; set; }
    public long? ProductBinRequestedTypeId { get; set; }
    public long? ProductBinTypeId { get; set; }
    /// <summary>
    /// Run-level bin counts; each stop carries its own list in StopDTO.BinsJson.
    /// </summary>
    public BinsCountEntryDTO[]? ProductBinsJson { get; set; }
    public int CommentCount { get; set; }
    public RunStatus? Status { get; set; }
    /// <summary>
    /// An unset value reads as Delivery, the first member.
    /// </summary>
    public ServiceType RequestedService { get; set; }
}

public class StopDTO
{
    public int StopId { get; set; }
    public Address? StopAddress { get; set; }
    public DateTimeOffset PlannedAt { get; set; }
    public string? Instructions { get; set; }
    public StopContact[]? Contacts { get; set; }
    public BinsCountEntryDTO[]? BinsJson { get; set; }
}

public class StopContact
{
    public string? Text { get; set; }
    public string? Text2 { get; set; }
    public string? Phone { get; set; }
    public bool IsCrud { get; set; }
}

public class Address
{
    public string? Name { get; set; }
    public string? Street { get; set; }
    public string? Line2 { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }
    public string? PostalCode { get; set; }
}

public class NamedObject
{
    public string? Name { get; set; }
}

public class BinsCountEntryDTO
{
    public string? Name { get; set; }
    public int BinTypeId { get; set; }
    public int BinCount { get; set; }
}

/// <summary>
/// Members take the implicit values 0, 1 and 2 in declaration order, so reordering them changes
/// what a stored number means.
/// </summary>
public enum DispatchUnits
{
    Cartons,
    Tonnes,
    Bins
}

public enum ServiceType
{
    Delivery,
    DeliveryManagement
}
