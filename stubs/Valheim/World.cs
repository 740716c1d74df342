/*
 * Stand-in for Valheim's world: global keys (ZoneSystem), biomes and the map that places them
 * (WorldGenerator: fixed bands of 1000 m along x from the origin, one biome each in progression
 * order, with sea everywhere else), the world level, the cheat flags, and prefab names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
}

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        AshLands,
        DeepNorth,
        Ocean
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    private static readonly Heightmap.Biome[] s_bands =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        int band = (int)Math.Floor(point.x / 1000f);
        return band >= 0 && band < s_bands.Length ? s_bands[band] : Heightmap.Biome.Ocean;
    }
}

public class Game
{
    public static int m_worldLevel;
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static class CheatUtils
{
    /// <summary>True when the object was spawned or changed with cheats on.</summary>
    public static bool IsCheated(ZDO zdo) => zdo.GetBool(ZDOVars.s_cheated);
}

public static class Utils
{
    /// <summary>The prefab's name without what the engine appends to a copy, such as "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut < 0 ? name : name.Substring(0, cut);
    }
}
