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
        /// Removes every patch method registered under this instance's id, from each method it
        /// patches; another id's patches stay unless they register that same patch method.
        /// </summary>
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
