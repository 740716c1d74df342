/*
 * Checks the compatibility patch on the RegeneratingWorld add-on's chest check. When the add-on is
 * loaded, a chest that holds only its native drops and its recorded bonus items stops counting as
 * sensitive, so it no longer blocks regeneration. Any crafted item, higher-quality item or deposit
 * marker keeps the chest sensitive. Without the add-on nothing is patched and chests stay
 * sensitive.
 */
using JG224.RegeneratingWorld.Runtime;
using Xunit;

namespace Gravegoods.Tests
{
    public class CompatTests : HostTest
    {
        /// <summary>
        /// Asks the add-on's check directly, with the chest's ZDO and object.
        /// </summary>
        private static bool Sensitive(Container chest) => LocationChestProtection.IsSensitive(chest.m_nview.GetZDO(), chest.gameObject);

        [Fact]
        public void ChestWithOnlyNativeAndBonusItems_NoLongerBlocksRegeneration()
        {
            // The host loads the add-on only when regeneratingWorld is true, and the log must show
            // the patch bound.
            Start(Generous, regeneratingWorld: true);
            Assert.Contains("bound  RegeneratingWorld LocationChestProtection.IsSensitive (compat)", Output);

            ChestWithBonus("Meadows");
            Assert.Contains("does not block regeneration.", Run("regen"));

            Run("chest Ocean");
            Assert.True(Sensitive(Host.LastChest));
        }

        [Fact]
        public void ChestHoldingAnythingElse_StaysSensitive()
        {
            Start(Generous, regeneratingWorld: true);
            Container crafted = ChestWithBonus("Meadows");
            var sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
            sword.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordIron");
            // A crafter name makes the sword differ from anything the chest itself would spawn.
            sword.m_crafterName = "Player";
            crafted.GetInventory().AddItem(sword);
            Assert.True(Sensitive(crafted));

            Container upgraded = ChestWithBonus("Meadows");
            var feathers = ObjectDB.instance.GetItemPrefab("Feathers").GetComponent<ItemDrop>().m_itemData.Clone();
            feathers.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Feathers");
            // Quality 2 makes these feathers differ from the native drop of the same prefab.
            feathers.m_quality = 2;
            upgraded.GetInventory().AddItem(feathers);
            Assert.True(Sensitive(upgraded));

            Container deposit = ChestWithBonus("Meadows");
            // This ZDO flag alone keeps the chest sensitive, whatever the chest holds.
            deposit.m_nview.GetZDO().Set("jg224.rw.chest.deposit.v1", true);
            Assert.True(Sensitive(deposit));
        }

        [Fact]
        public void WithoutTheAddOn_NothingIsPatched()
        {
            Start(Generous);
            Container chest = ChestWithBonus("Meadows");

            Assert.DoesNotContain("(compat)", Output);
            Assert.True(Sensitive(chest));
            Assert.Contains("RegeneratingWorld is not loaded.", Run("regen"));
        }
    }
}
