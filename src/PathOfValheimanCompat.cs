/*
 * Connects the secondary-attack core to the Path of Valheiman plugin, but only when that plugin is
 * loaded. Initialize builds an Api that binds the plugin's members by exact signature and checks
 * that the plugin's own Harmony patches are installed; any mismatch leaves the compatibility layer
 * disabled. It then patches several of the plugin's callbacks with prefixes that skip them for
 * this mod's burst secondary attacks, so AfterBurstShot and RollAmmoCost can run that work per
 * shot instead. The scope classes save the plugin's static fields, overwrite them for one call,
 * and restore them on dispose, so callers must dispose them in reverse order of creation.
 * Per-attack data lives in weak tables that RegisterAttack and AfterBurstShot fill and the burst
 * helpers read.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SecondaryAttacks
{
    /// <summary>
    /// All members are static, and _api being non-null is the single switch that turns the
    /// integration on.
    /// </summary>
    internal static class PathOfValheimanCompat
    {
        // Optional interop with Path of Valheiman. This core remains standalone.
        internal const string PluginGuid = "exampleauthor.pathofvalheiman";
        /// <summary>
        /// A separate Harmony id, so Dispose can remove exactly the patches this class adds with
        /// UnpatchSelf without touching the plugin's own patches.
        /// </summary>
        private const string HarmonyId = "zenritor.SecondaryAttacks.PathOfValheiman";
        /// <summary>
        /// Per-attack split of the shots the plugin added. ExtraBursts counts bursts it added,
        /// ExtraProjectiles counts projectiles per burst it added, and Native is the projectile
        /// count before either.
        /// </summary>
        private sealed class BurstPlan
        {
            internal readonly int ExtraBursts, ExtraProjectiles, Native;
            internal BurstPlan(int bursts, int projectiles, int native)
            {
                ExtraBursts = bursts;
                ExtraProjectiles = projectiles;
                Native = native;
            }
        }
        /// <summary>
        /// Reload decision for one magazine attack. Reset says the plugin would let the loaded
        /// weapon reset, and Completed marks that BeginReloadConsumption has already used this
        /// decision once.
        /// </summary>
        private sealed class ReloadState { internal bool Reset, Completed; }
        /// <summary>
        /// Clears the plugin's magazine-firing marker and restores it, together with the ammo-saved
        /// flag, when disposed.
        /// </summary>
        private sealed class ReloadScope : IDisposable
        {
            private readonly Api _api;
            private readonly object _saved;
            private readonly object _firing;
            private bool _disposed;
            /// <summary>
            /// Base form: saves both fields and nulls the firing marker, so the plugin's magazine
            /// code does not see a shot in progress while the scope is open.
            /// </summary>
            internal ReloadScope(Api api)
            {
                _api = api;
                _saved = api.AmmoSaved.GetValue(null);
                _firing = api.MagazineFiring.GetValue(null);
                api.MagazineFiring.SetValue(null, null);
            }
            /// <summary>
            /// Query form: sets the ammo-saved flag and then asks the plugin's magazine prefixes
            /// what they would do for this shot.
            /// </summary>
            internal ReloadScope(Api api, Attack attack, bool saved, out bool preserve) : this(api)
            {
                try
                {
                    api.AmmoSaved.SetValue(null, saved);
                    // A Harmony prefix that returns false skips the original method, so preserve
                    // becomes true when either the shot prefix or the keep-loaded prefix would
                    // suppress the vanilla path. The cast is only reached for local-player
                    // attacks, which AfterBurstShot guarantees through HandlesBurst.
                    preserve = !api.MagazineShot(attack, out _) ||
                        !api.MagazineKeepLoaded((Player)Character(attack));
                }
                catch
                {
                    // If the constructor throws, the caller's using never receives the object, so
                    // the fields are restored here before rethrowing.
                    Dispose();
                    throw;
                }
            }
            /// <summary>
            /// Idempotent: the flag guards against restoring twice, which would overwrite state set
            /// later by an enclosing scope.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _api.MagazineFiring.SetValue(null, _firing);
                _api.AmmoSaved.SetValue(null, _saved);
            }
        }
        /// <summary>
        /// Wraps the tag in a class because ConditionalWeakTable values must be reference types and
        /// the tag type is an enum.
        /// </summary>
        private sealed class PositionValue<T> { internal T Tag; }
        /// <summary>
        /// Hands the value captured at creation back to the end callback exactly once, on the first
        /// Dispose.
        /// </summary>
        private sealed class PositionScope<T> : IDisposable
        {
            private readonly T _previous;
            private Action<T> _end;
            internal PositionScope(T previous, Action<T> end)
            {
                _previous = previous;
                _end = end;
            }
            public void Dispose()
            {
                // The callback is taken and cleared before it is invoked, so a second Dispose does
                // nothing.
                Action<T> end = _end;
                _end = null;
                end?.Invoke(_previous);
            }
        }
        /// <summary>
        /// Records the volley number given to an attack's first non-burst emission, so that later
        /// emissions of the same attack reuse it.
        /// </summary>
        private sealed class FixedVolley { internal int Id; }
        /// <summary>
        /// Sets up the plugin's projectile-emission state for one shot and puts back every emission
        /// field, the emitting attack, the position tag and the attack origins when disposed.
        /// </summary>
        private sealed class EmissionScope : IDisposable
        {
            private readonly Api _api;
            private readonly object[] _values;
            private readonly IDisposable _origin, _position;
            private readonly Attack _previous;
            private bool _disposed;
            internal EmissionScope(Api api, Attack attack, int paidAmmo)
            {
                _api = api;
                // Every emission field is snapshotted before anything is written, so Dispose can
                // restore all seven values whatever the constructor changed.
                _values = api.EmissionFields.Select(f => f.GetValue(null)).ToArray();
                // Created before the try block. If a later step fails, Dispose still has an origin
                // scope to unwind.
                _origin = new AttackScope(api, attack, true);
                // The previous emitting attack is kept so that nested emissions restore the outer
                // one rather than clearing it.
                _previous = _emitting;
                _emitting = attack;
                try
                {
                    _position = api.BeginPosition?.Invoke(attack);
                    // Treated as a burst only when this mod handles the burst and the plugin added
                    // projectiles per burst. Added bursts alone leave this false.
                    bool burst = HandlesBurst(attack) && _bursts.TryGetValue(attack, out BurstPlan plan) && plan.ExtraProjectiles > 0;
                    int native = Math.Max(1, attack.m_projectiles);
                    // The current projectile count is split into groups of Native plus
                    // ExtraProjectiles, and Native is scaled by the number of groups. For example,
                    // Native 2, extra 1 and 6 projectiles give 6 / 3 = 2 groups and native 4. The
                    // divisor is at least 2 here because Native is at least 1 and extra is
                    // positive.
                    if (burst && _bursts.TryGetValue(attack, out plan))
                        native = plan.Native * Math.Max(1, attack.m_projectiles / (plan.Native + plan.ExtraProjectiles));
                    // Burst attacks open a fresh plugin burst for every emission. Other attacks
                    // open one only the first time and keep its volley number.
                    if (HandlesBurst(attack))
                        api.OpenBurst(native, 0);
                    else
                    {
                        if (!_fixedVolleys.TryGetValue(attack, out FixedVolley volley))
                        {
                            api.OpenBurst(native, 0);
                            // Index 6 is the volleyNow field in the order built by Api. The number
                            // just produced by OpenBurst is captured for reuse.
                            volley = new FixedVolley { Id = (int)api.EmissionFields[6].GetValue(null) };
                            _fixedVolleys.Add(attack, volley);
                        }
                        // Later emissions of the same attack write the stored number back, so they
                        // share one volleyNow value.
                        api.EmissionFields[6].SetValue(null, volley.Id);
                    }
                    // Indexes 2 and 3 are inBurst and countingBurst. Both follow the burst
                    // decision above.
                    api.EmissionFields[2].SetValue(null, burst);
                    api.EmissionFields[3].SetValue(null, burst);
                    // Negative paid ammo is clamped to zero before it becomes the plugin's
                    // recoverable count.
                    api.Recoverable.SetValue(null, Math.Max(0, paidAmmo));
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
            /// <summary>
            /// Unwinds in reverse order of setup: position tag, emitting attack, emission fields,
            /// then attack origins.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _position?.Dispose();
                _emitting = _previous;
                for (int i = 0; i < _values.Length; i++) _api.EmissionFields[i].SetValue(null, _values[i]);
                _origin.Dispose();
            }
        }
        /// <summary>
        /// Points the plugin's secondary, charge and weapon-override statics at one attack, and
        /// optionally its projectile origin, and restores the previous values on dispose.
        /// </summary>
        private sealed class AttackScope : IDisposable
        {
            private readonly Api _api;
            private readonly object _secondary, _charged, _projectile, _weapon;
            private readonly bool _isProjectile;
            private bool _disposed;
            internal AttackScope(Api api, Attack attack, bool projectile)
            {
                _api = api;
                _isProjectile = projectile;
                _secondary = api.SecondaryOrigin.GetValue(null);
                _charged = api.ChargeOrigin.GetValue(null);
                _projectile = api.ProjectileOrigin.GetValue(null);
                _weapon = api.WeaponOverride.GetValue(null);
                api.SecondaryOrigin.SetValue(null, attack);
                api.ChargeOrigin.SetValue(null, attack);
                // The projectile origin is saved in every case but written and restored only when
                // projectile is set, so non-projectile scopes leave it alone.
                if (projectile) api.ProjectileOrigin.SetValue(null, attack);
                api.WeaponOverride.SetValue(null, attack.GetWeapon());
            }
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _api.SecondaryOrigin.SetValue(null, _secondary);
                _api.ChargeOrigin.SetValue(null, _charged);
                if (_isProjectile) _api.ProjectileOrigin.SetValue(null, _projectile);
                _api.WeaponOverride.SetValue(null, _weapon);
            }
        }
        /// <summary>
        /// Resolved handles to the plugin's members. Construction throws when any required member
        /// or patch is missing, which keeps partly bound handles from ever being used.
        /// </summary>
        private sealed class Api
        {
            internal readonly MethodInfo Keeper;
            internal delegate void EitrModifier(Character character,
                ItemDrop.ItemData weapon, ref float cost);
            /// <summary>
            /// Bound to the plugin's own GetAttackEitr postfix, so callers can apply its eitr
            /// changes directly.
            /// </summary>
            internal readonly EitrModifier Eitr;
            internal readonly Func<Attack, bool> Secondary;
            internal readonly FieldInfo SecondaryOrigin, ChargeOrigin, ProjectileOrigin, WeaponOverride,
                LastAttack, AddedShots, NativeShots, UsingAmmo, AmmoSaved, Recoverable,
                BurstFor, AmmoWeapon, MagazineFiring;
            internal readonly MethodInfo VolleyResources, NextShot;
            internal readonly Func<ItemDrop.ItemData, int> MagazineRemaining;
            internal delegate bool MagazineShotPrefix(Attack attack, out Attack previous);
            internal readonly MagazineShotPrefix MagazineShot;
            internal readonly Func<Player, bool> MagazineKeepLoaded;
            internal readonly Func<ItemDrop.ItemData, bool> MagazineIs;
            internal readonly Func<Attack, IDisposable> BeginPosition;
            /// <summary>
            /// Fixed order that EmissionScope relies on: 0 nativeShots, 1 recoverable, 2 inBurst, 3
            /// countingBurst, 4 shotIndex, 5 ownSpread, 6 volleyNow. Inserting or reordering
            /// entries breaks the indexed writes there.
            /// </summary>
            internal readonly FieldInfo[] EmissionFields;
            /// <summary>
            /// Matches the plugin's RemoveItem prefix. Its return value tells whether the vanilla
            /// removal would run.
            /// </summary>
            internal delegate bool AmmoPayment(ref bool result);
            internal readonly AmmoPayment PayAmmo;
            internal readonly Action<int, float> OpenBurst;
            internal readonly MethodInfo RecoilMethod, VarietyMethod;
            internal readonly Action<Attack> Recoil, Variety;
            internal readonly Type ProjectileModifiers;
            internal readonly FieldInfo[] Continuations;
            internal readonly ConfigEntry<bool> FrozenSkills;
            internal Api(Assembly assembly)
            {
                // Looks up a static method declared on the named type with exactly these parameter
                // types, and rejects a wrong return type or an open generic so that delegate
                // binding cannot fail later.
                Func<string, string, Type, Type[], MethodInfo> method = (type, name, result, args) =>
                {
                    MethodInfo value = assembly.GetType(type, true).GetMethod(name,
                        BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null, args, null);
                    if (value == null || value.ReturnType != result || value.ContainsGenericParameters) throw new MissingMethodException(type, name);
                    return value;
                };
                // Looks up a static field of exactly this type and rejects readonly or const
                // fields, because the scopes write these fields with SetValue.
                Func<string, string, Type, FieldInfo> field = (type, name, expected) =>
                {
                    FieldInfo value = assembly.GetType(type, true).GetField(name,
                        BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (value == null || value.FieldType != expected || value.IsInitOnly || value.IsLiteral) throw new MissingFieldException(type, name);
                    return value;
                };
                // The plugin's keeper lookup, which Initialize patches with ResolveKeeper.
                Keeper = method("PassiveTree.TamingHunting", "Keeper", typeof(Player), new[] { typeof(Component) });
                Secondary = (Func<Attack, bool>)Delegate.CreateDelegate(typeof(Func<Attack, bool>),
                    method("PassiveTree.SecondaryAttacks", "Secondary", typeof(bool), new[] { typeof(Attack) }));
                Eitr = (EitrModifier)Delegate.CreateDelegate(typeof(EitrModifier), method(
                    "PassiveTree.Effects+Attack_GetAttackEitr", "Postfix", typeof(void),
                    new[] { typeof(Character), typeof(ItemDrop.ItemData), typeof(float).MakeByRefType() }));
                SecondaryOrigin = field("PassiveTree.SecondaryAttacks", "producing", typeof(Attack));
                ChargeOrigin = field("PassiveTree.ChargedAttacks", "producing", typeof(Attack));
                ProjectileOrigin = field("PassiveTree.ProjectileMods", "creatingProjectile", typeof(Attack));
                // ProjMods must be a Component, because UsePresetCollision fetches it with
                // GetComponent.
                ProjectileModifiers = assembly.GetType("PassiveTree.ProjMods", true);
                if (!typeof(Component).IsAssignableFrom(ProjectileModifiers)) throw new TypeLoadException("PoV ProjMods is not a component.");
                // Instance int fields on the projectile component that UsePresetCollision zeroes.
                // They are checked here for type and writability.
                Continuations = new[] { "Pierce", "Chain", "Bounce" }.Select(name =>
                {
                    FieldInfo value = ProjectileModifiers.GetField(name,
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (value == null || value.FieldType != typeof(int) ||
                        value.IsInitOnly || value.IsLiteral)
                        throw new MissingFieldException(ProjectileModifiers.FullName, name);
                    return value;
                }).ToArray();
                WeaponOverride = field("PassiveTree.WeaponAffixes", "Override", typeof(ItemDrop.ItemData));
                LastAttack = field("PassiveTree.ProjectileMods", "lastAttack", typeof(Attack));
                AddedShots = field("PassiveTree.ProjectileMods", "addedShots", typeof(int));
                NativeShots = field("PassiveTree.ProjectileMods", "nativeShots", typeof(int));
                // Branches on the plugin's layout. Without the VolleyResources type, bursts are
                // tracked through burstFor; with it, the ammo-weapon and crossbow-magazine members
                // are bound instead and BurstFor stays null.
                if (assembly.GetType("PassiveTree.ProjectileMods+VolleyResources") == null)
                    BurstFor = field("PassiveTree.ProjectileMods", "burstFor", typeof(Attack));
                else
                {
                    AmmoWeapon = field("PassiveTree.ProjectileMods", "ammoWeapon", typeof(ItemDrop.ItemData));
                    VolleyResources = method("PassiveTree.ProjectileMods+VolleyResources", "Postfix", typeof(void), new[] { typeof(Attack) });
                    // Checks that the plugin actually has this postfix installed on the game
                    // method, not merely that the method exists.
                    RequirePatch(AccessTools.DeclaredMethod(typeof(Attack), "GetProjectileSpawnPoint"), VolleyResources, HarmonyPatchType.Postfix);
                    MagazineFiring = field("PassiveTree.CrossbowMagazine", "firing", typeof(Attack));
                    NextShot = method("PassiveTree.CrossbowMagazine+NextShot", "Postfix", typeof(void), new[] { typeof(Player), typeof(bool).MakeByRefType() });
                    RequirePatch(AccessTools.DeclaredMethod(typeof(Player), "HaveQueuedChain"), NextShot, HarmonyPatchType.Postfix);
                    MagazineRemaining = (Func<ItemDrop.ItemData, int>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, int>), method("PassiveTree.CrossbowMagazine", "Remaining", typeof(int), new[] { typeof(ItemDrop.ItemData) }));
                    MagazineIs = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), method("PassiveTree.CrossbowMagazine", "Is", typeof(bool), new[] { typeof(ItemDrop.ItemData) }));
                    var magazineShot = method("PassiveTree.CrossbowMagazine+Shot", "Prefix", typeof(bool), new[] { typeof(Attack), typeof(Attack).MakeByRefType() });
                    var magazineKeep = method("PassiveTree.CrossbowMagazine+KeepLoaded", "Prefix", typeof(bool), new[] { typeof(Player) });
                    RequirePatch(AccessTools.DeclaredMethod(typeof(Attack), "OnAttackTrigger"), magazineShot, HarmonyPatchType.Prefix);
                    RequirePatch(AccessTools.DeclaredMethod(typeof(Player), "ResetLoadedWeapon"), magazineKeep, HarmonyPatchType.Prefix);
                    // These magazine patches are never called from here, but all of them must be
                    // present, because the magazine hooks assume the plugin's full magazine flow
                    // is active.
                    RequireInstalled(assembly, "CrossbowMagazine+Shot", "Finalizer", typeof(Attack), "OnAttackTrigger");
                    RequireInstalled(assembly, "CrossbowMagazine+Fill", "Prefix", typeof(Player), "SetWeaponLoaded");
                    RequireInstalled(assembly, "CrossbowMagazine+Fill", "Postfix", typeof(Player), "SetWeaponLoaded");
                    RequireInstalled(assembly, "CrossbowMagazine+Restore", "Prefix", typeof(Player), "UpdateWeaponLoading");
                    RequireInstalled(assembly, "CrossbowMagazine+Gate", "Prefix", typeof(Humanoid), "StartAttack");
                    RequireInstalled(assembly, "CrossbowMagazine+Gate", "Postfix", typeof(Humanoid), "StartAttack");
                    MagazineShot = (MagazineShotPrefix)Delegate.CreateDelegate(typeof(MagazineShotPrefix), magazineShot);
                    MagazineKeepLoaded = (Func<Player, bool>)Delegate.CreateDelegate(typeof(Func<Player, bool>), magazineKeep);
                    // The tag type must be an enum before it is used as the generic argument of
                    // CreatePositionScope.
                    if (!assembly.GetType("PassiveTree.HitTag", true).IsEnum) throw new TypeLoadException("PoV HitTag is not an enum.");
                    var position = method("PassiveTree.CrossbowMagazine+Position", "Prefix", typeof(void), new[] { typeof(Attack), assembly.GetType("PassiveTree.HitTag", true).MakeByRefType() });
                    var restore = method("PassiveTree.CrossbowMagazine+Position", "Finalizer", typeof(void), new[] { assembly.GetType("PassiveTree.HitTag", true) });
                    RequirePatch(AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst"), position, HarmonyPatchType.Prefix);
                    RequirePatch(AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst"), restore, HarmonyPatchType.Finalizer);
                    // Builds the position-scope factory through reflection, because the tag type
                    // is known only from the plugin's assembly at runtime.
                    BeginPosition = (Func<Attack, IDisposable>)typeof(PathOfValheimanCompat)
                        .GetMethod(nameof(CreatePositionScope), BindingFlags.Static | BindingFlags.NonPublic)
                        .MakeGenericMethod(assembly.GetType("PassiveTree.HitTag", true))
                        .Invoke(null, new object[] {
                            method("PassiveTree.CrossbowMagazine", "ShotPosition", assembly.GetType("PassiveTree.HitTag", true), new[] { typeof(ItemDrop.ItemData) }),
                            method("PassiveTree.HitContext", "Push", assembly.GetType("PassiveTree.HitTag", true), new[] { assembly.GetType("PassiveTree.HitTag", true) }),
                            method("PassiveTree.HitContext", "Pop", typeof(void), new[] { assembly.GetType("PassiveTree.HitTag", true) }), MagazineIs
                        });
                }
                // These three fields exist in both layouts and are bound after the branch.
                UsingAmmo = field("PassiveTree.ProjectileMods", "usingAmmo", typeof(bool));
                AmmoSaved = field("PassiveTree.ProjectileMods", "ammoSaved", typeof(bool));
                Recoverable = field("PassiveTree.ProjectileMods", "recoverable", typeof(int));
                EmissionFields = new[] {
                    NativeShots, Recoverable,
                    field("PassiveTree.ProjectileMods", "inBurst", typeof(bool)),
                    field("PassiveTree.ProjectileMods", "countingBurst", typeof(bool)),
                    field("PassiveTree.ProjectileMods", "shotIndex", typeof(int)),
                    field("PassiveTree.ProjectileMods", "ownSpread", typeof(float)),
                    field("PassiveTree.ProjectileMods", "volleyNow", typeof(int))
                };
                OpenBurst = (Action<int, float>)Delegate.CreateDelegate(typeof(Action<int, float>),
                    method("PassiveTree.ProjectileMods", "OpenBurst", typeof(void), new[] { typeof(int), typeof(float) }));
                MethodInfo payment = method("PassiveTree.ProjectileMods+Inventory_RemoveItem",
                    "Prefix", typeof(bool), new[] { typeof(bool).MakeByRefType() });
                // A direct delegate to the plugin's RemoveItem prefix. RollAmmoCost calls it once
                // for each ammo unit.
                PayAmmo = (AmmoPayment)Delegate.CreateDelegate(typeof(AmmoPayment), payment);
                RecoilMethod = method("PassiveTree.CrossbowRecoil+Burst", "Postfix", typeof(void), new[] { typeof(Attack) });
                VarietyMethod = method("PassiveTree.AmmoVariety+Fired", "Postfix", typeof(void), new[] { typeof(Attack) });
                // The recoil and ammo-variety postfixes are kept both as MethodInfo, for patching
                // with AllowBurstCallback, and as delegates, for the manual calls in
                // AfterBurstShot.
                Recoil = (Action<Attack>)Delegate.CreateDelegate(typeof(Action<Attack>), RecoilMethod);
                Variety = (Action<Attack>)Delegate.CreateDelegate(typeof(Action<Attack>), VarietyMethod);
                RequirePatch(AccessTools.DeclaredMethod(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }), payment, HarmonyPatchType.Prefix);
                RequirePatch(AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst"), RecoilMethod, HarmonyPatchType.Postfix);
                RequirePatch(AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst"), VarietyMethod, HarmonyPatchType.Postfix);
                RequirePatch(AccessTools.DeclaredMethod(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) }), Eitr.Method, HarmonyPatchType.Postfix);
                // Patches the plugin needs to be present for its projectile and secondary-attack
                // tracking to match what the scopes here assume.
                RequireInstalled(assembly, "ProjectileMods+ClassifyBeforeDamage", "Prefix", typeof(SEMan), "ModifyAttack");
                RequireInstalled(assembly, "ProjectileMods+Attack_Start", "Postfix", typeof(Attack), "Start");
                RequireInstalled(assembly, "ProjectileMods+Projectile_Setup", "Prefix", typeof(Projectile), "Setup");
                RequireInstalled(assembly, "ProjectileMods+Projectile_Setup", "Postfix", typeof(Projectile), "Setup");
                RequireInstalled(assembly, "SecondaryAttacks+Humanoid_StartAttack", "Prefix", typeof(Humanoid), "StartAttack");
                RequireInstalled(assembly, "SecondaryAttacks+Attack_Start_Origin", "Prefix", typeof(Attack), "Start");
                RequireInstalled(assembly, "ChargedAttacks+ReleaseAttack", "Prefix", typeof(Attack), "OnAttackTrigger");
                RequireInstalled(assembly, "Blasts+Attack_OnAttackTrigger_Area", "Prefix", typeof(Attack), "OnAttackTrigger");
                // Reads the plugin's config entry once, now. A null value means the plugin has not
                // yet created its settings, and that fails the binding.
                FrozenSkills = (ConfigEntry<bool>)field("PassiveTree.Plugin", "DisableVanillaSkills", typeof(ConfigEntry<bool>)).GetValue(null)
                    ?? throw new InvalidOperationException("PoV settings are not initialized.");
            }
        }
        /// <summary>
        /// Direct accessors to the game's private Attack fields. They avoid reflection on each
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, int> BurstsFired =
            AccessTools.FieldRefAccess<Attack, int>("m_projectileBurstsFired");
        /// <summary>
        /// Weak tables keyed by Attack, so entries go away with their attack. Dispose swaps in new
        /// empty tables to drop all state at once.
        /// </summary>
        private static ConditionalWeakTable<Attack, BurstPlan> _bursts = new ConditionalWeakTable<Attack, BurstPlan>();
        private static ConditionalWeakTable<Attack, FixedVolley> _fixedVolleys = new ConditionalWeakTable<Attack, FixedVolley>();
        private static ConditionalWeakTable<Attack, ReloadState> _reloads = new ConditionalWeakTable<Attack, ReloadState>();
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static Api _api;
        /// <summary>
        /// Set only while AfterBurstShot invokes the recoil and variety callbacks, so
        /// AllowBurstCallback lets exactly that call through.
        /// </summary>
        [ThreadStatic] private static Attack _manualCall;
        /// <summary>
        /// The attack whose EmissionScope is open on this thread. BeginProjectile reads it to avoid
        /// opening a second emission scope.
        /// </summary>
        [ThreadStatic] private static Attack _emitting;
        internal static bool Enabled { get { return _api != null; } }
        /// <summary>
        /// False whenever the integration is disabled; otherwise it mirrors the plugin's setting
        /// that disables vanilla skills.
        /// </summary>
        internal static bool FreezesSkills { get { return _api != null && _api.FrozenSkills.Value; } }
        internal static void Initialize()
        {
            // Starts from a clean state, so calling Initialize again does not stack patches or
            // keep old per-attack data.
            Dispose();
            // Does nothing unless the plugin is registered with the chainloader and has a live
            // instance.
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo plugin) ||
                plugin?.Instance == null)
                return;
            try
            {
                Api api = new Api(plugin.Instance.GetType().Assembly);
                // Each Harmony instance shares HarmonyId, so UnpatchSelf in Dispose removes all of
                // these patches together.
                new Harmony(HarmonyId).Patch(api.Keeper, new HarmonyMethod(typeof(PathOfValheimanCompat), nameof(ResolveKeeper)));
                // Prefixes on the plugin's own postfixes. They let AllowBurstCallback decide
                // whether each one runs.
                foreach (MethodInfo skipped in new[] { api.RecoilMethod, api.VarietyMethod })
                    new Harmony(HarmonyId).Patch(skipped, new HarmonyMethod(typeof(PathOfValheimanCompat), nameof(AllowBurstCallback)));
                // Only the newer plugin layout has these callbacks. With the older layout they are
                // null and left unpatched.
                if (api.VolleyResources != null)
                    new Harmony(HarmonyId).Patch(api.VolleyResources, new HarmonyMethod(typeof(PathOfValheimanCompat), nameof(AllowVolleyResources)));
                if (api.NextShot != null)
                    new Harmony(HarmonyId).Patch(api.NextShot, new HarmonyMethod(typeof(PathOfValheimanCompat), nameof(AllowMagazineChain)));
                // Assigned only after every patch has succeeded. Until then Enabled stays false
                // and the gating checks behave as disabled.
                _api = api;
                SecondaryAttacksPlugin.ModLogger.LogInfo("Path of Valheiman " + plugin.Metadata.Version + " compatibility enabled.");
            }
            catch (Exception error)
            {
                // Any failure in binding or patching rolls back the patches already applied and
                // leaves the integration off.
                Dispose();
                SecondaryAttacksPlugin.ModLogger.LogWarning("Path of Valheiman " +
                    plugin.Metadata.Version + " compatibility unavailable: " + error.Message);
            }
        }
        internal static void Dispose()
        {
            // Clearing _api first makes every gate in the class return its disabled result.
            _api = null;
            _bursts = new ConditionalWeakTable<Attack, BurstPlan>();
            _fixedVolleys = new ConditionalWeakTable<Attack, FixedVolley>();
            _reloads = new ConditionalWeakTable<Attack, ReloadState>();
            new Harmony(HarmonyId).UnpatchSelf();
        }
        /// <summary>
        /// Prefix on the plugin's keeper lookup. Returning true lets the plugin's own method run,
        /// and returning false uses the summoner placed in __result.
        /// </summary>
        private static bool ResolveKeeper(Component __0, ref Player __result)
        {
            // Unity's bool conversion also treats a destroyed component as missing.
            if (!__0) return true;
            ZNetView view = __0.GetComponent<ZNetView>();
            var zdo = view && view.IsValid() ? view.GetZDO() : null;
            // A creature that has a nonzero tamer id in its network data, or that has no valid
            // network object, is left to the plugin. Only those without a tamer id are checked for
            // a summoner.
            if (zdo == null || zdo.GetLong("pt_tamer") != 0) return true;
            if (!SubSummonSystem.TryResolveSummoner(__0.GetComponent<Character>(), out Player summoner))
                return true;
            __result = summoner;
            return false;
        }
        internal static void ModifyConfiguredEitr(Attack attack, Character character,
            ItemDrop.ItemData weapon, ref float cost)
        {
            // Does nothing when disabled. Otherwise the plugin's postfix adjusts cost in place.
            _api?.Eitr(character, weapon, ref cost);
        }
        internal static bool UsesConfiguredProjectileCost(
            Attack attack, ItemDrop.ItemData weapon)
        {
            // Requires that the plugin counts the attack as a secondary and that this mod's
            // definition for the weapon uses projectile behaviour.
            return _api != null && _api.Secondary(attack) &&
                SecondaryAttackRuntimeFacade.TryGetDefinition(weapon, out var definition) &&
                definition.Behavior is ProjectileSecondaryBehavior;
        }
        /// <summary>
        /// The gate that most burst hooks check. It is true only for the local player's active
        /// secondary attack that uses the projectile Burst preset, with a weapon that declares an
        /// ammo type.
        /// </summary>
        internal static bool HandlesBurst(Attack attack)
        {
            if (_api == null || Character(attack) != Player.m_localPlayer) return false;
            if (!SecondaryAttackRuntimeContext.TryGetActiveAttack(attack, out var runtime))
                return false;
            return runtime?.Definition.Behavior is ProjectileSecondaryBehavior projectile &&
                projectile.Preset == SecondaryAttackPreset.Burst &&
                !string.IsNullOrEmpty(attack.GetWeapon()?.m_shared.m_ammoType);
        }
        /// <summary>
        /// Prefix on the plugin's VolleyResources postfix. It skips that postfix for the local
        /// player's active projectile secondary attacks and allows it in every other case.
        /// </summary>
        private static bool AllowVolleyResources(Attack __0)
        {
            if (_api != null && Character(__0) == Player.m_localPlayer &&
                SecondaryAttackRuntimeContext.TryGetActiveAttack(__0, out var runtime))
                return !(runtime?.Definition.Behavior is ProjectileSecondaryBehavior);
            return true;
        }
        internal static bool OwnsMagazineReload(Player player, ItemDrop.ItemData weapon)
        {
            // The comparison with true also makes this false when the older plugin layout left
            // MagazineIs null.
            return player == Player.m_localPlayer && _api?.MagazineIs?.Invoke(weapon) == true;
        }
        /// <summary>
        /// Prefix on the plugin's NextShot postfix. It skips the postfix while the current attack's
        /// burst fire wants its reload reset deferred.
        /// </summary>
        private static bool AllowMagazineChain(Player __0)
        {
            if (_api != null)
            {
                Attack active = CurrentAttack(__0);
                if (active != null)
                    return !ProjectileRuntimeSystem.ShouldDeferBurstFireReloadReset(active);
            }
            return true;
        }
        /// <summary>
        /// Takes the extra shots the plugin recorded for this attack and moves them out of the
        /// vanilla attack fields, so this mod can apply them itself.
        /// </summary>
        internal static void RegisterAttack(Attack attack, SecondaryAttackDefinition definition)
        {
            Api api = _api;
            if (api == null || Character(attack) != Player.m_localPlayer ||
                !(definition.Behavior is ProjectileSecondaryBehavior))
                return;
            // Acts only when the plugin's last recorded attack is this one. This avoids taking
            // counts meant for another attack.
            if (api.LastAttack.GetValue(null) != attack) return;
            int added = Math.Max(0, (int)api.AddedShots.GetValue(null));
            int native = Math.Max(1, (int)api.NativeShots.GetValue(null));
            // BurstFor exists only in the older layout, where it marks that the added shots were
            // extra bursts rather than extra projectiles.
            bool burst = api.BurstFor != null && api.BurstFor.GetValue(null) == attack;
            // Clears the plugin's record so the same added shots are not taken twice.
            api.LastAttack.SetValue(null, null);
            api.AddedShots.SetValue(null, 0);
            // Removes the added bursts again, keeping at least one. For example, 5 bursts with 2
            // added become 3.
            if (burst)
            {
                api.BurstFor.SetValue(null, null);
                attack.m_projectileBursts = Math.Max(1, attack.m_projectileBursts - added);
            }
            // Burst attacks keep the added count as extra bursts or extra projectiles. Other
            // non-burst attacks get m_projectiles reset to the native count. Remove comes before
            // Add because Add throws on an existing key.
            if (HandlesBurst(attack))
            {
                _bursts.Remove(attack);
                _bursts.Add(attack, new BurstPlan(burst ? added : 0, burst ? 0 : added, native));
            }
            else if (!burst)
                attack.m_projectiles = native;
        }
        internal static int ExtraBursts(Attack attack)
        {
            // Zero unless the attack is a handled burst with a registered plan.
            if (!HandlesBurst(attack) || !_bursts.TryGetValue(attack, out BurstPlan value)) return 0;
            return value.ExtraBursts;
        }
        internal static int ExtraAmmo(Attack attack)
        {
            if (!HandlesBurst(attack) || !_bursts.TryGetValue(attack, out BurstPlan value)) return 0;
            return value.ExtraProjectiles;
        }
        /// <summary>
        /// For handled bursts, asks the plugin's RemoveItem prefix once per unit whether ammo would
        /// be removed, and returns how many would be. Other attacks pay the full count. For
        /// example, a count of 3 where the prefix saves one unit returns 2.
        /// </summary>
        internal static int RollAmmoCost(Attack attack, int count)
        {
            if (!HandlesBurst(attack)) return count;
            // Snapshots the plugin's ammo state so the finally block can restore it after the
            // simulated payments.
            Api api = _api; object usingAmmo = api.UsingAmmo.GetValue(null), saved = api.AmmoSaved.GetValue(null),
                weapon = api.AmmoWeapon?.GetValue(null);
            try
            {
                api.UsingAmmo.SetValue(null, true);
                api.AmmoWeapon?.SetValue(null, attack.GetWeapon());
                int paid = 0;
                for (int i = 0; i < count; i++)
                {
                    // The saved flag is reset before every roll, so each unit is judged on its
                    // own.
                    api.AmmoSaved.SetValue(null, false);
                    bool result = false;
                    // The prefix returning true means the vanilla removal would go ahead, so that
                    // unit counts as paid.
                    if (api.PayAmmo(ref result)) ++paid;
                }
                return paid;
            }
            finally
            {
                api.UsingAmmo.SetValue(null, usingAmmo);
                api.AmmoSaved.SetValue(null, saved);
                api.AmmoWeapon?.SetValue(null, weapon);
            }
        }
        /// <summary>
        /// Prefix on the plugin's recoil and ammo-variety postfixes. For handled bursts they run
        /// only when AfterBurstShot calls them for this attack, so they fire once per shot rather
        /// than once per vanilla burst.
        /// </summary>
        private static bool AllowBurstCallback(Attack __0)
        {
            return _manualCall == __0 || !HandlesBurst(__0);
        }
        internal static void AfterBurstShot(Attack attack, int paidAmmo)
        {
            // The plugin's callbacks are invoked here only for handled bursts.
            if (!HandlesBurst(attack)) return;
            // For a crossbow with a magazine, the reload decision is recorded once per attack, on
            // its first shot, and reused afterwards.
            if (attack.m_requiresReload && _api.MagazineIs?.Invoke(attack.GetWeapon()) == true &&
                !_reloads.TryGetValue(attack, out _))
            {
                SecondaryAttackRuntimeContext.TryGetActiveAttack(attack, out var active);
                // Counts the ammo as saved when no ammo was paid even though the definition
                // consumes ammo.
                bool saved = paidAmmo == 0 &&
                    active?.Definition.Behavior is ProjectileSecondaryBehavior projectile &&
                    projectile.AmmoConsumption > 0;
                // The query scope is disposed at once, so the plugin's flags are restored before
                // the callbacks below run.
                using (new ReloadScope(_api, attack, saved, out bool preserve))
                    _reloads.Add(attack, new ReloadState { Reset = !preserve });
            }
            // The previous marker is kept and restored so that nested manual calls do not clear an
            // outer one.
            Attack previous = _manualCall;
            int savedBursts = BurstsFired(attack);
            try
            {
                _manualCall = attack;
                // These callbacks assume a real trigger turned this counter zero
                // whenever their shot count reaches zero. Our loop owns that count.
                BurstsFired(attack) = 0;
                _api.Recoil(attack);
                _api.Variety(attack);
            }
            finally
            {
                _manualCall = previous;
                BurstsFired(attack) = savedBursts;
            }
        }
        /// <summary>
        /// Returns a scope that clears the plugin's magazine-firing marker when the loaded weapon
        /// should reset; otherwise returns null. The caller must dispose any scope it gets.
        /// </summary>
        internal static IDisposable BeginReloadConsumption(
            Attack attack, bool conserved, out bool preserve)
        {
            // Without a recorded reload state, the caller's own conserved decision is returned
            // unchanged.
            preserve = conserved;
            Api api = _api;
            if (api == null || api.MagazineShot == null ||
                !_reloads.TryGetValue(attack, out ReloadState state))
                return null;
            ItemDrop.ItemData weapon = attack.GetWeapon();
            // Keeps the load if the decision was already used, if the plugin wanted no reset, or
            // if the magazine still has shots left.
            preserve = state.Completed || !state.Reset || api.MagazineRemaining(weapon) > 0;
            // Marks the decision as used, so that only the first call for an attack can return a
            // reset scope.
            state.Completed = true;
            return preserve ? null : new ReloadScope(api);
        }
        /// <summary>
        /// Makes the factory behind BeginPosition. For crossbow weapons it pushes the attack's
        /// shot-position tag, and the scope pops it again on dispose.
        /// </summary>
        private static Func<Attack, IDisposable> CreatePositionScope<T>(
            MethodInfo position, MethodInfo push, MethodInfo pop,
            Func<ItemDrop.ItemData, bool> isCrossbow)
        {
            var get = (Func<ItemDrop.ItemData, T>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, T>), position);
            var begin = (Func<T, T>)Delegate.CreateDelegate(typeof(Func<T, T>), push);
            var end = (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), pop);
            var positions = new ConditionalWeakTable<Attack, PositionValue<T>>();
            return attack =>
            {
                // Weapons that are not crossbows push the default tag value.
                T tag = default;
                if (isCrossbow(attack.GetWeapon()))
                    tag = positions.GetValue(attack, a => new PositionValue<T>
                        { Tag = get(a.GetWeapon()) }).Tag;
                // The value returned by Push is what the scope hands to Pop.
                return new PositionScope<T>(begin(tag), end);
            };
        }
        internal static IDisposable BeginEmission(Attack attack, int paidAmmo = 0)
        {
            // Returns null when disabled or for other characters. A using statement accepts null.
            return _api == null || Character(attack) != Player.m_localPlayer ?
                null : new EmissionScope(_api, attack, paidAmmo);
        }
        internal static IDisposable BeginProjectile(Attack attack)
        {
            // Within an open emission for the same attack, only the attack origins and projectile
            // origin are set; otherwise a full emission scope is opened with no paid ammo.
            return _emitting == attack ? BeginAttack(attack, true) : BeginEmission(attack);
        }
        /// <summary>
        /// Sets the pierce, chain and bounce counts on the projectile's plugin modifier component
        /// to zero. It does nothing if the component is absent.
        /// </summary>
        internal static void UsePresetCollision(Projectile projectile)
        {
            Api api = _api;
            if (api == null || projectile == null) return;
            Component modifiers = projectile.GetComponent(api.ProjectileModifiers);
            if (modifiers == null) return;
            for (int i = 0; i < api.Continuations.Length; i++)
                api.Continuations[i].SetValue(modifiers, 0);
        }
        internal static IDisposable BeginAttack(Attack attack, bool projectile = false)
        {
            // The projectile flag decides whether the plugin's projectile origin is also pointed
            // at this attack.
            return _api == null || Character(attack) != Player.m_localPlayer ? null : new AttackScope(_api, attack, projectile);
        }
        /// <summary>
        /// Checks that a named plugin callback is patched onto a game method. The patch kind is
        /// inferred from the callback's name, and any name other than Prefix or Finalizer is
        /// treated as a postfix.
        /// </summary>
        private static void RequireInstalled(Assembly assembly, string type, string name, Type targetType, string targetName)
        {
            MethodInfo callback = assembly.GetType("PassiveTree." + type, true)
                .GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(type, name);
            RequirePatch(AccessTools.DeclaredMethod(targetType, targetName), callback,
                name == "Prefix" ? HarmonyPatchType.Prefix : name == "Finalizer" ? HarmonyPatchType.Finalizer : HarmonyPatchType.Postfix);
        }
        /// <summary>
        /// Throws unless Harmony reports that this callback is patched onto the target with the
        /// plugin's own GUID as owner.
        /// </summary>
        private static void RequirePatch(MethodInfo target, MethodInfo callback, HarmonyPatchType kind)
        {
            // A missing target method leaves info null, so the check fails and throws.
            Patches info = target == null ? null : Harmony.GetPatchInfo(target);
            bool installed;
            switch (kind)
            {
                case HarmonyPatchType.Prefix: installed = info != null && info.Prefixes.Any(p => p.PatchMethod == callback && p.owner == PluginGuid); break;
                case HarmonyPatchType.Finalizer: installed = info != null && info.Finalizers.Any(p => p.PatchMethod == callback && p.owner == PluginGuid); break;
                default: installed = info != null && info.Postfixes.Any(p => p.PatchMethod == callback && p.owner == PluginGuid); break;
            }
            if (!installed)
                throw new NotSupportedException("PoV callback is not registered: " +
                    callback.DeclaringType?.FullName + "." + callback.Name);
        }
    }
}
