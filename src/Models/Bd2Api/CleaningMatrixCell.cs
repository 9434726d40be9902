/*
 * Holds one cleaning-type code for a from-product and to-product pair, and either product may be
 * null.
 */
using System;

namespace MireVel.Models.Bd2Api;

public class CleaningMatrixCell
{
    public Guid? FromProductId { get; set; }
    public Guid? ToProductId { get; set; }
    public string CleaningTypeCode { get; set; }

}
