/*
 * Loads the definitions file and applies it to each world. The file is SecondaryAttacks.yaml in
 * the loader's config folder, written there from the copy inside the mod when none exists. When
 * the game's ObjectDB wakes, every definition whose prefab is an item that Vikings Archer does not
 * own goes into a new applied snapshot, one revision past the last; lookups read that snapshot.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace SecondaryAttacks
{
    internal static class SecondaryAttackFacade
    {
        internal const string FileName = "SecondaryAttacks.yaml";
        private static List<SecondaryAttackDefinition> _definitions = new();

        internal sealed class AppliedWorldSnapshot
        {
            internal readonly int ApplyRevision;
            internal readonly Dictionary<string, SecondaryAttackDefinition> Definitions;

            internal AppliedWorldSnapshot(int revision, Dictionary<string, SecondaryAttackDefinition> definitions)
            {
                ApplyRevision = revision;
                Definitions = definitions;
            }
        }

        internal static AppliedWorldSnapshot CurrentAppliedWorldSnapshot { get; private set; } = new(0, new());

        /// <summary>
        /// Each entry maps a weapon prefab name to a behaviour named by its tag: !projectile,
        /// !staff or !summonEmpower.
        /// </summary>
        internal static void Load(string path)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using Stream source = typeof(SecondaryAttackFacade).Assembly.GetManifestResourceStream(FileName);
                using FileStream target = File.Create(path);
                source.CopyTo(target);
            }
            IDeserializer deserializer = new DeserializerBuilder()
                .WithTagMapping("!projectile", typeof(ProjectileSecondaryBehavior))
                .WithTagMapping("!staff", typeof(StaffSecondaryBehavior))
                .WithTagMapping("!summonEmpower", typeof(SummonEmpowerSecondaryBehavior))
                .Build();
            Dictionary<string, object> entries = deserializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) ?? new();
            _definitions = entries.Select(e => new SecondaryAttackDefinition { PrefabName = e.Key, Behavior = e.Value }).ToList();
            SecondaryAttacksPlugin.ModLogger.LogInfo($"Loaded {_definitions.Count} secondary attack definitions from {path}.");
        }

        internal static void Unload()
        {
            _definitions = new();
            CurrentAppliedWorldSnapshot = new(0, new());
        }

        internal static void Apply(ObjectDB objectDB)
        {
            Dictionary<string, SecondaryAttackDefinition> applied = new();
            foreach (SecondaryAttackDefinition definition in _definitions)
            {
                ItemDrop itemDrop = objectDB.GetItemPrefab(definition.PrefabName)?.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    SecondaryAttacksPlugin.ModLogger.LogWarning($"Skipping {definition.PrefabName}: no item prefab of that name.");
                    continue;
                }
                if (!VikingsArcherCompat.ShouldSkipWeapon(definition.PrefabName, itemDrop, explicitOverride: true))
                {
                    applied[definition.PrefabName] = definition;
                }
            }
            CurrentAppliedWorldSnapshot = new(CurrentAppliedWorldSnapshot.ApplyRevision + 1, applied);
            SecondaryAttacksPlugin.ModLogger.LogInfo(
                $"Applied {applied.Count} secondary attack definitions (revision {CurrentAppliedWorldSnapshot.ApplyRevision}).");
        }
    }

    internal static class SecondaryAttackRuntimeFacade
    {
        internal static bool TryGetDefinition(ItemDrop.ItemData weapon, out SecondaryAttackDefinition definition)
        {
            definition = null;
            string name = weapon?.m_dropPrefab?.name;
            return name != null && SecondaryAttackFacade.CurrentAppliedWorldSnapshot.Definitions.TryGetValue(name, out definition);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class SecondaryAttackObjectDBAwakePatch
    {
        /// <summary>
        /// The game's item database wakes when a world loads.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => SecondaryAttackFacade.Apply(__instance);
    }
}
