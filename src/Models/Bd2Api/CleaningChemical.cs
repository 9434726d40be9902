/*
 * Holds a chemical's code and name, and ToString returns the name.
 */
namespace MireVel.Models.Bd2Api;

public class CleaningChemical
{
    public string Code { get; set; }
    public string Name { get; set; }
    public override string ToString() => Name;
}
