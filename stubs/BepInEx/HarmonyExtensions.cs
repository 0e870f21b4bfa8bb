/*
 * Stand-in for the one member the plug-in loader's own Harmony build adds over the real Harmony
 * package: UnpatchSelf, which removes every patch made under this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
