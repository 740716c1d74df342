/*
 * The stand-in host: it does the game's part around Gravegoods. It loads the game data, loads the
 * plug-in as BepInEx does at game start, starts the world as a server, and then runs typed lines:
 * its own verbs (chest, oldchest, open, join, sync, regen, quit) and, for any other line, the
 * game's console. Config goes to BepInEx/config under the current folder.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using JG224.RegeneratingWorld.Runtime;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gravegoods.Example
{
    /// <summary>
    /// Reads lines from standard input until it ends or a quit line arrives; a piped line is echoed
    /// after "&gt; " so the output reads as a transcript.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Disposing the host at the end destroys the plug-in's object, so its OnDestroy runs
            // as when the game closes; passing --with-regeneratingworld lists the add-on as
            // loaded.
            using var host = new GameHost(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"),
                args.Contains("--with-regeneratingworld"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (!host.Run(line.Trim())) break;
            }
        }
    }

    public sealed class GameHost : IDisposable
    {
        public const string RegeneratingWorldGuid = "jg224.RegeneratingWorld";

        /// <summary>
        /// Holds the plug-in component; Dispose destroys this object, and with it the plug-in.
        /// </summary>
        private readonly GameObject _bepInEx = new GameObject("BepInEx_Manager");
        private readonly Terminal _terminal = new Terminal();
        private GameObject _session;

        /// <summary>
        /// The chest that open and regen act on; each chest or oldchest line that finds a place
        /// replaces it.
        /// </summary>
        public Container LastChest { get; private set; }

        public GameHost(string configPath, bool withRegeneratingWorld)
        {
            // Must be set before the plug-in is added below, because the plug-in's config file
            // path is built from it when the component is created.
            Paths.ConfigPath = configPath;
            ObjectDB.LoadGameData();
            // Clearing the list leaves only the entries registered here, so Regen's lookup sees
            // the add-on only when the flag was given.
            Chainloader.PluginInfos.Clear();
            // A soft dependency loads first, so the add-on is listed before Gravegoods wakes.
            if (withRegeneratingWorld)
                Chainloader.PluginInfos[RegeneratingWorldGuid] = new PluginInfo();
            var info = new PluginInfo();
            Chainloader.PluginInfos[GravegoodsPlugin.PluginGuid] = info;
            // AddComponent runs the plug-in's Awake at once, so the plug-in is listed before it
            // wakes, but info.Instance is still null during that Awake.
            info.Instance = _bepInEx.AddComponent<GravegoodsPlugin>();

            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            WorldGenerator.instance = new WorldGenerator();
            StartSession(server: true);
        }

        /// <summary>Runs one typed line, and returns false for quit.</summary>
        public bool Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank or all-space line splits into no words and maps to the empty case, which
            // does nothing.
            switch (words.Length > 0 ? words[0] : "")
            {
                case "": break;
                case "quit": return false;
                case "chest":
                case "oldchest": Chest(words); break;
                case "open": Open(); break;
                case "join":
                    StartSession(server: false);
                    Console.WriteLine("Joined a server as a client.");
                    break;
                case "sync": Sync(); break;
                case "regen": Regen(); break;
                // Any other verb goes to the game's console with the trimmed line as typed.
                default: _terminal.TryRunCommand(line); break;
            }
            return true;
        }

        /// <summary>
        /// Spawns a world chest with default drops in that biome, or null when the map has no such
        /// place. A chest from the world save already holds its default items in its ZDO.
        /// </summary>
        public Container Spawn(Heightmap.Biome biome, string prefab, bool fromSave = false)
        {
            // Tries x = -500, 500, 1500 … 8500 (bands -1 to 8, each centre 1000 apart) on z = 0,
            // taking the first point whose biome matches.
            Vector3 place = Enumerable.Range(-1, 10).Select(band => new Vector3(band * 1000f + 500f, 0f, 0f))
                .FirstOrDefault(p => WorldGenerator.instance.GetBiome(p) == biome);
            // When no band matches, FirstOrDefault gives the origin, so the biome is checked again
            // there.
            if (WorldGenerator.instance.GetBiome(place) != biome)
            {
                Console.WriteLine($"No place in this world is {biome}.");
                return null;
            }

            var go = new GameObject(prefab + "(Clone)");
            go.transform.position = place;
            ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
            // Writes the saved inventory into the ZDO before the Container is added, because
            // Container's Awake loads its items from the ZDO at that moment.
            if (fromSave)
            {
                var saved = new Inventory("saved", null, 5, 2);
                foreach (ItemDrop.ItemData item in DefaultDrops().GetDropListItems())
                    saved.AddItem(item);
                var pkg = new ZPackage();
                saved.Save(pkg);
                zdo.Set(ZDOVars.s_items, pkg.GetArray());
                // Marks the defaults as already added, as a chest from a save would be.
                zdo.Set(ZDOVars.s_addedDefaultItems, true);
            }
            LastChest = go.AddComponent<Container>();
            // Set after AddComponent, since Awake has already run; only a later AddDefaultItems
            // reads this table.
            LastChest.m_defaultItems = DefaultDrops();
            return LastChest;
        }

        private static DropTable DefaultDrops()
        {
            var table = new DropTable();
            table.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Coins"), m_stackMin = 5, m_stackMax = 20 });
            table.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Feathers"), m_stackMin = 2, m_stackMax = 4 });
            return table;
        }

        private void Chest(string[] words)
        {
            // The biome name is matched case-insensitively; with no name or an unknown one the
            // usage line lists every biome.
            if (words.Length < 2 || !Enum.TryParse(words[1], true, out Heightmap.Biome biome))
            {
                Console.WriteLine($"usage: {words[0]} <{string.Join("|", Enum.GetNames(typeof(Heightmap.Biome)))}> [prefab]");
                return;
            }
            // Without a prefab argument, "chest Meadows" names the chest TreasureChest_meadows.
            string prefab = words.Length > 2 ? words[2] : "TreasureChest_" + biome.ToString().ToLowerInvariant();
            Container chest = Spawn(biome, prefab, fromSave: words[0] == "oldchest");
            if (chest == null) return;
            // Only a fresh chest gets its defaults now; an oldchest already loaded them from its
            // ZDO.
            if (words[0] == "chest")
                chest.AddDefaultItems();
            Print(chest);
        }

        private void Open()
        {
            if (LastChest == null)
            {
                Console.WriteLine("No chest yet.");
                return;
            }
            // Requests the open as player 1; the chest sets its in-use flag only when this view
            // owns it, from its access check.
            LastChest.RPC_RequestOpen(ZNet.GetUID(), 1L);
            if (LastChest.IsInUse())
                Print(LastChest);
            else
                Console.WriteLine($"Player 1 may not open {LastChest.name}.");
        }

        /// <summary>
        /// Lists each stack as "Coins x12", adding " q3" only when quality is above 1.
        /// </summary>
        private static void Print(Container chest)
            => Console.WriteLine($"{chest.name}: " + string.Join(", ", chest.GetInventory().GetAllItems()
                .Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}" + (i.m_quality > 1 ? $" q{i.m_quality}" : ""))));

        private void StartSession(bool server)
        {
            // Destroying the old session object first runs its ZNet's OnDestroy before the new
            // ZNet wakes.
            if (_session != null)
                Object.Destroy(_session);
            // Set before the ZNet component is added so the new session starts in the chosen role.
            ZNet.SetServer(server);
            _session = new GameObject("_NetScene");
            _session.AddComponent<ZNet>();
        }

        private void Sync()
        {
            // The initial synchronization is what a client receives, so it is refused until join
            // has made this session a client.
            if (ZNet.instance.IsServer())
                Console.WriteLine("This session is the server; 'join' one first.");
            else
                SynchronizationManager.Instance.SynchronizeClient(0L);
        }

        private void Regen()
        {
            if (!Chainloader.PluginInfos.ContainsKey(RegeneratingWorldGuid))
                Console.WriteLine("RegeneratingWorld is not loaded.");
            else if (LastChest == null)
                Console.WriteLine("No chest yet.");
            else
                Console.WriteLine(LastChest.name + (LocationChestProtection.IsSensitive(LastChest.m_nview.GetZDO(), LastChest.gameObject)
                    ? " blocks regeneration." : " does not block regeneration."));
        }

        /// <summary>Unloads the plug-in, as when the game closes.</summary>
        public void Dispose() => Object.Destroy(_bepInEx);
    }
}
