/*
 * Declaration order is progression order, so Meadows is zero and DeepNorth is highest, and
 * comparing values compares rungs.
 */
namespace Gravegoods.Loot;

/// <summary>
/// A biome from the loot file, in progression order.
/// The names are the ones the loot file uses.
/// </summary>
internal enum Tier
{
    Meadows,
    BlackForest,
    Swamp,
    Mountain,
    Plains,
    Mistlands,
    Ashlands,
    DeepNorth
}
