/*
 * Stand-in for the RegeneratingWorld add-on (GUID jg224.RegeneratingWorld), which regenerates
 * locations unless a chest there has been touched. IsSensitive says whether a chest blocks that:
 * here, whenever the chest's saved inventory holds any item.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JG224.RegeneratingWorld.Runtime
{
    public static class LocationChestProtection
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSensitive(ZDO zdo, GameObject prefab)
        {
            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            if (data == null) return false;
            var saved = new Inventory("saved", null, 32, 32);
            saved.Load(new ZPackage(data));
            return saved.GetAllItems().Count > 0;
        }
    }
}
