/*
 * Synchronises one mod's config entries from a server to its clients. On connect both ends send
 * their mod version; at the peer's PeerInfo each end refuses a peer without the mod while
 * ModRequired is set, or one below MinimumRequiredVersion. A server sends its synchronized values
 * to each client it accepts, and again to every client when one changes. A client applies them,
 * keeping its own value in LocalBaseValue, and restores that value when it disconnects. While
 * IsLocked, a client's own edit only replaces LocalBaseValue and the server value stays in force.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync
{
	[PublicAPI]
	internal sealed class ConfigSync
	{
		/// <summary>One sync per mod name; a new sync of the same name replaces the old one.</summary>
		internal static readonly List<ConfigSync> Syncs = new();

		public readonly string Name;
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;
		public bool ModRequired;
		public bool IsLocked;

		readonly List<OwnConfigEntryBase> _entries = new();
		/// <summary>The mod version each connected peer sent; peers without the mod are absent.</summary>
		readonly Dictionary<ZRpc, string> _peerVersions = new();
		readonly Dictionary<OwnConfigEntryBase, string> _serverValues = new();
		bool _applying;

		public ConfigSync(string name)
		{
			Name = name;
			Syncs.RemoveAll(sync => sync.Name == name);
			Syncs.Add(this);
		}

		public IReadOnlyList<OwnConfigEntryBase> ConfigEntries => _entries;

		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
		{
			SyncedConfigEntry<T> entry = new(configEntry);
			_entries.Add(entry);
			configEntry.SettingChanged += (_, _) => OnSettingChanged(entry);
			return entry;
		}

		void OnSettingChanged(OwnConfigEntryBase entry)
		{
			if (_applying || ZNet.instance == null || !entry.SynchronizedConfig)
				return;
			if (ZNet.instance.IsServer())
			{
				SendValues(_peerVersions.Keys.ToList(), new[] { entry });
			}
			else if (_serverValues.TryGetValue(entry, out string serverValue))
			{
				entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
				if (IsLocked)
					Apply(entry, serverValue);
			}
		}

		void Apply(OwnConfigEntryBase entry, string value)
		{
			_applying = true;
			try
			{
				entry.BaseConfig.SetSerializedValue(value);
			}
			finally
			{
				_applying = false;
			}
		}

		void SendValues(List<ZRpc> peers, IEnumerable<OwnConfigEntryBase> entries)
		{
			List<ConfigEntryBase> synced = entries.Where(e => e.SynchronizedConfig).Select(e => e.BaseConfig).ToList();
			ZPackage package = new();
			package.Write(synced.Count);
			foreach (ConfigEntryBase config in synced)
			{
				package.Write(config.Definition.Section);
				package.Write(config.Definition.Key);
				package.Write(config.GetSerializedValue());
			}
			foreach (ZRpc peer in peers)
				peer.Invoke(Name + " ConfigSync", package);
		}

		void ReceiveValues(ZPackage package)
		{
			for (int count = package.ReadInt(); count > 0; count--)
			{
				ConfigDefinition definition = new(package.ReadString(), package.ReadString());
				string value = package.ReadString();
				OwnConfigEntryBase entry = _entries.Find(e => e.SynchronizedConfig && e.BaseConfig.Definition == definition);
				if (entry == null)
					continue;
				entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
				_serverValues[entry] = value;
				Apply(entry, value);
			}
		}

		void RestoreLocalValues()
		{
			_serverValues.Clear();
			foreach (OwnConfigEntryBase entry in _entries.Where(e => e.LocalBaseValue != null))
			{
				object local = entry.LocalBaseValue;
				entry.LocalBaseValue = null;
				entry.BaseConfig.BoxedValue = local;
			}
		}

		/// <summary>Returns why the peer is refused, or null when it may stay.</summary>
		string CheckVersion(ZRpc rpc, bool isServer)
		{
			string other = isServer ? "client" : "server";
			if (!_peerVersions.TryGetValue(rpc, out string version))
				return ModRequired ? $"{DisplayName} is required, but the {other} does not have it." : null;
			if (MinimumRequiredVersion != null &&
			    (!Version.TryParse(version, out Version peerVersion) || peerVersion < new Version(MinimumRequiredVersion)))
				return $"{DisplayName} {MinimumRequiredVersion} or newer is required, but the {other} has {version}.";
			return null;
		}

		[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
		static class RegisterRpcPatch
		{
			static void Postfix(ZNet __instance, ZNetPeer peer)
			{
				foreach (ConfigSync sync in Syncs)
				{
					peer.m_rpc.Register(sync.Name + " VersionCheck", (rpc, package) => sync._peerVersions[rpc] = package.ReadString());
					if (!__instance.IsServer())
						peer.m_rpc.Register(sync.Name + " ConfigSync", (_, package) => sync.ReceiveValues(package));
					ZPackage version = new();
					version.Write(sync.CurrentVersion);
					peer.m_rpc.Invoke(sync.Name + " VersionCheck", version);
				}
			}
		}

		[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
		static class PeerInfoPatch
		{
			/// <summary>
			/// Returning false skips the game's handshake for a refused peer; an accepted client
			/// first gets the server's synchronized values.
			/// </summary>
			static bool Prefix(ZNet __instance, ZRpc rpc)
			{
				ZNetPeer peer = __instance.GetPeers().Find(p => p.m_rpc == rpc);
				if (peer == null)
					return true;
				foreach (ConfigSync sync in Syncs)
				{
					string reason = sync.CheckVersion(rpc, __instance.IsServer());
					if (reason == null)
						continue;
					if (__instance.IsServer())
					{
						ZPackage error = new();
						error.Write(reason);
						rpc.Invoke("Error", error);
					}
					Debug.LogWarning(reason);
					__instance.Disconnect(peer);
					return false;
				}
				if (__instance.IsServer())
					foreach (ConfigSync sync in Syncs)
						sync.SendValues(new List<ZRpc> { rpc }, sync._entries);
				return true;
			}
		}

		[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
		static class DisconnectPatch
		{
			static void Postfix(ZNet __instance, ZNetPeer peer)
			{
				foreach (ConfigSync sync in Syncs)
				{
					sync._peerVersions.Remove(peer.m_rpc);
					if (!__instance.IsServer())
						sync.RestoreLocalValues();
				}
			}
		}
	}
}
