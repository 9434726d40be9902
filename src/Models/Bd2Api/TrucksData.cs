/*
 * Wraps the trucks array, which starts empty rather than null.
 */
namespace MireVel.Models.Bd2Api
{
    public class TrucksData
    {
        public Truck[] Trucks { get; set; } = System.Array.Empty<Truck>();
    }
}
