/*
 * Staff lookups for the character effect network: the applied staff definition of a weapon hash
 * and kind, the cooldown preset that a staff cast is checked against, and the status effect that
 * an approved target receives.
 */
namespace SecondaryAttacks
{
    internal static class StaffRuntimeSystem
    {
        /// <summary>
        /// The weapon is the stable hash of the prefab name; empower picks the summon-empower kind
        /// rather than the plain staff.
        /// </summary>
        internal static bool TryGetStaffDefinition(int weapon, bool empower, out SecondaryAttackDefinition definition)
        {
            foreach (SecondaryAttackDefinition candidate in SecondaryAttackFacade.CurrentAppliedWorldSnapshot.Definitions.Values)
            {
                if (candidate.Behavior is StaffSecondaryBehavior &&
                    candidate.Behavior is SummonEmpowerSecondaryBehavior == empower &&
                    candidate.PrefabName.GetStableHashCode() == weapon)
                {
                    definition = candidate;
                    return true;
                }
            }
            definition = null;
            return false;
        }

        internal static bool TryResolveStaffSpecialCooldown(SecondaryAttackDefinition definition, out string preset,
            out MeleePresetCooldownDefinition cooldown)
        {
            StaffSecondaryBehavior staff = definition?.Behavior as StaffSecondaryBehavior;
            preset = staff?.CooldownPreset;
            cooldown = staff?.Cooldown;
            return cooldown != null;
        }

        internal static void ApplyApprovedTarget(Player caster, Character target, SecondaryAttackDefinition definition,
            double started)
        {
            if (definition.Behavior is StaffSecondaryBehavior staff && !string.IsNullOrEmpty(staff.StatusEffect))
            {
                target.GetSEMan().AddStatusEffect(staff.StatusEffect.GetStableHashCode());
            }
        }
    }

    internal static class SecondaryAttackCooldownGroupResolver
    {
        internal static string ResolveMeleeGroup(string preset, MeleePresetCooldownDefinition cooldown) =>
            string.IsNullOrEmpty(cooldown.Group) ? preset : cooldown.Group;
    }
}
