/*
 * Points the StaffLightning recipe's GemstoneRed requirement at GemstoneBlue while the Dundr
 * setting is on, and back at the item it had while it is off. Apply runs after every ObjectDB
 * Awake and CopyOtherDB, and both patches share one table of the original items.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BetterStaves
{
    internal static class RecipeChanges
    {
        /// <summary>
        /// Keyed by the requirement object itself. Once a requirement has been switched to the blue
        /// gemstone, its name no longer reads GemstoneRed, so this table is the only way a later
        /// run can find it again and restore it.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, ItemDrop> OriginalResources = [];

        internal static void Apply(ObjectDB db)
        {
            // A database with no recipes yet is left alone, and nothing is logged for it.
            if (db == null || db.m_recipes == null || db.m_recipes.Count == 0) return;
            GameObject gemstonePrefab = db.GetItemPrefab("GemstoneBlue");
            ItemDrop gemstone = gemstonePrefab != null ? gemstonePrefab.GetComponent<ItemDrop>() : null;
            if (gemstone == null)
            {
                BetterStavesPlugin.Log.LogError("Cannot update Dundr: GemstoneBlue was not found in ObjectDB.");
                return;
            }
            bool found = false;
            bool changed = false;
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != "StaffLightning") continue;
                found = true;
                foreach (Piece.Requirement resource in recipe.m_resources)
                {
                    if (resource == null || resource.m_resItem == null) continue;
                    // The original is recorded only on first sight, so repeated runs keep the red
                    // gemstone as the item to restore.
                    if (!OriginalResources.ContainsKey(resource) && resource.m_resItem.gameObject.name == "GemstoneRed")
                    {
                        OriginalResources.Add(resource, resource.m_resItem);
                    }
                    if (OriginalResources.TryGetValue(resource, out ItemDrop original))
                    {
                        changed = true;
                        resource.m_resItem = BetterStavesPlugin.Dundr.Value ? gemstone : original;
                    }
                }
            }
            // One warning covers both cases: no StaffLightning recipe at all, or a recipe without
            // a GemstoneRed requirement, whether current or recorded earlier.
            if (!found || !changed) BetterStavesPlugin.Log.LogWarning("Dundr recipe or its red gemstone requirement was not found.");
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDbAwakePatch
    {
        private static void Postfix(ObjectDB __instance) => RecipeChanges.Apply(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDbCopyPatch
    {
        private static void Postfix(ObjectDB __instance) => RecipeChanges.Apply(__instance);
    }
}
