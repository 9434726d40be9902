/*
 * Sends locally changed items to the service one at a time, in a fixed order: inspections,
 * cleanings, preliminary copies of new runs, dockets, then all runs. Each update is awaited before
 * the next, so an exception stops the rest and leaves later items unsent. A new run, one with an
 * empty Id, is sent first as a NotStarted copy with its status details cleared, then again as it
 * is in the final runs pass.
 */
using MireVel.Models.Bd2Api;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MireVel.Services.Bd2Api;

public static class ServiceExtensions
{
    public static async Task DyPerformUpdatesAsync(this IService service, IEnumerable<Run> runs, IEnumerable<Docket> dockets, IEnumerable<Cleaning> cleanings, IEnumerable<Inspection> inspections)
    {
        // Any and Count enumerate each sequence again, on top of the foreach, so a lazy sequence
        // is evaluated several times.
        if (inspections.Any())
        {
            Log.Info($"ServiceExtensions.DyPerformUpdatesAsync() updating {inspections.Count()} inspection(s)");

            foreach (var inspection in inspections)
            {
                Log.Debug($"DyPerformUpdatesAsync() updating {inspection} Item='{inspection.GetDebugId()}', Id='{inspection.Id}', PendingRemoteAction={inspection.PendingRemoteAction}");
                await service.UpdateAsync(inspection, UpdateOptions.NONE);
            }
        }

        if (cleanings.Any())
        {
            Log.Info($"ServiceExtensions.DyPerformUpdatesAsync() updating {cleanings.Count()} cleaning(s)");

            foreach (var cleaning in cleanings)
            {
                Log.Debug($"DyPerformUpdatesAsync() updating {cleaning} Item='{cleaning.GetDebugId()}', Id='{cleaning.Id}', PendingRemoteAction={cleaning.PendingRemoteAction}");
                await service.UpdateAsync(cleaning, UpdateOptions.NONE);
            }
        }

        // An empty Id marks a run not yet known to the service. ToArray fixes this set before any
        // update is awaited.
        var newRuns = runs.Where(run => run.Id == Guid.Empty).ToArray();

        if (newRuns.Any())
        {
            Log.Info($"ServiceExtensions.DyPerformUpdatesAsync() adding {newRuns.Count()} new run(s)");

            foreach (var newRun in newRuns)
            {
                // The JSON round trip makes a separate copy, so clearing its status fields leaves
                // the caller's run untouched.
                var preliminaryRun = JsonConvert.DeserializeObject<Run>(JsonConvert.SerializeObject(newRun))!;

                // The preliminary copy carries no sub-status, comment or status history.
                preliminaryRun.StatusCode = RunStatus.KnownCodes.NotStarted;
                preliminaryRun.SubStatusCode = null;
                preliminaryRun.StatusComment = null;
                preliminaryRun.StatusChanges = null;

                Log.Debug($"DyPerformUpdatesAsync() adding new {preliminaryRun} Item='{preliminaryRun.GetDebugId()}', Id='{preliminaryRun.Id}', PendingRemoteAction={preliminaryRun.PendingRemoteAction}");
                await service.UpdateAsync(preliminaryRun, UpdateOptions.PRELIMINARY);
            }
        }

        if (dockets.Any())
        {
            Log.Info($"ServiceExtensions.DyPerformUpdatesAsync() updating {dockets.Count()} docket(s)");

            foreach (var docket in dockets)
            {
                Log.Debug($"DyPerformUpdatesAsync() updating {docket} Item='{docket.GetDebugId()}', Id='{docket.Id}', PendingRemoteAction={docket.PendingRemoteAction}");
                await service.UpdateAsync(docket, UpdateOptions.NONE);
            }
        }

        // This pass includes the new runs again, now with their real status and history.
        if (runs.Any())
        {
            Log.Info($"ServiceExtensions.DyPerformUpdatesAsync() updating {runs.Count()} run(s)");

            foreach (var run in runs)
            {
                Log.Debug($"DyPerformUpdatesAsync() updating {run} Item='{run.GetDebugId()}', Id='{run.Id}', PendingRemoteAction={run.PendingRemoteAction}");
                await service.UpdateAsync(run, UpdateOptions.NONE);
            }
        }
    }
}
