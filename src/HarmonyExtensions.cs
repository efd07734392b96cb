/*
 * The mod loader's Harmony build can remove an instance's own patches with UnpatchSelf; Lib.Harmony
 * has the same work under UnpatchAll with the instance's id.
 */
using HarmonyLib;

namespace SecondaryAttacks
{
    internal static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch made under this instance's id and leaves other ids' patches.
        /// </summary>
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
