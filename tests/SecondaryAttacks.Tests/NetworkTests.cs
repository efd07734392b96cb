/*
 * The character effect network through the stand-in network, with this process playing the host
 * or a client and the far end of each peer's RPC link driven as the other machine drives it:
 * peer links following joins, leaves, shutdown, destruction and disable; staff casts relayed by
 * the host to the target owners and applied there; backstab hits confirmed into Sneak skill raises.
 */
using SecondaryAttacks;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;
using static SecondaryAttacks.CharacterEffectNetwork;

/// <summary>
/// Drives the character effect network over ZNetPeer links, with this process as host or client and
/// a ZRpc far end playing the other machine. Join links a ready peer and wraps its RPC in the far
/// end; tests register handlers on that far end to capture what this side sends, or invoke RPCs on
/// it as the other machine would. Host tests feed in cast requests and backstab begin/confirm calls
/// and collect the approvals and grants sent back; client tests answer this side's requests from
/// the far end and check the effect or Sneak raise applied locally. World fixes net time at 100 so
/// the time checks below have known margins.
/// </summary>
public class NetworkTests
{
    /// <summary>
    /// RPC names bound per peer link: the host side handles Cast, HitStart and HitSuccess, a client
    /// side ApplyCast and ApplyHit.
    /// </summary>
    private const string Cast = "SecondaryAttacks.Cast.v1";
    private const string ApplyCast = "SecondaryAttacks.ApplyCast.v1";
    private const string HitStart = "SecondaryAttacks.BeginBackstab.v1";
    private const string HitSuccess = "SecondaryAttacks.ConfirmBackstab.v1";
    private const string ApplyHit = "SecondaryAttacks.ApplyBackstab.v1";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReadyPeerHasThisRolesHandlersUntilItLeaves(bool server)
    {
        using TestWorld world = new(server);
        // Any uid other than this process's own counts as a remote peer.
        ZNetPeer peer = Join(world, ZNet.GetUID() + 1).Peer;

        string[] expected = server ? new[] { Cast, HitStart, HitSuccess } : new[] { ApplyCast, ApplyHit };
        // Both sides are sorted so the comparison does not depend on registration order.
        Assert.Equal(expected.Order(), peer.m_rpc.m_functions.Keys.Order());
        world.Net.Disconnect(peer);
        // Disconnecting the peer removes every handler from its link.
        Assert.Empty(peer.m_rpc.m_functions);
    }

    [Fact]
    public void NoLinkForUnreadyPeersNorAfterShutdownDisableOrDestruction()
    {
        using TestWorld world = World(true);
        Player me = Local(world);
        long uid = ZNet.GetUID();
        // A peer with uid 0 is not ready and gets no handlers.
        Assert.Empty(Join(world, 0L).Peer.m_rpc.m_functions);
        ZNetPeer a = Join(world, ++uid).Peer;
        // A backstab begun before Shutdown, whose later confirmation must raise nothing.
        long hit = BeginHit(Boar(world, uid), me);

        world.Net.Shutdown();
        ConfirmHit(hit);
        Assert.Empty(a.m_rpc.m_functions);
        Assert.Equal(0f, Sneak(me));

        // Peers joining after Shutdown are linked again.
        ZNetPeer b = Join(world, ++uid).Peer;
        Assert.NotEmpty(b.m_rpc.m_functions);
        // Disable unlinks existing peers and leaves later joiners unlinked; Enable links the
        // waiting peer c, and destroying ZNet unlinks it again.
        Disable();
        ZNetPeer c = Join(world, ++uid).Peer;
        Assert.Empty(b.m_rpc.m_functions);
        Assert.Empty(c.m_rpc.m_functions);

        Enable();
        Assert.NotEmpty(c.m_rpc.m_functions);
        UnityEngine.Object.Destroy(world.Net);
        Assert.Empty(c.m_rpc.m_functions);
    }

