/*
 * Docket holds one docket of a run, linked through RunId and RunMireVelId. It carries electronic
 * and paper numbers, product, quantity and kilograms, photo thumbnails with pending photo changes,
 * and several option fields. GetKey builds the docket's own key, and GetRunKey builds its run's
 * key from the run IDs and the same LobId, both through KeyHelper.Format. SortComparison orders
 * dockets by ElectronicNo.
 */
using System;

namespace MireVel.Models.Bd2Api;

public class Docket : IUpdateable
{
    public static class KnownSourceCodes
    {
        public const string Dispatch = "DISPATCH";
        public const string Mobile = "MOBILE";
    }

    public const int CargoPhotoCount = 4;

    public Guid? MireVelId { get; set; }
    public Guid Id { get; set; }
    public Guid LobId { get; set; }

    public Guid? RunMireVelId { get; set; }
    public Guid RunId { get; set; }
    public Guid TruckId { get; set; }
    public DateTimeOffset? UpdatedOn { get; set; }
    public int? ElectronicNo { get; set; }
    public string PaperNo { get; set; }
    public Guid? ProductId { get; set; }
    public double? Quantity { get; set; }
    public int? Kg { get; set; }
    /// <summary>
    /// The array starts with CargoPhotoCount (4) empty slots, while CargoPhotoChanges starts out
    /// null.
    /// </summary>
    public string[] CargoThumbs { get; set; } = new string[CargoPhotoCount];
    public string[] CargoPhotoChanges { get; set; }
    public string PaperThumb { get; set; }
    public string PaperPhotoChange { get; set; }
    public string SourceCode { get; set; }
    public Guid? JoId_GRADE { get; set; }
    public Guid? JoId_SPECIES { get; set; }
    public Guid? JoId_LENGTH { get; set; }
    public string JoValue_CMPT { get; set; }
    public string JoValue_SET { get; set; }
    public string JoValue_SRC_TEMP_C { get; set; }
    public string JoValue_EU_ELIG { get; set; }
    public RemoteActions? PendingRemoteAction { get; set; }

    public string GetKey()
    {
        return KeyHelper.Format(MireVelId, Id, LobId);
    }
    public string GetRunKey()
    {
        return KeyHelper.Format(RunMireVelId, RunId, LobId);
    }

    private readonly Guid _instanceId = Guid.NewGuid();
    public string GetDebugId() => $"{GetKey()}:{_instanceId}";

    /// <summary>
    /// Dockets sort by ascending ElectronicNo, and a missing number counts as 0. So 5, null, 3
    /// sorts to null, 3, 5, and a null ties with an actual 0.
    /// </summary>
    public static Comparison<Docket> SortComparison { get; } = (a, b) => (a.ElectronicNo ?? default).CompareTo(b.ElectronicNo ?? default);
}
