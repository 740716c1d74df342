/*
 * Sends the server's loot table text to each client as it joins, through one Jotunn RPC registered
 * for initial synchronization. On arrival, a client swaps in that text and then rolls any
 * containers it deferred while the tables were missing.
 */
using System.Collections;
using System.Collections.Generic;
using Gravegoods.Config;
using Gravegoods.Loot;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Gravegoods.Net
{
    internal static class LootTableSync
    {
        private static CustomRPC _rpc;

        internal static void Register()
        {
            _rpc = NetworkManager.Instance.AddRPC(
                "Gravegoods_LootTable",
                OnServerReceive,
                OnClientReceive
            );

            SynchronizationManager.Instance.AddInitialSynchronization(
                _rpc,
                BuildPackage
            );
        }

        private static ZPackage BuildPackage()
        {
            var pkg = new ZPackage();
            // The whole local text travels as one string, and the client reads it back with a
            // single ReadString.
            pkg.Write(LootTables.LocalText);

            return pkg;
        }

        private static IEnumerator OnServerReceive(long sender, ZPackage package)
        {
            // Sync only goes from server to clients; anything sent to the server is ignored.
            yield break;
        }

        private static IEnumerator OnClientReceive(long sender, ZPackage package)
        {
            // The server copy must be installed before ProcessPending runs, because rolling the
            // deferred chests uses the current tables.
            LootTables.ReceiveServerCopy(package.ReadString());
            ChestLoot.ProcessPending();

            yield break;
        }
    }
}
