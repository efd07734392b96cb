/*
 * Path of Valheiman's runtime joins. With the add-on's stand-in started beside the plug-in and the
 * local player's secondary attack started on the burst crossbow (ammo "bolt"), the compatibility
 * calls are made as the rest of the mod makes them and the add-on's callbacks run as the game
 * triggers them: the keeper of a summoned creature, the burst plan, ammo payment, burst shots and
 * the magazine reload, the emission scopes, and the eitr and projectile cost.
 */
using HarmonyLib;
using PassiveTree;
using SecondaryAttacks;
using UnityEngine;
using Xunit;
using static SecondaryAttacks.PathOfValheimanCompat;
using Origin = PassiveTree.SecondaryAttacks;

/// <summary>
/// Tests PathOfValheimanCompat against the add-on's patched methods and the static fields it shares
/// with them. World starts the add-on beside this mod and marks the crossbow's secondary attack as
/// needing a reload; Start spawns a player, loads the crossbow and starts a secondary attack, with
/// id 1 as the local player. Most tests read the add-on's static fields around a compatibility
/// call; Fields snapshots twelve of them so the scope tests can check what each using block sets
/// and that disposal puts every one back.
/// </summary>
public class PathOfValheimanRuntimeTests
{
    /// <summary>
    /// Field refs reach Humanoid.m_currentAttack and Attack.m_projectileBurstsFired; Fired is also
    /// assigned through its ref.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, Attack> Current =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Attack, int> Fired =
        AccessTools.FieldRefAccess<Attack, int>("m_projectileBurstsFired");

    /// <summary>
    /// The tests change shared data on this crossbow (ammo type, bursts, reload).
    /// </summary>
    private static ItemDrop.ItemData Crossbow => TestWorld.Weapon("CrossbowArbalest");

    [Fact]
    public void KeeperOfAnUntamedCreatureIsItsSummoner()
    {
        using TestWorld world = World();
        var (player, _) = Start(world);
        Character wolf = world.Spawn<Character>("Wolf", ZNet.GetUID());
        // 1 is the local player's id, set by Start.
        wolf.m_nview.GetZDO().Set(SubSummonSystem.SummonerKey, 1L);

        Assert.Same(player, TamingHunting.Keeper(wolf));
    }

    [Fact]
    public void KeeperOfATamedOrUnsummonedCreatureIsTheAddOnsAnswer()
    {
        using TestWorld world = World();
        Start(world);
        var (tamer, _) = Start(world, 2);
        Character tamed = world.Spawn<Character>("Wolf", ZNet.GetUID());
        Character wild = world.Spawn<Character>("Wolf", ZNet.GetUID());
        // The tamed wolf has summoner 1 but tamer 2, so the add-on's tamer wins; the wild wolf has
        // neither and has no keeper.
        tamed.m_nview.GetZDO().Set(SubSummonSystem.SummonerKey, 1L);
        tamed.m_nview.GetZDO().Set("pt_tamer", 2L);

        Assert.Same(tamer, TamingHunting.Keeper(tamed));
        Assert.Null(TamingHunting.Keeper(wild));
    }

    [Fact]
    public void RegisterAttackTakesOverTheShotsTheAddOnAdded()
    {
        using TestWorld world = World();
        // The add-on's Attack.Start postfix adds these 2 shots when the attack starts.
        Plugin.ExtraProjectiles.Value = 2;
        var (_, attack) = Start(world);

        RegisterAttack(attack, Definition(attack));

        // After registration the count stays 3, ExtraAmmo holds the 2 added shots, and the
        // add-on's lastAttack and addedShots are cleared, so its Projectile.Setup prefix no longer
        // ties projectiles to this attack by itself.
        Assert.Equal((2, 0, 3), (ExtraAmmo(attack), ExtraBursts(attack), attack.m_projectiles));
        Assert.Equal((null, 0), (ProjectileMods.lastAttack, ProjectileMods.addedShots));
    }

