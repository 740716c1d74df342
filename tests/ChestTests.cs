/*
 * Checks when a chest's default fill gets a bonus roll. A new world chest rolls once and stores
 * its rolled flag and bonus list on its ZDO. A chest loaded from a save rolls only when it is
 * opened and only while the legacy world key is on. Excluded, foreign-owned, player-built or
 * dropless chests get no roll, and neither does any chest while the plug-in is disabled. Each test
 * starts the host, drives it with console lines and reads the results back through the HostTest
 * helpers.
 */
using System.Linq;
using Gravegoods.Config;
using Gravegoods.Loot;
using Xunit;

namespace Gravegoods.Tests
{
    public class ChestTests : HostTest
    {
        [Fact]
        public void NewChest_GetsBonusLootOnce_FromItsRungOrOneBehind_BesideItsDefaultDrops()
        {
            // Generous sets all three chances to their caps, so ChestWithBonus almost always finds
            // a chest with bonus loot well within its 50 tries.
            Start(Generous);
            Container chest = ChestWithBonus("Swamp");

            string[] bonus = Bonus(chest);
            Assert.True(Rolled(chest));
            Assert.Contains("Coins", Contents(chest));
            Assert.Contains("Feathers", Contents(chest));
            Assert.All(bonus, name => Assert.Contains(name, Contents(chest)));
            LootPools pools = LootPools.Get();
            // Resources may come only from the chest's own rung, but gear and ammo may come from
            // that rung or the one behind it, so Swamp accepts BlackForest gear and ammo.
            var allowed = LootTables.Current.Resources[(int)Tier.Swamp].Select(r => r.Prefab)
                .Concat(new[] { Tier.Swamp, Tier.BlackForest }.SelectMany(t => pools.Gear[(int)t].Concat(pools.Ammo[(int)t])).Select(p => p.Prefab));
            Assert.All(bonus, name => Assert.Contains(name, allowed));
            Assert.Contains("(Clone) (new) in Swamp, rung Swamp: ", Output);
            Assert.Contains(bonus[0], Output);

            // No second roll: the rolled flag stops a later fill from adding more.
            chest.AddDefaultItems();
            // The bonus string on the ZDO must be unchanged after a second fill; a repeat roll
            // would add new names to it.
            Assert.Equal(bonus, Bonus(chest));
        }

        [Fact]
        public void OldChest_RollsOnOpen_OnlyWhileLegacyIsOn_AndOnlyOnce()
        {
            Start(Generous);
            // With legacy off, opening an old Plains chest leaves it without a roll.
            Run("oldchest Plains", "open");
            Assert.False(Rolled(Host.LastChest));

            Run("gravegoods legacy on", "oldchest Plains", "open");
            Container chest = Host.LastChest;
            Assert.True(Rolled(chest));
            Assert.Contains("(legacy) in Plains", Output);
            // Stacks are summed before the second open so that any item added by a repeat roll
            // would change the total.
            int items = chest.GetInventory().GetAllItems().Sum(i => i.m_stack);
            Run("open");
            Assert.Equal(items, chest.GetInventory().GetAllItems().Sum(i => i.m_stack));
        }

        [Fact]
        public void ChestsThatAreNotWorldChestsOrNotOwned_GetNoRoll()
        {
            Start(Generous);
            Run("chest Swamp MWL_portContainer");
            Assert.False(Rolled(Host.LastChest));

            Container foreign = Host.Spawn(Heightmap.Biome.Swamp, "TreasureChest");
            // Giving the ZDO a uid one above this peer's makes IsOwner false, so only the owning
            // peer rolls.
            foreign.m_nview.GetZDO().SetOwner(ZNet.GetUID() + 1);
            foreign.AddDefaultItems();
            Assert.False(Rolled(foreign));

            Container built = Host.Spawn(Heightmap.Biome.Swamp, "piece_chest");
            // A nonzero creator marks the chest as a built piece rather than a world chest.
            built.m_piece = built.gameObject.AddComponent<Piece>();
            built.m_piece.m_creator = 1;
            built.AddDefaultItems();
            Assert.False(Rolled(built));

            Container empty = Host.Spawn(Heightmap.Biome.Swamp, "TreasureChest");
            // With no default drops left there is no fill to add a bonus to.
            empty.m_defaultItems.m_drops.Clear();
            empty.AddDefaultItems();
            Assert.False(Rolled(empty));

            // Once Enabled is false, even an ordinary Swamp chest gets no roll.
            GravegoodsConfig.Enabled.Value = false;
            Run("chest Swamp");
            Assert.False(Rolled(Host.LastChest));
        }

        [Fact]
        public void ChestWithNoRung_IsMarkedRolled_WithoutBonus()
        {
            Start(Generous);
            // Ocean has no rung, yet the chest is still marked rolled, so it is not tried again
            // and its bonus list stays empty.
            Run("chest Ocean");
            Assert.True(Rolled(Host.LastChest));
            Assert.Empty(Bonus(Host.LastChest));
            Assert.Contains("TreasureChest_ocean(Clone) (new) in Ocean: no rung, no bonus roll.", Output);
        }

        [Fact]
        public void OpenWithoutAccess_DoesNotRoll()
        {
            Start(Generous);
            Run("gravegoods legacy on");
            Container chest = Host.Spawn(Heightmap.Biome.Plains, "TreasureChest", fromSave: true);
            // A private chest refuses the open before any roll can happen, even with legacy on.
            chest.m_privacy = Container.PrivacySetting.Private;

            Assert.Contains("Player 1 may not open TreasureChest(Clone).", Run("open"));
            Assert.False(Rolled(chest));
        }

        [Fact]
        public void ExcludedContainers_MatchFragmentsIgnoringCase_AndSkipEmptyPieces()
        {
            Start();
            // The setting is split on commas and each piece is trimmed. Matching ignores case and
            // looks for the piece anywhere in the name: "MyChest_big" contains "chest" and
            // "loot_crate" contains "Crate". The " " piece trims to empty and is skipped;
            // otherwise an empty piece would match every name, including "Barrel".
            GravegoodsConfig.ExcludedContainers.Value = "chest, ,Crate";
            Assert.True(GravegoodsConfig.IsExcludedContainer("MyChest_big"));
            Assert.True(GravegoodsConfig.IsExcludedContainer("loot_crate"));
            Assert.False(GravegoodsConfig.IsExcludedContainer("Barrel"));

            GravegoodsConfig.ExcludedContainers.Value = "";
            Assert.False(GravegoodsConfig.IsExcludedContainer("MyChest_big"));
        }
    }
}
