/*
 * Holds one run as shown in the current-work list: status, primary address, pickup time, truck and
 * crew, product with amount and dispatch unit, bin and dump counters, and comment text.
 */
using System;

namespace MireVel.Models.Bd2Api;

public class CurrentRun
{
    public int RunId { get; set; }

    public RunStatus? Status { get; set; }

    public Address? PrimaryAddress { get; set; }

    public DateTimeOffset? Pickup { get; set; }

    public string? TruckConfiguration { get; set; }

    public bool IsCrewVisible { get; set; }

    public string? CrewName { get; set; }

    public string? Title { get; set; }

    public string? Name { get; set; }

    public NamedObject? Product { get; set; }

    public decimal ProductAmount { get; set; }

    public string? QuantityStr { get; set; }

    public DispatchUnits QuantityType { get; set; }

    public decimal AverageUnitsPerCI { get; set; }

    public bool IsRigReady { get; set; }
    /// <summary>
    /// Null and zero mean different things here: GetCurrentRuns leaves it null for one run and sets
    /// 0 for another.
    /// </summary>
    public int? BinCountStart { get; set; }

    public int DumpsCompleted { get; set; }

    public int? BinCountComplete { get; set; }

    public long? BinRequestedTypeId { get; set; }

    public int BinCountRequested { get; set; }

    public BinsCountEntryDTO[]? FinalBinsJson { get; set; }

    public int CommentCount { get; set; }

    public string? JobComment { get; set; }
    public string? SpecialInstructions { get; set; }
}
