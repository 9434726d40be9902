/*
 * Cleaning types carry flags for whether a chemical and a temperature are required, and
 * GetMostThorough picks the stronger of two types, ranking KOSH_CIP over CIP over DRAIN.
 */
namespace MireVel.Models.Bd2Api;

public class CleaningType
{
    public static class KnownCodes
    {
        public const string Cip = "CIP";
        public const string Drain = "DRAIN";
        public const string KosherCip = "KOSH_CIP";
    }

    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsChemicalRequired { get; set; }
    public bool IsTemperatureRequired { get; set; }
    public override string ToString() => Name;

    /// <summary>
    /// Argument order matters when a code is unknown: an unknown or null a returns b whatever b is.
    /// So (X, DRAIN) gives DRAIN, (DRAIN, X) also gives DRAIN, and (X, Y) gives Y.
    /// </summary>
    public static CleaningType GetMostThorough(CleaningType a, CleaningType b)
    {
        switch (a?.Code)
        {
            case KnownCodes.Cip:
                if (b is null || b.Code != KnownCodes.KosherCip)
                    return a;
                return b;
            case KnownCodes.Drain:
                if (b is null || (b.Code != KnownCodes.Cip && b.Code != KnownCodes.KosherCip))
                    return a;
                return b;
            case KnownCodes.KosherCip:
                return a;
            default:
                //Any quality will do regardless..
                return b;
        }
    }
}