    /// <summary>
    /// Another player's attack, the local player's primary attack and a secondary attack on a
    /// weapon without ammo are refused by each burst step.
    /// </summary>
    [Theory]
    [InlineData("other player", 3)]
    [InlineData("primary", 1)]
    [InlineData("no ammo", 1)]
    public void AttacksOutsideTheBurstPathAreLeftToTheAddOn(string kind, int projectiles)
    {
        using TestWorld world = World();
        Plugin.ExtraProjectiles.Value = 2;
        // Save chance 1 makes every Roll succeed, so a full cost of 3 below shows the ammo saving
        // was not used.
        Plugin.AmmoSaveChance.Value = 1f;
        var (player, _) = Start(world);
        Attack attack = kind == "other player" ? Start(world, 2).Item2 : Restart(player, kind != "primary");
        if (kind == "no ammo")
        {
            // The ammo type is cleared after the attack started, so only the compatibility calls
            // see a weapon without ammo.
            Crossbow.m_shared.m_ammoType = "";
        }
        // Recorded so the test can show AfterBurstShot ran no recoil.
        int kicks = CrossbowRecoil.kicks;

        RegisterAttack(attack, Definition(attack));
        AfterBurstShot(attack, 1);

        Assert.False(HandlesBurst(attack));
        // 3 means the add-on's added shots stay in place untouched; 1 is the other cases' count;
        // no extra ammo is taken over either way.
        Assert.Equal((projectiles, 0), (attack.m_projectiles, ExtraAmmo(attack)));
        Assert.Equal(3, RollAmmoCost(attack, 3));
        // 3 is the default MagazineSize, so no round was taken from the magazine.
        Assert.Equal((kicks, 3), (CrossbowRecoil.kicks, CrossbowMagazine.Remaining(Crossbow)));
    }

    [Fact]
    public void RollAmmoCostPaysEachUnitThroughTheAddOnsAmmoSaving()
    {
        using TestWorld world = World();
        var (_, attack) = Start(world);
        (ProjectileMods.usingAmmo, ProjectileMods.ammoSaved, ProjectileMods.ammoWeapon) = (false, false, null);

        // Roll with chance 0 is never true, so all three units are paid; with chance 1 it is
        // always true and each unit is saved.
        Assert.Equal(3, RollAmmoCost(attack, 3));
        Plugin.AmmoSaveChance.Value = 1f;
        Assert.Equal(0, RollAmmoCost(attack, 3));

        // The flags are down afterwards, so the add-on's RemoveItem prefix lets later removals
        // through.
        Assert.False(ProjectileMods.usingAmmo || ProjectileMods.ammoSaved);
        Assert.Null(ProjectileMods.ammoWeapon);
    }

    [Fact]
    public void AfterBurstShotRunsRecoilAndVarietyInsteadOfTheGamesTrigger()
    {
        using TestWorld world = World();
        Crossbow.m_shared.m_secondaryAttack.m_projectileBursts = 2;
        var (player, attack) = Start(world);
        int kicks = CrossbowRecoil.kicks, volleys = AmmoVariety.volleys;

        // Two bursts of the secondary attack yield one kick and one volley, the ones from
        // AfterBurstShot.
        attack.FireProjectileBurst();
        AfterBurstShot(attack, 1);
        Assert.Equal(1, Fired(attack));
        attack.FireProjectileBurst();
        Assert.Equal((kicks + 1, volleys + 1), (CrossbowRecoil.kicks, AmmoVariety.volleys));

        // A primary attack's burst still goes through the add-on's own trigger and adds one of
        // each.
        Restart(player, false).FireProjectileBurst();
        Assert.Equal((kicks + 2, volleys + 2), (CrossbowRecoil.kicks, AmmoVariety.volleys));
    }

