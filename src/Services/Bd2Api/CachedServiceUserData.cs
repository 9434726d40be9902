/*
 * Holds one cached user's credential hashes, session and truck data, serialized inside
 * CachedServiceData; Secret is a legacy credential moved into a hash field during login.
 */
using MireVel.Models.Bd2Api;

namespace MireVel.Services.Bd2Api;

public class CachedServiceUserData
{
    [Obsolete] public string? Secret { get; set; }
    public string HashedPassword { get; set; }
    public string? HashedNfcTag { get; set; }
    public UserSession Session { get; set; }
    public TrucksData TrucksData { get; set; } = new();
    public Guid TruckId { get; set; }
    public TruckData TruckData { get; set; } = new();
}
