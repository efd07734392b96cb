/*
 * Stand-in for the Hunter Legacy mod, written only from what SecondaryAttacks' tracking contract
 * checks: the plug-in patches Attack.Clone, Attack.Start and Attack.Stop under its Harmony id, and
 * AmmoUsageOverride remembers which template each running attack was cloned from and whether it
 * is the weapon's secondary attack.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace Hunter_Legacy
{
    [BepInPlugin(HarmonyId, "Hunter Legacy", "1.0.0")]
    public class HunterLegacyPlugin : BaseUnityPlugin
    {
        public const string HarmonyId = "othermodder.Hunter_Legacy";

        private Harmony m_harmony;

        private void Awake()
        {
            m_harmony = new Harmony(HarmonyId);
            m_harmony.PatchAll(typeof(HunterLegacyPlugin).Assembly);
        }

        /// <summary>
        /// Removes only this plug-in's patches: UnpatchAll without an id would remove every
        /// owner's.
        /// </summary>
        private void OnDestroy()
        {
            m_harmony?.UnpatchAll(HarmonyId);
            m_harmony = null;
        }
    }

    public static class AmmoUsageOverride
    {
        /// <summary>
        /// Each clone made by Attack.Clone mapped to the attack it was cloned from, until the clone
        /// starts or stops.
        /// </summary>
        private static readonly Dictionary<Attack, Attack> CloneSources = new Dictionary<Attack, Attack>();

        /// <summary>
        /// The attack whose Start ran last.
        /// </summary>
        internal static Attack s_startingAttack;

        private static readonly Dictionary<Attack, AttackState> AttackStates = new Dictionary<Attack, AttackState>();

        private sealed class AttackState
        {
            public AttackState(string prefabName, bool isSecondary, bool templateKnown)
            {
                PrefabName = prefabName;
                IsSecondary = isSecondary;
                TemplateKnown = templateKnown;
            }

            public string PrefabName { get; }

            public bool IsSecondary { get; }

            /// <summary>
            /// False when the attack was neither of the weapon's templates nor cloned from one, in
            /// which case IsSecondary is false without meaning anything.
            /// </summary>
            public bool TemplateKnown { get; }
        }

        internal static string GetPrefabName(ItemDrop.ItemData weapon)
        {
            return weapon != null && weapon.m_dropPrefab ? weapon.m_dropPrefab.name : null;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Clone))]
        private static class Attack_Clone_Patch
        {
            private static void Postfix(Attack __instance, Attack __result)
            {
                if (__instance == null || __result == null)
                {
                    return;
                }
                CloneSources[__result] = __instance;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Attack_Start_Patch
        {
            /// <summary>
            /// An attack is the secondary or primary one when it is that template of the weapon
            /// itself or was cloned from it; the clone mapping is consumed either way.
            /// </summary>
            private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                s_startingAttack = __instance;
                string prefabName = GetPrefabName(weapon);
                bool isSecondary = false;
                bool templateKnown = false;
                if (__instance != null && weapon != null && weapon.m_shared != null)
                {
                    if (__instance == weapon.m_shared.m_secondaryAttack)
                    {
                        isSecondary = true;
                        templateKnown = true;
                    }
                    else if (__instance == weapon.m_shared.m_attack)
                    {
                        isSecondary = false;
                        templateKnown = true;
                    }
                    else if (CloneSources.TryGetValue(__instance, out Attack source))
                    {
                        if (source == weapon.m_shared.m_secondaryAttack)
                        {
                            isSecondary = true;
                            templateKnown = true;
                        }
                        else if (source == weapon.m_shared.m_attack)
                        {
                            isSecondary = false;
                            templateKnown = true;
                        }
                        CloneSources.Remove(__instance);
                    }
                }
                if (__instance != null)
                {
                    AttackStates[__instance] = new AttackState(prefabName, isSecondary, templateKnown);
                }
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
        private static class Attack_Stop_Patch
        {
            private static void Postfix(Attack __instance)
            {
                if (__instance == null)
                {
                    return;
                }
                AttackStates.Remove(__instance);
                CloneSources.Remove(__instance);
            }
        }
    }
}
