/*
 * What the definitions file says about one weapon: its prefab name and the behaviour of its
 * secondary attack. A projectile behaviour names a preset and the ammo each shot costs; a staff
 * behaviour names a cooldown preset, its cooldown and the status effect that approved targets
 * receive, and the summon-empower staff is the same behaviour for the other staff kind.
 */
namespace SecondaryAttacks
{
    internal sealed class SecondaryAttackDefinition
    {
        public string PrefabName;
        /// <summary>
        /// One of the behaviour classes below, chosen by the entry's tag in the file.
        /// </summary>
        public object Behavior;
    }

    internal enum SecondaryAttackPreset
    {
        Burst
    }

    internal sealed class ProjectileSecondaryBehavior
    {
        public SecondaryAttackPreset Preset;
        public int AmmoConsumption;
    }

    internal class StaffSecondaryBehavior
    {
        public string CooldownPreset;
        public MeleePresetCooldownDefinition Cooldown;
        public string StatusEffect;
    }

    internal sealed class SummonEmpowerSecondaryBehavior : StaffSecondaryBehavior
    {
    }

    /// <summary>
    /// Presets with the same Group share one cooldown; without a group the preset name is used.
    /// </summary>
    internal sealed class MeleePresetCooldownDefinition
    {
        public float Cooldown;
        public float CooldownReductionFactor;
        public string Group;
    }
}
