/*
 * Wraps a remote service with an on-device cache so the app keeps working when the network drops.
 * Each call tries the remote service while IsOnline is true. A failure that ShouldGoOffline treats
 * as a connectivity problem sets IsOnline to false, and the call then falls back to the cached
 * data. The cache is also refreshed after each successful remote read or write. Edits made offline
 * are written into the cached truck data, and GoOnlineAsync later hands the items that have a
 * pending remote action to the remote service. Every access to the cache goes through one static
 * lock.
 */
using MireVel.Models.Bd2Api;
using MireVel.Models.ServiceResults;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MireVel.Services.Bd2Api
{
    /// <summary>
    /// Implements IService by sending calls to an inner RemoteService and copying its results into
    /// a CachedServiceData instance that persists per user.
    /// </summary>
    public class CachedService : IService
    {
        public bool IsOnline
        {
            // The getter checks IsForcedOffline again on each read, so a device forced offline
            // after going online reports false on the next read and raises OnIsOnlineChanged once.
            get
            {
                if (_isOnline && IsForcedOffline?.Invoke() == true)
                    IsOnline = false;
                return _isOnline;
            }
            private set
            {
                // Requests to go online are silently ignored while IsForcedOffline returns true,
                // so the flag cannot be turned back on by a successful remote call.
                if (value && IsForcedOffline?.Invoke() == true)
                    return;
                // OnIsOnlineChanged fires only on a real transition, so repeated false assignments
                // from several failing calls raise it once.
                if (_isOnline != value)
                {
                    _isOnline = value;
                    OnIsOnlineChanged?.Invoke();
                }
            }
        }
        /// <summary>
        /// Optional hook asked by both the getter and setter of IsOnline; a null delegate counts as
        /// not forced offline.
        /// </summary>
        public Func<bool>? IsForcedOffline { get; set; }
        public Action? OnIsOnlineChanged { get; set; }
        /// <summary>
        /// These public callbacks fire after the matching remote upsert or delete has finished and
        /// the cache has already been updated with the result.
        /// </summary>
        public Action<Models.Bd2Api.Run, Models.Bd2Api.Run, UpdateOptions>? OnRunUpsertComplete { get; set; }
        public Action<Models.Bd2Api.Docket, Models.Bd2Api.Docket, UpdateOptions>? OnDocketUpsertComplete { get; set; }
        public Action<Models.Bd2Api.Cleaning, Models.Bd2Api.Cleaning, UpdateOptions>? OnCleaningUpsertComplete { get; set; }
        public Action<Models.Bd2Api.Inspection, Models.Bd2Api.Inspection, UpdateOptions>? OnInspectionUpsertComplete { get; set; }
        public Action<string, UpdateOptions>? OnDocketDeleteComplete { get; set; }
        public Action<string, UpdateOptions>? OnCleaningDeleteComplete { get; set; }
        public Action<string, UpdateOptions>? OnInspectionDeleteComplete { get; set; }

        /// <summary>
        /// Read and written through the shared session provider, so a session set by the inner
        /// remote service during log-in is seen here too.
        /// </summary>
        private Models.Bd2Api.UserSession? Session
        {
            get => _sessionProvider.Session;
            set => _sessionProvider.Session = value;
        }

        public CachedService(Models.Bd2Api.UserSession.IProvider sessionProvider)
        {
            _sessionProvider = sessionProvider;
            // The remote service gets the same session provider and reports its completed upserts
            // and deletes to the private handlers below, which mirror them into the cache.
            _remoteService = new RemoteService(_sessionProvider) {
                OnRunUpsertComplete = HandleRemoteRunUpsertComplete,
                OnDocketUpsertComplete = HandleRemoteDocketUpsertComplete,
                OnCleaningUpsertComplete = HandleRemoteCleaningUpsertComplete,
                OnInspectionUpsertComplete = HandleRemoteInspectionUpsertComplete,
                OnDocketDeleteComplete = HandleRemoteDocketDeleteComplete,
                OnCleaningDeleteComplete = HandleRemoteCleaningDeleteComplete,
                OnInspectionDeleteComplete = HandleRemoteInspectionDeleteComplete
            };
            // The cache is loaded under the static lock because every instance of this class
            // shares _SyncRoot.
            lock (_SyncRoot)
                _cachedData_UNSAFE = CachedServiceData.Load();
        }

        public void Init(string tenantCode, string usernameAndClusterAlias)
            => _remoteService.Init(tenantCode, usernameAndClusterAlias);

        public async Task<LogInResultCodes> LogInAsync(Models.Bd2Api.Login login)
        {
            // Clears any previous session before the attempt, so a failed log-in never leaves the
            // old user logged in.
            Session = null;

            // Try to log-in remotely
            try
            {
                var result = await _remoteService.LogInAsync(login);

                // Update the cached-data
                if (result == LogInResultCodes.OK)
                {
                    // Session! assumes the successful remote log-in has filled the shared
                    // provider. A failure while caching the credentials is swallowed so that a
                    // successful remote log-in still returns OK.
                    lock (_SyncRoot) try
                    {
                        _cachedData_UNSAFE.Update(login, Session!);
                    }
                    catch { }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only connectivity-type failures fall through to the cached log-in below; any
                // other exception, such as a 400 or 401 API error, is rethrown to the caller.
                if (ShouldGoOffline(ex))
                {
                    Log.Warn($"Remote LogInAsync() failed ('{ex.Message}'). Going offline");
                    IsOnline = false;
                }
                else throw;
            }

            // Otherwise, try to log-in using the cached-data
            lock (_SyncRoot) try
            {
                // Offline log-in succeeds only if the cached data recognises these credentials, in
                // which case its stored session becomes the current one.
                if (_cachedData_UNSAFE.LogIn(login, out var session))
                {
                    Session = session;
                    return LogInResultCodes.OK;
                }
                Log.Info($"User '{login.UsernameAndClusterAlias}' failed to log in to cached session");
                return LogInResultCodes.FAILED;
            }
            catch (Exception ex)
            {
                // A cache that cannot be read is wiped so the next attempt starts from an empty
                // cache, then the error is rethrown.
                Log.Error("Failed to retrieve cached session. Clearing CachedData");
                _cachedData_UNSAFE.Clear();
                throw;
            }
        }

        public Task<BeginResetPasswordResultCodes> BeginResetPasswordAsync(ResetPasswordBegin value)
        {
            // Reset-password steps always need the network; there is no cached fallback, and the
            // session is cleared first as in LogInAsync.
            Session = null;
            return _remoteService.BeginResetPasswordAsync(value);
        }

        public async Task<ContinueResetPasswordResult> ContinueResetPasswordAsync(ResetPasswordContinue value)
        {
            Session = null;
            return await _remoteService.ContinueResetPasswordAsync(value);
        }

        public async Task<CommitResetPasswordResult> CommitResetPasswordAsync(ResetPasswordCommit value)
        {
            Session = null;
            var result = await _remoteService.CommitResetPasswordAsync(value);

            // Update the cached-data
            if (result.Code == CommitResetPasswordResult.Codes.OK)
                lock (_SyncRoot)
                {
                    // The user is logged-in at this point, but we don't want to use the new password
                    // to perform the remote log-in, because the user could still complete the
                    // reset-password process on another device, so create a new Login model to
                    // capture the data we want to save
                    var login = new Login
                    {
                        TenantCode = value.TenantCode,
                        UsernameAndClusterAlias = value.UsernameAndClusterAlias,
                        Password = value.NewPassword
                    };
                    // Session! relies on the successful commit having set the session through the
                    // shared provider.
                    _cachedData_UNSAFE.Update(login, Session!);
                }

            return result;
        }

        public async Task GoOnlineAsync()
        {
            // Throws if no user is logged in, because the pending edits are looked up under the
            // current user's name.
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            // When forced offline the call returns quietly and the queued edits stay in the cache.
            if (IsForcedOffline?.Invoke() == true) 
                return;

            // Set before the flush, so the remote service is asked to send the queued edits with
            // the service already marked online.
            IsOnline = true;

            // Perform deferred updates
            Models.Bd2Api.Run[] updateRuns;
            Models.Bd2Api.Docket[] updateDockets;
            Models.Bd2Api.Cleaning[] updateCleanings;
            Models.Bd2Api.Inspection[] updateInspections;
            // The pending items are copied into arrays while holding the lock, so the remote call
            // below runs without holding it.
            lock (_SyncRoot)
            {
                var truckData = _cachedData_UNSAFE.GetUserData(Session.UsernameAndClusterAlias).TruckData;
                updateRuns = truckData.Runs.Where(a => a.PendingRemoteAction != null).ToArray();
                updateDockets = truckData.Dockets.Where(a => a.PendingRemoteAction != null).ToArray();
                updateCleanings = truckData.Cleanings.Where(a => a.PendingRemoteAction != null).ToArray();
                updateInspections = truckData.Inspections.Where(a => a.PendingRemoteAction != null).ToArray();
            }

            Log.Info("GoOnlineAsync() performing updates");
            try
            {
                // The remote completion callbacks for these items come back through the Handle
                // methods, which replace the cached copies with the saved versions.
                await _remoteService.DyPerformUpdatesAsync(updateRuns, updateDockets, updateCleanings, updateInspections);
            }
            catch (Exception ex)
            {
                // If the flush fails with a connectivity error the service goes back offline and
                // the items keep their pending actions for the next attempt.
                if (ShouldGoOffline(ex))
                {
                    Log.Warn($"GoOnlineAsync() failed during deferred update ('{ex.Message}'). Going offline");
                    IsOnline = false;
                }
                else throw;
            }
        }

        /// <summary>
        /// Wipes the whole cache, including any edits not yet sent.
        /// </summary>
        public void Purge()
        {
            lock (_SyncRoot)
                _cachedData_UNSAFE.Clear();
        }

        /// <summary>
        /// Changing the tag requires being logged in and online; there is no offline fallback.
        /// </summary>
        public async Task<ResultCodes> SetTagIdAsync(CredentialChange value)
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            if (!IsOnline)
                throw new InvalidOperationException("Not online");

            var result = await _remoteService.SetTagIdAsync(value);
            // Only the tag is set on this Login and the tenant comes from the cache, so that the
            // cached credentials reflect the new tag. A cache failure is swallowed and does not
            // change the result returned.
            if (result == ResultCodes.OK)
                lock (_SyncRoot) try
                {
                    // Update the cached-data
                    var login = new Login
                    {
                        TenantCode = _cachedData_UNSAFE.TenantCodeUpper,
                        UsernameAndClusterAlias = Session.UsernameAndClusterAlias,
                        NfcTag = value.NewValue
                    };
                    _cachedData_UNSAFE.Update(login, Session);
                }
                catch { }
            return result;
        }

        /// <summary>
        /// Passes straight through with no session or online check and no cache update.
        /// </summary>
        public async Task<ValidateUserCredentialResult> ValidateUserCredential(UserCredential value)
            => await _remoteService.ValidateUserCredential(value);

        public async Task<SetPasswordResult> SetPasswordAsync(CredentialChange value)
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            if (!IsOnline)
                throw new InvalidOperationException("Not online");

            var result = await _remoteService.SetPasswordAsync(value);
            // As with the tag, the cached credentials are refreshed only after the server accepts
            // the new password.
            if (result.Code == SetPasswordResult.Codes.OK)
                lock (_SyncRoot) try
                {
                    // Update the cached-data
                    var login = new Login
                    {
                        TenantCode = _cachedData_UNSAFE.TenantCodeUpper,
                        UsernameAndClusterAlias = Session.UsernameAndClusterAlias,
                        Password = value.NewValue
                    };
                    _cachedData_UNSAFE.Update(login, Session);
                }
                catch { }
            return result;
        }

        public async Task SetNotificationTokenAsync(string token, Guid? truckId)
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            if (!IsOnline)
                throw new InvalidOperationException("Not online");

            // Unlike SendDiagnosticsEmailAsync, connectivity failures here are absorbed by going
            // offline rather than thrown.
            try
            {
                await _remoteService.SetNotificationTokenAsync(token, truckId);
            }
            catch (Exception ex)
            {
                if (ShouldGoOffline(ex))
                {
                    Log.Warn($"Remote SetNotificationTokenAsync() failed ('{ex.Message}'). Going offline");
                    IsOnline = false;
                }
                else throw;
            }
        }

        public Task SendDiagnosticsEmailAsync(DiagnosticsEmail email)
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            if (!IsOnline)
                throw new InvalidOperationException("Not online");

            // Returns the remote task directly, so any remote exception reaches the caller
            // unchanged and IsOnline is not touched.
            return _remoteService.SendDiagnosticsEmailAsync(email);
        }

        /// <summary>
        /// Reads the truck list online when possible and stores it in the cache, otherwise returns
        /// the cached list; a cache read failure clears the cache and rethrows.
        /// </summary>
        public async Task<TrucksData> ReadTrucksDataAsync()
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            // If the device is online, try to read the TrucksData from the remote service 
            if (IsOnline)
            {
                try
                {
                    var trucksData = await _remoteService.ReadTrucksDataAsync();

                    // Update the cached-data
                    try
                    {
                        Log.Debug("Retrieved remote TrucksData. Updating CachedData");
                        // The remote result is returned even if storing it in the cache throws.
                        lock (_SyncRoot)
                            _cachedData_UNSAFE.Update(Session, a => a.TrucksData = trucksData);
                    }
                    catch { }

                    return trucksData;
                }
                catch (Exception ex)
                {
                    if (ShouldGoOffline(ex))
                    {
                        Log.Warn($"Failed to retrieve remote TrucksData ('{ex.Message}'). Going offline");
                        IsOnline = false;
                    }
                    else throw;
                }
            }

            // Otherwise, or if that fails, load it from cached data
            lock (_SyncRoot) try
                {
                    // GetUserData is keyed by the session's UsernameAndClusterAlias, so each user
                    // sees only their own cached trucks.
                    var trucksData = _cachedData_UNSAFE.GetUserData(Session.UsernameAndClusterAlias).TrucksData;
                    return new TrucksData
                    {
                        Trucks = trucksData.Trucks.ToArray() // Clone it so that the difference-checking works correctly
                    };
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to retrieve cached TrucksData. Clearing CachedData");
                    _cachedData_UNSAFE.Clear();
                    throw;
                }
        }

        /// <summary>
        /// Online, fetches one truck's data and stores both the truck id and the data as the user's
        /// single cached truck; offline, serves the cached truck with pending deletions hidden.
        /// </summary>
        public async Task<TruckData> ReadTruckDataAsync(Guid truckId)
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            // If the device is online, try to read the TruckData from the remote service 
            if (IsOnline)
            {
                try
                {
                    var truckData = await _remoteService.ReadTruckDataAsync(truckId);

                    // Update the cached-data
                    try
                    {
                        Log.Debug("Retrieved remote TruckData. Updating CachedData");
                        // Replacing TruckId and TruckData together keeps the cached data tagged
                        // with the truck it belongs to, which the offline branch compares against.
                        lock (_SyncRoot)
                            _cachedData_UNSAFE.Update(Session, a =>
                            {
                                a.TruckId = truckId;
                                a.TruckData = truckData;
                            });
                    }
                    catch { }

                    return truckData;
                }
                catch (Exception ex)
                {
                    if (ShouldGoOffline(ex))
                    {
                        Log.Warn($"Failed to retrieve remote TruckData ('{ex.Message}'). Going offline");
                        IsOnline = false;
                    }
                    else throw;
                }
            }

            // Otherwise, or if that fails, load it from cached data
            lock (_SyncRoot) try
                {
                    // If the cached data is for a different Truck, update it
                    var userData = _cachedData_UNSAFE.GetUserData(Session.UsernameAndClusterAlias);
                    // Only one truck's data is cached per user. When an offline request asks for a
                    // different truck, the cache is reset to an empty TruckData for that truck
                    // rather than returning another truck's data. While the previous truck still
                    // has queued edits, the cache is kept for them instead, so they are sent once
                    // online, and the other truck gets an empty TruckData.
                    if (userData.TruckId != truckId)
                    {
                        var queued = userData.TruckData;
                        // The generic Concat<IUpdateable> upcasts the four typed lists so their
                        // PendingRemoteAction values can be checked in one pass.
                        if (queued.Runs.Concat<Models.Bd2Api.IUpdateable>(queued.Dockets).Concat(queued.Cleanings).Concat(queued.Inspections).Any(a => a.PendingRemoteAction != null))
                            return new Models.Bd2Api.TruckData();
                        userData.TruckId = truckId;
                        userData.TruckData = new TruckData();
                        Log.Debug("Cached TruckData updated. Saving");
                        // The reset to an empty TruckData is saved at once, so the new truck id is
                        // persisted even if nothing else changes.
                        _cachedData_UNSAFE.Save();
                    }
                    // Lobs, statuses, locations and markers are handed out as the cached
                    // references, while the four item lists are rebuilt as new filtered lists.
                    var truckData = userData.TruckData;

                    // ... and return the TruckData property, but make sure that pending deletions are
                    // filtered out
                    return new Models.Bd2Api.TruckData
                    {
                        Lobs = truckData.Lobs,
                        RunStatuses = truckData.RunStatuses,
                        RunSubStatuses = truckData.RunSubStatuses,
                        Locations = truckData.Locations,
                        TrailerLobs = truckData.TrailerLobs,
                        Runs = truckData.Runs.Where(a => a.PendingRemoteAction != RemoteActions.Delete).ToList(),
                        Dockets = truckData.Dockets.Where(a => a.PendingRemoteAction != RemoteActions.Delete).ToList(),
                        Cleanings = truckData.Cleanings.Where(a => a.PendingRemoteAction != RemoteActions.Delete).ToList(),
                        Inspections = truckData.Inspections.Where(a => a.PendingRemoteAction != RemoteActions.Delete).ToList(),
                        TruckMarkers = truckData.TruckMarkers
                    };
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to retrieve cached TruckData. Clearing CachedData");
                    _cachedData_UNSAFE.Clear();
                    throw;
                }
        }

        /// <summary>
        /// Returns only the changes since the caller's known items; when offline or after a
        /// connectivity failure it returns an empty TruckUpdateData, meaning no changes.
        /// </summary>
        public async Task<TruckUpdateData> ReadTruckUpdateDataAsync(
            Guid truckId, 
            System.Collections.Generic.IEnumerable<Models.Bd2Api.Run> knownRuns, 
            System.Collections.Generic.IEnumerable<Models.Bd2Api.Docket> knownDockets, 
            System.Collections.Generic.IEnumerable<Models.Bd2Api.Cleaning> knownCleanings, 
            System.Collections.Generic.IEnumerable<Models.Bd2Api.Inspection> knownInspections)
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            // Try to get a TruckUpdateData from the remote service
            if (IsOnline)
            {
                try
                {
                    var truckUpdateData = await _remoteService.ReadTruckUpdateDataAsync(truckId, knownRuns, knownDockets, knownCleanings, knownInspections);

                    // Update the cached-data
                    if (truckUpdateData.Any()) try
                        {
                            Log.Debug("Retrieved remote TruckUpdateData. Updating CachedData");
                            lock (_SyncRoot)
                                _cachedData_UNSAFE.Update(Session, a =>
                                {
                                    // Each list is merged with its own sort rule so the cached
                                    // lists stay in the same order as the rest of the code
                                    // expects.
                                    ApplyChanges(a.TruckData.Runs, truckUpdateData.UpdatedRuns, truckUpdateData.DeletedRunIds, Models.Bd2Api.Run.SortComparison);
                                    ApplyChanges(a.TruckData.Dockets, truckUpdateData.UpdatedDockets, truckUpdateData.DeletedDocketIds, Models.Bd2Api.Docket.SortComparison);
                                    ApplyChanges(a.TruckData.Cleanings, truckUpdateData.UpdatedCleanings, truckUpdateData.DeletedCleaningIds, Models.Bd2Api.Cleaning.SortComparison);
                                    ApplyChanges(a.TruckData.Inspections, truckUpdateData.UpdatedInspections, truckUpdateData.DeletedInspectionIds, Models.Bd2Api.Inspection.SortComparison);
                                    // Truck markers are replaced wholesale rather than merged.
                                    a.TruckData.TruckMarkers = truckUpdateData.TruckMarkers;
                                });
                        }
                        catch { }

                    return truckUpdateData;
                }
                catch (Exception ex)
                {
                    if (ShouldGoOffline(ex))
                    {
                        Log.Warn($"Failed to retrieve remote TruckUpdateData ('{ex.Message}'). Going offline");
                        IsOnline = false;
                    }
                    else throw;
                }
            }

            return new TruckUpdateData();
        }

        /// <summary>
        /// The four UpdateAsync overloads differ only in which list receives the item offline and
        /// which sort order that list uses.
        /// </summary>
        public Task UpdateAsync(Models.Bd2Api.Run item, UpdateOptions opts)
            => DoUpdateAsync(
                remoteUpdateAsync: () => _remoteService.UpdateAsync(item, opts),
                updateTruckData: a => Update(a.Runs, item, Models.Bd2Api.Run.SortComparison));

        public Task UpdateAsync(Models.Bd2Api.Docket item, UpdateOptions opts)
            => DoUpdateAsync(
                remoteUpdateAsync: () => _remoteService.UpdateAsync(item, opts), 
                updateTruckData: a => Update(a.Dockets, item, Models.Bd2Api.Docket.SortComparison));

        public Task UpdateAsync(Models.Bd2Api.Cleaning item, UpdateOptions opts)
            => DoUpdateAsync(
                remoteUpdateAsync: () => _remoteService.UpdateAsync(item, opts), 
                updateTruckData: a => Update(a.Cleanings, item, Models.Bd2Api.Cleaning.SortComparison));

        public Task UpdateAsync(Models.Bd2Api.Inspection item, UpdateOptions opts)
            => DoUpdateAsync(
                remoteUpdateAsync: () => _remoteService.UpdateAsync(item, opts), 
                updateTruckData: a => Update(a.Inspections, item, Models.Bd2Api.Inspection.SortComparison));

        /// <summary>
        /// Tries the remote write first; the offline cache write runs only when the service is
        /// offline or the remote call just failed with a connectivity error.
        /// </summary>
        private async Task DoUpdateAsync(
            Func<Task> remoteUpdateAsync,
            Action<Models.Bd2Api.TruckData> updateTruckData)
        {
            if (Session == null)
                throw new InvalidOperationException("Not logged in");

            // If the device is online, try to update the remote data 
            if (IsOnline)
            {
                try
                {
                    // Returns without touching the cache, since the remote service reports
                    // completion through the Handle callbacks, which update the cache.
                    await remoteUpdateAsync();
                    return;
                }
                catch (RemoteService.ErrorResponseException ex)
                {
                    // An error response from the server is shown to the user and the call ends.
                    // The edit is neither queued nor cached, and the service stays online.
                    if (ex.Errors.Length > 1)
                        App.DisplayErrorAlert(String.Join(Environment.NewLine, ex.Errors));
                    else App.DisplayErrorAlert(ex.Errors[0]);
                    return;
                }
                catch (Exception ex)
                {
                    if (ShouldGoOffline(ex))
                    {
                        Log.Warn($"Failed to update remote data ('{ex.Message}'). Going offline");
                        IsOnline = false;
                    }
                    else throw;
                }
            }

            // If the device isn't online, update the cached-data with the updated item
            lock (_SyncRoot)
                _cachedData_UNSAFE.Update(Session, a =>
                {
                    updateTruckData(a.TruckData);
                });
        }

        /// <summary>
        /// Each handler maps a remote completion to a cache change for one list and the matching
        /// public callback.
        /// </summary>
        private void HandleRemoteRunUpsertComplete(Models.Bd2Api.Run updated, Models.Bd2Api.Run original, UpdateOptions opts)
            => DoHandleRemoteUpdateComplete(a => Update(a.Runs, updated, Models.Bd2Api.Run.SortComparison), () => OnRunUpsertComplete?.Invoke(updated, original, opts));

        private void HandleRemoteDocketUpsertComplete(Models.Bd2Api.Docket updated, Models.Bd2Api.Docket original, UpdateOptions opts)
            => DoHandleRemoteUpdateComplete(a => Update(a.Dockets, updated, Models.Bd2Api.Docket.SortComparison), () => OnDocketUpsertComplete?.Invoke(updated, original, opts));

        private void HandleRemoteCleaningUpsertComplete(Models.Bd2Api.Cleaning updated, Models.Bd2Api.Cleaning original, UpdateOptions opts)
            => DoHandleRemoteUpdateComplete(a => Update(a.Cleanings, updated, Models.Bd2Api.Cleaning.SortComparison), () => OnCleaningUpsertComplete?.Invoke(updated, original, opts));

        private void HandleRemoteInspectionUpsertComplete(Models.Bd2Api.Inspection updated, Models.Bd2Api.Inspection original, UpdateOptions opts)
            => DoHandleRemoteUpdateComplete(a => Update(a.Inspections, updated, Models.Bd2Api.Inspection.SortComparison), () => OnInspectionUpsertComplete?.Invoke(updated, original, opts));

        /// <summary>
        /// Deletes are only handled for dockets, cleanings and inspections; runs have no delete
        /// handler here.
        /// </summary>
        private void HandleRemoteDocketDeleteComplete(string key, UpdateOptions opts)
            => DoHandleRemoteUpdateComplete(a => Remove(a.Dockets, key), () => OnDocketDeleteComplete?.Invoke(key, opts));

        private void HandleRemoteCleaningDeleteComplete(string key, UpdateOptions opts)
            => DoHandleRemoteUpdateComplete(a => Remove(a.Cleanings, key), () => OnCleaningDeleteComplete?.Invoke(key, opts));

        private void HandleRemoteInspectionDeleteComplete(string key, UpdateOptions opts)
            => DoHandleRemoteUpdateComplete(a => Remove(a.Inspections, key), () => OnInspectionDeleteComplete?.Invoke(key, opts));

        private void DoHandleRemoteUpdateComplete(
            Action<Models.Bd2Api.TruckData> updateTruckData,
            Action onComplete)
        {
            // The cache is updated before listeners are notified, so a listener that reads cached
            // data sees the saved item. Cache errors are swallowed so the callback still fires.
            try
            {
                Log.Debug("Remote data update complete. Updating cached UserData");
                lock (_SyncRoot)
                    _cachedData_UNSAFE.Update(Session, a =>
                {
                    updateTruckData(a.TruckData);
                });
            }
            catch { }

            onComplete?.Invoke();
        }

        /// <summary>
        /// Decides whether an exception means the network is unavailable. An API error counts
        /// unless it is 400 or 401, for example 500 or 503 gives true and 401 gives false.
        /// Otherwise only HTTP request, socket and cancellation exceptions count, so a timeout
        /// surfacing as TaskCanceledException also goes offline.
        /// </summary>
        private bool ShouldGoOffline(Exception ex) => ex switch 
            { 
                JsonApiServiceException apiException => apiException.StatusCode != HttpStatusCode.BadRequest && 
                                                        apiException.StatusCode != HttpStatusCode.Unauthorized,
                _ => ex is HttpRequestException || ex is SocketException || 
                     ex is TaskCanceledException || ex is OperationCanceledException
            };

        /// <summary>
        /// Upserts by key, replacing an existing item in place or appending a new one, then
        /// re-sorts the whole list.
        /// </summary>
        private static void Update<TItem>(System.Collections.Generic.List<TItem> items, TItem updated, Comparison<TItem> sortComparison)
            where TItem : Models.Bd2Api.IUpdateable
        {
            var updatedKey = updated.GetKey();
            var index = items.FindIndex(a => a.GetKey() == updatedKey);
            if (index >= 0)
                items[index] = updated;   
            else items.Add(updated);
            items.Sort(sortComparison);
        }

        /// <summary>
        /// Removes the first item with the given key; a key not in the list is ignored without
        /// logging.
        /// </summary>
        private static void Remove<TItem>(System.Collections.Generic.List<TItem> items, string key)
            where TItem : Models.Bd2Api.IUpdateable
        {
            var index = items.FindIndex(a => a.GetKey() == key);
            if (index >= 0)
                items.RemoveAt(index);
        }

        /// <summary>
        /// Merges a batch of server changes into a cached list. For example, with cached keys A and
        /// B, updated B' and C, and deleted A, the list becomes B' and C in sort order. Updates are
        /// applied before deletes, so an id in both ends up removed.
        /// </summary>
        private static void ApplyChanges<TItem>(
            System.Collections.Generic.List<TItem> items, 
            TItem[] updated, 
            Models.Bd2Api.LobbedId[] deleted, 
            Comparison<TItem> sortComparison)
            where TItem : Models.Bd2Api.IUpdateable
        {
            // With nothing updated or deleted the list is left as is and not re-sorted.
            if (!updated.Any() && !deleted.Any())
                return;

            updated.ForEach(a => // Foreach updated item
            {
                var key = a.GetKey();
                var index = items.FindIndex(b => b.GetKey() == key);
                if (index >= 0) items[index] = a; // If it already exists, update it
                else items.Add(a); // Otherwise, add it
            });

            deleted.Select(a => a.GetKey()).ForEach(key => // Foreach deleted item
            {
                var index = items.FindIndex(b => b.GetKey() == key);
                // A delete for an unknown key only logs a warning; the rest of the batch is still
                // applied.
                if (index >= 0) items.RemoveAt(index); // If it exists, delete it
                else Log.Warn($"CachedService.ApplyChanges() failed to find {typeof(TItem)} Key='{key}' to delete");
            });

            // Sorting once after the whole batch keeps the cost to a single sort however many
            // items changed.
            items.Sort(sortComparison);
        }

        /// <summary>
        /// Static, so all instances of this class share one lock around the cache.
        /// </summary>
        private static readonly object _SyncRoot = new();
        private readonly Models.Bd2Api.UserSession.IProvider _sessionProvider;
        private readonly IService _remoteService;
        /// <summary>
        /// Every access to this object in this class is made while holding _SyncRoot.
        /// </summary>
        private readonly CachedServiceData _cachedData_UNSAFE;
        /// <summary>
        /// The service starts online, so the first calls try the remote service before any failure
        /// has been seen.
        /// </summary>
        private bool _isOnline = true;
    }
}