    [Fact]
    public void HostAppliesItsTargetsAndSendsEachOwnerItsOwn()
    {
        using TestWorld world = World(true);
        long a = ZNet.GetUID() + 1, b = a + 1;
        Player caster = StaffHolder(world, a);
        ZRpc farA = Join(world, a, caster.GetZDOID()).Far, farB = Join(world, b).Far;
        var toA = Approvals(farA);
        var toB = Approvals(farB);
        Character mine = Boar(world, ZNet.GetUID());
        // Targets owned by the host, peer a and peer b are interleaved in the request to check the
        // split.
        ZDOID a1 = Boar(world, a).GetZDOID(), a2 = Boar(world, a).GetZDOID(), b1 = Boar(world, b).GetZDOID();

        // Started at 99.5, half a second before net time 100.
        Request(farA, 1L, caster.GetZDOID(), 99.5, "StaffFireball", false, mine.GetZDOID(), a1, b1, a2);

        // The host applies the fireball's Burning to its own target directly.
        Assert.True(mine.GetSEMan().HaveStatusEffect("Burning".GetStableHashCode()));
        var (source, started, ids) = Assert.Single(toA);
        Assert.Equal((caster.GetZDOID(), 99.5), (source, started));
        // Each owner gets only its own ids, in request order, with the caster and start time
        // passed through unchanged.
        Assert.Equal(new[] { a1, a2 }, ids);
        Assert.Equal(new[] { b1 }, Assert.Single(toB).Ids);
    }

    [Fact]
    public void ClientSendsItsCastAndAppliesTheHostsApproval()
    {
        using TestWorld world = World(false);
        ZRpc far = Join(world, ZNet.GetUID() + 1).Far;
        Player me = Local(world);
        Character mine = Boar(world, ZNet.GetUID());
        // The host approves the request as it came in.
        far.Register<long, ObjectId, double, CastTargets>(Cast,
            (_, _, source, started, batch) => far.Invoke(ApplyCast, 1L, source, started, batch));

        SendCast(me, SecondaryAttackFacade.CurrentAppliedWorldSnapshot.Definitions["StaffSkeleton"], 99.5,
            new List<ZDOID> { mine.GetZDOID() });

        Assert.True(mine.GetSEMan().HaveStatusEffect("Empowered".GetStableHashCode()));
    }

    [Fact]
    public void HostRefusesCastsThatFailItsChecks()
    {
        using TestWorld world = World(true);
        long a = ZNet.GetUID() + 1;
        Player caster = StaffHolder(world, a), other = StaffHolder(world, a);
        ZRpc far = Join(world, a, caster.GetZDOID()).Far;
        var approved = Approvals(far);
        ZDOID target = Boar(world, a).GetZDOID();
        void Expect(int count, long serial, double started, string staff = "StaffFireball", bool empower = false,
            Player by = null)
        {
            // Each request comes from peer a's link; by swaps in a caster that is not the peer's
            // character.
            Request(far, serial, (by ?? caster).GetZDOID(), started, staff, empower, target);
            Assert.Equal(count, approved.Count);
        }

        // Net time is 100: starts 11 s before and 2.5 s after it, a skeleton the caster doesn't
        // hold, an empowered fireball and a foreign caster are each refused; the plain fireball at
        // 100 is the first approval.
        Expect(0, 1L, 89.0);
        Expect(0, 2L, 102.5);
        Expect(0, 3L, 100.0, "StaffSkeleton", true);
        Expect(0, 4L, 100.0, empower: true);
        Expect(0, 5L, 100.0, by: other);
        Expect(1, 6L, 100.0);
        // With the skeleton now in the left hand, an empowered skeleton cast at 100.5 is still not
        // approved.
        caster.m_nview.GetZDO().Set(ZDOVars.s_leftItem, "StaffSkeleton".GetStableHashCode());
        Expect(1, 7L, 100.5, "StaffSkeleton", true);
        // At 108.5 a new request is refused; at 109 serial 8 sent again is refused, while the
        // fresh serial 9 passes.
        world.Net.m_netTime = 108.5;
        Expect(1, 8L, 108.5);
        world.Net.m_netTime = 109.0;
        Expect(1, 8L, 109.0);
        Expect(2, 9L, 109.0);
        // "client" is the name Join gives every peer; once it is on the admin list the empowered
        // skeleton cast at 109.5 is approved.
        world.Net.m_adminList.Add("client");
        Expect(3, 10L, 109.5, "StaffSkeleton", true);
    }

