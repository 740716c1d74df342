/*
 * Plain data records that the pool-building code fills in: one for each pool entry, and one for
 * each listed name that produced nothing, which is kept for the report.
 */
using UnityEngine;

namespace Gravegoods.Loot
{
    /// <summary>
    /// One entry of a pool, whether it resolved to a prefab or not.
    /// </summary>
    internal sealed class PoolItem
    {
        internal string Prefab;
        internal GameObject Go;           // null when the name does not exist in this build
        internal Tier Tier;
        internal PoolKind Kind;
        internal string Because;          // why this rung
        internal string Enhancer;
    }

    /// <summary>One listed name that produced nothing, kept for the report.</summary>
    internal sealed class Exclusion
    {
        internal string Prefab;
        internal PoolKind Kind;
        internal string Reason;
    }
}
