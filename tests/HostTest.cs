/*
 * Starts the example host in a fresh config folder for a test, captures what it prints, and
 * unloads the plug-in afterwards. The plug-in and the stand-ins keep static state, so tests run
 * one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Gravegoods.Example;
using Gravegoods.Loot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gravegoods.Tests
{
    public abstract class HostTest : IDisposable
    {
        /// <summary>Verbose logging and the three chances at their caps.</summary>
        protected const string Generous = "[General]\nVerboseLogging = true\n[Chances]\n"
            + "ResourceChance = 0.75\nAmmoChance = 0.45\nGearChance = 0.35\n";

        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "gravegoods-" + Guid.NewGuid().ToString("N"));
        protected GameHost Host;

        protected void Start(string cfg = null, string loot = null, bool regeneratingWorld = false)
        {
            Directory.CreateDirectory(Path.Combine(ConfigDir, "Gravegoods"));
            if (cfg != null) File.WriteAllText(Path.Combine(ConfigDir, "com.lorrovio.gravegoods.cfg"), cfg);
            if (loot != null) File.WriteAllText(Path.Combine(ConfigDir, "Gravegoods", "loot.txt"), loot);
            UnityEngine.Random.InitState(7);
            Console.SetOut(_out);
            Host = new GameHost(ConfigDir, regeneratingWorld);
        }

        /// <summary>Everything printed since the host started.</summary>
        protected string Output => _out.ToString();

        /// <summary>Runs typed lines and returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (string line in lines) Host.Run(line);
            return _out.ToString().Substring(from);
        }

        protected static bool Rolled(Container chest) => chest.m_nview.GetZDO().GetBool(ChestLoot.RolledKey);

        protected static string[] Bonus(Container chest)
            => chest.m_nview.GetZDO().GetString(ChestLoot.BonusKey).Split(',', StringSplitOptions.RemoveEmptyEntries);

        protected static string[] Contents(Container chest)
            => chest.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name).ToArray();

        /// <summary>Fills chests in the biome until one gets bonus items.</summary>
        protected Container ChestWithBonus(string biome)
        {
            for (int i = 0; i < 50; i++)
            {
                Run("chest " + biome);
                if (Bonus(Host.LastChest).Length > 0) return Host.LastChest;
            }
            throw new InvalidOperationException("no chest got bonus items");
        }

        public void Dispose()
        {
            Host?.Dispose();
            Console.SetOut(_console);
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }
}
