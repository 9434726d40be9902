/*
 * Builds map markers from a run's pickup and dropoff. Each factory copies a name, address and
 * coordinates into a new OtherMarker, with red pins for the main points and orange pins for their
 * access points. Coordinates are copied as nullable values, so a run without them gives a marker
 * with a null Lat or Lon.
 */
namespace MireVel.Models;

public class OtherMarker
{
    public enum Icons
    {
        RED_PIN,
        ORANGE_PIN
    }

    public string Name { get; set; }
    public string Address { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    /// <summary>
    /// The icon is init-only, so it stays fixed once a factory sets it.
    /// </summary>
    public Icons Icon { get; init; }

    public static OtherMarker CreatePickupMarker(Bd2Api.Run run)
    {
        return new OtherMarker
        {
            Name = run.PickupName,
            Address = run.PickupAddress,
            Lat = run.PickupLat,
            Lon = run.PickupLon,
            Icon = Icons.RED_PIN
        };
    }

    public static OtherMarker CreatePickupAccessMarker(Bd2Api.Run run)
    {
        return new OtherMarker
        {
            Name = run.PickupName+" Access",
            Address = run.PickupAddress,
            Lat = run.PickupAccessLat,
            Lon = run.PickupAccessLon,
            Icon = Icons.ORANGE_PIN
        };
    }

    public static OtherMarker CreateDropoffMarker(Bd2Api.Run run)
    {
        return new OtherMarker
        {
            Name = run.DropoffName,
            Address = run.DropoffAddress,
            Lat = run.DropoffLat,
            Lon = run.DropoffLon,
            Icon = Icons.RED_PIN
        };
    }

    public static OtherMarker CreateDropoffAccessMarker(Bd2Api.Run run)
    {
        return new OtherMarker
        {
            Name = run.DropoffName + " Access",
            Address = run.DropoffAddress,
            Lat = run.DropoffAccessLat,
            Lon = run.DropoffAccessLon,
            Icon = Icons.ORANGE_PIN
        };
    }
}
