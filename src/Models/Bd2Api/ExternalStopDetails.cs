/*
 * Holds one stop's address, product details, instructions and quantity; as a record, instances
 * with equal values compare equal.
 */
using System.Transactions;
using Newtonsoft.Json;

namespace MireVel.Models.Bd2Api;

public record ExternalStopDetails
{
    public string? StopAddress { get; set; }
    public string? Sku { get; set; }
    public string? ProductName { get; set; }
    public string? ProductDescription { get; set; }
    public string? SpecialInstructions { get; set; }
    public decimal Quantity { get; set; }
}
