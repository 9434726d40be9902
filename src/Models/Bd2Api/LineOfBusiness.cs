/*
 * Holds the settings of one line of business: the cleaning types and chemicals it offers, a
 * maximum cleaning age, whether due cleanings are forced, whether inspection is allowed, and its
 * role and feature-flag strings. Fixed GUIDs name known businesses, and single-character codes
 * name known roles and feature flags.
 */
using System;
using System.Linq;

namespace MireVel.Models.Bd2Api;

public class LineOfBusiness
{
    public static class KnownIds
    {
        public readonly static Guid LordatroGrapes = new Guid("D945F877-28A1-4EC7-BDDA-1EBACE31CBF0");
        public readonly static Guid LordatroMilk = new Guid("B190E37A-3343-43AA-B720-6491F01B2444");
        public readonly static Guid LordatroOils = new Guid("9E9B8325-1FA8-49EF-9223-1A95D6394A77");
        public readonly static Guid LordatroWine = new Guid("EEB70ADC-249D-4555-91A3-76C41ECF913A");
        public readonly static Guid CalleriaMilk = new Guid("71A964B4-162B-43C8-8AC1-DEE895632A06");
    }

    public static class KnownRoles
    {
        public static readonly char Admin = 'A';
    }

    public static class KnownFeatureFlags
    {
        public static readonly char MobileDiagnosticsAutoMail = 'M';
        public static readonly char DisableFirebaseNotificationService = 'F';
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public CleaningType[] CleaningTypes { get; set; }
    public CleaningChemical[] CleaningChemicals { get; set; }
    public TimeSpan CleaningMaxAge { get; set; }
    public bool ForceDueCleanings { get; set; }
    /// <summary>
    /// Cleaning is available only when at least one cleaning type exists. CleaningTypes must be set
    /// first, because Any throws on a null array.
    /// </summary>
    public bool CanClean => CleaningTypes.Any();
    public bool CanInspect { get; set; }
    public string Roles { get; set; }
    public string FeatureFlags { get; set; }

    public override string ToString() => Name;
}
