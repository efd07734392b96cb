/*
 * The plug-in's start. Awake loads the definitions file, turns on the compatibility layers for the
 * other mods that are loaded, checks Hunter Legacy's attack-tracking contract, enables the
 * character effect network and applies this assembly's Harmony patches. OnDestroy undoes each.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;

namespace SecondaryAttacks
{
    [BepInPlugin(PluginGuid, "Secondary Attacks", "1.0.0")]
    [BepInDependency(VikingsArcherCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(HunterLegacyGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(PathOfValheimanCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    internal sealed class SecondaryAttacksPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "zenritor.SecondaryAttacks";
        private const string HunterLegacyGuid = "othermodder.Hunter_Legacy";
        internal static ManualLogSource ModLogger;
        private Harmony _harmony;

        private void Awake()
        {
            ModLogger = Logger;
            SecondaryAttackFacade.Load(Path.Combine(Paths.ConfigPath, SecondaryAttackFacade.FileName));
            VikingsArcherCompat.Initialize();
            PathOfValheimanCompat.Initialize();
            ValidateHunterLegacy();
            CharacterEffectNetwork.Enable();
            ModLogger.LogInfo("Character effect network enabled.");
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(SecondaryAttacksPlugin).Assembly);
        }

        /// <summary>
        /// A contract that does not hold is logged and the start goes on.
        /// </summary>
        private static void ValidateHunterLegacy()
        {
            if (!Chainloader.PluginInfos.TryGetValue(HunterLegacyGuid, out PluginInfo hunter) || hunter?.Instance == null)
            {
                return;
            }
            try
            {
                HunterLegacyTrackingContract contract = HunterLegacyTrackingContract.Validate(hunter.Instance.GetType().Assembly);
                if (contract.IsActive(out string reason))
                {
                    ModLogger.LogInfo("Hunter Legacy clone tracking hooks are active.");
                }
                else
                {
                    ModLogger.LogWarning("Hunter Legacy clone tracking is inactive: " + reason);
                }
            }
            catch (Exception error)
            {
                ModLogger.LogWarning(error.Message);
            }
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            CharacterEffectNetwork.Disable();
            PathOfValheimanCompat.Dispose();
            VikingsArcherCompat.Dispose();
            SecondaryAttackFacade.Unload();
        }
    }
}
