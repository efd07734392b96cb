/*
 * Stand-in for the Path of Valheiman add-on, written from what SecondaryAttacks' compatibility
 * layer binds: the projectile modifiers. Attacks of weapons that use ammo get extra projectiles,
 * ammo may be saved, shots are counted per volley, and projectiles created for an attack carry
 * pierce, chain and bounce counts.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public class ProjMods : MonoBehaviour
    {
        public int Pierce;
        public int Chain;
        public int Bounce;
    }

    public static class ProjectileMods
    {
        /// <summary>
        /// The attack whose projectiles are being created; projectiles set up while it is set get
        /// modifiers.
        /// </summary>
        public static Attack creatingProjectile;
        public static Attack lastAttack;
        public static int nativeShots;
        public static int addedShots;
        public static bool inBurst;
        public static bool countingBurst;
        public static int shotIndex;
        public static float ownSpread;
        public static int volleyNow;
        public static int recoverable;
        public static bool usingAmmo;
        public static bool ammoSaved;
        public static ItemDrop.ItemData ammoWeapon;
        /// <summary>
        /// The origin that the last damage modification was classified under, or null.
        /// </summary>
        public static Attack classified;
        private static int lastVolley;

        public static void OpenBurst(int native, float spread)
        {
            volleyNow = ++lastVolley;
            nativeShots = native;
            shotIndex = 0;
            ownSpread = spread;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Attack_Start
        {
            private static void Postfix(Attack __instance, ItemDrop.ItemData weapon, bool __result)
            {
                if (!__result || string.IsNullOrEmpty(weapon?.m_shared.m_ammoType))
                {
                    return;
                }
                lastAttack = __instance;
                nativeShots = __instance.m_projectiles;
                addedShots = Plugin.ExtraProjectiles.Value;
                __instance.m_projectiles += addedShots;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class Inventory_RemoveItem
        {
            /// <summary>
            /// While ammo is being paid, one unit is saved with the configured chance: the removal
            /// is skipped and reported as done.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!usingAmmo)
                {
                    return true;
                }
                ammoSaved = Plugin.Roll(Plugin.AmmoSaveChance.Value);
                if (!ammoSaved)
                {
                    return true;
                }
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
        private static class VolleyResources
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Postfix(Attack __instance) => shotIndex++;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Projectile_Setup
        {
            /// <summary>
            /// A projectile of the weapon of the last recorded attack comes from that attack,
            /// unless another attack is already creating projectiles.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData item, out Attack __state)
            {
                __state = creatingProjectile;
                if (creatingProjectile == null && lastAttack != null && lastAttack.GetWeapon() == item)
                {
                    creatingProjectile = lastAttack;
                }
            }

            private static void Postfix(Projectile __instance, Attack __state)
            {
                if (creatingProjectile != null)
                {
                    ProjMods mods = __instance.gameObject.AddComponent<ProjMods>();
                    mods.Pierce = Plugin.Pierce.Value;
                    mods.Chain = Plugin.Chain.Value;
                    mods.Bounce = Plugin.Bounce.Value;
                }
                creatingProjectile = __state;
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
        private static class ClassifyBeforeDamage
        {
            private static void Prefix() =>
                classified = creatingProjectile ?? SecondaryAttacks.producing ?? ChargedAttacks.producing;
        }
    }
}
