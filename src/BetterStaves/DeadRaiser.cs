/*
 * Defines the server-synced settings that shape how raised summons look, and fills their choice
 * lists from the game's item database once it has loaded. Initialize binds every entry. It takes
 * starting values from an older config file when one exists and registers each entry with the sync
 * object; prefab entries accept any value until their options are known. Start, run as a
 * coroutine, waits for the item database, builds the option lists and checks the current values
 * against them. It then waits for networking and the first sync before registering the summon
 * patch. TryBindAppearanceConfig runs the same binding step when the database is ready, and a flag
 * limits that step to one run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ServerSync;
using UnityEngine;

namespace BetterStaves;

internal static class DeadRaiser
{
    internal static readonly string SummonPrefabName = "SummonNPC_Summon";

    /// <summary>
    /// Name prefixes removed from every option list, matched case-insensitively. For example, any
    /// item named "Goblin..." is dropped.
    /// </summary>
    private static readonly string[] ExcludedPrefabPrefixes =
    {
        "FW", "SP", "Goblin", "Charred", "Dverger", "Jotun", "StoneGolem"
    };

    private const string Section = "Dead Raiser";
    /// <summary>
    /// Shield prefabs that each get their own appearance entry, stored in ShieldAppearances under
    /// the same name.
    /// </summary>
    private static readonly string[] SummonShieldPrefabs =
    {
        "ShieldWood", "ShieldBronzeBuckler"
    };

    /// <summary>
    /// Set once all option lists are applied. Later binding calls then return at once.
    /// </summary>
    private static bool _appearanceConfigBound;

    internal static ManualLogSource LogSource { get; private set; } = null!;

    internal static ConfigEntry<bool> EnableMod { get; private set; } = null!;
    internal static ConfigEntry<bool> DebugLogging { get; private set; } = null!;
    internal static ConfigEntry<string> NpcNames { get; private set; } = null!;
    internal static ConfigEntry<string> BodyType { get; private set; } = null!;
    internal static ConfigEntry<string> HairPrefab { get; private set; } = null!;
    internal static ConfigEntry<string> BeardPrefab { get; private set; } = null!;
    internal static ConfigEntry<string> HairColor { get; private set; } = null!;
    internal static ConfigEntry<string> SkinColor { get; private set; } = null!;
    internal static ConfigEntry<string> HelmetPrefab { get; private set; } = null!;
    internal static ConfigEntry<string> ChestPrefab { get; private set; } = null!;
    internal static ConfigEntry<string> LegsPrefab { get; private set; } = null!;
    internal static ConfigEntry<string> CapePrefab { get; private set; } = null!;
    internal static ConfigEntry<string> MeleeWeapon { get; private set; } = null!;
    internal static ConfigEntry<string> BowPrefab { get; private set; } = null!;
    /// <summary>
    /// Keys are compared ordinally, so a lookup must match the prefab name exactly, including case.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<string>> ShieldAppearances =
        new(StringComparer.Ordinal);

    private static ConfigFile PluginConfig { get; set; } = null!;
    internal static ConfigSync ServerConfigSync { get; private set; } = null!;
    /// <summary>
    /// Set only when the older file exists. Otherwise it stays null and LegacyValue returns the
    /// plain defaults.
    /// </summary>
    private static ConfigFile LegacyConfig { get; set; } = null!;

    /// <summary>
    /// Acceptable-value list whose real options arrive later. Until SetOptions runs, IsValid
    /// accepts anything and Clamp returns the value unchanged, so saved choices survive loading
    /// before the item database exists. After that, both defer to the base list checks.
    /// </summary>
    private sealed class DeferredPrefabChoices : AcceptableValueList<string>
    {
        private string[] _options;
        private bool _ready;

        internal DeferredPrefabChoices(string defaultValue) : base(defaultValue)
        {
            // The single starting option is the default, which SetPrefabOptions also uses as the
            // fallback value.
            Fallback = defaultValue;
            _options = new[] { defaultValue };
        }

        internal string Fallback { get; }
        /// <summary>
        /// Returns whichever array SetOptions last stored.
        /// </summary>
        public override string[] AcceptableValues => _options;
        public override object? Clamp(object? value) => _ready ? base.Clamp(value) : value;
        public override bool IsValid(object? value) => !_ready || base.IsValid(value);
        internal void SetOptions(string[] options) { _options = options; _ready = true; }
    }

    internal static bool AppearanceConfigBound => _appearanceConfigBound;
    internal static bool UsesSkeletonBody =>
        string.Equals(BodyType.Value, "Skeleton", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Has to run before Start or TryBindAppearanceConfig, which read the entries and LogSource set
    /// here.
    /// </summary>
    internal static void Initialize(ConfigFile config, ConfigSync sync, ManualLogSource log)
    {
        LogSource = log;
        PluginConfig = config;
        ServerConfigSync = sync;
        string legacyFileName = "com.summonnpc.valheim.cfg";
        // Opened with saving off, so binding keys to read their values does not write new keys
        // into the older file.
        string legacyPath = Path.Combine(Paths.ConfigPath, legacyFileName);
        if (File.Exists(legacyPath))
            LegacyConfig = new ConfigFile(legacyPath, false) { SaveOnConfigSet = false };

        EnableMod = config.Bind(Section, "Enabled", LegacyValue("General", "Enable Mod", true),
            "Set to false to leave the game's summon behavior unchanged. Restart the game after changing this setting.");
        DebugLogging = config.Bind(Section, "Debug Logging", LegacyValue("General", "Debug Logging", false),
            "Enable extra local troubleshooting messages. Restart to capture startup details.");

        // A single explicit choice or a list of names; one name is chosen at
        // random for each summon. Default preserves Valheim's random names.
        string legacyNames = LegacyValue("Summon", "NPC Names", "Default");
        // The old value "NPC" becomes "Default", while any other list such as "A,B" carries over
        // unchanged.
        NpcNames = config.Bind(Section, "NPC Names",
            legacyNames == "NPC" ? "Default" : legacyNames,
            "Comma-separated names; one name is randomly selected for each summon. Leave blank or use Default to keep the game's random summon names.");

        BodyType = config.Bind(Section, "Body Type", LegacyValue("Appearance", "Body Type", "Male"),
            new ConfigDescription("Body model used by the summoned NPC: Male, Female, or the vanilla skeleton. Restart the game after changing this setting. Hair and beard appearance settings apply to player bodies.",
                new AcceptableValueList<string>("Male", "Female", "Skeleton")));

        // Plain entries join sync here; prefab choice entries register themselves inside
        // BindPrefabChoice.
        AddSynchronizedConfigEntry(EnableMod);
        AddSynchronizedConfigEntry(NpcNames);
        AddSynchronizedConfigEntry(BodyType);

        // Hair and beard read their old values from the older file's "Appearance" section, and
        // equipment from "Equipment". All of them are stored under "Dead Raiser" in the new file.
        HairPrefab = BindPrefabChoice("Hair", "HairNone",
            "Hair prefab name; use HairNone to remove hair.");
        BeardPrefab = BindPrefabChoice("Beard", "BeardNone",
            "Beard prefab name; use BeardNone to remove the beard.");
        HairColor = config.Bind(Section, "Hair Color", LegacyValue("Appearance", "Hair Color", "#8C6345"),
            "Hex hair color, such as #8C6345. Use Default to preserve the game's default hair color.");
        SkinColor = config.Bind(Section, "Skin Color", LegacyValue("Appearance", "Skin Color", "#A6A6A6"),
            "Hex skin color, such as #A6A6A6.");
        AddSynchronizedConfigEntry(HairColor);
        AddSynchronizedConfigEntry(SkinColor);
        HelmetPrefab = BindPrefabChoice("Helmet Prefab", "HelmetBronze",
            "Helmet prefab name, or None to remove the helmet.", "Equipment");
        ChestPrefab = BindPrefabChoice("Chest Prefab", "ArmorBronzeChest",
            "Chest armor prefab name, or None to remove chest armor.", "Equipment");
        LegsPrefab = BindPrefabChoice("Legs Prefab", "ArmorBronzeLegs",
            "Leg armor prefab name, or None to remove leg armor.", "Equipment");
        CapePrefab = BindPrefabChoice("Cape Prefab", "CapeTrollHide",
            "Cape prefab name, or None to remove the cape.", "Equipment");
        MeleeWeapon = BindPrefabChoice("Melee Weapon", "Default",
            "Weapon appearance. Default keeps the vanilla look; combat and ranged loadouts remain unchanged.", "Equipment");
        BowPrefab = BindPrefabChoice("Bow Prefab", "Default",
            "Bow appearance for ranged summons. Default keeps the vanilla look; damage, attacks, and summon loadout chances remain unchanged.", "Equipment");
        BindShieldAppearances();
    }
    /// <summary>
    /// Binding the key on the older file returns its stored value, or the default if the key is
    /// absent. Without an older file, the default is returned directly; for example,
    /// LegacyValue("General", "Enable Mod", true) gives true.
    /// </summary>
    private static T LegacyValue<T>(string section, string key, T defaultValue) =>
        LegacyConfig != null ? LegacyConfig.Bind(section, key, defaultValue).Value : defaultValue;

    /// <summary>
    /// Coroutine that waits one frame at a time. It first waits until the item database holds
    /// items, then until the network objects exist and the first config sync is done. Patch
    /// registration therefore happens only after that first sync.
    /// </summary>
    internal static IEnumerator Start()
    {
        while (!IsObjectDatabaseReady(ObjectDB.instance))
            yield return null;

        BindAppearanceConfig(ObjectDB.instance);

        while (ZNet.instance == null || ZNetScene.instance == null || !ServerConfigSync.InitialSyncDone)
            yield return null;

        RegisterSummonNpcPatch.TryRegister(ZNetScene.instance);
    }

    /// <summary>
    /// Variant that does not wait: it binds only if the database is already filled and otherwise
    /// does nothing. Repeat calls after binding return early.
    /// </summary>
    internal static void TryBindAppearanceConfig()
    {
        ObjectDB objectDatabase = ObjectDB.instance;
        if (IsObjectDatabaseReady(objectDatabase))
        {
            BindAppearanceConfig(objectDatabase);
        }
    }

    /// <summary>
    /// The database object can exist before it is filled; building lists from an empty item list
    /// would leave them empty.
    /// </summary>
    private static bool IsObjectDatabaseReady(ObjectDB? objectDatabase) =>
        objectDatabase != null && objectDatabase.m_items.Count > 0;

    private static void BindAppearanceConfig(ObjectDB objectDatabase)
    {
        if (_appearanceConfigBound)
            return;

        // Each default passed here is added to its list whenever it exists as an item, so the
        // entry's default stays selectable.
        string[] hairOptions = GetPrefabOptions(objectDatabase,
            PrefabChoice.Hair, "HairNone");
        string[] beardOptions = GetPrefabOptions(objectDatabase,
            PrefabChoice.Beard, "BeardNone");
        string[] helmetOptions = GetPrefabOptions(objectDatabase,
            PrefabChoice.Helmet, "HelmetBronze");
        string[] chestOptions = GetPrefabOptions(objectDatabase,
            PrefabChoice.Chest, "ArmorBronzeChest");
        string[] legsOptions = GetPrefabOptions(objectDatabase,
            PrefabChoice.Legs, "ArmorBronzeLegs");
        string[] capeOptions = GetPrefabOptions(objectDatabase,
            PrefabChoice.Cape, "CapeTrollHide");
        string[] meleeWeaponOptions =
            GetMeleeWeaponOptions(objectDatabase);
        string[] bowOptions = GetBowOptions(objectDatabase);
        string[] shieldOptions =
            GetPrefabOptions(objectDatabase, PrefabChoice.Shield, "None");
        // The shield list's leading "None" is replaced with "Default", matching the default value
        // of the shield entries.
        shieldOptions[0] = "Default";

        SetPrefabOptions(HairPrefab, hairOptions);
        SetPrefabOptions(BeardPrefab, beardOptions);
        SetPrefabOptions(HelmetPrefab, helmetOptions);
        SetPrefabOptions(ChestPrefab, chestOptions);
        SetPrefabOptions(LegsPrefab, legsOptions);
        SetPrefabOptions(CapePrefab, capeOptions);
        SetPrefabOptions(MeleeWeapon, meleeWeaponOptions);
        SetPrefabOptions(BowPrefab, bowOptions);
        foreach (ConfigEntry<string> shieldAppearance in ShieldAppearances.Values)
            SetPrefabOptions(shieldAppearance, shieldOptions);
        // A length of 1 means only the "Default" placeholder remains.
        if (shieldOptions.Length == 1)
            LogSource.LogWarning("No usable shield appearances were found in the item database.");
        // Set only after every entry has its options, so a later call does not repeat this work.
        _appearanceConfigBound = true;

        if (DebugLogging.Value)
        {
            // Most counts subtract one for the leading None or Default placeholder. Hair and beard
            // do not, because their first entry is a real prefab.
            LogSource.LogInfo(
                $"Loaded appearance choices: hair={hairOptions.Length}, beard={beardOptions.Length}, " +
                $"helmets={helmetOptions.Length - 1}, chest={chestOptions.Length - 1}, " +
                $"legs={legsOptions.Length - 1}, capes={capeOptions.Length - 1}, " +
                $"melee weapons={meleeWeaponOptions.Length - 1}, bows={bowOptions.Length - 1}, " +
                $"shields={shieldOptions.Length - 1}.");
        }
    }

    /// <summary>
    /// Binds one entry per shield in SummonShieldPrefabs, such as "ShieldWood Appearance". Old
    /// values are read from the older file's "Shield Replacements" section.
    /// </summary>
    private static void BindShieldAppearances()
    {
        foreach (string shieldPrefab in SummonShieldPrefabs)
        {
            string key = shieldPrefab + " Appearance";
            ShieldAppearances.Add(shieldPrefab,
                BindPrefabChoice(key, "Default",
                    "Appearance for summons carrying " + shieldPrefab + "; Default keeps the original shield. This does not change combat or add shields to summons.",
                    "Equipment",
                    LegacyValue("Shield Replacements", key, "Default")));
        }
    }

    /// <summary>
    /// Registers the entry with ServerSync and marks it synchronized, so the synced value replaces
    /// the local one.
    /// </summary>
    private static void AddSynchronizedConfigEntry<T>(ConfigEntry<T> configEntry) =>
        ServerConfigSync.AddConfigEntry(configEntry).SynchronizedConfig = true;

    /// <summary>
    /// Reads the starting value from the older file under section and key, using legacyFallback
    /// instead of the default when one is given. It then binds the entry under "Dead Raiser" with a
    /// deferred choice list and registers it for sync.
    /// </summary>
    private static ConfigEntry<string> BindPrefabChoice(
        string key,
        string defaultValue,
        string description,
        string section = "Appearance",
        string? legacyFallback = null)
    {
        string currentValue = LegacyValue(section, key, legacyFallback ?? defaultValue);
        ConfigEntry<string> entry = PluginConfig.Bind(Section, key, currentValue,
            new ConfigDescription(description,
                new DeferredPrefabChoices(defaultValue)));

        AddSynchronizedConfigEntry(entry);
        return entry;
    }

    /// <summary>
    /// Applies the options and rechecks the current value; an empty list is replaced by the
    /// fallback alone. Only the sync's source of truth rewrites an unavailable value, and other
    /// instances just warn. For example, a helmet value "HelmetX" that is not listed becomes
    /// "HelmetBronze" if that is listed, or otherwise the first option, "None".
    /// </summary>
    private static void SetPrefabOptions(ConfigEntry<string> entry, string[] options)
    {
        var list = (DeferredPrefabChoices)entry.Description.AcceptableValues;
        if (options.Length == 0)
            options = new[] { list.Fallback };

        list.SetOptions(options);

        if (!list.IsValid(entry.Value))
        {
            LogSource.LogWarning(
                $"Configured {entry.Definition.Key} value '{entry.Value}' is unavailable.");
            if (ServerConfigSync.IsSourceOfTruth)
                entry.Value = Array.IndexOf(options, list.Fallback) >= 0
                    ? list.Fallback : options[0];
        }
    }

    /// <summary>
    /// Collects matching items and adds the default if it is a real item. It then sorts the names
    /// case-insensitively and puts a lead entry first. For example, helmets {HelmetTroll,
    /// HelmetBronze} become None, HelmetBronze, HelmetTroll.
    /// </summary>
    private static string[] GetPrefabOptions(ObjectDB objectDatabase, PrefabChoice choice, string defaultValue)
    {
        HashSet<string> prefabNames = new(StringComparer.Ordinal);
        AddPrefabOptions(objectDatabase.m_items, prefabNames, choice);

        ItemDrop? defaultItem = objectDatabase.GetItemPrefab(defaultValue)
            ?.GetComponent<ItemDrop>();
        // "None" is never added as a prefab, and a default that is not an item is left out rather
        // than offered.
        if (!string.Equals(defaultValue, "None", StringComparison.OrdinalIgnoreCase) && defaultItem != null)
            prefabNames.Add(defaultValue);

        List<string> options = new(prefabNames);
        // Hair and beard have no "None" option; their empty choice is a prefab, which is moved to
        // the front after sorting.
        bool useDefaultFirst = choice is PrefabChoice.Hair or PrefabChoice.Beard;
        if (useDefaultFirst)
            options.Remove(defaultValue);
        options.Sort(StringComparer.OrdinalIgnoreCase);

        if (useDefaultFirst)
        {
            if (prefabNames.Contains(defaultValue))
                options.Insert(0, defaultValue);
        }
        else
        {
            options.Insert(0, "None");
        }

        // Only hair or beard lists can be empty here, since every other list starts with "None".
        if (options.Count == 0)
            LogSource.LogWarning($"No {choice} prefabs were found in the loaded prefab registry.");

        return options.ToArray();
    }

    /// <summary>
    /// Candidates come only from recipe items, plus two fixed extras. The result is "Default"
    /// followed by the sorted names.
    /// </summary>
    private static string[] GetMeleeWeaponOptions(ObjectDB objectDatabase)
    {
        HashSet<string> prefabNames = new(StringComparer.Ordinal);
        foreach (Recipe? recipe in objectDatabase.m_recipes)
        {
            ItemDrop? itemDrop = recipe?.m_item;
            if (itemDrop == null || IsExcludedPrefab(itemDrop.gameObject.name))
                continue;

            // Resolves the recipe item's name through the item registry; recipe items the registry
            // does not hold are skipped.
            GameObject? recipePrefab = objectDatabase.GetItemPrefab(itemDrop.gameObject.name);
            if (recipePrefab != null && IsMeleeWeaponPrefab(recipePrefab))
                prefabNames.Add(recipePrefab.name);
        }

        // Some vanilla equipment schemes have no recipe; retain the stock axe
        // and Dvergr tankard as deliberate melee appearance choices.
        GameObject? bronzeAxe = objectDatabase.GetItemPrefab("AxeBronze");
        if (bronzeAxe != null && IsMeleeWeaponPrefab(bronzeAxe))
            prefabNames.Add(bronzeAxe.name);

        GameObject? dvergerTankard = objectDatabase.GetItemPrefab("Tankard_dvergr");
        // The tankard only needs an ItemDrop, not the melee checks the axe has to pass.
        if (dvergerTankard != null && dvergerTankard.GetComponent<ItemDrop>() != null)
            prefabNames.Add(dvergerTankard.name);
        else
            LogSource.LogWarning("Tankard_dvergr is unavailable in the item database; its appearance cannot be selected.");


        List<string> options = new(prefabNames);
        options.Sort(StringComparer.OrdinalIgnoreCase);

        options.Insert(0, "Default");
        if (options.Count == 1)
            LogSource.LogWarning("No melee weapon appearances were found in the item database.");

        return options.ToArray();
    }

    /// <summary>
    /// Returns false when the prefab, its ItemDrop or its shared data is missing.
    /// </summary>
    private static bool IsMeleeWeaponPrefab(GameObject? prefab) =>
        IsMeleeWeaponData(prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared);

    private static bool IsMeleeWeaponData(ItemDrop.ItemData.SharedData? data)
    {
        Attack? attack = data?.m_attack;
        // Exclude shields, ranged/magic/consumable examples, and boss attacks
        // that spawn projectiles even though their item type is a melee type.
        return data != null &&
            data.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
            attack != null &&
            !string.IsNullOrWhiteSpace(attack.m_attackAnimation) &&
            attack.m_attackProjectile == null;
    }

    /// <summary>
    /// Draws on two sources: items whose names start with "Bow", and every recipe item. Both go
    /// through AddBowOption, and the set merges names found by both.
    /// </summary>
    private static string[] GetBowOptions(ObjectDB objectDatabase)
    {
        HashSet<string> prefabNames = new(StringComparer.Ordinal);
        foreach (GameObject? prefab in objectDatabase.m_items)
        {
            if (prefab != null && prefab.name.StartsWith("Bow", StringComparison.OrdinalIgnoreCase))
                AddBowOption(prefab, prefabNames);
        }

        // Keep the same craftable/data-driven source used for melee weapons;
        // repeated or display-only bow prefabs are not player bow items.
        foreach (Recipe? recipe in objectDatabase.m_recipes)
        {
            ItemDrop? itemDrop = recipe?.m_item;
            if (itemDrop != null)
                AddBowOption(objectDatabase.GetItemPrefab(itemDrop.gameObject.name), prefabNames);
        }

        List<string> options = new(prefabNames);
        options.Sort(StringComparer.OrdinalIgnoreCase);
        options.Insert(0, "Default");
        if (options.Count == 1)
            LogSource.LogWarning("No player bow appearances were found in the item database.");

        return options.ToArray();
    }

    private static void AddBowOption(GameObject? prefab, HashSet<string> prefabNames)
    {
        // Excluded prefixes apply to bows too, so for example a "Goblin..." bow is never offered.
        if (prefab == null || IsExcludedPrefab(prefab.name))
            return;
        if (IsPlayerBowData(prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared))
            prefabNames.Add(prefab.name);
    }

    /// <summary>
    /// Requires the bow item type, the bow skill and a non-blank attack animation. The skill check
    /// leaves out bow-type items tied to other skills.
    /// </summary>
    private static bool IsPlayerBowData(ItemDrop.ItemData.SharedData? data) =>
        data != null &&
        data.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
        data.m_skillType == Skills.SkillType.Bows &&
        data.m_attack != null &&
        !string.IsNullOrWhiteSpace(data.m_attack.m_attackAnimation);

    /// <summary>
    /// Hair and beard match by name prefix. The other choices match by the item type's name, with
    /// capes mapping to "Shoulder". Prefabs without ItemDrop data get an empty type, so they can
    /// match only the name rules.
    /// </summary>
    private static void AddPrefabOptions(IEnumerable<GameObject?> prefabs, HashSet<string> prefabNames, PrefabChoice choice)
    {
        foreach (GameObject? prefab in prefabs)
        {
            if (prefab == null || IsExcludedPrefab(prefab.name) ||
                (choice == PrefabChoice.Shield && IsExcludedShieldPrefab(prefab.name)) ||
                string.Equals(prefab.name, "None", StringComparison.OrdinalIgnoreCase))
                continue;

            string itemType = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType.ToString() ?? string.Empty;
            bool include = choice switch
            {
                PrefabChoice.Hair => prefab.name.StartsWith("Hair", StringComparison.Ordinal),
                PrefabChoice.Beard => prefab.name.StartsWith("Beard", StringComparison.Ordinal),
                PrefabChoice.Helmet => itemType == "Helmet",
                PrefabChoice.Chest => itemType == "Chest",
                PrefabChoice.Legs => itemType == "Legs",
                PrefabChoice.Cape => itemType == "Shoulder",
                PrefabChoice.Shield => itemType == "Shield",
                _ => false
            };

            if (include)
                prefabNames.Add(prefab.name);
        }
    }

    /// <summary>
    /// Exact names removed only from the shield list, compared case-insensitively.
    /// </summary>
    private static bool IsExcludedShieldPrefab(string prefabName) =>
        string.Equals(prefabName, "Axe1h_JotunWarrior 1", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(prefabName, "Axe1h_JotunWarrior1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true as soon as any prefix from ExcludedPrefabPrefixes matches the start of the
    /// name, ignoring case.
    /// </summary>
    private static bool IsExcludedPrefab(string prefabName)
    {
        foreach (string prefix in ExcludedPrefabPrefixes)
        {
            if (prefabName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Selects which filter AddPrefabOptions applies and whether GetPrefabOptions puts the default
    /// or "None" first.
    /// </summary>
    private enum PrefabChoice
    {
        Hair,
        Beard,
        Helmet,
        Chest,
        Legs,
        Cape,
        Shield
    }
}
