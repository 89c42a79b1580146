/*
 * Declares an internal pair of nullable slots, a value and its reference id.
 */
namespace pelnerix.Models.EmClient;

internal interface ValueHoldingThing
{
    object? Value { get; set; }

    object? ValueRefID { get; set; }
}
