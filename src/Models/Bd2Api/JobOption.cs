/*
 * A job option pairs an ID with a category code (GRADE, SPECIES and LENGTH are the known ones) and
 * a description, which ToString returns.
 */
using System;

namespace MireVel.Models.Bd2Api;

public class JobOption
{
    public class KnownCategoryCodes
    {
        public const string Grade = "GRADE";
        public const string Species = "SPECIES";
        public const string Length = "LENGTH";
    }

    public Guid Id { get; set; }
    public string CategoryCode { get; set; }
    public string Description { get; set; }
    public override string ToString() => Description;
}