    [Fact]
    public void FirstBurstShotDecidesTheMagazineResetAndTheChainWaitsForTheBursts()
    {
        using TestWorld world = World();
        // Two-round magazine, so the load left after the shots can be read directly.
        Plugin.MagazineSize.Value = 2;
        var (player, first) = Start(world);
        Assert.True(OwnsMagazineReload(player, Crossbow));

        AfterBurstShot(first, 1);
        AfterBurstShot(first, 1);
        Assert.Equal(1, CrossbowMagazine.Remaining(Crossbow));
        Assert.Null(BeginReloadConsumption(first, false, out bool keep));
        Assert.True(keep);
        // The chain is queued only once the fired count reaches m_projectileBursts.
        Assert.False(player.HaveQueuedChain());
        Fired(first) = first.m_projectileBursts;
        Assert.True(player.HaveQueuedChain());

        Attack second = Restart(player);
        AfterBurstShot(second, 1);
        // While the second attack's reload scope is open, firing is cleared and the load is not
        // kept; disposal puts first back.
        CrossbowMagazine.firing = first;
        using (BeginReloadConsumption(second, false, out keep))
        {
            Assert.False(keep);
            Assert.Null(CrossbowMagazine.firing);
        }
        Assert.Same(first, CrossbowMagazine.firing);
        CrossbowMagazine.firing = null;
        // With firing null the second attack keeps its load and gets no scope.
        Assert.Null(BeginReloadConsumption(second, false, out keep));
        Assert.True(keep);
    }

    [Fact]
    public void SavedOrUnshotBurstsKeepTheLoadAndOthersDoNotOwnTheMagazine()
    {
        using TestWorld world = World();
        var (player, attack) = Start(world);
        var (other, _) = Start(world, 2);

        // A burst reporting 0 shots leaves the full 3 rounds and keeps the load.
        AfterBurstShot(attack, 0);
        Assert.Equal(3, CrossbowMagazine.Remaining(Crossbow));
        Assert.Null(BeginReloadConsumption(attack, false, out bool keep));
        Assert.True(keep);
        Attack unshot = Restart(player);
        // A restarted attack that never shot does not keep the load; stopping it queues the chain.
        Assert.Null(BeginReloadConsumption(unshot, false, out keep));
        Assert.False(keep);
        unshot.Stop();
        Assert.True(player.HaveQueuedChain());
        // Another player's crossbow and a staff are not taken over for reloading.
        Assert.False(OwnsMagazineReload(other, Crossbow));
        Assert.False(OwnsMagazineReload(player, TestWorld.Weapon("StaffFireball")));
    }

    [Fact]
    public void EmissionSetsTheAddOnsFieldsForItsScopeAndPutsThemBack()
    {
        using TestWorld world = World();
        (Plugin.Chain.Value, Plugin.Bounce.Value) = (2, 3);
        var (player, attack) = Start(world);
        RegisterAttack(attack, Definition(attack));
        (Origin.producing, HitContext.Current, ProjectileMods.nativeShots, ProjectileMods.recoverable,
            ProjectileMods.shotIndex, ProjectileMods.ownSpread) = (null, HitTag.None, 5, 0, 4, 1f);
        object[] before = Fields();

        using (BeginEmission(attack, 2))
        {
            // The attack in all three producer fields, the crossbow as affix override,
            // HitTag.First, native shots 1, the argument 2 as recoverable, both burst flags on,
            // shot index and spread reset.
            object[] open = { attack, attack, attack, Crossbow, HitTag.First, 1, 2, true, true, 0, 0f };
            Assert.Equal(open, Fields()[..11]);
            // volleyNow, index 11, changes with every emission, so it is left out of the [..11]
            // comparisons.
            Assert.NotEqual(before[11], Fields()[11]);
            using (BeginProjectile(attack))
            {
                Assert.Equal(open, Fields()[..11]);
            }
            Projectile projectile = new GameObject("bolt").AddComponent<Projectile>();
            // A projectile set up inside the emission gets the configured pierce, chain and
            // bounce.
            projectile.Setup(player, Crossbow);
            ProjMods mods = projectile.GetComponent<ProjMods>();
            Assert.Equal((1, 2, 3), (mods.Pierce, mods.Chain, mods.Bounce));
            // A preset collision zeroes all three counts.
            UsePresetCollision(projectile);
            Assert.Equal((0, 0, 0), (mods.Pierce, mods.Chain, mods.Bounce));
        }
        Assert.Equal(before, Fields());
    }