    [Fact]
    public void HostRaisesItsOwnBackstabAndApprovesAClients()
    {
        using TestWorld world = World(true);
        Player me = Local(world);
        // A hit both begun and confirmed on the host raises the host's Sneak by one.
        ConfirmHit(BeginHit(Boar(world, ZNet.GetUID()), me));
        Assert.Equal(1f, Sneak(me));

        long a = ZNet.GetUID() + 1;
        Player theirs = world.Spawn<Player>("Player", a);
        ZRpc far = Join(world, a, theirs.GetZDOID()).Far;
        var granted = Grants(far);
        // Serial 5: peer a's boar hit by a's character, begun at net time 100.
        far.Invoke(HitStart, 5L, new ObjectId(Boar(world, a).GetZDOID()), new ObjectId(theirs.GetZDOID()), 100.0);
        // The confirmation 5 s after the start is still accepted.
        world.Net.m_netTime = 105.0;
        far.Invoke(HitSuccess, 5L);

        Assert.Equal((theirs.GetZDOID(), 100.0), Assert.Single(granted));
        // A host-side hit whose attacker is the client's character is granted to the client over
        // its link instead of raising the host's Sneak.
        ConfirmHit(BeginHit(Boar(world, ZNet.GetUID()), theirs));
        Assert.Equal(2, granted.Count);
        Assert.Equal(1f, Sneak(me));
    }

    [Fact]
    public void ClientReportsItsBackstabAndRaisesSneakOnTheHostsApproval()
    {
        using TestWorld world = World(false);
        ZRpc far = Join(world, ZNet.GetUID() + 1).Far;
        Player me = Local(world);
        Character boar = Boar(world, ZNet.GetUID());
        (long Serial, ZDOID Victim, ZDOID Attacker, double Time) begun = default;
        // The far end plays the host: it records the begin call and answers the confirmation with
        // ApplyHit for the recorded attacker and time.
        far.Register<long, ObjectId, ObjectId, double>(HitStart, (_, s, v, p, t) => begun = (s, v.Value, p.Value, t));
        far.Register<long>(HitSuccess, (_, s) => far.Invoke(ApplyHit, s, begun.Attacker, begun.Time));

        long serial = BeginHit(boar, me);
        // BeginHit sends its serial, the victim, the attacker and the net time of 100.
        Assert.Equal((serial, boar.GetZDOID(), me.GetZDOID(), 100.0), begun);
        ConfirmHit(serial);

        Assert.Equal(1f, Sneak(me));
    }

    [Fact]
    public void BackstabsThatFailTheirChecksGrantNothing()
    {
        using TestWorld world = World(true, typeof(PassiveTree.Plugin).Assembly);
        Player me = Local(world);
        Character boar = Boar(world, ZNet.GetUID());
        long a = ZNet.GetUID() + 1;
        Player theirs = world.Spawn<Player>("Player", a);
        var (peer, far) = Join(world, a, theirs.GetZDOID());
        // The client begins serial 7 and the host begins a hit for the client's character; the
        // peer then disconnects and rejoins.
        far.Invoke(HitStart, 7L, new ObjectId(Boar(world, a).GetZDOID()), new ObjectId(theirs.GetZDOID()), 100.0);
        long hostBegun = BeginHit(boar, theirs);
        world.Net.Disconnect(peer);
        ZRpc again = Join(world, a, theirs.GetZDOID()).Far;
        var granted = Grants(again);
        // Neither hit begun on the old link is granted after the reconnect.
        again.Invoke(HitSuccess, 7L);
        ConfirmHit(hostBegun);
        // Serial 8 names the host-owned boar as victim and is not granted either.
        again.Invoke(HitStart, 8L, new ObjectId(boar.GetZDOID()), new ObjectId(theirs.GetZDOID()), 100.0);
        again.Invoke(HitSuccess, 8L);
        Assert.Empty(granted);

        // Hits are begun until later has the same remainder mod 64 as first; later + 1 was never
        // begun, first is no longer confirmable, and only later raises Sneak.
        long first = BeginHit(boar, me), later;
        do
        {
            later = BeginHit(boar, me);
        }
        while (later % 64 != first % 64);
        ConfirmHit(later + 1);
        ConfirmHit(first);
        Assert.Equal(0f, Sneak(me));
        ConfirmHit(later);
        Assert.Equal(1f, Sneak(me));

        long stale = BeginHit(boar, me);
        // Confirming 11 s after the start at 100 grants nothing.
        world.Net.m_netTime = 111.0;
        ConfirmHit(stale);
        // With the add-on's DisableVanillaSkills on, even a fresh confirmed hit leaves Sneak at 1;
        // this is why the test loads the add-on's assembly.
        PassiveTree.Plugin.DisableVanillaSkills.Value = true;
        ConfirmHit(BeginHit(boar, me));
        Assert.Equal(1f, Sneak(me));
    }

