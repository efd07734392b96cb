/*
 * Relays staff special casts and sneak-attack hit confirmations between clients and the host over
 * one RPC link per peer. A client sends a cast request to the host. The host's Link checks the
 * sender, serial order, freshness, caster ownership, equipped weapon and cooldown. ForwardCast
 * then applies host-owned targets directly and sends each remote owner one approval for its
 * targets. Hits take two steps: a begin records the attacker in a 64-slot window, and a later
 * confirm within the freshness limit grants the skill locally or tells the attacker's peer.
 * Harmony patches keep the link table in step with peers joining and leaving, and clear it when
 * the network object stops.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SecondaryAttacks
{
    /// <summary>
    /// All state is static, so every peer link, the host's own hit window and the message counter
    /// are shared for the whole process.
    /// </summary>
    internal static class CharacterEffectNetwork
    {
        /// <summary>
        /// The host registers only the cast-request, hit-start and hit-success names, and clients
        /// register only the two approval names; Unregister removes all five either way.
        /// </summary>
        private const string CastRequest = "SecondaryAttacks.Cast.v1";
        private const string CastApproval = "SecondaryAttacks.ApplyCast.v1";
        private const string HitStart = "SecondaryAttacks.BeginBackstab.v1";
        private const string HitSuccess = "SecondaryAttacks.ConfirmBackstab.v1";
        private const string SkillApproval = "SecondaryAttacks.ApplyBackstab.v1";
        /// <summary>
        /// Fresh accepts timestamps up to this many seconds old and up to 2 seconds ahead; with now
        /// = 100 it accepts 90 through 102.
        /// </summary>
        private const double MaxAge = 10.0;
        private const int MaxTargets = 4096;
        /// <summary>
        /// Each target on the wire is a long creator id plus a uint serial, 12 bytes, which is what
        /// ObjectId.Read consumes. The header counts the int weapon hash plus the bool, 5 bytes.
        /// </summary>
        private const int TargetBytes = sizeof(long) + sizeof(uint);
        private const int HeaderBytes = sizeof(int) + sizeof(bool);
        private static bool _enabled;
        /// <summary>
        /// A single counter, pre-incremented for every outgoing serial, every hit serial and every
        /// Link.Connection, so each value is unique in this process and later values are larger.
        /// </summary>
        private static long _sequence;
        /// <summary>
        /// One Link per ready peer; the Link owns that peer's RPC handler registrations.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, Link> Links = new();
        /// <summary>
        /// Hit window used when the host itself begins and confirms a hit; hits from remote clients
        /// go into each Link's own window.
        /// </summary>
        private static readonly HitWindow HostHits = new();

        /// <summary>
        /// Wraps a ZDOID for RPC parameters so that reading one goes through the creator check in
        /// Read.
        /// </summary>
        internal struct ObjectId : ISerializableParameter
        {
            internal ObjectId(ZDOID value) => Value = value;
            public void Serialize(ref ZPackage pkg) => pkg.Write(Value);
            public void Deserialize(ref ZPackage pkg) => Value = Read(pkg);

            internal static ZDOID Read(ZPackage pkg)
            {
                long user = pkg.ReadLong();
                uint serial = pkg.ReadUInt();
                // Both fields are always read, so the package stays aligned. The id becomes None
                // when the creator is not in the known list, or when that list could not be found
                // and is null.
                return KnownCreators?.Contains(user) == true ? new ZDOID(user, serial) : ZDOID.None;
            }

            /// <summary>
            /// Filled by reflection from a static field of ZDOID; null if the field is absent.
            /// </summary>
            private static readonly List<long> KnownCreators =
                AccessTools.Field(typeof(ZDOID), "m_userIDs")?.GetValue(null) as List<long>;
            internal ZDOID Value;
        }

        /// <summary>
        /// Wire layout is the int weapon hash, the bool, then the ids with no count; the receiver
        /// derives the count from the bytes that remain.
        /// </summary>
        internal sealed class CastTargets : ISerializableParameter
        {
            internal int Weapon;
            internal bool Empower;
            internal List<ZDOID> Ids;

            public CastTargets()
            {
            }

            internal CastTargets(int weapon, bool empower, List<ZDOID> ids)
            {
                Weapon = weapon;
                Empower = empower;
                Ids = ids;
            }

            /// <summary>
            /// Ids must be non-null here; no count is written.
            /// </summary>
            public void Serialize(ref ZPackage pkg)
            {
                pkg.Write(Weapon);
                pkg.Write(Empower);
                foreach (ZDOID id in Ids)
                {
                    pkg.Write(id);
                }
            }

            public void Deserialize(ref ZPackage pkg)
            {
                // Example: 29 bytes left gives 24 available and 2 targets, while 30 left gives 25,
                // which is not a multiple of 12 and is rejected. On rejection nothing is read and
                // Ids stays null, which both receivers test for.
                int available = pkg.Size() - pkg.GetPos() - HeaderBytes;
                int count = available / TargetBytes;
                if (count < 1 || count > MaxTargets || available % TargetBytes != 0)
                {
                    return;
                }

                Weapon = pkg.ReadInt();
                Empower = pkg.ReadBool();
                Ids = new List<ZDOID>(count);
                for (int i = 0; i < count; i++)
                {
                    // Ids from unknown creators are dropped, so the list can end up shorter than
                    // count or empty.
                    ZDOID id = ObjectId.Read(pkg);
                    if (!id.IsNone())
                    {
                        Ids.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Peers connected before enabling are linked here; later peers arrive through the AddPeer
        /// patch.
        /// </summary>
        internal static void Enable()
        {
            _enabled = true;
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    AddPeer(peer);
                }
            }
        }

        internal static void Disable()
        {
            _enabled = false;
            Clear();
        }

        /// <summary>
        /// Removes every handler and forgets pending host hits. Unlike Disable, it leaves _enabled
        /// set, so new peers still get links.
        /// </summary>
        internal static void Clear()
        {
            foreach (Link link in Links.Values)
            {
                link.Unregister();
            }
            Links.Clear();
            HostHits.Clear();
        }

        internal static void AddPeer(ZNetPeer peer)
        {
            // Duplicates are ignored, so handlers are registered at most once per peer.
            if (!_enabled || !peer.IsReady() || Links.ContainsKey(peer))
            {
                return;
            }

            Link link = new(peer);
            Links.Add(peer, link);
            // Whether the link gets host or client handlers is fixed when it is created.
            link.Register(ZNet.instance.IsServer());
        }

        internal static void RemovePeer(ZNetPeer peer)
        {
            if (!Links.TryGetValue(peer, out Link link))
            {
                return;
            }

            link.Unregister();
            Links.Remove(peer);
        }

        /// <summary>
        /// Network time in seconds; every freshness check compares against it.
        /// </summary>
        private static double Now => SecondaryAttackManager.GetNetworkTimeSeconds();

        private static bool Fresh(double time, double now) => time >= now - MaxAge && time <= now + 2.0;

        private static Link GetLink(ZNetPeer peer) =>
            peer != null && Links.TryGetValue(peer, out Link link) ? link : null;

        /// <summary>
        /// Only the local player sends. The weapon is sent as the stable hash of the prefab name,
        /// which the host compares with the item hashes stored in the caster's ZDO. On the host the
        /// cast goes straight to ForwardCast.
        /// </summary>
        internal static void SendCast(Player player, SecondaryAttackDefinition definition,
            double started, List<ZDOID> targets)
        {
            if (!_enabled || player != Player.m_localPlayer || ZNet.instance == null)
            {
                return;
            }

            ZDOID source = player.GetZDOID();
            int weapon = definition.PrefabName.GetStableHashCode();
            bool empower = definition.Behavior is SummonEmpowerSecondaryBehavior;
            if (ZNet.instance.IsServer())
            {
                ForwardCast(source, weapon, empower, started, targets, definition);
            }
            else
            {
                Link host = GetLink(ZNet.instance.GetServerPeer());
                // Lists longer than MaxTargets are not sent because Deserialize would reject them.
                if (host != null && targets.Count <= MaxTargets)
                {
                    host.Peer.m_rpc.Invoke(CastRequest, new object[]
                    {
                        ++_sequence,
                        new ObjectId(source),
                        started,
                        new CastTargets(weapon, empower, targets)
                    });
                }
            }
        }

        /// <summary>
        /// A target is skipped when its ZDO is missing, has no owner, or its prefab has no
        /// Character. Host-owned targets are applied only if the caster's Player instance is loaded
        /// here. Targets owned by peers without a Link are dropped. Each remaining owner gets one
        /// approval, with its own serial, listing only its targets.
        /// </summary>
        private static void ForwardCast(ZDOID caster, int weapon, bool empower,
            double started, IEnumerable<ZDOID> targets, SecondaryAttackDefinition definition)
        {
            Dictionary<Link, List<ZDOID>> byOwner = new();
            Player player = ZNetScene.instance?.FindInstance(caster)?.GetComponent<Player>();
            foreach (ZDOID id in targets)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || zdo.GetOwner() == 0L ||
                    ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.GetComponent<Character>() == null)
                {
                    continue;
                }
                if (zdo.GetOwner() == ZNet.GetUID())
                {
                    if (player != null)
                    {
                        ApplyTarget(player, id, definition, started);
                    }
                }
                else if (GetLink(ZNet.instance.GetPeer(zdo.GetOwner())) is Link link)
                {
                    if (!byOwner.TryGetValue(link, out List<ZDOID> group))
                    {
                        byOwner.Add(link, group = new List<ZDOID>());
                    }
                    group.Add(id);
                }
            }
            foreach (KeyValuePair<Link, List<ZDOID>> group in byOwner)
            {
                group.Key.Peer.m_rpc.Invoke(CastApproval, new object[]
                {
                    ++_sequence,
                    new ObjectId(caster),
                    started,
                    new CastTargets(weapon, empower, group.Value)
                });
            }
        }

        /// <summary>
        /// Does nothing when the target is not instantiated on this machine.
        /// </summary>
        private static void ApplyTarget(Player caster, ZDOID targetId,
            SecondaryAttackDefinition definition, double started)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            Character target = scene.FindInstance(targetId)?.GetComponent<Character>();
            if (target != null)
            {
                StaffRuntimeSystem.ApplyApprovedTarget(caster, target, definition, started);
            }
        }

        /// <summary>
        /// Returns the serial to pass to ConfirmHit later. A return of 0 means nothing was
        /// recorded, and HitWindow.Confirm ignores serials of 0 or less. The host records the hit
        /// directly; a client asks the host to record it, stamped with the current network time.
        /// </summary>
        internal static long BeginHit(Character victim, Player attacker)
        {
            if (!_enabled || ZNet.instance == null)
            {
                return 0L;
            }

            long serial = ++_sequence;
            if (ZNet.instance.IsServer())
            {
                HostHits.Begin(serial, attacker.GetZDOID(), Now);
            }
            else
            {
                Link host = GetLink(ZNet.instance.GetServerPeer());
                if (host == null)
                {
                    return 0L;
                }
                host.Peer.m_rpc.Invoke(HitStart, new object[]
                {
                    serial,
                    new ObjectId(victim.GetZDOID()),
                    new ObjectId(attacker.GetZDOID()),
                    Now
                });
            }
            return serial;
        }

        /// <summary>
        /// A client sends only the serial; the host matches it in the window of the link it arrives
        /// on.
        /// </summary>
        internal static void ConfirmHit(long serial)
        {
            if (!_enabled || ZNet.instance == null)
            {
                return;
            }

            if (ZNet.instance.IsServer())
            {
                HostHits.Confirm(serial);
                return;
            }
            GetLink(ZNet.instance.GetServerPeer())?.Peer.m_rpc.Invoke(HitSuccess, new object[] { serial });
        }

        /// <summary>
        /// A fixed ring of 64 slots indexed by serial % 64. Serial 70 lands in slot 6, and a later
        /// serial 134 overwrites it. After that, a confirm for 70 no longer matches and is ignored.
        /// </summary>
        private sealed class HitWindow
        {
            private readonly (long Serial, ZDOID Attacker, long Connection, double Time)[] _hits =
                new (long, ZDOID, long, double)[64];

            internal void Clear() => Array.Clear(_hits, 0, _hits.Length);

            internal void Begin(long serial, ZDOID attacker, double now)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(attacker);
                if (zdo == null || ZNetScene.instance?.GetPrefab(zdo.GetPrefab())
                    ?.GetComponent<Player>() == null)
                {
                    return;
                }
                Link link = GetLink(ZNet.instance.GetPeer(zdo.GetOwner()));
                // If the attacker's owner has a Link, the attacker must be that peer's character.
                // Otherwise it must be this machine's local player, and only when it has
                // authority.
                if (link == null ? !IsLocalPlayer(attacker) : link.Peer.m_characterID != attacker)
                {
                    return;
                }
                // The link's Connection number is stored, or 0 for a local attacker, so Confirm
                // can tell whether the same link still exists.
                _hits[serial % _hits.Length] = (serial, attacker, link?.Connection ?? 0L, now);
            }

            internal void Confirm(long serial)
            {
                if (serial <= 0)
                {
                    return;
                }
                long index = serial % _hits.Length;
                (long Serial, ZDOID Attacker, long Connection, double Time) hit = _hits[index];
                if (hit.Serial != serial)
                {
                    return;
                }
                // The slot is cleared before the freshness test, so each serial is consumed by its
                // first matching confirm even when that confirm is stale.
                _hits[index] = default;
                if (!Fresh(hit.Time, Now))
                {
                    return;
                }
                if (hit.Connection == 0L)
                {
                    if (IsLocalPlayer(hit.Attacker))
                    {
                        BackstabSkillGainSystem.GrantLocal(Player.m_localPlayer);
                    }
                    return;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(hit.Attacker);
                // The link is looked up again. Its Connection must equal the stored one, because a
                // reconnect creates a new Link with a new number, and the peer must still control
                // the same character.
                if ((zdo == null ? null : GetLink(ZNet.instance.GetPeer(zdo.GetOwner()))) is Link link &&
                    link.Connection == hit.Connection &&
                    link.Peer.m_characterID == hit.Attacker)
                {
                    // The original hit time is sent so the client can run its own freshness check.
                    link.Peer.m_rpc.Invoke(SkillApproval, new object[]
                    {
                        ++_sequence,
                        hit.Attacker,
                        hit.Time
                    });
                }
            }
        }

        /// <summary>
        /// Holds per-peer handler state: the last accepted serial, the cooldown table and a hit
        /// window created on first use.
        /// </summary>
        private sealed class Link
        {
            internal readonly ZNetPeer Peer;
            internal readonly long Connection = ++_sequence;
            /// <summary>
            /// Maps each cooldown group to the earliest start time of the next allowed cast; group
            /// names are compared ignoring case.
            /// </summary>
            private readonly Dictionary<string, double> _nextCast = new(StringComparer.OrdinalIgnoreCase);
            private long _lastReceived;
            private ZDOID _cooldownPlayer;
            private int _cooldownRevision;
            private HitWindow _hits;

            internal Link(ZNetPeer peer) => Peer = peer;

            internal void Register(bool server)
            {
                if (server)
                {
                    Peer.m_rpc.Register<long, ObjectId, double, CastTargets>(CastRequest, ReceiveCast);
                    Peer.m_rpc.Register<long, ObjectId, ObjectId, double>(HitStart, ReceiveHitStart);
                    Peer.m_rpc.Register<long>(HitSuccess, ReceiveHitSuccess);
                }
                else
                {
                    Peer.m_rpc.Register<long, ObjectId, double, CastTargets>(CastApproval, ReceiveApprovedCast);
                    Peer.m_rpc.Register<long, ZDOID, double>(SkillApproval, ReceiveSkill);
                }
            }

            internal void Unregister()
            {
                Peer.m_rpc.Unregister(CastRequest);
                Peer.m_rpc.Unregister(HitStart);
                Peer.m_rpc.Unregister(HitSuccess);
                Peer.m_rpc.Unregister(CastApproval);
                Peer.m_rpc.Unregister(SkillApproval);
            }

            /// <summary>
            /// Only valid on the host. The call must arrive on this link's RPC, and the peer must
            /// still be the one registered under its uid.
            /// </summary>
            private bool FromPeer(ZRpc rpc) => ZNet.instance != null && ZNet.instance.IsServer() &&
                Peer.m_rpc == rpc && ZNet.instance.GetPeer(Peer.m_uid) == Peer;

            private bool FromServer(ZRpc rpc) => ZNet.instance != null && !ZNet.instance.IsServer() &&
                Peer.m_rpc == rpc && ZNet.instance.GetServerPeer() == Peer;

            /// <summary>
            /// Serials from a sender must strictly increase. Gaps are fine because the sender's one
            /// counter also numbers other messages, but repeats and older serials are dropped.
            /// </summary>
            private bool Accept(long serial)
            {
                if (serial <= _lastReceived)
                {
                    return false;
                }
                _lastReceived = serial;
                return true;
            }

            /// <summary>
            /// The table is reset when the caster or the applied world snapshot revision changes.
            /// Admins bypass the check and clear the table. Otherwise a start more than 1 ms before
            /// the group's ready time is refused. Example: a cooldown of 10 with a reduction of
            /// 0.25 makes the next ready time start + 7.5; a negative cooldown counts as 0 and the
            /// reduction is clamped to 0..1.
            /// </summary>
            private bool AdmitCast(ZDOID caster, SecondaryAttackDefinition definition, double started)
            {
                if (!StaffRuntimeSystem.TryResolveStaffSpecialCooldown(definition,
                        out string preset, out MeleePresetCooldownDefinition cooldown))
                {
                    return false;
                }
                int revision = SecondaryAttackFacade.CurrentAppliedWorldSnapshot.ApplyRevision;
                if (caster != _cooldownPlayer || revision != _cooldownRevision)
                {
                    _nextCast.Clear();
                    _cooldownPlayer = caster;
                    _cooldownRevision = revision;
                }
                if (ZNet.instance.IsAdmin(Peer.m_socket.GetHostName()))
                {
                    _nextCast.Clear();
                    return true;
                }
                string group = SecondaryAttackCooldownGroupResolver.ResolveMeleeGroup(preset,
                    cooldown);
                if (_nextCast.TryGetValue(group, out double readyAt) &&
                    started + 0.001 < readyAt)
                {
                    return false;
                }
                _nextCast[group] = started + Mathf.Max(0.0f, cooldown.Cooldown) *
                    (1.0f - Mathf.Clamp01(cooldown.CooldownReductionFactor));
                return true;
            }

            private void ReceiveCast(ZRpc rpc, long serial, ObjectId source,
                double started, CastTargets batch)
            {
                ZDOID caster = source.Value;
                double now = Now;
                // The sender must be this peer with a new serial, a fresh start time and a
                // non-empty batch, and the caster must be that peer's own character.
                if (!FromPeer(rpc) || !Accept(serial) || caster.IsNone() ||
                    caster != Peer.m_characterID || !Fresh(started, now) ||
                    batch.Ids == null || batch.Ids.Count == 0)
                {
                    return;
                }

                int weapon = batch.Weapon;
                ZDO zdo = ZDOMan.instance.GetZDO(caster);
                // The caster ZDO must be owned by this peer and be a Player. The weapon hash must
                // equal the right-hand or left-hand item. The hash and flag must map to a staff
                // definition, and the cooldown must admit the cast.
                if (zdo == null || zdo.GetOwner() != Peer.m_uid ||
                    ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.GetComponent<Player>() == null ||
                    zdo.GetInt(ZDOVars.s_rightItem, 0) != weapon &&
                    zdo.GetInt(ZDOVars.s_leftItem, 0) != weapon ||
                    !StaffRuntimeSystem.TryGetStaffDefinition(weapon, batch.Empower, out SecondaryAttackDefinition definition) ||
                    !AdmitCast(caster, definition, started))
                {
                    return;
                }
                // The start time is capped at now so timestamps from the 2-second future allowance
                // are not passed on, and the HashSet removes duplicate targets.
                ForwardCast(caster, weapon, batch.Empower, Math.Min(started, now),
                    new HashSet<ZDOID>(batch.Ids), definition);
            }

            private void ReceiveApprovedCast(ZRpc rpc, long serial, ObjectId source,
                double started, CastTargets batch)
            {
                // Runs on a client and accepts only messages from the server link. Targets are
                // applied using the caster's definition only when the caster Player is loaded
                // locally.
                if (!FromServer(rpc) || !Accept(serial) || !Fresh(started, Now) ||
                    batch.Ids == null || !StaffRuntimeSystem.TryGetStaffDefinition(batch.Weapon,
                        batch.Empower, out SecondaryAttackDefinition definition))
                {
                    return;
                }
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    return;
                }
                Player caster = scene.FindInstance(source.Value)?.GetComponent<Player>();
                if (caster == null)
                {
                    return;
                }
                foreach (ZDOID id in batch.Ids)
                {
                    ApplyTarget(caster, id, definition, started);
                }
            }

            private void ReceiveHitStart(ZRpc rpc, long serial, ObjectId victim,
                ObjectId attacker, double started)
            {
                if (!FromPeer(rpc) || !Accept(serial) || !Fresh(started, Now))
                {
                    return;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(victim.Value);
                // The victim must be owned by the peer reporting the hit and be a character with
                // AI; the attacker is then checked by HitWindow.Begin.
                if (zdo == null || zdo.GetOwner() != Peer.m_uid)
                {
                    return;
                }
                GameObject prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Character>() == null ||
                    prefab.GetComponent<BaseAI>() == null)
                {
                    return;
                }
                (_hits ??= new HitWindow()).Begin(serial, attacker.Value, Now);
            }

            private void ReceiveHitSuccess(ZRpc rpc, long serial)
            {
                // There is no serial check here; repeats are harmless because Confirm empties the
                // slot on its first match.
                if (FromPeer(rpc))
                {
                    _hits?.Confirm(serial);
                }
            }

            /// <summary>
            /// The skill is granted only when the server's message is new and fresh and names this
            /// machine's own player with authority.
            /// </summary>
            private void ReceiveSkill(ZRpc rpc, long serial, ZDOID attacker, double started)
            {
                if (FromServer(rpc) && Accept(serial) && Fresh(started, Now) &&
                    IsLocalPlayer(attacker))
                {
                    BackstabSkillGainSystem.GrantLocal(Player.m_localPlayer);
                }
            }
        }

        /// <summary>
        /// True only when the id belongs to the local player and that player has character
        /// authority here.
        /// </summary>
        private static bool IsLocalPlayer(ZDOID player) =>
            Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == player &&
            SecondaryAttackManager.HasCharacterAuthority(Player.m_localPlayer);
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
    internal static class CharacterEffectPeerAddedPatch
    {
        /// <summary>
        /// Runs after the routing layer has added the peer, so a ready peer gets its link right
        /// away.
        /// </summary>
        private static void Postfix(ZNetPeer peer) => CharacterEffectNetwork.AddPeer(peer);
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RemovePeer))]
    internal static class CharacterEffectPeerRemovedPatch
    {
        /// <summary>
        /// Runs before the routing layer removes the peer, so this peer's handlers are unregistered
        /// while it is still present.
        /// </summary>
        private static void Prefix(ZNetPeer peer) => CharacterEffectNetwork.RemovePeer(peer);
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class CharacterEffectWorldDestroyPatch
    {
        private static void Prefix(ZNet __instance)
        {
            // Only the active network instance clears shared state; destroying any other instance
            // leaves the links alone.
            if (ReferenceEquals(__instance, ZNet.instance))
            {
                CharacterEffectNetwork.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "StopAll")]
    internal static class CharacterEffectWorldStopPatch
    {
        private static void Prefix(ZNet __instance)
        {
            // Stopping all connections drops every link and pending hit, just as destruction does.
            if (ReferenceEquals(__instance, ZNet.instance))
            {
                CharacterEffectNetwork.Clear();
            }
        }
    }
}
