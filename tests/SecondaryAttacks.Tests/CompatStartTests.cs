/*
 * The three compatibility checks at the start, each with the other mod's stand-in loaded beside
 * this mod under the chainloader, and the ways each check turns its layer off.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SecondaryAttacks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Checks the start-up compatibility decisions made against other mods loaded through the
/// chainloader: a bow-draw mod taking over bow definitions, a hunter mod's clone-tracking hook, and
/// the passive-tree add-on's callbacks being gated under this mod's own Harmony id. Each test
/// builds a TestWorld, which starts the plug-ins passed as mods, then reads the log, the applied
/// snapshot or Harmony's patch owners. Fault cases change Harmony's registrations before the world
/// starts this mod, so its start-up check sees the fault.
/// </summary>
public class CompatStartTests
{
    /// <summary>
    /// Harmony id under which this mod registers its gates around the add-on's callbacks;
    /// OurPatches filters on it, so an empty result means no gate of this mod is left.
    /// </summary>
    private const string OurPoVId = "zenritor.SecondaryAttacks.PathOfValheiman";
    /// <summary>
    /// Assemblies of the other mods' plug-ins, handed to TestWorld or Chainloader.Start to load
    /// them beside this mod.
    /// </summary>
    private static readonly Assembly Archer = typeof(Vikings_Archer.VikingsArcherPlugin).Assembly;
    private static readonly Assembly Hunter = typeof(Hunter_Legacy.HunterLegacyPlugin).Assembly;
    private static readonly Assembly PoV = typeof(PassiveTree.Plugin).Assembly;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void VikingsArcherOwnsBowDrawWeapons(bool loaded)
    {
        using TestWorld world = loaded ? new(mods: Archer) : new();
        // Waking twice applies the definitions twice, so ApplyRevision is 2; with the bow mod
        // loaded, the BowHuntsman skip is still logged exactly once over both applies, and
        // CrossbowArbalest stays in either case.
        world.WakeObjectDB();
        world.WakeObjectDB();

        var applied = SecondaryAttackFacade.CurrentAppliedWorldSnapshot.Definitions;
        Assert.Equal(2, SecondaryAttackFacade.CurrentAppliedWorldSnapshot.ApplyRevision);
        Assert.Contains("CrossbowArbalest", applied.Keys);
        Assert.Equal(!loaded, applied.ContainsKey("BowHuntsman"));
        string log = world.Log.ToString();
        Assert.Equal(loaded, log.Contains("Vikings Archer compatibility enabled"));
        Assert.Equal(loaded ? 1 : 0, Regex.Matches(log, "Skipping SecondaryAttacks YAML override for BowHuntsman").Count);
    }

    [Fact]
    public void HunterLegacyHooksAreValidatedAtStart()
    {
        using TestWorld world = new(mods: Hunter);

        Assert.Contains("Hunter Legacy clone tracking hooks are active.", world.Log.ToString());
    }

    /// <summary>
    /// The hook missing, registered under another owner as well, or itself patched.
    /// </summary>
    [Theory]
    [InlineData("missing", "Attack_Stop_Patch.Postfix hook is missing, duplicated or registered with an unexpected owner/kind.")]
    [InlineData("other owner", "Attack_Stop_Patch.Postfix hook is missing, duplicated or registered with an unexpected owner/kind.")]
    [InlineData("patched", "Attack_Stop_Patch.Postfix callback is itself patched.")]
    public void HunterLegacyHookOutOfPlaceIsReported(string fault, string reason)
    {
        // The hunter mod is started alone and its hook altered before the TestWorld starts this
        // mod.
        Chainloader.Start(Hunter);
        MethodInfo stop = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.Stop));
        // The "Outer+Nested:Method" form lets AccessTools.Method resolve the postfix inside its
        // nested patch class.
        MethodInfo callback = AccessTools.Method("Hunter_Legacy.AmmoUsageOverride+Attack_Stop_Patch:Postfix");
        Harmony other = new("someone.else");
        if (fault == "missing")
        {
            // Unpatch by method removes the hunter postfix from Attack.Stop even though this
            // Harmony instance never added it.
            other.Unpatch(stop, callback);
        }
        else
        {
            // "other owner" registers the same postfix on Stop a second time under someone.else;
            // "patched" puts Noop as a postfix on the callback itself.
            other.Patch(fault == "patched" ? callback : stop,
                postfix: fault == "patched" ? new HarmonyMethod(typeof(CompatStartTests), nameof(Noop)) : new HarmonyMethod(callback));
        }
        try
        {
            using TestWorld world = new();

            Assert.Contains("Hunter Legacy clone tracking is inactive: Hunter's " + reason, world.Log.ToString());
        }
        finally
        {
            // UnpatchAll with its own id removes only what someone.else registered, so later tests
            // are not left with these extra patches.
            other.UnpatchAll(other.Id);
        }
    }

    /// <summary>
    /// The mods here are this test assembly, whose Hunter_Legacy namespace declares CloneSources
    /// without readonly; the contract refusal is logged and the start still enables the character
    /// effect network.
    /// </summary>
    [Fact]
    public void BrokenHunterLegacyContractIsLoggedAndTheStartGoesOn()
    {
        using TestWorld world = new(mods: typeof(CompatStartTests).Assembly);

        string log = world.Log.ToString();
        Assert.Contains("Hunter clone tracking contract: CloneSources must remain private static readonly.", log);
        Assert.Contains("Character effect network enabled.", log);
        // Validate on an assembly that declares no AmmoUsageOverride throws instead of logging.
        Assert.Throws<TypeLoadException>(() => HunterLegacyTrackingContract.Validate(Archer));
    }

    [Fact]
    public void PathOfValheimanGatesTheAddOnsCallbacks()
    {
        using TestWorld world = new(mods: PoV);

        // The version in the expected line comes from the chainloader's metadata for the add-on.
        Assert.Contains($"Path of Valheiman {Chainloader.PluginInfos["exampleauthor.pathofvalheiman"].Metadata.Version} compatibility enabled.",
            world.Log.ToString());
        Assert.True(PathOfValheimanCompat.Enabled);
        // Nested classes are written with "+", and TamingHunting:Keeper is a method of a top-level
        // class.
        string[] gated = { "TamingHunting:Keeper", "CrossbowRecoil+Burst:Postfix", "AmmoVariety+Fired:Postfix",
            "ProjectileMods+VolleyResources:Postfix", "CrossbowMagazine+NextShot:Postfix" };
        Assert.All(gated, name => Assert.Contains(OurPoVId, Harmony.GetPatchInfo(AccessTools.Method("PassiveTree." + name)).Owners));

        // After this mod's plug-in is destroyed, none of its gates remain, while the add-on's own
        // patch on FireProjectileBurst is still registered under the add-on's id.
        UnityEngine.Object.Destroy(Chainloader.PluginInfos[SecondaryAttacksPlugin.PluginGuid].Instance);

        Assert.Empty(OurPatches());
        Assert.Contains("exampleauthor.pathofvalheiman",
            Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.FireProjectileBurst))).Owners);
    }

    [Fact]
    public void PathOfValheimanWithoutARequiredPatchIsUnavailable()
    {
        Chainloader.Start(PoV);
        // The area-blast prefix is removed before this mod starts, so the check finds one required
        // callback unregistered, leaves the layer disabled and registers no gate at all.
        new Harmony("someone.else").Unpatch(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.OnAttackTrigger)),
            AccessTools.Method("PassiveTree.Blasts+Attack_OnAttackTrigger_Area:Prefix"));

        using TestWorld world = new();

        Assert.Contains("compatibility unavailable: PoV callback is not registered: PassiveTree.Blasts+Attack_OnAttackTrigger_Area.Prefix",
            world.Log.ToString());
        Assert.False(PathOfValheimanCompat.Enabled);
        Assert.Empty(OurPatches());
    }

    /// <summary>
    /// Postfix attached to the hunter callback in the "patched" case.
    /// </summary>
    private static void Noop()
    {
    }

    /// <summary>
    /// Every patched method that has OurPoVId among its owners.
    /// </summary>
    private static IEnumerable<MethodBase> OurPatches() =>
        Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(OurPoVId));
}

namespace Hunter_Legacy
{
    /// <summary>
    /// A Hunter Legacy build whose clone table may be reassigned, which the contract refuses.
    /// </summary>
    [BepInPlugin("othermodder.Hunter_Legacy", "Hunter Legacy (changed)", "2.0.0")]
    public class ChangedHunterLegacyPlugin : BaseUnityPlugin
    {
    }

    internal static class AmmoUsageOverride
    {
        /// <summary>
        /// Declared without readonly, so the contract's "private static readonly" requirement fails
        /// for this assembly.
        /// </summary>
        private static Dictionary<Attack, Attack> CloneSources = new();
    }
}
