/*
 * Secure settings are kept as one JSON string under the secureSettings key in platform secure
 * storage. SafeLoad reads that string; when it is absent, SafeLoad builds settings from three
 * older single-value keys, saves them in the new form and deletes the old keys. SaveAsync writes
 * the whole object back. TryCreateDecoratedKey forms the tenant-and-user key under which truck IDs
 * are stored.
 */
using MireVel.Models.Bd2Api;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MireVel.Models;

public class SecureSettings
{
    private const string Key = "secureSettings";

    private const string OldTenantCodeKey = "tenantCode";
    private const string OldUsernameAndClusterAliasKey = "usernameAndClusterAlias";
    private const string OldTruckIdKey = "truckId";

    public string OverrideTenantCode { get; set; }

    public string TenantCode { get; set; }
    public string UsernameAndClusterAlias { get; set; }
    public DateTimeOffset? LastHeartbeat { get; set; }
    public Dictionary<string, Guid> TruckIdsByDecoratedKey { get; set; } = [];
    public UserSession Session { get; set; }


    public static SecureSettings SafeLoad()
    {
        // The async storage call is blocked on with .Result, so loading runs synchronously.
        var json = SecureStorage.GetAsync(Key).Result;

        if (json == null)
        {
            try
            {
                var settings = new SecureSettings
                {
                    TenantCode = SecureStorage.GetAsync(OldTenantCodeKey).Result is string oldTenantCode
                        ? _string.DyToNull(oldTenantCode.Trim())
                        : null,
                    UsernameAndClusterAlias = SecureStorage.GetAsync(OldUsernameAndClusterAliasKey).Result is string oldUsernameAndClusterAlias
                        ? _string.DyToNull(oldUsernameAndClusterAlias.Trim())
                        : null
                };

                // The old truck ID moves over only when it parses as a GUID and both tenant and
                // user values exist to key it.
                if (Guid.TryParse(SecureStorage.GetAsync(OldTruckIdKey).Result, out var truckIdValue)
                    && TryCreateDecoratedKey(settings.TenantCode, settings.UsernameAndClusterAlias, out var decoratedKey))
                {
                    settings.TruckIdsByDecoratedKey[decoratedKey] = truckIdValue;
                }

                // Saving comes before removing the old keys, so a failed save jumps to the catch
                // with the old values still stored, and the migration can run again on the next
                // load.
                settings.SaveAsync().Wait();
                SecureStorage.Remove(OldTenantCodeKey);
                SecureStorage.Remove(OldUsernameAndClusterAliasKey);
                SecureStorage.Remove(OldTruckIdKey);
                return settings;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"SecureSettings.Load() failed to migrate old format");
            }

            return new SecureSettings();
        }

        return JsonConvert.DeserializeObject<SecureSettings>(json);
    }

    public Task SaveAsync()
    {
        return SecureStorage.SetAsync(Key, JsonConvert.SerializeObject(this));
    }

    public static bool TryCreateDecoratedKey(string tenantCode, string usernameAndClusterAlias, out string decoratedKey)
    {
        if (string.IsNullOrWhiteSpace(tenantCode) || string.IsNullOrWhiteSpace(usernameAndClusterAlias))
        {
            decoratedKey = null;
            return false;
        }

        // For tenant "t1" and user "user1@c2" the key is "T1:USER1@C2"; uppercasing maps inputs
        // that differ only in case to one key.
        decoratedKey = $"{tenantCode}:{usernameAndClusterAlias}".ToUpper();
        return true;
    }
}