    private static TestWorld World(bool server, params Assembly[] mods)
    {
        TestWorld world = new(server, null, mods);
        world.WakeObjectDB();
        // Fixed net time so every start time in the tests is measured against 100.
        world.Net.m_netTime = 100.0;
        return world;
    }

    /// <summary>
    /// A ready peer joins the session; the returned far end is the other machine's side of its link.
    /// </summary>
    private static (ZNetPeer Peer, ZRpc Far) Join(TestWorld world, long uid, ZDOID character = default)
    {
        // m_characterID ties the peer to the player it controls, which the host compares with a
        // cast's caster and a hit's attacker.
        ZNetPeer peer = new("client", uid) { m_characterID = character };
        ZRpc far = new(peer.m_rpc);
        // OnNewConnection is where the network links a ready peer.
        world.Net.OnNewConnection(peer);
        return (peer, far);
    }

    /// <summary>
    /// Also sets Player.m_localPlayer, so the spawned player is the local one.
    /// </summary>
    private static Player Local(TestWorld world) => Player.m_localPlayer = world.Spawn<Player>("Player", ZNet.GetUID());

    private static Player StaffHolder(TestWorld world, long owner)
    {
        Player player = world.Spawn<Player>("Player", owner);
        // Holding the fireball right-handed makes fireball casts pass and skeleton casts fail
        // until the left item is set.
        player.m_nview.GetZDO().Set(ZDOVars.s_rightItem, "StaffFireball".GetStableHashCode());
        return player;
    }

    private static Character Boar(TestWorld world, long owner) =>
        world.Spawn<Character>("Boar", owner, typeof(BaseAI));

    /// <summary>
    /// Unraised skills read as 0.
    /// </summary>
    private static float Sneak(Player player) => player.m_skillRaises.GetValueOrDefault(Skills.SkillType.Sneak);

    private static void Request(ZRpc far, long serial, ZDOID caster, double started, string staff, bool empower,
        params ZDOID[] ids) =>
        far.Invoke(Cast, serial, new ObjectId(caster), started,
            new CastTargets(staff.GetStableHashCode(), empower, ids.ToList()));

    /// <summary>
    /// The list is filled as the far end receives ApplyCast, so callers keep it and watch it grow.
    /// </summary>
    private static List<(ZDOID Source, double Started, List<ZDOID> Ids)> Approvals(ZRpc far)
    {
        List<(ZDOID, double, List<ZDOID>)> received = new();
        far.Register<long, ObjectId, double, CastTargets>(ApplyCast,
            (_, _, source, started, batch) => received.Add((source.Value, started, batch.Ids)));
        return received;
    }

    private static List<(ZDOID, double)> Grants(ZRpc far)
    {
        List<(ZDOID, double)> received = new();
        // Same as Approvals for ApplyHit grants: attacker and start time.
        far.Register<long, ZDOID, double>(ApplyHit, (_, _, attacker, started) => received.Add((attacker, started)));
        return received;
    }
}
