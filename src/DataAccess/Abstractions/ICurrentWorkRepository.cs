/*
 * Abstracts loading the current runs near a location and one run's external details; either call
 * may return null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MireVel.Models.Bd2Api;

namespace MireVel.DataAccess.Abstractions;

public interface ICurrentWorkRepository
{
    Task<List<CurrentRun>?> GetCurrentRuns(int cookieId, double latitude, double longitude);

    Task<ExternalRunDetailsDTO?> GetExternalDetails(int runId);
}
