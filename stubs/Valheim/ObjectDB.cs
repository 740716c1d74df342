/*
 * Stand-in for Valheim's ObjectDB, the game's list of item prefabs and recipes, and for its
 * Localization, which turns an item's name token into the name players see. LoadGameData fills
 * both from gamedata.txt, a small text file of items and recipes that ships inside this assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Reads the assembly's embedded gamedata.txt to build item objects and recipes, and fills the word
/// table behind Localization. Here instance is set only by LoadGameData, unlike Valheim, where
/// ObjectDB is a MonoBehaviour that sets it in Awake.
/// </summary>
public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    /// <summary>
    /// Item lines read "Prefab ItemType [stack=N] [quality=N] [durability=N+perLevel] [ammo=type]
    /// [dlc=name]: Display name". Recipe lines read "recipe [disabled] Prefab: Item amount [upgrade], ...".
    /// </summary>
    public static void LoadGameData()
    {
        var db = new ObjectDB();
        var words = new Dictionary<string, string>(StringComparer.Ordinal);
        using (Stream stream = typeof(ObjectDB).Assembly.GetManifestResourceStream("gamedata.txt"))
        using (var reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int colon = line.IndexOf(':');
                string[] head = line.Substring(0, colon).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string rest = line.Substring(colon + 1).Trim();
                if (head[0] == "recipe")
                    db.m_recipes.Add(new Recipe
                    {
                        m_enabled = head[1] != "disabled",
                        m_item = db.GetItemPrefab(head[head.Length - 1]).GetComponent<ItemDrop>(),
                        m_resources = rest.Split(',').Select(part => part.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            .Select(need => new Piece.Requirement
                            {
                                m_resItem = db.GetItemPrefab(need[0]).GetComponent<ItemDrop>(),
                                m_amount = int.Parse(need[1]),
                                m_upgraderResource = need.Length > 2 && need[2] == "upgrade"
                            }).ToArray()
                    });
                else
                    db.m_items.Add(Item(head, rest, words));
            }
        }
        instance = db;
        Localization.instance = new Localization(words);
    }

    private static GameObject Item(string[] head, string displayName, Dictionary<string, string> words)
    {
        var go = new GameObject(head[0]);
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData.SharedData shared = data.m_shared;
        string token = "item_" + head[0].ToLowerInvariant();
        shared.m_name = "$" + token;
        words[token] = displayName;
        shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(head[1]);
        foreach (string[] setting in head.Skip(2).Select(word => word.Split('=')))
        {
            switch (setting[0])
            {
                case "stack": shared.m_maxStackSize = int.Parse(setting[1]); break;
                case "quality": shared.m_maxQuality = int.Parse(setting[1]); break;
                case "ammo": shared.m_ammoType = setting[1]; break;
                case "dlc": shared.m_dlc = setting[1]; break;
                case "durability":
                    string[] parts = setting[1].Split('+');
                    shared.m_useDurability = true;
                    shared.m_maxDurability = float.Parse(parts[0]);
                    shared.m_durabilityPerLevel = parts.Length > 1 ? float.Parse(parts[1]) : 0f;
                    break;
                default: throw new FormatException("gamedata.txt: unknown setting " + setting[0] + " of " + head[0]);
            }
        }
        data.m_durability = shared.m_maxDurability;
        return go;
    }
}

/// <summary>
/// Localize here translates a text only when the whole text is one "$token"; Valheim's Localization
/// also replaces tokens that appear inside a longer text.
/// </summary>
public class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_words;

    public Localization(Dictionary<string, string> words)
    {
        m_words = words;
    }

    /// <summary>A "$token" becomes its display name; other text comes back unchanged.</summary>
    public string Localize(string text)
        => text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out string word) ? word : text;
}
