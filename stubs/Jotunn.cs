/*
 * Stand-in for Jotunn, the modding library Gravegoods builds on: its GUID, the network
 * compatibility attribute, console commands (kept by CommandManager for the Terminal), custom RPCs
 * and the initial synchronization that a server sends to each client as it joins. Also the
 * ConfigurationManagerAttributes class that config entries carry as a tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual List<string> CommandOptionList() => new List<string>();
        public abstract void Run(string[] args, Terminal context);
    }

    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            ServerReceive = serverReceive;
            ClientReceive = clientReceive;
        }

        public string Name { get; }
        internal CoroutineHandler ServerReceive { get; }
        internal CoroutineHandler ClientReceive { get; }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly Dictionary<string, ConsoleCommand> _commands = new Dictionary<string, ConsoleCommand>();

        /// <summary>A command added under a name already taken replaces the earlier one.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd) => _commands[cmd.Name] = cmd;

        internal ConsoleCommand Find(string name) => _commands.TryGetValue(name, out ConsoleCommand cmd) ? cmd : null;
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
            => new CustomRPC(name, serverReceive, clientReceive);
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// <summary>Package builders by RPC name; registering an RPC name again replaces its builder.</summary>
        private readonly Dictionary<string, (CustomRPC Rpc, Func<ZPackage> Build)> _initial
            = new Dictionary<string, (CustomRPC, Func<ZPackage>)>();

        /// <summary>Only the server's own player is an admin here.</summary>
        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.IsServer();

        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> packageGenerator)
            => _initial[rpc.Name] = (rpc, packageGenerator);

        /// <summary>
        /// What the server sends a client that has joined: each registered package travels as bytes
        /// and reaches the client's receive handler, whose coroutine runs to its end.
        /// </summary>
        public void SynchronizeClient(long server)
        {
            foreach (var (rpc, build) in _initial.Values)
            {
                byte[] sent = build().GetArray();
                IEnumerator routine = rpc.ClientReceive(server, new ZPackage(sent));
                while (routine.MoveNext()) { }
            }
        }
    }
}

/// <summary>Tags a config entry for the in-game configuration manager.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
