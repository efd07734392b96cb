/*
 * Stand-in for the Path of Valheiman add-on, written from what SecondaryAttacks' compatibility
 * layer binds: the origins of attacks (secondary, charged, weapon affixes), the eitr cost effect,
 * the per-attack burst callbacks for crossbow recoil, ammo variety and area blasts, and the
 * keeper of a tamed creature.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class SecondaryAttacks
    {
        /// <summary>
        /// The secondary attack last started, or null once a primary attack starts.
        /// </summary>
        public static Attack producing;
        public static bool startingSecondary;
        private static readonly ConditionalWeakTable<Attack, object> secondaries = new();

        public static bool Secondary(Attack attack) => attack != null && secondaries.TryGetValue(attack, out _);

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Humanoid_StartAttack
        {
            private static void Prefix(bool secondaryAttack) => startingSecondary = secondaryAttack;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Attack_Start_Origin
        {
            private static void Prefix(Attack __instance)
            {
                if (startingSecondary)
                {
                    secondaries.AddOrUpdate(__instance, null);
                }
                producing = startingSecondary ? __instance : null;
                startingSecondary = false;
            }
        }
    }

    public static class ChargedAttacks
    {
        /// <summary>
        /// The drawn (charged) attack whose trigger last ran, or null after one that is not drawn.
        /// </summary>
        public static Attack producing;

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class ReleaseAttack
        {
            private static void Prefix(Attack __instance) => producing = __instance.m_bowDraw ? __instance : null;
        }
    }

    public static class WeaponAffixes
    {
        /// <summary>
        /// While set, the weapon whose affixes apply instead of the attack's own.
        /// </summary>
        public static ItemDrop.ItemData Override;
    }

    public static class Effects
    {
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr))]
        private static class Attack_GetAttackEitr
        {
            private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result) =>
                __result *= Plugin.EitrCostFactor.Value;
        }
    }

    public static class CrossbowRecoil
    {
        /// <summary>
        /// Recoil kicks given, one per finished burst series of an attack that needs reloading.
        /// </summary>
        public static int kicks;
        private static readonly AccessTools.FieldRef<Attack, int> burstsFired =
            AccessTools.FieldRefAccess<Attack, int>("m_projectileBurstsFired");

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        private static class Burst
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Postfix(Attack __instance)
            {
                if (burstsFired(__instance) == 0 && __instance.m_requiresReload)
                {
                    kicks++;
                }
            }
        }
    }

    public static class AmmoVariety
    {
        /// <summary>
        /// Volleys varied, one per finished burst series of a weapon that uses ammo.
        /// </summary>
        public static int volleys;
        private static readonly AccessTools.FieldRef<Attack, int> burstsFired =
            AccessTools.FieldRefAccess<Attack, int>("m_projectileBurstsFired");

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        private static class Fired
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Postfix(Attack __instance)
            {
                if (burstsFired(__instance) == 0 && !string.IsNullOrEmpty(__instance.GetWeapon()?.m_shared.m_ammoType))
                {
                    volleys++;
                }
            }
        }
    }

    public static class Blasts
    {
        /// <summary>
        /// Area blasts set off, each with the configured chance per attack trigger.
        /// </summary>
        public static int blasts;

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Attack_OnAttackTrigger_Area
        {
            private static void Prefix()
            {
                if (Plugin.Roll(Plugin.BlastChance.Value))
                {
                    blasts++;
                }
            }
        }
    }

    public static class TamingHunting
    {
        /// <summary>
        /// The loaded player whose id the component's ZDO names under "pt_tamer", or null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Player Keeper(Component component)
        {
            ZNetView view = component ? component.GetComponent<ZNetView>() : null;
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            long tamer = zdo?.GetLong("pt_tamer") ?? 0L;
            return tamer != 0L ? Player.GetPlayer(tamer) : null;
        }
    }
}
