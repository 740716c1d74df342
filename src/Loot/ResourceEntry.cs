/*
 * One weighted loot entry: a prefab with a Min to Max count range.
 */
using Gravegoods.Config;

namespace Gravegoods.Loot
{
    internal sealed class ResourceEntry
    {
        internal string Prefab;
        internal int Min;
        internal int Max;
        internal float Weight;
    }
}
