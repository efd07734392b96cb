/*
 * Tracks the secondary attacks in progress. A humanoid's secondary attack that starts on a weapon
 * with an applied definition is active, with that definition, until the attack stops. The burst
 * reload rule for Path of Valheiman's magazines reads it.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;

namespace SecondaryAttacks
{
    internal static class SecondaryAttackRuntimeContext
    {
        internal sealed class ActiveAttack
        {
            internal readonly SecondaryAttackDefinition Definition;

            internal ActiveAttack(SecondaryAttackDefinition definition) => Definition = definition;
        }

        private static readonly ConditionalWeakTable<Attack, ActiveAttack> Active = new();

        internal static bool TryGetActiveAttack(Attack attack, out ActiveAttack runtime) =>
            Active.TryGetValue(attack, out runtime);

        internal static void Begin(Attack attack, SecondaryAttackDefinition definition) =>
            Active.AddOrUpdate(attack, new ActiveAttack(definition));

        internal static void End(Attack attack) => Active.Remove(attack);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SecondaryAttackStartPatch
    {
        private static void Postfix(bool secondaryAttack, bool __result, Attack ___m_currentAttack)
        {
            if (__result && secondaryAttack && ___m_currentAttack != null &&
                SecondaryAttackRuntimeFacade.TryGetDefinition(___m_currentAttack.GetWeapon(), out SecondaryAttackDefinition definition))
            {
                SecondaryAttackRuntimeContext.Begin(___m_currentAttack, definition);
            }
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    internal static class SecondaryAttackStopPatch
    {
        private static void Postfix(Attack __instance) => SecondaryAttackRuntimeContext.End(__instance);
    }

    internal static class ProjectileRuntimeSystem
    {
        private static readonly AccessTools.FieldRef<Attack, int> BurstsFired =
            AccessTools.FieldRefAccess<Attack, int>("m_projectileBurstsFired");

        /// <summary>
        /// While a burst still has shots to fire (its own bursts plus those Path of Valheiman
        /// added), the magazine's reload reset waits.
        /// </summary>
        internal static bool ShouldDeferBurstFireReloadReset(Attack attack) =>
            PathOfValheimanCompat.HandlesBurst(attack) &&
            BurstsFired(attack) < attack.m_projectileBursts + PathOfValheimanCompat.ExtraBursts(attack);
    }
}
