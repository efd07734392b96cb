/*
 * Stand-in for the Path of Valheiman add-on, written from what SecondaryAttacks' compatibility
 * layer binds: crossbow magazines. Loading a crossbow fills its magazine, each trigger spends a
 * round, and the load is kept while rounds remain. The position of a shot in the magazine is
 * pushed as the hit context while the burst fires.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public enum HitTag
    {
        None,
        First,
        Middle,
        Last
    }

    public static class HitContext
    {
        public static HitTag Current;

        /// <summary>
        /// Makes the tag current and returns the one it replaces, for Pop.
        /// </summary>
        public static HitTag Push(HitTag tag)
        {
            HitTag previous = Current;
            Current = tag;
            return previous;
        }

        public static void Pop(HitTag previous) => Current = previous;
    }

    public static class CrossbowMagazine
    {
        /// <summary>
        /// The magazine attack whose trigger is running, or null.
        /// </summary>
        public static Attack firing;
        /// <summary>
        /// Attacks refused because their magazine weapon was neither loaded nor had rounds.
        /// </summary>
        public static int refused;
        private static readonly Dictionary<ItemDrop.ItemData, int> magazines = new();

        /// <summary>
        /// A weapon whose primary attack needs reloading has a magazine while the configured size
        /// is above 1.
        /// </summary>
        public static bool Is(ItemDrop.ItemData weapon) =>
            weapon != null && weapon.m_shared.m_attack.m_requiresReload && Plugin.MagazineSize.Value > 1;

        public static int Remaining(ItemDrop.ItemData weapon) =>
            weapon != null && magazines.TryGetValue(weapon, out int rounds) ? rounds : 0;

        /// <summary>
        /// Read after the shot's round was spent: First while at most one round is gone, Last
        /// once the magazine is empty, Middle between; None for a weapon without a magazine.
        /// </summary>
        public static HitTag ShotPosition(ItemDrop.ItemData weapon)
        {
            if (!Is(weapon))
            {
                return HitTag.None;
            }
            int rounds = Remaining(weapon);
            return rounds >= Plugin.MagazineSize.Value - 1 ? HitTag.First : rounds == 0 ? HitTag.Last : HitTag.Middle;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Shot
        {
            /// <summary>
            /// Spends a round unless the add-on saved the ammo; an empty magazine skips the trigger.
            /// </summary>
            private static bool Prefix(Attack __instance, out Attack __state)
            {
                __state = firing;
                ItemDrop.ItemData weapon = __instance.GetWeapon();
                if (!Is(weapon))
                {
                    return true;
                }
                firing = __instance;
                if (ProjectileMods.ammoSaved)
                {
                    return true;
                }
                int rounds = Remaining(weapon);
                if (rounds <= 0)
                {
                    return false;
                }
                magazines[weapon] = rounds - 1;
                return true;
            }

            private static void Finalizer(Attack __state) => firing = __state;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ResetLoadedWeapon))]
        private static class KeepLoaded
        {
            private static bool Prefix(Player __instance) => firing == null || Remaining(firing.GetWeapon()) <= 0;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetWeaponLoaded))]
        private static class Fill
        {
            private static void Prefix(ItemDrop.ItemData weapon, out bool __state) => __state = Is(weapon);

            private static void Postfix(Player __instance, ItemDrop.ItemData weapon, bool __state)
            {
                if (__state && __instance.m_weaponLoaded == weapon)
                {
                    magazines[weapon] = Plugin.MagazineSize.Value;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateWeaponLoading))]
        private static class Restore
        {
            private static bool Prefix(ItemDrop.ItemData weapon) => !Is(weapon) || Remaining(weapon) <= 0;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Gate
        {
            private static bool Prefix(Humanoid __instance, ref bool __result, out bool __state)
            {
                ItemDrop.ItemData weapon = __instance.m_rightItem;
                __state = __instance is Player player && Is(weapon) && player.m_weaponLoaded != weapon &&
                    Remaining(weapon) <= 0;
                if (__state)
                {
                    __result = false;
                }
                return !__state;
            }

            private static void Postfix(bool __state)
            {
                if (__state)
                {
                    refused++;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveQueuedChain))]
        private static class NextShot
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (Is(__instance.m_rightItem) && Remaining(__instance.m_rightItem) > 0)
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        private static class Position
        {
            private static void Prefix(Attack __instance, out HitTag __state) =>
                __state = HitContext.Push(ShotPosition(__instance.GetWeapon()));

            private static void Finalizer(HitTag __state) => HitContext.Pop(__state);
        }
    }
}
