/*
 * Stand-in for the Path of Valheiman add-on, written from what SecondaryAttacks' compatibility
 * layer binds: the plug-in with its settings, and the Harmony id every patch of the add-on is
 * registered under. Chances and counts are read from the settings when a patch runs, so a caller
 * can change them through Value.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace PassiveTree
{
    [BepInPlugin(PluginGuid, "Path of Valheiman", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "exampleauthor.pathofvalheiman";

        public static ConfigEntry<bool> DisableVanillaSkills;
        public static ConfigEntry<int> ExtraProjectiles;
        public static ConfigEntry<float> AmmoSaveChance;
        public static ConfigEntry<int> Pierce;
        public static ConfigEntry<int> Chain;
        public static ConfigEntry<int> Bounce;
        public static ConfigEntry<float> EitrCostFactor;
        public static ConfigEntry<int> MagazineSize;
        public static ConfigEntry<float> BlastChance;

        private static readonly Random random = new();
        private Harmony harmony;

        /// <summary>
        /// True with the given chance: 0 or less never, 1 or more always.
        /// </summary>
        internal static bool Roll(float chance) => chance > 0f && random.NextDouble() < chance;

        private void Awake()
        {
            DisableVanillaSkills = Config.Bind("General", "DisableVanillaSkills", false,
                "Vanilla skills stop rising while the passive tree is used.");
            ExtraProjectiles = Config.Bind("Projectiles", "ExtraProjectiles", 1,
                "Projectiles added to every attack of a weapon that uses ammo.");
            AmmoSaveChance = Config.Bind("Projectiles", "AmmoSaveChance", 0f,
                "Chance that one unit of ammo is not used up.");
            Pierce = Config.Bind("Projectiles", "Pierce", 1, "Targets a projectile passes through.");
            Chain = Config.Bind("Projectiles", "Chain", 0, "Times a projectile chains to another target.");
            Bounce = Config.Bind("Projectiles", "Bounce", 0, "Times a projectile bounces.");
            EitrCostFactor = Config.Bind("Effects", "EitrCostFactor", 1.5f, "Factor on the eitr cost of attacks.");
            MagazineSize = Config.Bind("Crossbows", "MagazineSize", 3,
                "Rounds one reload puts into a crossbow; 1 or less means no magazine.");
            BlastChance = Config.Bind("Blasts", "AreaChance", 0f, "Chance that an attack trigger sets off an area blast.");
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// Lib.Harmony has no UnpatchSelf; UnpatchAll with this id removes only this add-on's
        /// patches.
        /// </summary>
        private void OnDestroy() => harmony?.UnpatchAll(PluginGuid);
    }
}
