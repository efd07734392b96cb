/*
 * The plug-in's start: it wakes under the chainloader, registers its patches, and applies the
 * definitions file when the item database wakes.
 */
using HarmonyLib;
using SecondaryAttacks;
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartRegistersPatchesAndAppliesDefinitionsWhenAWorldLoads()
    {
        using TestWorld world = new();
        // Each of these four network methods must carry a patch owned by the plug-in's GUID, which
        // shows the start registered them before any world loads.
        foreach (var (type, name) in new[] { (typeof(ZRoutedRpc), "AddPeer"), (typeof(ZRoutedRpc), "RemovePeer"),
            (typeof(ZNet), "OnDestroy"), (typeof(ZNet), "StopAll") })
        {
            Patches patches = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(type, name));
            Assert.Contains(patches.Owners, o => o == SecondaryAttacksPlugin.PluginGuid);
        }
        // Before the item database wakes, no definition is applied, so even a null lookup returns
        // false.
        Assert.False(SecondaryAttackRuntimeFacade.TryGetDefinition(null, out _));

        // No definitions file was written for this world, so waking the database applies the
        // defaults.
        world.WakeObjectDB();

        Assert.True(SecondaryAttackRuntimeFacade.TryGetDefinition(TestWorld.Weapon("CrossbowArbalest"), out var definition));
        // The arbalest's default is a projectile behaviour with the Burst preset.
        Assert.Equal(SecondaryAttackPreset.Burst, Assert.IsType<ProjectileSecondaryBehavior>(definition.Behavior).Preset);
        Assert.Contains("Character effect network enabled.", world.Log.ToString());
    }

    [Fact]
    public void UnknownPrefabIsLoggedAndSkipped()
    {
        using TestWorld world = new(definitions: "Nowhere: !projectile\n  Preset: Burst\nStaffFireball: !staff\n  CooldownPreset: A\n");

        // The file names Nowhere, which the woken database lacks, and StaffFireball, which it
        // holds.
        world.WakeObjectDB();

        Assert.Contains("Skipping Nowhere: no item prefab of that name.", world.Log.ToString());
        // Only StaffFireball reaches the applied snapshot, so the unknown entry is dropped without
        // losing the rest of the file.
        Assert.Equal(new[] { "StaffFireball" }, SecondaryAttackFacade.CurrentAppliedWorldSnapshot.Definitions.Keys.ToArray());
    }
}
