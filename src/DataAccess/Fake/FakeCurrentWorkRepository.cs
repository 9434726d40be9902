/*
 * Serves the current-work screens from runs built in code rather than read from anywhere.
 * GetCurrentRuns yields the list of three runs, and GetExternalDetails yields the detail record
 * for one of those runs by its RunId. The two methods share no state, and each call builds new
 * objects. Every time is computed from DateTimeOffset.Now at the moment of the call, so repeated
 * calls return times that move with the clock. Run IDs 1, 2 and 3 appear in both methods, so a
 * caller can take a RunId from the list and pass it to GetExternalDetails; any other ID yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MireVel.DataAccess.Abstractions;
using MireVel.Models.Bd2Api;


namespace MireVel.DataAccess.Fake;

/// <summary>
/// Implements ICurrentWorkRepository with no fields, so one instance can be shared and no call
/// depends on an earlier one.
/// </summary>
public class FakeCurrentWorkRepository : MireVel.DataAccess.Abstractions.ICurrentWorkRepository
{
    /// <summary>
    /// Ignores cookieId, latitude and longitude: every call returns the same three runs, whatever
    /// the caller passes. The result is never null despite the nullable return type. The list is
    /// not ordered by pickup time: run 1 picks up now, run 3 in 45 minutes and run 2 in 55 minutes,
    /// so a caller that needs time order must sort it.
    /// </summary>
    public async Task<List<Models.Bd2Api.CurrentRun>?> GetCurrentRuns(int cookieId, double latitude, double longitude)
    {
        // Awaiting Task.Delay(100) means the returned task finishes about 100 ms after the call
        // rather than at once, so callers see a short wait before the list arrives.
        await Task.Delay(100);

        // Each run has a different status (EnRoute, Arrived, Assigned) and varies the fields a run
        // view reacts to. Run 3 sets IsCrewVisible to false and leaves CrewName null. Run 2 leaves
        // BinCountStart null while run 3 sets it to 0, and only run 1 has SpecialInstructions.
        // QuantityStr is left null on all three. In every FinalBinsJson the third entry sets no
        // BinCount, so it keeps that property's default.
        return new List<Models.Bd2Api.CurrentRun>()
        {
            new CurrentRun { RunId = 1, Status = RunStatus.EnRoute, PrimaryAddress = new Address {
                Street = "123 Willow Avenue", Line2 = "Unit 12D", City = "Athens", PostalCode = "4212", Province = "QC" },
                Pickup = DateTimeOffset.Now,
                TruckConfiguration = "Single Axle Truck",
                IsCrewVisible = true,
                CrewName = "Team Falcon",
                Title = "X-123 Uranus",
                Name = "John Doe (Northgate Grocers Warehouse)",
                Product = new NamedObject() { Name = "Granola" },
                ProductAmount = 500,
                QuantityType = DispatchUnits.Cartons,
                AverageUnitsPerCI = 2,
                IsRigReady = false,
                BinCountStart = 3,
                DumpsCompleted = 2,
                BinCountComplete = null,
                BinCountRequested = 0,
                FinalBinsJson = new BinsCountEntryDTO[]{
                    new BinsCountEntryDTO() { Name = "Gaylord", BinTypeId =7, BinCount = 2 },
                    new BinsCountEntryDTO() { Name = "Small Produce Box", BinTypeId =5, BinCount=1 },
                    new BinsCountEntryDTO() { Name = "2 Piece Tote", BinTypeId =1 },
                },
                CommentCount = 3,
                JobComment = "Customer has asked for us to call them when arriving on site, roughly 20 minutes away. Also Product must be stacked on a pallet. If no pallet provided, charge 1 pallet. If oversize or over 48inches, charge 2 pallets",
                SpecialInstructions = "Legacy UI"
            },
            new CurrentRun { RunId = 2, Status = RunStatus.Arrived, PrimaryAddress = new Address {
                Street = "123 Willow Avenue", Line2 = "Unit 12C", City = "Athens", PostalCode = "4212", Province = "QC" },
                Pickup = DateTimeOffset.Now.Add(TimeSpan.FromMinutes(55)),
                TruckConfiguration = "Just a Tru",
                IsCrewVisible = true,
                CrewName = "Team Falcon",
                Title = "X-123 Uranus",
                Name = "John Doe (Northgate Grocers Warehouse)",
                Product = new NamedObject() { Name = "Gold" },
                ProductAmount = 17.2m,
                QuantityType = DispatchUnits.Tonnes,
                AverageUnitsPerCI = 2,
                IsRigReady = false,
                BinCountStart = null,
                DumpsCompleted = 0,
                BinCountComplete = null,
                BinCountRequested = 0,
                FinalBinsJson = new BinsCountEntryDTO[]{
                    new BinsCountEntryDTO() { Name = "Gaylord", BinTypeId =7, BinCount = 2 },
                    new BinsCountEntryDTO() { Name = "Small Produce Box", BinTypeId =5, BinCount=1 },
                    new BinsCountEntryDTO() { Name = "2 Piece Tote", BinTypeId =1 },
                },
                CommentCount = 3,
                JobComment = "Customer has asked for us to call them when arriving on site, roughly 20 minutes away. Also Product must be stacked on a pallet. If no pallet provided, charge 1 pallet. If oversize or over 48inches, charge 2 pallets",
            },
             new CurrentRun { RunId = 3, Status = RunStatus.Assigned, PrimaryAddress = new Address {
                Street = "123 Willow Avenue", Line2 = "Unit 12", City = "Athens", PostalCode = "4212", Province = "QC" },
                Pickup = DateTimeOffset.Now.Add(TimeSpan.FromMinutes(45)),
                TruckConfiguration = "Single Axle Truck",
                IsCrewVisible = false,
                Title = "X-123 Uranus",
                Name = "Redbarn Tools Canada Ltd",
                Product = new NamedObject() { Name = "Plastic Axe Handles" },
                ProductAmount = 3,
                QuantityType = DispatchUnits.Bins,
                AverageUnitsPerCI = 2,
                IsRigReady = false,
                BinCountStart = 0,
                DumpsCompleted = 0,
                BinCountComplete = null,
                BinCountRequested = 0,
                FinalBinsJson = new BinsCountEntryDTO[]{
                    new BinsCountEntryDTO() { Name = "Gaylord", BinTypeId =7, BinCount = 2 },
                    new BinsCountEntryDTO() { Name = "Small Produce Box", BinTypeId =5, BinCount=1 },
                    new BinsCountEntryDTO() { Name = "2 Piece Tote", BinTypeId =1 },
                },
                CommentCount = 3,
            }
        };
    }

    /// <summary>
    /// Returns the detail record for runs 1 to 3 and null for any other ID, including zero and
    /// negatives. The method never awaits, so the returned task is already complete when the call
    /// returns, unlike GetCurrentRuns, which waits 100 ms.
    /// </summary>
    public async Task<ExternalRunDetailsDTO?> GetExternalDetails(int runId)
    {
        // Run 1 matches its list entry: same address, product, 500 Cartons, bin start of 3, two
        // dumps and EnRoute status. All its times lie in the past relative to the call. The pickup
        // stop is planned 45 minutes ago, PickupPlannedAt 35 minutes ago and the delivery 5
        // minutes ago, so a call at 10:00 yields 9:15, 9:25 and 9:55.
        if (runId == 1)
        {

            // Instructions is a verbatim string, so its line break is part of the value, while the
            // list entry's JobComment holds the same text on one line.
            return new ExternalRunDetailsDTO()
            {
                RunId = 1,
                PickupPlannedAt = DateTimeOffset.Now.AddMinutes(-35),
                TruckConfiguration = "Single Axle Truck",
                CrewName = "Team Falcon",
                Title = "X-123 Uranus",
                CustomerName = "John Doe (Northgate Grocers Warehouse)",
                Pickup = new StopDTO()
                {
                    StopAddress = new Address()
                    {
                        Street = "123 Willow Avenue",
                        Line2 = "Unit 12D",
                        City = "Athens",
                        Province = "QC",
                        PostalCode = "4212",
                        Name = "Supplier Inc",
                    },

                    PlannedAt = DateTimeOffset.Now.AddMinutes(-45),
                    Instructions = @"Customer has asked for us to call them when arriving on site, roughly 20 minutes away.
Also Product must be stacked on a pallet. If no pallet provided, charge 1 pallet. If oversize or over 48inches, charge 2 pallets",
                    Contacts = new[] {
                        new StopContact { Text = "John Doe @ X-123 Uranus", Phone = "262-123-9933 (em)"},
                        new StopContact { Text = "123 456 7788 (cell)", Phone = "123 456 7788", IsCrud = true },
                    },
                    StopId = 873,
                    BinsJson = Array.Empty<BinsCountEntryDTO>(),
                },
                Delivery = new StopDTO()
                {
                    StopAddress = new Address()
                    {
                        Street = "22 Den Scoop Ln",
                        Line2 = string.Empty,
                        City = "Ottawa",
                        Province = "ON",
                        PostalCode = "H2G 2K2",
                    },
                    PlannedAt = DateTimeOffset.Now.AddMinutes(-5),
                    Instructions = null,
                    Contacts = new[] {
                        new StopContact { Text2 = "Daisy", Text = "boss@supplier.example", Phone = "613-555-0101 item"},
                        new StopContact { Text2 = "Susie", Text = "crew@supplier.example", Phone = "613-555-0102 other"},
                    },
                    StopId = 874,
                    BinsJson = Array.Empty<BinsCountEntryDTO>(),
                },
                DropOffs = Array.Empty<StopDTO>(),
                Product = new NamedObject()
                {
                    Name = "Granola"
                },
                QuantityStr = "500 Cartons",
                DispatchUnitsDescription = "Cartons",
                ProductAmount = 500m,
                AverageUnitsPerCI = 2m,
                DispatchUnits = MireVel.Models.Bd2Api.DispatchUnits.Cartons,
                IsRigReady = false,
                ProductBinCountStart = 3,
                ProductDumpsCompleted = 2,
                ProductBinCountComplete = null,
                ProductBinCountRequested = 0,
                ProductBinRequestedTypeId = null,
                ProductBinTypeId = null,
                ProductBinsJson = new []{
                    new BinsCountEntryDTO() { Name="Gaylord", BinTypeId = 7, BinCount = 2 },
                    new BinsCountEntryDTO() { Name="Small Produce Box", BinTypeId = 5, BinCount = 1 },
                    new BinsCountEntryDTO() { Name="2 Piece Tote", BinTypeId = 1 },
                },
                CommentCount = 3,
                Status = RunStatus.EnRoute,
                RequestedService = ServiceType.DeliveryManagement,
            };
        }
        else if (runId == 2)
        {

            // Run 2 places every time in the future: the pickup stop at now plus 15 minutes,
            // PickupPlannedAt at plus 25 and the delivery at plus 40. TruckConfiguration and
            // CrewName are null here, while the list entry for run 2 carries both. The bin start
            // of 3 with two dumps also differs from that entry's null start and zero dumps.
            return new ExternalRunDetailsDTO()
            {
                RunId = 2,
                PickupPlannedAt = DateTimeOffset.Now.AddMinutes(25),
                TruckConfiguration = null,
                CrewName = null,
                Title = "X-123 Uranus",
                CustomerName = "John Doe (Northgate Grocers Warehouse)",
                Pickup = new StopDTO()
                {
                    StopAddress = new Address()
                    {
                        Street = "123 Willow Avenue",
                        Line2 = "Unit 12D",
                        City = "Athens",
                        Province = "QC",
                        PostalCode = "4212",
                        Name = "Supplier Inc",
                    },

                    PlannedAt = DateTimeOffset.Now.AddMinutes(15),
                    Instructions = @"Customer has asked for us to call them when arriving on site, roughly 20 minutes away.
Also Product must be stacked on a pallet. If no pallet provided, charge 1 pallet. If oversize or over 48inches, charge 2 pallets",
                    Contacts = new[] {
                        new StopContact { Text = "John Doe @ X-123 Uranus", Phone = "262-123-9933 (em)"},
                        new StopContact { Text = "123 456 7788 (cell)", Phone = "123 456 7788", IsCrud = true },
                    },
                    StopId = 14,
                    BinsJson = Array.Empty<BinsCountEntryDTO>(),
                },
                Delivery = new StopDTO()
                {
                    StopAddress = new Address()
                    {
                        Street = "21 Deluxe Ln",
                        Line2 = string.Empty,
                        City = "Ottawa",
                        Province = "ON",
                        PostalCode = "H2G 2K2",
                    },
                    PlannedAt = DateTimeOffset.Now.AddMinutes(40),
                    Instructions = null,
                    Contacts = new[] {
                        new StopContact { Text2 = "Daisy", Text = "boss@supplier.example", Phone = "613-555-0101 item"},
                        new StopContact { Text2 = "Susie", Text = "crew@supplier.example", Phone = "613-555-0102 other"},
                    },
                    StopId = 15,
                    BinsJson = Array.Empty<BinsCountEntryDTO>(),
                },
                DropOffs = Array.Empty<StopDTO>(),
                Product = new NamedObject()
                {
                    Name = "Gold"
                },
                QuantityStr = "17.2 Tonnes",
                DispatchUnitsDescription = "Tonnes",
                ProductAmount = 17.2m,
                AverageUnitsPerCI = 2m,
                DispatchUnits = MireVel.Models.Bd2Api.DispatchUnits.Tonnes,
                IsRigReady = false,
                ProductBinCountStart = 3,
                ProductDumpsCompleted = 2,
                ProductBinCountComplete = null,
                ProductBinCountRequested = 0,
                ProductBinRequestedTypeId = null,
                ProductBinTypeId = null,
                ProductBinsJson = new []{
                    new BinsCountEntryDTO() { Name="Gaylord", BinTypeId = 7, BinCount = 2 },
                    new BinsCountEntryDTO() { Name="Small Produce Box", BinTypeId = 5, BinCount = 1 },
                    new BinsCountEntryDTO() { Name="2 Piece Tote", BinTypeId = 1 },
                },
                CommentCount = 3,
                Status = RunStatus.Arrived,
                RequestedService = ServiceType.Delivery,
            };
        }
        else if (runId == 3)
        {
            // Run 3 is the sparsest record. It sets no Product, QuantityStr, amount, bin fields,
            // IsRigReady, CommentCount, Status or RequestedService, so those keep their defaults,
            // and its pickup stop has no StopId. Its delivery uses StopId 15, the same ID as run
            // 2's delivery. Times are the pickup stop at now plus 5 minutes, PickupPlannedAt at
            // plus 15 and the delivery at plus 1 hour 23 minutes, that is 83 minutes.
            return new ExternalRunDetailsDTO()
            {
                RunId = 3,
                PickupPlannedAt = DateTimeOffset.Now.AddMinutes(15),
                TruckConfiguration = "Plain 'ol Truck",
                CrewName = null,
                Title = "X-123 Uranus",
                CustomerName = "Redbarn Tools",
                Pickup = new StopDTO()
                {
                    StopAddress = new Address()
                    {
                        Street = "123 Willow Avenue",
                        Line2 = "Unit 12D",
                        City = "Athens",
                        Province = "QC",
                        PostalCode = "4212",
                        Name = "Sateless Corp",
                    },

                    PlannedAt = DateTimeOffset.Now.AddMinutes(5),
                    Instructions = null,
                    Contacts = new[] {
                        new StopContact { Text = "John Doe @ Sateless", Phone = "262-123-9933 (em)"},
                        new StopContact { Text = "123 456 7788 (cell)", Phone = "123 456 7788", IsCrud = true },
                    },
                    BinsJson = Array.Empty<BinsCountEntryDTO>(),
                },
                Delivery = new StopDTO()
                {
                    StopAddress = new Address()
                    {
                        Street = "21 Throb Bend",
                        Line2 = string.Empty,
                        City = "Ottawa",
                        Province = "ON",
                        PostalCode = "H2G 2K2",
                    },
                    PlannedAt = DateTimeOffset.Now.AddHours(1).AddMinutes(23),
                    Instructions = null,
                    Contacts = new[] {
                        new StopContact { Text2 = "Ginger Fizz", Text = "ginger@example.com", Phone = "613-555-0103 fax"},
                        new StopContact { Text2 = "Snick Knack", Text = "snick@example.com", Phone = "613-555-0104 cell"},
                    },
                    StopId = 15,
                    BinsJson = Array.Empty<BinsCountEntryDTO>(),
                },
                DropOffs = Array.Empty<StopDTO>(),
            };
        }

        // Reached for every runId other than 1, 2 or 3, so callers must handle a null result.
        return null;
    }
}
