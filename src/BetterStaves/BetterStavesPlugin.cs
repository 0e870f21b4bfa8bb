/*
 * Plugin entry point that builds a server-synchronized configuration of six settings, hooks the
 * Dundr toggle to reapply recipe changes, and applies every Harmony patch in the assembly. Awake
 * creates the ConfigSync before binding, because each entry is registered with it as soon as it is
 * bound. The patch classes read the static entries at runtime, and OnDestroy removes the patches
 * again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace BetterStaves
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class BetterStavesPlugin : BaseUnityPlugin
    {
        internal const string Guid = "com.lormerix.betterstaves";
        internal const string Name = "BetterStaves";
        internal const string Version = "1.0.0";
        /// <summary>
        /// Static so patch classes can read them without an instance; they stay null until Awake
        /// has run.
        /// </summary>
        internal static ConfigEntry<bool> Dundr;
        internal static ConfigEntry<bool> Frost;
        internal static ConfigEntry<bool> Fracturing;
        internal static ConfigEntry<bool> Protection;
        internal static ConfigEntry<string> ProtectionStyle;
        internal static ConfigEntry<bool> Trollstav;
        internal static ManualLogSource Log;
        private Harmony _harmony;
        private ConfigSync _sync;

        private void Awake()
        {
            Log = Logger;
            // Current and minimum version share one constant, so only this exact version is
            // accepted, and IsLocked keeps the synchronized values under server control.
            _sync = new ConfigSync(Guid)
            {
                DisplayName = Name,
                CurrentVersion = Version,
                MinimumRequiredVersion = Version,
                ModRequired = true,
                IsLocked = true
            };
            Dundr = Bind(_sync, "Dundr", "Replace red gemstones with blue gemstones in crafting and upgrades.");
            Frost = Bind(_sync, "Staff of Frost", "Hide the frost launch and impact smoke.");
            Fracturing = Bind(_sync, "Staff of Fracturing", "Reduce projectile explosion sounds by 75% and remove camera shake.");
            Protection = Bind(_sync, "Staff of Protection", "Replace the distorting shield bubble with the selected visual.");
            Trollstav = Bind(_sync, "Trollstav", "Allow one troll summon at a time, with 600 maximum health per staff quality.");
            // Bound directly rather than through the helper, which only makes boolean "Enabled"
            // keys; the acceptable list limits choices, though ShieldPresentation still checks the
            // value itself.
            ProtectionStyle = Config.Bind(
                "Staff of Protection",
                "Visual Style",
                "Glow",
                new ConfigDescription("Choose Glow, Potion, Wisp, or Matte for the shield visual. Synchronized by the server.", new AcceptableValueList<string>("Glow", "Potion", "Wisp", "Matte")));
            _sync.AddConfigEntry(ProtectionStyle).SynchronizedConfig = true;
            // Only Dundr reacts immediately to a change; the other toggles are read each time an
            // effect spawns or a frame updates, and ObjectDB.instance is passed as it is.
            Dundr.SettingChanged += (_, _) => RecipeChanges.Apply(ObjectDB.instance);
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(BetterStavesPlugin).Assembly);
            Log.LogInfo("BetterStaves loaded.");
        }

        /// <summary>
        /// Each toggle gets its own section with key "Enabled", defaults to true and is registered
        /// for synchronization before it is returned.
        /// </summary>
        private ConfigEntry<bool> Bind(ConfigSync sync, string section, string description)
        {
            ConfigEntry<bool> entry = Config.Bind(section, "Enabled", true, description + " Synchronized by the server.");
            sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        private void OnDestroy()
        {
            // Null-conditional because the Harmony instance is only created late in Awake.
            _harmony?.UnpatchSelf();
        }
    }
}
