/*
 * Persists cached user sessions, hashed credentials and truck data to a JSON file, keyed by the
 * upper-cased username-and-cluster-alias and tied to one tenant code. Load reads the file and runs
 * Patch to validate runs and reconcile the stored tenant with SecureSettingsVm, returning an empty
 * instance on any failure. LogIn returns a cached session when tenant, user and a credential hash
 * match. The Update methods change one user's entry and write the whole cache back, wiping file
 * and memory if the change or save throws.
 */
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;
using Newtonsoft.Json;

namespace MireVel.Services.Bd2Api;

public class CachedServiceData
{
    /// <summary>
    /// Null until Patch or a login sets it; a login for a different tenant makes LogIn fail and
    /// makes Update(Login, UserSession?) drop every user.
    /// </summary>
    public string? TenantCodeUpper { get; set; }
    /// <summary>
    /// Keys are upper-cased only when going through GetUserData, LogIn and Update, so direct access
    /// must upper-case them too.
    /// </summary>
    public Dictionary<string, CachedServiceUserData> UserDataByUncaUpper { get; set; } = [];

    public static CachedServiceData Load()
    {
        try
        {
            var filePath = GetFilePath();
            if (File.Exists(filePath))
            {
                Log.Info($"Loading CachedServiceData '{filePath}'");
                var data = JsonConvert.DeserializeObject<CachedServiceData>(File.ReadAllText(filePath));
                // A file that deserializes to null, or a failed Patch, falls through to an empty
                // cache.
                if (data?.Patch() == true)
                {
                    return data;
                };
                Log.Warn($"Loaded CachedServiceData is invalid. Discarding");
            }
            else
            {
                Log.Info($"CachedServiceData '{filePath}' not found");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Failed to load CachedServiceData");
        }
        // Any read, parse or patch failure yields an empty cache; the bad file is not deleted here
        // and is overwritten at the next Save.
        return new();
    }

    public void Save()
    {
        var filePath = GetFilePath();
        Log.Info($"Saving CachedServiceData '{filePath}'");
        var json = JsonConvert.SerializeObject(this);
        File.WriteAllText(filePath, json);
    }

    public void Clear()
    {
        var filePath = GetFilePath();
        if (File.Exists(filePath))
        {
            Log.Info($"Deleting CachedServiceData '{filePath}'");
            File.Delete(filePath);
        }
        else
        {
            Log.Info($"CachedServiceData '{filePath}' not found. Not deleting");
        }
        // Memory is reset whether or not the file existed, so the instance always matches an empty
        // cache afterwards.
        TenantCodeUpper = null;
        UserDataByUncaUpper.Clear();
    }

    /// <summary>
    /// An unknown user gets a new empty entry stored in the dictionary, which persists only on a
    /// later Save.
    /// </summary>
    public CachedServiceUserData GetUserData(string usernameAndClusterAlias)
    {
        var unca = usernameAndClusterAlias.ToUpper();
        if (!UserDataByUncaUpper.TryGetValue(unca, out var ret))
        {
            ret = new CachedServiceUserData();
            UserDataByUncaUpper.Add(unca, ret);
        }
        return ret;
    }

    /// <summary>
    /// Succeeds only for the same tenant, an existing user with a non-null Session, and a non-blank
    /// supplied hash equal to the stored one; a blank password with a matching NFC hash still
    /// succeeds.
    /// </summary>
    public bool LogIn(Login login, out UserSession? session)
    {
        var tenantCode = login.TenantCode.ToUpper();
        var usernameAndClusterAlias = login.UsernameAndClusterAlias.ToUpper();
        if (tenantCode == TenantCodeUpper && UserDataByUncaUpper.TryGetValue(usernameAndClusterAlias, out var ud))
        {
            var hashedPassword = login.HashPassword();
            var hashedNfcTag = login.HashNfcTag();
            // Migrating a legacy Secret first lets a user whose only stored credential is Secret
            // match on this same call; the file is written only when migration changed something.
            if (UpdateSecret(ud, hashedPassword, hashedNfcTag))
            {
                Save();
            }
            if (ud.Session != null
                && ((!string.IsNullOrWhiteSpace(hashedPassword)
                     && hashedPassword == ud.HashedPassword) || 
                    (!string.IsNullOrWhiteSpace(hashedNfcTag)
                     && hashedNfcTag == ud.HashedNfcTag)))
            {
                session = ud.Session;
                return true;
            }
        }
        session = null;
        return false;
    }

    /// <summary>
    /// On failure the whole cache, not only this user, is cleared before the exception is rethrown.
    /// </summary>
    public void Update(UserSession session, Action<CachedServiceUserData> update)
    {
        try
        {
            update.Invoke(GetUserData(session.UsernameAndClusterAlias));
            Log.Debug("CachedServiceUserData updated. Saving");
            Save();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update CachedServiceUserData. Clearing");
            Clear();
            throw;
        }
    }

    /// <summary>
    /// Keyed by the login's alias instead of the session's; otherwise behaves like the session
    /// overload.
    /// </summary>
    public void Update(Login login, Action<CachedServiceUserData> update)
    {
        try
        {
            update.Invoke(GetUserData(login.UsernameAndClusterAlias));
            Log.Debug("CachedServiceUserData updated. Saving");
            Save();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update CachedServiceUserData. Clearing");
            Clear();
            throw;
        }
    }

    /// <summary>
    /// Null hashes keep the previous values, but a null session overwrites the cached one, after
    /// which LogIn fails for that user.
    /// </summary>
    public void Update(Login login, UserSession? session)
    {
        Update(login, a =>
        {
            var tenantCodeUpper = login.TenantCode.ToUpper();
            if (tenantCodeUpper != TenantCodeUpper)
            {
                Log.Info($"Tenant changed. Clearing CachedServiceData");
                // Clear drops every user, including the entry passed in as a, so it is added back.
                Clear();
                UserDataByUncaUpper.Add(login.UsernameAndClusterAlias.ToUpper(), a);
                // With a locked tenant setting, a login for another tenant throws, which through
                // Update clears the cache again and rethrows.
                if (!SecureSettingsVm.Instance.CanSetTenantCode)
                {
                    if (tenantCodeUpper != SecureSettingsVm.Instance.TenantCode?.ToUpper())
                    {
                        throw new("TenantCode doesn't match SecureStorageVm.TenantCode");
                    }
                }
                TenantCodeUpper = tenantCodeUpper;
            }
            // Guards against storing one user's session under another user's key.
            if (session != null && login.UsernameAndClusterAlias.ToUpper() != session.UsernameAndClusterAlias.ToUpper())
            {
                throw new("UsernameAndClusterAlias doesn't match session.UsernameAndClusterAlias");
            }
            var hashedPassword = login.HashPassword();
            var hashedNfcTag = login.HashNfcTag();
            UpdateSecret(a, hashedPassword, hashedNfcTag);
            // A null hash keeps the stored value; a blank non-null one replaces it.
            a.HashedPassword = hashedPassword ?? a.HashedPassword;
            a.HashedNfcTag = hashedNfcTag ?? a.HashedNfcTag;
            a.Session = session;
        });
    }

    /// <summary>
    /// Password is checked before NFC tag and at most one is migrated per call; the moved hash goes
    /// to the matching field and Secret is cleared.
    /// </summary>
    private bool UpdateSecret(CachedServiceUserData ud, string? hashedPassword, string? hashedNfcTag)
    {
        // For compatibility with code from early January 2025
        if (!string.IsNullOrWhiteSpace(hashedPassword)
            && hashedPassword == ud.Secret)
        {
            ud.HashedPassword = hashedPassword;
            ud.Secret = null;
            return true;
        }
        if (!string.IsNullOrWhiteSpace(hashedNfcTag)
            && hashedNfcTag == ud.Secret)
        {
            ud.HashedNfcTag = hashedNfcTag;
            ud.Secret = null;
            return true;
        }
        return false;
    }

    private static string GetFilePath() =>
        App.GetFilePath(AppSettings.Instance.Bd2ApiCacheFilename);

    // Patch up any old CachedData missing required properties
    private bool Patch()
    {
        try
        {
            // A single run without StatusRegions rejects the whole cache; a null TruckData or Runs
            // throws here and fails the patch as well.
            var hasNullStatusRegions = UserDataByUncaUpper.Values
                .SelectMany(a => a.TruckData.Runs)
                .Any(a => a.StatusRegions == null);
            if (hasNullStatusRegions)
            {
                throw new NotSupportedException("CachedServiceData Run has no StatusRegions");
            }
            // Originally TenantCode was never stored. Now it is we need to ensure backwards
            // compatibility with previous versions of the App.
            // - Previous App versions only support Tenant code = Dynes.
            // - Nothing needs to be cached unless there is data to cache.
            // - A UserSession will never be cached with a Tenant Code != Dynes
            //   because this was NotSupported before TenantCode was added.
            // Simple Copy to SecureStorage TenantCode if value missing, and CachedData is
            // present, and the old value was Dynes.
            // Otherwise throw.
            // This is simple and prevents any other inconsistencies.
            if (string.IsNullOrWhiteSpace(TenantCodeUpper))
            {
                if (string.IsNullOrWhiteSpace(SecureSettingsVm.Instance.TenantCode))
                {
                    if (!SecureSettingsVm.Instance.CanSetTenantCode)
                    {
                        throw new("CachedServiceData cannot set SecureStorageVm.TenantCode");
                    }
                    // Filling an unset setting with the known code makes the check below pass.
                    SecureSettingsVm.Instance.TenantCode = Tenant.KnownCodes.Lordatro;
                }
                var tenantCodeUpper = SecureSettingsVm.Instance.TenantCode?.ToUpper();
                if (tenantCodeUpper != Tenant.KnownCodes.Lordatro.ToUpper())
                {
                    throw new("CachedServiceData.TenantCode is missing and SecureStorageVm.TenantCode is non-Dynes");
                }
                TenantCodeUpper = tenantCodeUpper;
            }
            // Subsequently TenantCode will now always be available, and also it won't be modified.
            if (!SecureSettingsVm.Instance.CanSetTenantCode)
            {
                // With a locked tenant setting, a cache belonging to another tenant is rejected
                // and Load discards it.
                if (TenantCodeUpper != SecureSettingsVm.Instance.TenantCode?.ToUpper())
                {
                    throw new("CachedServiceData.TenantCode doesn't match SecureStorageVm.TenantCode");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Failed to patch CachedData");
            // SecureSettingsVm.Instance.TenantCode may already have been written above even though
            // the data is discarded.
            return false;
        }
        return true;
    }
}
