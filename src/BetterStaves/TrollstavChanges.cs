/*
 * Caps the troll staff summon at one and gives each summoned troll a maximum health of 600 times
 * the staff quality. The value is stored in the troll's network data, so it is applied again after
 * reloading. The Setup prefix lowers the ability's cap, and the Spawn coroutine is wrapped by
 * TrackSpawn. TrackSpawn advances the original one step at a time while a thread-static list
 * gathers the trolls woken by Character.Awake during that step. Each gathered troll is then
 * initialised, and later calls to SetupMaxHealth are replaced by the stored value whenever one
 * exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;
using BepInEx;
using HarmonyLib;


namespace BetterStaves;

[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
static class TrollstavSetupPatch
{
    /// <summary>
    /// Applies only when a player casts with the troll staff itself; the cap is written onto this
    /// ability instance before Setup uses it.
    /// </summary>
    static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
    {
        if (BetterStavesPlugin.Trollstav.Value && TrollstavChanges.IsTrollSpawn(__instance) &&
            owner is Player && item?.m_dropPrefab != null &&
            item.m_dropPrefab.name == TrollstavChanges.StaffPrefabName)
            __instance.m_maxSpawned = 1;
    }
}

[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Spawn))]
static class TrollstavSpawnPatch
{
    /// <summary>
    /// Spawn returns an iterator, so the postfix swaps __result for a wrapper that drives the
    /// original; the quality is read here, at cast time.
    /// </summary>
    static void Postfix(
        SpawnAbility __instance, ref IEnumerator __result,
        Character ___m_owner, ItemDrop.ItemData ___m_weapon)
    {
        if (!BetterStavesPlugin.Trollstav.Value || !TrollstavChanges.IsTrollSpawn(__instance) ||
            ___m_owner is not Player player || ___m_weapon?.m_dropPrefab == null ||
            ___m_weapon.m_dropPrefab.name != TrollstavChanges.StaffPrefabName)
            return;

        __result = TrollstavChanges.TrackSpawn(__instance, __result, player, ___m_weapon.m_quality);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
static class TrollstavCharacterAwakePatch
{
    static void Postfix(Character __instance) => TrollstavChanges.RecordSpawn(__instance);
}

[HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
static class TrollstavHealthPatch
{
    /// <summary>
    /// Returning false skips the game's own max-health setup whenever RestoreMaxHealth applied a
    /// stored value.
    /// </summary>
    static bool Prefix(Character __instance) => !TrollstavChanges.RestoreMaxHealth(__instance);
}

static class TrollstavChanges
{
    internal const string StaffPrefabName = "StaffRedTroll";
    const string TrollPrefabName = "Troll_Summoned";
    const string HealthKey = "BetterStaves_TrollMaxHealth";

    /// <summary>
    /// Per-thread collection list; it is non-null only while TrackSpawn is inside a MoveNext of the
    /// original.
    /// </summary>
    [ThreadStatic]
    static List<Character> _spawning;

    /// <summary>
    /// Requires the spawned ability object's clone name and exactly one spawn prefab, named
    /// Troll_Summoned.
    /// </summary>
    internal static bool IsTrollSpawn(SpawnAbility ability)
    {
        return ability.gameObject.name == "staff_redtroll_spawn(Clone)" &&
               ability.m_spawnPrefab is { Length: 1 } &&
               ability.m_spawnPrefab[0] != null &&
               ability.m_spawnPrefab[0].name == TrollPrefabName;
    }

    internal static void RecordSpawn(Character character)
    {
        if (_spawning != null && character.gameObject.name == TrollPrefabName + "(Clone)")
            _spawning.Add(character);
    }

    /// <summary>
    /// Only the network owner writes. For example, quality 3 gives 600 × 3 = 1800, stored in the
    /// ZDO, then set as both maximum and current health. The caster also gets a blood magic
    /// RaiseSkill call with 1.5 per troll.
    /// </summary>
    static void InitializeTroll(Character troll, Player caster, int quality)
    {
        ZNetView view = troll.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            BetterStavesPlugin.Log.LogError("Cannot initialize Trollstav summon: its network view is not owned or valid.");
            return;
        }
        float maximumHealth = 600f * quality;
        view.GetZDO().Set(HealthKey, maximumHealth);
        troll.SetMaxHealth(maximumHealth);
        troll.SetHealth(maximumHealth);
        caster.RaiseSkill(Skills.SkillType.BloodMagic, 1.5f);
    }

    /// <summary>
    /// Returns false, letting the normal setup run, for non-owners and for characters with no
    /// positive stored value, meaning those never given the key.
    /// </summary>
    internal static bool RestoreMaxHealth(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
            return false;
        float maximumHealth = view.GetZDO().GetFloat(HealthKey, 0f);
        if (maximumHealth <= 0f)
            return false;
        character.SetMaxHealth(maximumHealth);
        return true;
    }

    internal static IEnumerator TrackSpawn(
        SpawnAbility ability, IEnumerator original, Player caster, int quality)
    {
        bool yielded = false;
        int spawned = 0;
        try
        {
            while (true)
            {
                // From the second step on, any counted instance of the troll prefab that this cast
                // did not spawn ends the cast: the max-summon message is shown and the ability
                // object is destroyed.
                if (yielded && SpawnSystem.GetNrOfInstances(ability.m_spawnPrefab[0],
                    ability.transform.position, 0f, false, false) >= spawned + 1)
                {
                    caster.Message(MessageHud.MessageType.Center, ability.m_maxSummonReached);
                    UnityEngine.Object.Destroy(ability.gameObject);
                    yield break;
                }

                List<Character> tempSpawnedCharacters = new List<Character>();
                // The outer list is restored in finally, so an exception in the original or a
                // nested wrapper leaves _spawning as it was.
                List<Character> outer = _spawning;
                bool more;
                try
                {
                    _spawning = tempSpawnedCharacters;
                    more = original.MoveNext();
                }
                finally
                {
                    _spawning = outer;
                }

                // Trolls are initialised after MoveNext returns, once their Awake has run,
                // including on the final step.
                foreach (Character character in tempSpawnedCharacters)
                    InitializeTroll(character, caster, quality);
                spawned += tempSpawnedCharacters.Count;
                if (!more)
                    yield break;
                yielded = true;
                yield return original.Current;
            }
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
    }
}