    [Fact]
    public void ScopesOutsideAnEmissionAndTheVolleysOfLaterEmissions()
    {
        using TestWorld world = World();
        var (player, attack) = Start(world);
        var (_, other) = Start(world, 2);
        Origin.producing = null;
        object[] before = Fields();
        int volley;

        using (BeginAttack(attack))
        {
            // BeginAttack sets the two producers and the affix override but leaves
            // creatingProjectile null.
            Assert.Equal(new object[] { attack, attack, null, Crossbow }, Fields()[..4]);
        }
        Assert.Equal(before, Fields());
        using (BeginProjectile(attack))
        {
            Assert.Same(attack, ProjectileMods.creatingProjectile);
            volley = ProjectileMods.volleyNow;
        }
        Assert.Equal(before, Fields());
        using (BeginEmission(attack))
        {
            // Each emission of the secondary attack opens a new volley.
            Assert.NotEqual(volley, ProjectileMods.volleyNow);
        }
        Attack primary = Restart(player, false);
        using (BeginEmission(primary))
        {
            volley = ProjectileMods.volleyNow;
        }
        using (BeginEmission(primary))
        {
            // Two emissions of a primary attack share one volley number.
            Assert.Equal(volley, ProjectileMods.volleyNow);
        }
        // Another player's attack gets no scope.
        Assert.Null(BeginEmission(other));
        Assert.Null(BeginAttack(other));
    }

    [Fact]
    public void EitrAndProjectileCostFollowTheAddOn()
    {
        using TestWorld world = World();
        var (player, attack) = Start(world);
        float cost = 10f;

        ModifyConfiguredEitr(attack, player, Crossbow, ref cost);

        // The default EitrCostFactor of 1.5 turns a cost of 10 into 15.
        Assert.Equal(15f, cost);
        Assert.True(UsesConfiguredProjectileCost(attack, Crossbow));
    }

    [Fact]
    public void ProjectileCostIsRefusedForPrimaryAttacksAndStaffs()
    {
        using TestWorld world = World();
        var (player, _) = Start(world);
        Attack primary = Restart(player, false);
        // The staff is equipped before Restart so the new secondary attack uses it.
        player.m_rightItem = TestWorld.Weapon("StaffFireball");
        Attack staff = Restart(player);

        Assert.False(UsesConfiguredProjectileCost(primary, Crossbow));
        Assert.False(UsesConfiguredProjectileCost(staff, staff.GetWeapon()));
    }

    /// <summary>
    /// The plug-ins started and a world loaded; the crossbow's secondary attack needs reloading
    /// like its primary one.
    /// </summary>
    private static TestWorld World()
    {
        // Passing the add-on's assembly runs its Awake, which binds the Plugin settings and
        // applies its patches before any test reads them.
        TestWorld world = new(mods: typeof(Plugin).Assembly);
        world.WakeObjectDB();
        Crossbow.m_shared.m_secondaryAttack.m_requiresReload = true;
        return world;
    }

    /// <summary>
    /// Player id 1 is the local player. The player loads the weapon and starts an attack.
    /// </summary>
    private static (Player, Attack) Start(TestWorld world, long id = 1)
    {
        // Every player is owned by this process; only id 1 replaces Player.m_localPlayer.
        Player player = world.Spawn<Player>("Player", ZNet.GetUID());
        player.m_playerID = id;
        Player.m_localPlayer = id == 1 ? player : Player.m_localPlayer;
        player.m_rightItem = Crossbow;
        player.SetWeaponLoaded(Crossbow);
        return (player, Restart(player));
    }

    private static Attack Restart(Player player, bool secondary = true)
    {
        // The attack must start, and the current attack is read through the field ref.
        Assert.True(player.StartAttack(null, secondary));
        return Current(player);
    }

    private static SecondaryAttackDefinition Definition(Attack attack)
    {
        // The lookup result is ignored; a weapon without a definition yields null.
        SecondaryAttackRuntimeFacade.TryGetDefinition(attack.GetWeapon(), out SecondaryAttackDefinition definition);
        return definition;
    }

    /// <summary>
    /// The order is relied on: the first eleven entries are compared by index and volleyNow comes
    /// last.
    /// </summary>
    private static object[] Fields() => new object[] { Origin.producing, ChargedAttacks.producing,
        ProjectileMods.creatingProjectile, WeaponAffixes.Override, HitContext.Current, ProjectileMods.nativeShots,
        ProjectileMods.recoverable, ProjectileMods.inBurst, ProjectileMods.countingBurst, ProjectileMods.shotIndex,
        ProjectileMods.ownSpread, ProjectileMods.volleyNow };
}
