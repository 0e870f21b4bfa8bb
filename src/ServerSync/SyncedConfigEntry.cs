/*
 * Wraps a typed config entry, so Value reads and writes it directly. AssignLocalValue writes to
 * the entry while LocalBaseValue is null; otherwise it only replaces LocalBaseValue and leaves the
 * entry unchanged.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public readonly ConfigEntry<T> SourceConfig;

		public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
		{
			SourceConfig = sourceConfig;
		}

		public override ConfigEntryBase BaseConfig => SourceConfig;

		public T Value
		{
			get => SourceConfig.Value;
			set => SourceConfig.Value = value;
		}

		public void AssignLocalValue(T value)
		{
			if (LocalBaseValue == null)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}
}
