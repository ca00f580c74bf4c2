/*
 * Zero is HighestHeatValue, so it is the default value.
 */
namespace lordaTix
{
    internal enum FuelFallbackOrder
    {
        HighestHeatValue = 0,
        LowestHeatValue = 1
    }
}
