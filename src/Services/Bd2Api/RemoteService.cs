/*
 * Client for a JSON HTTP API that logs a user in, runs password reset and change flows, reads
 * truck data, and pushes local item changes. A session (profile plus Set-Cookie values) lives in a
 * shared provider; login stores it, several calls clear it, and the data and user calls throw
 * InvalidOperationException when it is absent. The base URL is built from settings by tenant and
 * cluster alias during login or a reset step, so one of those must run before any call that relies
 * on it. Upsert and delete results go back to callers through the On…Complete callbacks rather
 * than return values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MireVel.Models;
using MireVel.Models.Bd2Api;
using MireVel.Models.ServiceResults;
using Newtonsoft.Json;
using Login = MireVel.Models.Bd2Api.Login;
using Run = MireVel.Models.Bd2Api.Run;
using UserSession = MireVel.Models.Bd2Api.UserSession;

namespace MireVel.Services.Bd2Api
{
    /// <summary>
    /// Always reports online; GoOnlineAsync and Purge do nothing, so callers coded against IService
    /// can treat this remote variant like one that can go offline.
    /// </summary>
    public class RemoteService : JsonApiServiceBase, IService
    {
        public bool IsOnline => true;
        /// <summary>
        /// Never invoked in this class, since IsOnline never changes.
        /// </summary>
        public Action OnIsOnlineChanged { get; set; }
        /// <summary>
        /// Upsert callbacks receive the item returned by the server first, then the item that was
        /// sent, then the caller's options.
        /// </summary>
        public Action<Run, Run, UpdateOptions> OnRunUpsertComplete { get; set; }
        public Action<Docket, Docket, UpdateOptions> OnDocketUpsertComplete { get; set; }
        public Action<Cleaning, Cleaning, UpdateOptions> OnCleaningUpsertComplete { get; set; }
        public Action<Inspection, Inspection, UpdateOptions> OnInspectionUpsertComplete { get; set; }
        /// <summary>
        /// Delete callbacks receive only the item's key from GetKey(), because the item no longer
        /// exists on the server.
        /// </summary>
        public Action<string, UpdateOptions> OnDocketDeleteComplete { get; set; }
        public Action<string, UpdateOptions> OnCleaningDeleteComplete { get; set; }
        public Action<string, UpdateOptions> OnInspectionDeleteComplete { get; set; }
        /// <summary>
        /// Null until Init or one of the password reset methods has run, so requests made before
        /// then have no base address.
        /// </summary>
        protected override string BaseUrl => _baseUrl;
        protected override int TimeoutSec => AppSettings.Instance.Bd2ApiTimeoutSec;
        /// <summary>
        /// Null when there is no session, which the explicit cookie loops below treat as "send no
        /// cookies".
        /// </summary>
        protected override string[] Cookies => Session?.Cookies;

        private string _baseUrl;
        private readonly UserSession.IProvider _sessionProvider;
        /// <summary>
        /// Reads and writes go through the provider, so clearing Session here clears the session
        /// every other holder of the same provider sees.
        /// </summary>
        private UserSession Session { get => _sessionProvider.Session; set => _sessionProvider.Session = value; }

        public RemoteService(UserSession.IProvider sessionProvider)
        {
            _sessionProvider = sessionProvider;
        }

        /// <summary>
        /// Resolves and stores the base URL for a tenant on the cluster named inside the combined
        /// username string; the tenant code is lower-cased before being formatted in.
        /// </summary>
        public void Init(string tenantCode, string usernameAndClusterAlias)
        {
            var clusterAlias = Login.GetClusterAliasUpper(usernameAndClusterAlias);

            // An unknown cluster alias is a configuration error and throws a plain Exception,
            // which propagates out of LogInAsync.
            if (!AppSettings.Instance.Bd2ApiBaseUrlFormatStrsByClusterAliasUpper.TryGetValue(clusterAlias, out var baseUrlFormatStr))
                throw new Exception("AppSettings missing Bd2Api BaseUrl for ClusterAlias '" + clusterAlias + "'");

            // The format string's {0} placeholder takes the tenant code; e.g. a format "{0}-api/"
            // with tenant "T42" yields "t42-api/".
            _baseUrl = string.Format(baseUrlFormatStr, tenantCode.ToLower());
            Log.Info($"Using Bd2Api BaseUrl '{_baseUrl}' for ClusterAlias '{clusterAlias}'");
        }

        /// <summary>
        /// Posts the login, and on success builds and stores a new session; known rejections map to
        /// result codes, and any other non-success status throws.
        /// </summary>
        public async Task<LogInResultCodes> LogInAsync(Login login)
        {
            const string uri = "login";
            var sw = new Stopwatch();
            sw.Start();
            // Cleared before anything can fail, so a failed or throwing login never leaves the
            // previous user's session in place.
            Session = null;
            try
            {
                // Must run before the client is created because CreateHttpClient is given the
                // BaseUrl this sets.
                Init(login.TenantCode, login.UsernameAndClusterAlias);
                var content = new StringContent(JsonConvert.SerializeObject(login), Encoding.UTF8, "application/json");
                using (var client = CreateHttpClient())
                {
                    Log.Debug($"RemoteService sending {HttpMethod.Post} to '{uri}'");
                    var response = await client.PostAsync(uri, content);
                    if (response.IsSuccessStatusCode)
                    {
                        var newSession = JsonConvert.DeserializeObject<UserSession>(await response.Content.ReadAsStringAsync());

                        newSession.UsernameAndClusterAlias = login.UsernameAndClusterAlias;
                        // The raw Set-Cookie values are kept as-is and replayed later as Cookie
                        // headers; GetValues throws if a successful response carries no Set-Cookie
                        // header, so that case surfaces as an exception instead of a session.
                        newSession.Cookies = response.Headers.GetValues("Set-Cookie").ToArray();
                        // Assigned only after the cookies are attached, so the provider never sees
                        // a half-built session.
                        Session = newSession;

                        return LogInResultCodes.OK;
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //400 -> BadRequest
                        switch (await response.Content.ReadAsStringAsync())
                        {
                            case KnownBadRequestResponses.Expired:
                                //TruckDoc PasswordExpired
                                return LogInResultCodes.FAILED_EXPIRED;
                            case KnownBadRequestResponses.Obsolete:
                                //AppVersion is too old
                                return LogInResultCodes.FAILED_OBSOLETE;
                            case KnownBadRequestResponses.OsObsolete:
                                //OperatingSystemVersion is too old
                                return LogInResultCodes.FAILED_OS_OBSOLETE;
                            default:
                                return LogInResultCodes.FAILED;
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //401 -> Unauthorized
                        return LogInResultCodes.FAILED;
                    }
                    // Any other status, such as 500 or 403, is treated as a transport failure
                    // rather than a login result.
                    throw new JsonApiServiceException(response.StatusCode);
                }
            }
            finally
            {
                // Runs on every exit path, including exceptions from Init or the request, so
                // timing is logged for failures too.
                Log.Debug($"RemoteService sent {HttpMethod.Post} to '{uri}' in {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Starts a password reset for a user who is not logged in; it resolves the base URL itself
        /// instead of calling Init, then posts the request.
        /// </summary>
        public async Task<BeginResetPasswordResultCodes> BeginResetPasswordAsync(ResetPasswordBegin value)
        {
            const string uri = "passwordreset/begin";
            var sw = new Stopwatch();
            sw.Start();
            // Any current session is dropped, so a reset started while logged in forces a fresh
            // login afterwards.
            Session = null;
            try
            {
                var clusterAlias = Login.GetClusterAliasUpper(value.UsernameAndClusterAlias);

                if (!AppSettings.Instance.Bd2ApiBaseUrlFormatStrsByClusterAliasUpper.TryGetValue(clusterAlias, out var baseUrlFormatStr))
                    throw new Exception("AppSettings missing Bd2Api BaseUrl for ClusterAlias '" + clusterAlias + "'");

                // Overwrites the shared base URL, so later session calls go to this tenant and
                // cluster.
                _baseUrl = string.Format(baseUrlFormatStr, value.TenantCode.ToLower());
                Log.Info($"Using Bd2Api BaseUrl '{_baseUrl}' for ClusterAlias '{clusterAlias}'");

                var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
                using (var client = CreateHttpClient())
                {
                    Log.Debug($"RemoteService sending {HttpMethod.Post} to '{uri}'");
                    var response = await client.PostAsync(uri, content);
                    if (response.IsSuccessStatusCode)
                    {
                        return BeginResetPasswordResultCodes.OK;
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //400 -> BadRequest
                        switch (await response.Content.ReadAsStringAsync())
                        {
                            // Unlike login, EXPIRED is not a distinct outcome here and lands in
                            // the default FAILED case.
                            case KnownBadRequestResponses.Obsolete:
                                //AppVersion is too old
                                return BeginResetPasswordResultCodes.FAILED_OBSOLETE;
                            case KnownBadRequestResponses.OsObsolete:
                                //OperatingSystemVersion is too old
                                return BeginResetPasswordResultCodes.FAILED_OS_OBSOLETE;
                            default:
                                return BeginResetPasswordResultCodes.FAILED;
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //401 -> Unauthorized
                        return BeginResetPasswordResultCodes.FAILED;
                    }
                    throw new JsonApiServiceException(response.StatusCode);
                }
            }
            finally
            {
                Log.Debug($"RemoteService sent {HttpMethod.Post} to '{uri}' in {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Second reset step: on success it returns the password rules the server sends back;
        /// unlike the begin and commit steps it leaves any current session untouched.
        /// </summary>
        public async Task<ContinueResetPasswordResult> ContinueResetPasswordAsync(ResetPasswordContinue value)
        {
            const string uri = "passwordreset/continue";
            var sw = new Stopwatch();
            sw.Start();
            try
            {
                var clusterAlias = Login.GetClusterAliasUpper(value.UsernameAndClusterAlias);

                if (!AppSettings.Instance.Bd2ApiBaseUrlFormatStrsByClusterAliasUpper.TryGetValue(clusterAlias, out var baseUrlFormatStr))
                    throw new Exception("AppSettings missing Bd2Api BaseUrl for ClusterAlias '" + clusterAlias + "'");

                _baseUrl = string.Format(baseUrlFormatStr, value.TenantCode.ToLower());
                Log.Info($"Using Bd2Api BaseUrl '{_baseUrl}' for ClusterAlias '{clusterAlias}'");

                var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
                using (var client = CreateHttpClient())
                {
                    Log.Debug($"RemoteService sending {HttpMethod.Post} to '{uri}'");
                    var response = await client.PostAsync(uri, content);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        // The success body is parsed as a PasswordRequirement; an empty or
                        // non-JSON body would make the deserializer return null or throw.
                        return new ContinueResetPasswordResult(ContinueResetPasswordResult.Codes.OK, JsonConvert.DeserializeObject<PasswordRequirement>(responseContent));
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // The raw body is read once and reused, both for the EXPIRED check and as
                        // the failure message handed to the caller.
                        var message = await response.Content.ReadAsStringAsync();
                        if (message == KnownBadRequestResponses.Expired)
                        {
                            return new ContinueResetPasswordResult(ContinueResetPasswordResult.Codes.FAILED_EXPIRED);
                        }
                        else
                        {
                            //400 -> BadRequest
                            return new ContinueResetPasswordResult(ContinueResetPasswordResult.Codes.FAILED, message);
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //401 -> Unauthorized
                        return new ContinueResetPasswordResult(ContinueResetPasswordResult.Codes.FAILED);
                    }
                    throw new JsonApiServiceException(response.StatusCode);
                }
            }
            finally
            {
                Log.Debug($"RemoteService sent {HttpMethod.Post} to '{uri}' in {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Final reset step; it clears the session and returns OK with no message on success, or
        /// the server's reason on a 400 that is not EXPIRED.
        /// </summary>
        public async Task<CommitResetPasswordResult> CommitResetPasswordAsync(ResetPasswordCommit value)
        {
            const string uri = "passwordreset/commit";
            var sw = new Stopwatch();
            sw.Start();
            // Cleared so the user must log in with the new password rather than reuse cookies from
            // before the reset.
            Session = null;
            try
            {
                var clusterAlias = Login.GetClusterAliasUpper(value.UsernameAndClusterAlias);

                if (!AppSettings.Instance.Bd2ApiBaseUrlFormatStrsByClusterAliasUpper.TryGetValue(clusterAlias, out var baseUrlFormatStr))
                    throw new Exception("AppSettings missing Bd2Api BaseUrl for ClusterAlias '" + clusterAlias + "'");

                _baseUrl = string.Format(baseUrlFormatStr, value.TenantCode.ToLower());
                Log.Info($"Using Bd2Api BaseUrl '{_baseUrl}' for ClusterAlias '{clusterAlias}'");

                var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
                using (var client = CreateHttpClient())
                {
                    Log.Debug($"RemoteService sending {HttpMethod.Post} to '{uri}'");
                    var response = await client.PostAsync(uri, content);

                    if (response.IsSuccessStatusCode)
                    {
                        return new CommitResetPasswordResult(CommitResetPasswordResult.Codes.OK, null);
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //400 -> BadRequest
                        var message = await response.Content.ReadAsStringAsync();
                        if (message == KnownBadRequestResponses.Expired)
                        {
                            return new CommitResetPasswordResult(CommitResetPasswordResult.Codes.FAILED_EXPIRED, null);
                        }
                        else
                        {
                            //400 -> BadRequest
                            return new CommitResetPasswordResult(CommitResetPasswordResult.Codes.FAILED, message);
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //401 -> Unauthorized
                        return new CommitResetPasswordResult(CommitResetPasswordResult.Codes.FAILED, null);
                    }
                    throw new JsonApiServiceException(response.StatusCode);
                }
            }
            finally
            {
                Log.Debug($"RemoteService sent {HttpMethod.Post} to '{uri}' in {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Already online by definition, so there is nothing to wait for.
        /// </summary>
        public Task GoOnlineAsync()
        {
            return Task.CompletedTask;
        }

        public void Purge()
        {
        }

        /// <summary>
        /// Changes the user's NFC tag via PUT with the session cookies; only 400 and 401 become
        /// result codes, and other failures throw.
        /// </summary>
        public async Task<ResultCodes> SetTagIdAsync(CredentialChange value)
        {
            // Checked before the stopwatch and try block, so a missing session throws without a
            // timing log line.
            if (Session == null) throw new InvalidOperationException("Not logged in");

            const string uri = "user/nfctag";
            var sw = new Stopwatch();
            sw.Start();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
                using (var client = CreateHttpClient())
                {
                    // Each stored cookie string is added as its own Cookie header on this
                    // short-lived client, so the cookies go only with this request.
                    Cookies?.ForEach(cookie => client.DefaultRequestHeaders.Add("Cookie", cookie));

                    Log.Debug($"RemoteService sending {HttpMethod.Put} to '{uri}'");
                    var response = await client.PutAsync(uri, content);
                    if (response.IsSuccessStatusCode)
                    {
                        return ResultCodes.OK;
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //400 -> BadRequest
                        return ResultCodes.BAD_REQUEST;
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //401 -> Unauthorized
                        return ResultCodes.UNAUTHORIZED;
                    }
                    throw new JsonApiServiceException(response.StatusCode);
                }
            }
            finally
            {
                Log.Debug($"RemoteService sent {HttpMethod.Put} to '{uri}' in {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// First step of a logged-in password change: checks the current credential and on success
        /// returns the password rules for the new one.
        /// </summary>
        public async Task<ValidateUserCredentialResult> ValidateUserCredential(UserCredential value)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            const string uri = "user/beginupdatepassword";
            var sw = new Stopwatch();
            sw.Start();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
                using (var client = CreateHttpClient())
                {
                    Cookies?.ForEach(cookie => client.DefaultRequestHeaders.Add("Cookie", cookie));

                    Log.Debug($"RemoteService sending {HttpMethod.Post} to '{uri}'");
                    var response = await client.PostAsync(uri, content);
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        // OK carries the parsed PasswordRequirement; the 400 branch instead
                        // carries the raw body as the reason.
                        return new ValidateUserCredentialResult(ValidateUserCredentialResult.Codes.OK, JsonConvert.DeserializeObject<PasswordRequirement>(responseContent));
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //401
                        return new ValidateUserCredentialResult(ValidateUserCredentialResult.Codes.UNAUTHORIZED);
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //400
                        string reason = await response.Content.ReadAsStringAsync();
                        return new ValidateUserCredentialResult(ValidateUserCredentialResult.Codes.BAD_REQUEST, reason);
                    }
                    throw new JsonApiServiceException(response.StatusCode);
                }
            }
            finally
            {
                Log.Debug($"RemoteService sent {HttpMethod.Post} to '{uri}' in {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Commits a logged-in password change; success returns no message, 400 returns the
        /// server's reason, and 401 means the session or credential was rejected.
        /// </summary>
        public async Task<SetPasswordResult> SetPasswordAsync(CredentialChange value)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            const string uri = "user/commitupdatepassword";
            var sw = new Stopwatch();
            sw.Start();
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
                using (var client = CreateHttpClient())
                {
                    // Same cookie replay as the other user calls, since the server identifies the
                    // user by these cookies.
                    Cookies?.ForEach(cookie => client.DefaultRequestHeaders.Add("Cookie", cookie));

                    Log.Debug($"RemoteService sending {HttpMethod.Put} to '{uri}'");
                    var response = await client.PutAsync(uri, content);
                    if (response.IsSuccessStatusCode)
                    {
                        return new SetPasswordResult(SetPasswordResult.Codes.OK, null);
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //401
                        return new SetPasswordResult(SetPasswordResult.Codes.UNAUTHORIZED, null);
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //400
                        string reason = await response.Content.ReadAsStringAsync();
                        return new SetPasswordResult(SetPasswordResult.Codes.BAD_REQUEST, reason);
                    }
                    throw new JsonApiServiceException(response.StatusCode);
                }
            }
            finally
            {
                Log.Debug($"RemoteService sent {HttpMethod.Put} to '{uri}' in {sw.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// A null truckId registers the token for the user, otherwise for that truck; e.g. a truck
        /// Guid is formatted into the path in its default hyphenated form, giving
        /// truck/&lt;guid&gt;/notificationtoken. No session check is made here.
        /// </summary>
        public Task SetNotificationTokenAsync(string token, Guid? truckId)
        {
            if (truckId == null)
                return PutAsync("user/notificationtoken", token);
            else
                return PutAsync($"truck/{truckId}/notificationtoken", token);
        }
        public Task SendDiagnosticsEmailAsync(DiagnosticsEmail email)
        {
            return PostAsync("diagnostics/email", email);
        }

        /// <summary>
        /// Fetches the truck list; the WhenAll on a single task just mirrors the pattern of the
        /// other read methods.
        /// </summary>
        public async Task<TrucksData> ReadTrucksDataAsync()
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            var getTrucks = GetAsync<Truck[]>("truck");

            // A failed request rethrows here, so Result below is read only on a completed task and
            // cannot block.
            await Task.WhenAll(getTrucks);

            return new TrucksData
            {
                Trucks = getTrucks.Result,
            };
        }

        /// <summary>
        /// Loads everything for one truck by starting all ten requests at once and waiting for them
        /// together; if any one fails, the whole read throws and no partial data is returned.
        /// </summary>
        public async Task<TruckData> ReadTruckDataAsync(Guid truckId)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            var getLobs = GetAsync<LineOfBusiness[]>($"lineofbusiness/truck/{truckId}");
            var getRunStatuses = GetAsync<RunStatus[]>($"runstatus/truck/{truckId}");
            var getRunSubStatuses = GetAsync<RunStatus[]>($"runsubstatus/truck/{truckId}");
            var getLocations = GetAsync<Location[]>($"location/truck/{truckId}");
            var getTrailerLobs = GetAsync<TrailerLob[]>($"trailerlob/truck/{truckId}");
            var getRuns = GetAsync<Run[]>($"run/truck/{truckId}");
            var getDockets = GetAsync<Docket[]>($"docket/truck/{truckId}");
            var getCleanings = GetAsync<Cleaning[]>($"cleaning/truck/{truckId}");
            var getInspections = GetAsync<Inspection[]>($"inspection/truck/{truckId}");
            var getTruckMarkers = GetAsync<TruckMarker[]>($"truckmarker/truck/{truckId}");

            // WhenAll completes only after every request has finished, and then rethrows a failure
            // if any request failed.
            await Task.WhenAll(getLobs, getRunStatuses, getRunSubStatuses, getLocations, getTrailerLobs, getRuns, getDockets, getCleanings, getInspections, getTruckMarkers);

            return new TruckData
            {
                Lobs = getLobs.Result,
                RunStatuses = getRunStatuses.Result,
                RunSubStatuses = getRunSubStatuses.Result,
                Locations = getLocations.Result,
                TrailerLobs = getTrailerLobs.Result,
                Runs = getRuns.Result.ToList(),
                Dockets = getDockets.Result.ToList(),
                Cleanings = getCleanings.Result.ToList(),
                Inspections = getInspections.Result.ToList(),
                TruckMarkers = getTruckMarkers.Result,
            };
        }

        /// <summary>
        /// Incremental sync: for each item kind it sends the newest known UpdatedOn and the ids
        /// already held, and gets back changed items and deleted ids, plus the full marker list.
        /// </summary>
        public async Task<TruckUpdateData> ReadTruckUpdateDataAsync(Guid truckId, IEnumerable<Run> knownRuns, IEnumerable<Docket> knownDockets, IEnumerable<Cleaning> knownCleanings, IEnumerable<Inspection> knownInspections)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            // MinValue is the start point when nothing is known, which asks the server for
            // everything changed since the earliest possible time.
            var lastRunUpdatedOn = DateTimeOffset.MinValue;
            var lastDocketUpdatedOn = DateTimeOffset.MinValue;
            var lastCleaningUpdatedOn = DateTimeOffset.MinValue;
            var lastInspectionUpdatedOn = DateTimeOffset.MinValue;
            // Keeps the latest UpdatedOn seen; e.g. runs updated at 10:00 and 10:05 give 10:05,
            // and runs with no UpdatedOn leave the value unchanged.
            knownRuns.ForEach(a => lastRunUpdatedOn = MaxUpdatedOn(lastRunUpdatedOn, a));
            knownDockets.ForEach(a => lastDocketUpdatedOn = MaxUpdatedOn(lastDocketUpdatedOn, a));
            knownCleanings.ForEach(a => lastCleaningUpdatedOn = MaxUpdatedOn(lastCleaningUpdatedOn, a));
            knownInspections.ForEach(a => lastInspectionUpdatedOn = MaxUpdatedOn(lastInspectionUpdatedOn, a));

            // All five requests start before any is awaited, so they run concurrently.
            var getRunUpdates = PostAsync<ReadUpdatesRequest, ReadUpdatesResponse<Run>>(
                $"run/truckupdates/{truckId}",
                new ReadUpdatesRequest
                {
                    LastUpdatedOn = lastRunUpdatedOn,
                    KnownItemIds = knownRuns.Select(a => new LobbedId { MireVelId = a.MireVelId, Id = a.Id, LobId = a.LobId }).ToArray(),
                }
            );
            var getDocketUpdates = PostAsync<ReadUpdatesRequest, ReadUpdatesResponse<Docket>>(
                $"docket/truckupdates/{truckId}",
                new ReadUpdatesRequest
                {
                    LastUpdatedOn = lastDocketUpdatedOn,
                    KnownItemIds = knownDockets.Select(a => new LobbedId { MireVelId = a.MireVelId, Id = a.Id, LobId = a.LobId }).ToArray(),
                }
            );
            var getCleaningUpdates = PostAsync<ReadUpdatesRequest, ReadUpdatesResponse<Cleaning>>(
                $"cleaning/truckupdates/{truckId}",
                new ReadUpdatesRequest
                {
                    LastUpdatedOn = lastCleaningUpdatedOn,
                    KnownItemIds = knownCleanings.Select(a => new LobbedId { MireVelId = a.MireVelId, Id = a.Id, LobId = a.LobId }).ToArray(),
                }
            );
            var getInspectionUpdates = PostAsync<ReadUpdatesRequest, ReadUpdatesResponse<Inspection>>(
                $"inspection/truckupdates/{truckId}",
                new ReadUpdatesRequest
                {
                    LastUpdatedOn = lastInspectionUpdatedOn,
                    KnownItemIds = knownInspections.Select(a => new LobbedId { MireVelId = a.MireVelId, Id = a.Id, LobId = a.LobId }).ToArray(),
                }
            );
            // Truck markers are fetched in full each time rather than as changes.
            var getTruckMarkers = GetAsync<TruckMarker[]>($"truckmarker/truck/{truckId}");

            // As in the full read, any single failure rethrows here and the caller gets no partial
            // update.
            await Task.WhenAll(getRunUpdates, getDocketUpdates, getCleaningUpdates, getInspectionUpdates, getTruckMarkers);

            return new TruckUpdateData
            {
                UpdatedRuns = getRunUpdates.Result.UpdatedItems,
                DeletedRunIds = getRunUpdates.Result.DeletedItemIds,
                UpdatedDockets = getDocketUpdates.Result.UpdatedItems,
                DeletedDocketIds = getDocketUpdates.Result.DeletedItemIds,
                UpdatedCleanings = getCleaningUpdates.Result.UpdatedItems,
                DeletedCleaningIds = getCleaningUpdates.Result.DeletedItemIds,
                UpdatedInspections = getInspectionUpdates.Result.UpdatedItems,
                DeletedInspectionIds = getInspectionUpdates.Result.DeletedItemIds,
                TruckMarkers = getTruckMarkers.Result,
            };
        }
        /// <summary>
        /// The nullable comparison is false when UpdatedOn is null, so such items never move the
        /// maximum and .Value is read only when it has a value.
        /// </summary>
        private static DateTimeOffset MaxUpdatedOn(DateTimeOffset lastUpdatedOn, IUpdateable updateable) => updateable.UpdatedOn > lastUpdatedOn ? updateable.UpdatedOn.Value : lastUpdatedOn;

        /// <summary>
        /// Pushes one locally changed run according to its pending action; runs can only be
        /// upserted, so a pending delete throws NotSupportedException.
        /// </summary>
        public async Task UpdateAsync(Run item, UpdateOptions opts)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            switch (item.PendingRemoteAction)
            {
                case RemoteActions.Upsert:
                    var returnedRun = await PutAsync("run", item);
                    // The callback runs only after the PUT succeeds; if PutAsync throws, the
                    // caller is not notified and the item keeps its pending action.
                    OnRunUpsertComplete?.Invoke(returnedRun, item, opts);
                    break;
                case RemoteActions.Delete:
                    throw new NotSupportedException();
                default:
                    // An item with no pending action is logged and skipped instead of failing the
                    // sync.
                    Log.Error($"RemoteService.UpdateAsync() {item.GetType()} Item='{item.GetDebugId()}' Id='{item.Id}'"
                        + " has no PendingRemoteAction. Skipping");
                    break;
            }
        }

        /// <summary>
        /// Pushes one docket: an upsert PUTs the docket and reports the server's copy, and a delete
        /// calls the LobId/Id route and reports the key.
        /// </summary>
        public async Task UpdateAsync(Docket item, UpdateOptions opts)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            switch (item.PendingRemoteAction)
            {
                case RemoteActions.Upsert:
                    var returnedDocket = await PutAsync("docket", item);
                    OnDocketUpsertComplete?.Invoke(returnedDocket, item, opts);
                    break;
                case RemoteActions.Delete:

                    // An empty Id means the server never assigned one; the delete is still sent
                    // and only logged, so a server error there comes back through DeleteAsync.
                    if (item.Id == Guid.Empty)
                        Log.Error($"RemoteService.UpdateAsync() {item.GetType()} delete Item='{item.GetDebugId()}' Id='{item.Id}'"
                            + " cannot succeed. Carrying on");

                    // The route needs both LobId and Id, e.g. docket/<lobId>/<id>.
                    await DeleteAsync($"docket/{item.LobId}/{item.Id}");
                    // Invoked only after DeleteAsync returns without throwing.
                    OnDocketDeleteComplete?.Invoke(item.GetKey(), opts);
                    break;
                default:
                    Log.Error($"RemoteService.UpdateAsync() {item.GetType()} Item='{item.GetDebugId()}' Id='{item.Id}'"
                        + " has no PendingRemoteAction. Skipping");
                    break;
            }
        }

        /// <summary>
        /// Same upsert and delete flow as for dockets, against the cleaning routes.
        /// </summary>
        public async Task UpdateAsync(Cleaning item, UpdateOptions opts)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            switch (item.PendingRemoteAction)
            {
                case RemoteActions.Upsert:
                    var returnedCleaning = await PutAsync("cleaning", item);
                    OnCleaningUpsertComplete?.Invoke(returnedCleaning, item, opts);
                    break;
                case RemoteActions.Delete:

                    // Logged but not stopped, as for dockets; the request still goes out with the
                    // empty Id.
                    if (item.Id == Guid.Empty)
                        Log.Error($"RemoteService.UpdateAsync() {item.GetType()} delete Item='{item.GetDebugId()}' Id='{item.Id}'"
                            + " cannot succeed. Carrying on");

                    await DeleteAsync($"cleaning/{item.LobId}/{item.Id}");
                    // Reported by key, since the local item may be removed once the server delete
                    // succeeds.
                    OnCleaningDeleteComplete?.Invoke(item.GetKey(), opts);
                    break;
                default:
                    Log.Error($"RemoteService.UpdateAsync() {item.GetType()} Item='{item.GetDebugId()}' Id='{item.Id}'"
                        + " has no PendingRemoteAction. Skipping");
                    break;
            }
        }

        /// <summary>
        /// Same upsert and delete flow as for dockets, against the inspection routes.
        /// </summary>
        public async Task UpdateAsync(Inspection item, UpdateOptions opts)
        {
            if (Session == null) throw new InvalidOperationException("Not logged in");

            switch (item.PendingRemoteAction)
            {
                case RemoteActions.Upsert:
                    var returnedInspection = await PutAsync("inspection", item);
                    OnInspectionUpsertComplete?.Invoke(returnedInspection, item, opts);
                    break;
                case RemoteActions.Delete:

                    // The message interpolates the item itself, so the text depends on the item's
                    // ToString.
                    if (item.Id == Guid.Empty)
                        Log.Error($"RemoteService.UpdateAsync() delete {item} Item='{item.GetDebugId()}' Id='{item.Id}'"
                            + " cannot succeed. Carrying on");

                    // Completion is reported only if this call returns without throwing.
                    await DeleteAsync($"inspection/{item.LobId}/{item.Id}");
                    OnInspectionDeleteComplete?.Invoke(item.GetKey(), opts);
                    break;
                default:
                    Log.Error($"RemoteService.UpdateAsync() for {item} Item='{item.GetDebugId()}' Id='{item.Id}'"
                        + " has no PendingRemoteAction. Skipping");
                    break;
            }
        }

        /// <summary>
        /// Turns a body of the form {"errors":[...]} into an ErrorResponseException; any other
        /// body, or one that fails to parse, returns without throwing.
        /// </summary>
        protected override void HandleError(string json)
        {
            string[] errors = null;
            try
            {
                // A cheap prefix check, case-insensitive, avoids parsing bodies that are not error
                // lists; leading whitespace or a different first property also skips parsing.
                if (json.StartsWith("{\"errors\":", StringComparison.InvariantCultureIgnoreCase))
                {
                    var payload = JsonConvert.DeserializeObject<ErrorResponse>(json);
                    errors = payload?.Errors;
                }
            }
            catch (Exception) { }
            // An empty array counts as no errors, e.g. {"errors":[]} returns silently.
            if (errors != null && errors.Length > 0)
            {
                throw new ErrorResponseException(errors);
            }
        }

        /// <summary>
        /// Carries the server's error strings to callers alongside a readable message.
        /// </summary>
        public class ErrorResponseException : Exception
        {
            public string[] Errors { get; }
            /// <summary>
            /// e.g. errors ["A","B"] give the message: Received 2 errors(s): 'A', 'B'.
            /// </summary>
            public ErrorResponseException(string[] errors) : base($"Received {errors.Length} errors(s): '{string.Join("', '", errors)}'")
            {
                Errors = errors;
            }
        }

        /// <summary>
        /// Body shape for HandleError; Newtonsoft matches the JSON "errors" property to Errors
        /// regardless of case.
        /// </summary>
        private class ErrorResponse
        {
            public string[] Errors { get; set; }
        }

        /// <summary>
        /// Plain-text 400 bodies the server uses for specific outcomes; they are compared with ==,
        /// so case and quoting must match exactly.
        /// </summary>
        private static class KnownBadRequestResponses
        {
            public const string Expired = "EXPIRED";
            public const string Obsolete = "OBSOLETE";
            public const string OsObsolete = "OS_OBSOLETE";
        }
    }
}
