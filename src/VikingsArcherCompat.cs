/*
 * Detects at startup whether the plugin with PluginGuid is loaded and, if so, tells callers to
 * leave every bow-draw weapon untouched, logging once per prefab when an explicit YAML override is
 * dropped.
 */
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;

namespace SecondaryAttacks
{
    /// <summary>
    /// Optional soft-dependency compatibility.
    ///
    /// When Vikings Archer is installed, any equipped bow-draw
    /// weapon is completely owned by Vikings Archer, so SA must do zero bow-draw work: no
    /// automatic SA presets and no explicit-YAML application. Vikings Archer provides the
    /// SA-equivalent attack contract itself, including both draw attacks and ammo consumption.
    /// </summary>
    internal static class VikingsArcherCompat
    {
        internal const string PluginGuid = "examplemodder.Vikings_Archer";

        /// <summary>
        /// Set only by Initialize and false until it runs, so nothing is skipped before then.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Prefab names already warned about, compared case-insensitively, so each skipped override
        /// logs once per Initialize.
        /// </summary>
        private static readonly HashSet<string> WarnedOverrides = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Initialize()
        {
            // Resetting first lets Initialize run again without a stale flag or stale warnings.
            Dispose();
            _loaded = Chainloader.PluginInfos.ContainsKey(PluginGuid);
            if (_loaded)
                SecondaryAttacksPlugin.ModLogger.LogInfo("Vikings Archer compatibility enabled: all bow-draw weapons keep Archer's attack handling; automatic SA presets and explicit YAML overrides are skipped, including vanilla and other mods' bows.");
        }

        /// <summary>
        /// Any bow that uses the bow-draw attack pattern. Intentionally not limited to
        /// SA_Presets.PresetConflicts, because Vikings Archer can also consume ammo for
        /// vanilla bows with project changes and for other mods' bow-draw prefabs.
        /// </summary>
        internal static bool ShouldPreserveWeapon(ItemDrop.ItemData weapon)
            => _loaded && weapon?.m_shared?.m_attack?.m_bowDraw == true;

        /// <summary>
        /// Returns true for every preserved weapon, with or without an explicit override; a null
        /// itemDrop or null item data gives false.
        /// </summary>
        internal static bool ShouldSkipWeapon(string prefabName, ItemDrop itemDrop, bool explicitOverride)
        {
            if (!ShouldPreserveWeapon(itemDrop?.m_itemData)) return false;
            if (explicitOverride && WarnedOverrides.Add(prefabName))
                SecondaryAttacksPlugin.ModLogger.LogWarning($"Skipping SecondaryAttacks YAML override for {prefabName}: Vikings Archer owns bow-draw input, attacks and ammo handling.");
            return true;
        }

        internal static void Dispose()
        {
            _loaded = false;
            WarnedOverrides.Clear();
        }
    }
}
