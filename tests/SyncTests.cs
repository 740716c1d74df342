/*
 * Tests a client whose loot tables come from the server. Until the sync arrives, no pools are
 * built and opened chests are deferred; the sync then rolls them. Only admins may toggle legacy
 * rolls, and a new join drops chests deferred in the previous session.
 */
using Xunit;

namespace Gravegoods.Tests
{
    public class SyncTests : HostTest
    {
        [Fact]
        public void Client_WaitsForTheServerTables_DefersChests_AndRollsThemWhenTheTablesArrive()
        {
            Start(Generous);
            Run("join");
            string waiting = Run("gravegoods status");
            Assert.Contains("Loot tables: waiting for server copy", waiting);
            Assert.Contains("Pools not built yet (load into a world first).", waiting);

            Assert.Contains("Deferred TreasureChest_plains(Clone): waiting for server loot tables.", Run("chest Plains"));
            Container deferred = Host.LastChest;
            // Nothing is rolled until the tables arrive.
            Assert.False(Rolled(deferred));

            Assert.Contains("Received loot tables from the server (8392 chars).", Run("sync"));
            Assert.True(Rolled(deferred));
            // A chest rolled after the sync is logged with a (deferred) tag.
            Assert.Contains("TreasureChest_plains(Clone) (deferred) in Plains", Output);
            Assert.Contains("Loot tables: server copy", Run("gravegoods status"));
            Assert.Contains("Only server admins can change legacy rolls.", Run("gravegoods legacy on"));
            // The global key stays unset, so the refused command changed nothing.
            Assert.False(ZoneSystem.instance.GetGlobalKey("gravegoods_legacy"));
        }

        [Fact]
        public void ANewSession_DropsChestsDeferredInTheLastOne()
        {
            Start(Generous);
            Run("join", "chest Plains");
            Container earlier = Host.LastChest;
            // Rejoining before the sync starts a new session, so the tables that arrive later
            // never reach the earlier chest.
            Run("join", "sync");

            Assert.False(Rolled(earlier));
        }
    }
}
