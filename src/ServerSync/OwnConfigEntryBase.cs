/*
 * Shared base for synchronised config entries: BaseConfig exposes the wrapped entry, and a
 * non-null LocalBaseValue marks a stored local value.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		public object LocalBaseValue;

		public abstract ConfigEntryBase BaseConfig { get; }

		public bool SynchronizedConfig = true;
	}
}
