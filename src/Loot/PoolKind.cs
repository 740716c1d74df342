/*
 * Tells the gear pool apart from the ammo pool when a pool is built or rolled.
 */
namespace Gravegoods.Loot;

/// <summary>
/// Which bonus roll a pool belongs to.
/// </summary>
internal enum PoolKind
{
    Gear,
    Ammo
}
