using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerSync
{
    /// <summary>
    /// Sends a mod's synchronized config entries, custom values and lock state from a server to its
    /// clients, and checks the mod's version on both sides when a client joins. While the server's
    /// lock is on, a client takes the server's values and keeps its own in LocalBaseValue.
    /// </summary>
    internal class ConfigSync
    {
        /// <summary>One instance per mod; a newer one with the same name replaces the older.</summary>
        internal static readonly Dictionary<string, ConfigSync> Instances = new();
        private static readonly ManualLogSource Log = new("ServerSync");

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        private readonly List<OwnConfigEntryBase> _entries = new();
        private readonly List<CustomSyncedValueBase> _customValues = new();
        /// <summary>On a server, the version each joining client announced.</summary>
        private readonly Dictionary<ZRpc, string> _clientVersions = new();
        private ConfigEntryBase _lockingEntry;

        public ConfigSync(string name)
        {
            Name = name;
            Instances[name] = this;
        }

        private string VersionCall => Name + " VersionCheck";
        private string ConfigCall => Name + " ConfigSync";

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            configEntry.SettingChanged += (_, _) =>
            {
                if (synced.SynchronizedConfig) SendToClients();
            };
            return synced;
        }

        /// <summary>While this entry is true on the server, its clients take the server's values.</summary>
        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            _lockingEntry = lockingConfig;
            lockingConfig.SettingChanged += (_, _) => SendToClients();
        }

        internal void AddCustomValue(CustomSyncedValueBase value)
        {
            _customValues.Add(value);
            value.ValueChanged += SendToClients;
        }

        /// <summary>Both sides announce their version; only the client takes config packages.</summary>
        internal void Register(ZNetPeer peer, bool isServer)
        {
            peer.m_rpc.Register(VersionCall, ReceiveVersion);
            if (!isServer) peer.m_rpc.Register(ConfigCall, ReceiveConfig);
            var version = new ZPackage();
            version.Write(CurrentVersion);
            peer.m_rpc.Invoke(VersionCall, version);
        }

        /// <summary>On the server: whether the client's announced version may join.</summary>
        internal bool AcceptClient(ZRpc rpc)
        {
            bool announced = _clientVersions.Remove(rpc, out string version);
            if (!announced && ModRequired)
            {
                Log.LogWarning($"{DisplayName}: disconnecting a client without the mod (server version {CurrentVersion})");
                return false;
            }

            if (announced && IsBelow(version, MinimumRequiredVersion))
            {
                Log.LogWarning($"{DisplayName}: disconnecting a client with version {version}, below the required {MinimumRequiredVersion}");
                return false;
            }

            return true;
        }

        internal void SendConfig(ZRpc rpc)
        {
            var package = new ZPackage();
            package.Write(_lockingEntry == null || Convert.ToBoolean(_lockingEntry.BoxedValue));
            var entries = _entries.Where(entry => entry.SynchronizedConfig).ToList();
            package.Write(entries.Count);
            foreach (var entry in entries)
            {
                package.Write(entry.BaseConfig.Definition.Section);
                package.Write(entry.BaseConfig.Definition.Key);
                package.Write(entry.BaseConfig.GetSerializedValue());
            }

            package.Write(_customValues.Count);
            foreach (var value in _customValues)
            {
                package.Write(value.Identifier);
                package.Write(Convert.ToString(value.BoxedValue, CultureInfo.InvariantCulture));
            }

            rpc.Invoke(ConfigCall, package);
        }

        /// <summary>On a client: every entry and custom value gets its own value back.</summary>
        internal void ResetToOwnValues()
        {
            foreach (var entry in _entries)
            {
                if (entry.LocalBaseValue == null) continue;
                object own = entry.LocalBaseValue;
                entry.LocalBaseValue = null;
                WithoutSaving(entry.BaseConfig, () => entry.BaseConfig.BoxedValue = own);
            }

            foreach (var value in _customValues)
            {
                if (value.localIsOwner) continue;
                value.localIsOwner = true;
                value.BoxedValue = value.LocalBaseValue;
                value.LocalBaseValue = null;
            }
        }

        private void SendToClients()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (var peer in ZNet.instance.GetPeers()) SendConfig(peer.m_rpc);
        }

        private void ReceiveVersion(ZRpc rpc, ZPackage package)
        {
            string version = package.ReadString();
            if (ZNet.instance.IsServer())
            {
                _clientVersions[rpc] = version;
            }
            else if (IsBelow(version, MinimumRequiredVersion))
            {
                Log.LogWarning($"{DisplayName}: leaving a server with version {version}, below the required {MinimumRequiredVersion}");
                ZNet.instance.Disconnect(ZNet.instance.GetPeers().Find(peer => peer.m_rpc == rpc));
            }
        }

        private void ReceiveConfig(ZRpc rpc, ZPackage package)
        {
            bool locked = package.ReadBool();
            var entries = new Dictionary<ConfigDefinition, string>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                entries[definition] = package.ReadString();
            }

            var customValues = new Dictionary<string, string>();
            for (int count = package.ReadInt(); count > 0; count--) customValues[package.ReadString()] = package.ReadString();
            if (!locked)
            {
                ResetToOwnValues();
                return;
            }

            foreach (var entry in _entries)
            {
                if (!entry.SynchronizedConfig || !entries.TryGetValue(entry.BaseConfig.Definition, out string value)) continue;
                entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                WithoutSaving(entry.BaseConfig, () => entry.BaseConfig.SetSerializedValue(value));
            }

            foreach (var custom in _customValues.OrderByDescending(custom => custom.Priority))
            {
                if (!customValues.TryGetValue(custom.Identifier, out string value)) continue;
                if (custom.localIsOwner) custom.LocalBaseValue = custom.BoxedValue;
                custom.localIsOwner = false;
                custom.BoxedValue = Convert.ChangeType(value, custom.Type, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The server's values are not written into the client's own .cfg.</summary>
        private static void WithoutSaving(ConfigEntryBase config, Action assign)
        {
            bool save = config.ConfigFile.SaveOnConfigSet;
            config.ConfigFile.SaveOnConfigSet = false;
            try
            {
                assign();
            }
            finally
            {
                config.ConfigFile.SaveOnConfigSet = save;
            }
        }

        private static bool IsBelow(string version, string minimum) =>
            minimum != null && new Version(version) < new Version(minimum);
    }

    /// <summary>A value synchronized like a config entry but kept by code, not in a .cfg.</summary>
    internal abstract class CustomSyncedValueBase
    {
        public readonly string Identifier;
        public readonly Type Type;
        /// <summary>Values received together are applied from the highest priority down.</summary>
        public readonly int Priority;
        public object? LocalBaseValue;
        /// <summary>False only on a client that has taken a server's value.</summary>
        internal bool localIsOwner = true;
        private object? _boxedValue;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            Identifier = identifier;
            Type = type;
            Priority = priority;
            configSync.AddCustomValue(this);
        }

        public event Action? ValueChanged;

        public object? BoxedValue
        {
            get => _boxedValue;
            set
            {
                _boxedValue = value;
                ValueChanged?.Invoke();
            }
        }
    }

    // The game's connection steps that ConfigSync joins.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    internal static class ConfigSyncNewConnectionPatch
    {
        /// <summary>Runs before the game's own calls, so a client's version reaches the server ahead of its PeerInfo.</summary>
        private static void Prefix(ZNet __instance, ZNetPeer peer)
        {
            foreach (var sync in ConfigSync.Instances.Values) sync.Register(peer, __instance.IsServer());
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    internal static class ConfigSyncPeerInfoPatch
    {
        /// <summary>The server refuses a client whose version does not fit before the game accepts it.</summary>
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer()) return true;
            foreach (var sync in ConfigSync.Instances.Values)
            {
                if (sync.AcceptClient(rpc)) continue;
                __instance.Disconnect(__instance.GetPeers().Find(peer => peer.m_rpc == rpc));
                return false;
            }

            return true;
        }

        /// <summary>An accepted client gets the server's config.</summary>
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || !__instance.GetPeers().Exists(peer => peer.m_rpc == rpc)) return;
            foreach (var sync in ConfigSync.Instances.Values) sync.SendConfig(rpc);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    internal static class ConfigSyncDisconnectPatch
    {
        /// <summary>A client that leaves its server gets its own values back.</summary>
        private static void Postfix(ZNet __instance)
        {
            if (__instance.IsServer()) return;
            foreach (var sync in ConfigSync.Instances.Values) sync.ResetToOwnValues();
        }
    }
}
