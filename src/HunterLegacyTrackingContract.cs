/*
 * Checks that another assembly's attack-tracking hooks still have an exact expected shape, using
 * reflection and Harmony's IL reader, and later reports whether those hooks are registered as
 * expected. Validate resolves the fields, nested callback types and Dictionary methods, reads each
 * callback's instructions through Instructions, and reduces them with Normalize to a
 * semicolon-separated string that is compared against a fixed shape. It then scans every nested
 * type for other code that touches the clone dictionary. Any mismatch throws NotSupportedException
 * through Require, so a returned contract means every check passed; IsActive then inspects
 * Harmony's live patch state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SecondaryAttacks
{
    // An unrelated or encrypted Hunter_Legacy build may reuse these metadata
    // identifiers, patch ammo override methods, or create attacks during another mod's
    // static initialization. Inspect its official IL and install the bridge only when the
    // tracking dictionary and its complete Clone/Start/Stop read-write sequence are exact.
    internal sealed class HunterLegacyTrackingContract
    {
        /// <summary>
        /// Only members declared on the type itself, of any visibility, static or instance, so an
        /// inherited member never satisfies a lookup.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Harmony owner id that each callback's registration must carry in IsActive.
        /// </summary>
        private const string Owner = "othermodder.Hunter_Legacy";
        /// <summary>
        /// _targets and _callbacks are parallel arrays: index 0 is Clone with a postfix, 1 is Start
        /// with a prefix, 2 is Stop with a postfix, and IsActive relies on index 1 being the
        /// prefix.
        /// </summary>
        private readonly MethodInfo[] _targets;
        private readonly MethodInfo[] _callbacks;
        internal FieldInfo CloneSourcesField { get; }

        private HunterLegacyTrackingContract(FieldInfo field, MethodInfo[] targets, MethodInfo[] callbacks)
        {
            CloneSourcesField = field;
            _targets = targets;
            _callbacks = callbacks;
        }

        /// <summary>
        /// Throws on the first failed check, and GetType with true throws if the override type is
        /// absent. Every member in names must be resolved before Normalize runs, because an operand
        /// missing from that map fails the comparison.
        /// </summary>
        internal static HunterLegacyTrackingContract Validate(Assembly assembly)
        {
            var overrideType = assembly.GetType("Hunter_Legacy.AmmoUsageOverride", true);
            var clones = Field(overrideType, "CloneSources", typeof(Dictionary<Attack, Attack>));
            // IsInitOnly rules out later reassignment, so the only store accepted further down is
            // the static-constructor initialization.
            Require(clones.IsPrivate && clones.IsStatic && clones.IsInitOnly, "CloneSources must remain private static readonly.");

            var startingAttack = Field(overrideType, "s_startingAttack", typeof(Attack));
            // The lookup uses NonPublic only, so a public AttackState counts as missing.
            var stateType = overrideType.GetNestedType("AttackState", BindingFlags.NonPublic) ?? throw Unsupported("AttackState is missing.");
            var attackStates = Field(overrideType, "AttackStates", typeof(Dictionary<,>).MakeGenericType(typeof(Attack), stateType));
            Require(startingAttack.IsStatic && attackStates.IsStatic, "Hunter tracking fields must remain static.");

            // Parameter names are pinned as well as types because Harmony binds injected arguments
            // such as __instance and __result by name.
            var clone = Callback(overrideType, "Attack_Clone_Patch", "Postfix", new[] { typeof(Attack), typeof(Attack) }, "__instance", "__result");
            var start = Callback(overrideType, "Attack_Start_Patch", "Prefix", new[] { typeof(Attack), typeof(Humanoid), typeof(ItemDrop.ItemData) }, "__instance", "character", "weapon");
            var stop = Callback(overrideType, "Attack_Stop_Patch", "Postfix", new[] { typeof(Attack) }, "__instance");

            // Maps each member operand the shapes may reference to its short token. Normalize
            // rejects any operand not listed here, so adding a call to a shape means adding its
            // member here too.
            var names = new Dictionary<MemberInfo, string>
            {
                [clones] = "CloneSources",
                [startingAttack] = "s_startingAttack",
                [attackStates] = "AttackStates",
                [Field(typeof(ItemDrop.ItemData), "m_shared", typeof(ItemDrop.ItemData.SharedData))] = "m_shared",
                [Field(typeof(ItemDrop.ItemData.SharedData), "m_attack", typeof(Attack))] = "m_attack",
                [Field(typeof(ItemDrop.ItemData.SharedData), "m_secondaryAttack", typeof(Attack))] = "m_secondaryAttack",
                [Method(typeof(Dictionary<Attack, Attack>), "set_Item", typeof(void), typeof(Attack), typeof(Attack))] = "set_Item",
                [Method(typeof(Dictionary<Attack, Attack>), "TryGetValue", typeof(bool), typeof(Attack), typeof(Attack).MakeByRefType())] = "TryGetValue",
                [Method(typeof(Dictionary<Attack, Attack>), "Remove", typeof(bool), typeof(Attack))] = "Remove",
                [Method(attackStates.FieldType, "Remove", typeof(bool), typeof(Attack))] = "RemoveState",
                [Method(overrideType, "GetPrefabName", typeof(string), typeof(ItemDrop.ItemData))] = "GetPrefabName"
            };

            // All three callbacks reject exception regions (the default for Start and Stop), so
            // the flat shapes below describe their whole control flow.
            var cloneCode = Instructions(clone, rejectExceptionRegions: true);
            var startCode = Instructions(start);
            var stopCode = Instructions(stop);
            // Branch operands are indexes into the nop-stripped list: brfalse 4 targets the ret at
            // index 4 and brtrue 5 the ldsfld, so a null instance or a null result returns without
            // recording anything.
            const string CloneShape =
                "ldarg 0;brfalse 4;ldarg 1;brtrue 5;ret;ldsfld CloneSources;ldarg 1;ldarg 0;callvirt set_Item;ret";
            // Locals are numbered by first use: 0 holds the prefab name, 1 and 2 are flags, and 3
            // is TryGetValue's out slot. A direct match on m_secondaryAttack sets both flags to 1,
            // and a match on m_attack sets flag 1 to 0 and flag 2 to 1. Otherwise the clone's
            // source is looked up and matched the same way, and the mapping is then removed. Index
            // 64 is the common exit every failed test jumps to.
            const string StartShape =
                "ldarg 0;stsfld s_startingAttack;ldarg 2;call GetPrefabName;stloc 0;ldc.i4.0;stloc 1;ldc.i4.0;stloc 2;" +
                "ldarg 0;brfalse 64;ldarg 2;brfalse 64;ldarg 2;ldfld m_shared;brfalse 64;" +
                "ldarg 0;ldarg 2;ldfld m_shared;ldfld m_secondaryAttack;bne.un 26;ldc.i4.1;stloc 1;ldc.i4.1;stloc 2;br 64;" +
                "ldarg 0;ldarg 2;ldfld m_shared;ldfld m_attack;bne.un 36;ldc.i4.0;stloc 1;ldc.i4.1;stloc 2;br 64;" +
                "ldsfld CloneSources;ldarg 0;ldloca 3;callvirt TryGetValue;brfalse 64;" +
                "ldloc 3;ldarg 2;ldfld m_shared;ldfld m_secondaryAttack;bne.un 51;ldc.i4.1;stloc 1;ldc.i4.1;stloc 2;br 60;" +
                "ldloc 3;ldarg 2;ldfld m_shared;ldfld m_attack;bne.un 60;ldc.i4.0;stloc 1;ldc.i4.1;stloc 2;" +
                "ldsfld CloneSources;ldarg 0;callvirt Remove;pop";
            // Returns on a null instance; otherwise it drops the attack from AttackStates and then
            // from CloneSources, discarding both Remove results.
            const string StopShape = "ldarg 0;brtrue 3;ret;ldsfld AttackStates;ldarg 0;callvirt RemoveState;pop;ldsfld CloneSources;ldarg 0;callvirt Remove;pop;ret";
            // Clone and Stop are compared over their full bodies, so any extra instruction changes
            // the string and fails.
            Require(Normalize(cloneCode, cloneCode.Count, names) == CloneShape, "Clone no longer records precisely result -> source.");
            // Count > 64 guarantees an instruction at index 64 to carry the shared exit label;
            // anything past that index is not compared.
            Require(startCode.Count > 64 && Normalize(startCode, 64, names) == StartShape,
                "Start no longer resolves primary/secondary template identity and consumes the runtime clone mapping.");
            Require(Normalize(stopCode, stopCode.Count, names) == StopShape, "Stop no longer removes only this attack's tracking entries.");

            // Every method and constructor of the override type and all its nested types is
            // scanned for references to CloneSources.
            var legitimateMethods = new HashSet<MethodBase> { clone, start, stop };
            foreach (var nested in NestedTypes(overrideType))
            {
                var methods = nested.GetMethods(Declared).Cast<MethodBase>().Concat(nested.GetConstructors(Declared));
                foreach (var method in methods)
                {
                    // Members without IL, such as abstract or extern ones, are skipped.
                    if (method.GetMethodBody() == null) continue;
                    // Exception regions are tolerated here because only field references are
                    // counted, not control flow.
                    var code = Instructions(method, rejectExceptionRegions: false);
                    // Pairs each instruction with its index so the static-constructor check can
                    // inspect the instruction before the store.
                    var access = code
                        .Select((instruction, index) => (instruction, index))
                        .Where(x => Equals(x.instruction.operand, clones))
                        .ToArray();
                    if (access.Length == 0) continue;
                    if (legitimateMethods.Contains(method))
                    {
                        // Start loads the field twice (TryGetValue and Remove), while Clone and
                        // Stop load it once; any store or extra access fails.
                        Require(access.Length == (method == start ? 2 : 1) &&
                            access.All(x => x.instruction.opcode == OpCodes.Ldsfld),
                            "Additional clone tracking operations were found.");
                        continue;
                    }
                    // The only other permitted user is the override type's own exception-free
                    // static constructor whose single access stores a newly built
                    // Dictionary<Attack, Attack> from its parameterless constructor. For example,
                    // newobj followed by stsfld CloneSources passes, but a second store or any
                    // load fails.
                    bool initializesCloneSources = method is ConstructorInfo constructor &&
                        constructor.Name == ".cctor" && constructor.IsStatic && constructor.DeclaringType == overrideType &&
                        constructor.GetMethodBody().ExceptionHandlingClauses.Count == 0 &&
                        access.Length == 1 && access[0].instruction.opcode == OpCodes.Stsfld && access[0].index > 0 &&
                        code[access[0].index - 1].opcode == OpCodes.Newobj &&
                        code[access[0].index - 1].operand is ConstructorInfo c &&
                        c.DeclaringType == clones.FieldType && c.GetParameters().Length == 0;
                    Require(initializesCloneSources, "Unreviewed user or initialization of CloneSources.");
                }
            }

            // The order must match _callbacks. Start is found by name because its parameters are
            // not fixed here; it must be the only instance overload and must return bool.
            var targets = new[]
            {
                Method(typeof(Attack), "Clone", typeof(Attack)),
                UniqueTarget("Start"),
                Method(typeof(Attack), "Stop", typeof(void))
            };
            return new HunterLegacyTrackingContract(clones, targets, new[] { clone, start, stop });
        }

        /// <summary>
        /// For each target, requires exactly one registration of the matching callback under Owner
        /// in the expected slot, no other registration of it in any slot, and no patches on the
        /// callback itself. reason is empty only when true is returned.
        /// </summary>
        internal bool IsActive(out string reason)
        {
            for (int i = 0; i < _callbacks.Length; i++)
            {
                var callback = _callbacks[i];
                var patches = Harmony.GetPatchInfo(_targets[i]);
                // Index 1 is Start, whose callback is registered as a prefix; the others are
                // postfixes.
                var registrations = i == 1 ? patches?.Prefixes : patches?.Postfixes;
                int count = registrations?.Count(p => p.PatchMethod == callback && p.owner == Owner) ?? 0;
                // The second count spans all four patch kinds, so the callback also registered
                // under another owner or as a transpiler or finalizer fails.
                if (count != 1 || patches == null || AllPatches(patches).Count(p => p.PatchMethod == callback) != 1)
                {
                    reason = "Hunter's " + callback.DeclaringType?.Name + "." + callback.Name +
                        " hook is missing, duplicated or registered with an unexpected owner/kind.";
                    return false;
                }
                // GetPatchInfo returns null for an unpatched callback, which passes this check.
                var callbackPatches = Harmony.GetPatchInfo(callback);
                if (callbackPatches != null && AllPatches(callbackPatches).Any())
                {
                    reason = "Hunter's " + callback.DeclaringType?.Name + "." + callback.Name + " callback is itself patched.";
                    return false;
                }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Flattens the four patch kinds so that counts see every registration regardless of kind.
        /// </summary>
        private static IEnumerable<Patch> AllPatches(Patches patches)
            => patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers);

        /// <summary>
        /// Depth-first and starting with the type itself, so the outer type's own methods are
        /// scanned too.
        /// </summary>
        private static IEnumerable<Type> NestedTypes(Type type)
        {
            yield return type;
            foreach (var nested in type.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
                foreach (var item in NestedTypes(nested)) yield return item;
        }

        /// <summary>
        /// Requires an exact field type match; a derived or differently parameterized type fails.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type fieldType)
        {
            var field = type.GetField(name, Declared);
            Require(field != null && field.FieldType == fieldType, type.FullName + "." + name + " changed type or is missing.");
            return field;
        }

        /// <summary>
        /// Matches exact parameter types, and ContainsGenericParameters rejects open generic
        /// methods.
        /// </summary>
        private static MethodInfo Method(Type type, string name, Type returns, params Type[] parameters)
        {
            var method = type.GetMethod(name, Declared, null, parameters, null);
            Require(method != null && method.ReturnType == returns && !method.ContainsGenericParameters,
                type.FullName + "." + name + " changed signature or is missing.");
            return method;
        }

        /// <summary>
        /// names lists the expected parameter names in order, since a rename would break Harmony's
        /// argument binding.
        /// </summary>
        private static MethodInfo Callback(Type owner, string nested, string name, Type[] parameters, params string[] names)
        {
            var type = owner.GetNestedType(nested, BindingFlags.NonPublic) ?? throw Unsupported(nested + " is missing.");
            var method = Method(type, name, typeof(void), parameters);
            Require(method.IsStatic && method.IsPrivate && method.GetParameters().Select(p => p.Name).SequenceEqual(names),
                nested + "." + name + " binding changed.");
            return method;
        }

        private static MethodInfo UniqueTarget(string name)
        {
            var matches = typeof(Attack).GetMethods(Declared).Where(m => m.Name == name && !m.IsStatic).ToArray();
            Require(matches.Length == 1 && matches[0].ReturnType == typeof(bool), "Attack." + name + " is ambiguous or changed.");
            return matches[0];
        }

        /// <summary>
        /// Copies Harmony's original IL with nop instructions removed. Labels on a dropped nop move
        /// to the next kept instruction, so branch targets still resolve.
        /// </summary>
        private static List<CodeInstruction> Instructions(MethodBase method, bool rejectExceptionRegions = true)
        {
            var body = method.GetMethodBody();
            Require(body != null && (!rejectExceptionRegions || body.ExceptionHandlingClauses.Count == 0),
                "Unsupported exception region/body in " + method.Name + ".");
            var result = new List<CodeInstruction>();
            var trailing = new List<Label>();
            foreach (var original in PatchProcessor.GetOriginalInstructions(method))
            {
                // Harmony may append a transport nop after a terminal return. That padding is
                // legally unreachable, unlike an actual source instruction or a bare branch
                // to the end of the method.
                var instruction = new CodeInstruction(original);
                // Labels accumulate across consecutive nops before they are attached.
                trailing.AddRange(instruction.labels);
                if (instruction.opcode == OpCodes.Nop) continue;
                instruction.labels = new List<Label>(trailing);
                trailing.Clear();
                result.Add(instruction);
            }
            // Leftover labels mean a branch targeted a final nop with nothing after it to carry
            // the label.
            Require(trailing.Count == 0, "Branch to trailing no-op is unsupported.");
            return result;
        }

        /// <summary>
        /// Builds a token string from the first count instructions. Short forms lose .s, argument
        /// and local opcodes become a prefix plus an index, branches become their target's index,
        /// and members become tokens from members. For example, ldarg.0 and ldarg.s 0 both become
        /// "ldarg 0".
        /// </summary>
        private static string Normalize(List<CodeInstruction> code, int count, Dictionary<MemberInfo, string> members)
        {
            // Maps each raw local index to its order of first appearance, so a rebuild with
            // renumbered locals still compares equal; arguments keep their real position.
            var locals = new Dictionary<int, int>();
            var branches = new Dictionary<Label, int>();
            // Labels are collected over the whole list, not just the first count instructions, so
            // Start's branches to index 64 resolve.
            for (int i = 0; i < code.Count; i++)
                foreach (var label in code[i].labels)
                    branches[label] = i;
            var output = new List<string>();
            for (int i = 0; i < count; i++)
            {
                var instruction = code[i];
                string operation = instruction.opcode.Name;
                // Short-form opcode spelling is irrelevant to the contract. Compare semantic
                // operation forms while retaining ordinary branch/member/operand validation.
                if (operation.EndsWith(".s", StringComparison.Ordinal)) operation = operation.Substring(0, operation.Length - 2);
                object operand = instruction.operand;
                foreach (var prefix in new[] { "ldarg", "ldloc", "stloc", "ldloca" })
                {
                    if (!operation.StartsWith(prefix + ".", StringComparison.Ordinal)) continue;
                    // Macro forms such as stloc.3 carry the index in the opcode name; parsing it
                    // makes them equal to stloc 3.
                    operand = int.Parse(operation.Substring(prefix.Length + 1));
                    operation = prefix;
                    break;
                }
                if (operation == "ldarg" || operation == "ldloc" || operation == "stloc" || operation == "ldloca")
                {
                    // Harmony supplies the index as a local variable object, a ParameterInfo or an
                    // integer.
                    int normalized = operand is LocalVariableInfo local ? local.LocalIndex :
                        operand is ParameterInfo parameter ? parameter.Position : Convert.ToInt32(operand);
                    if (operation != "ldarg")
                    {
                        if (!locals.TryGetValue(normalized, out var order)) locals[normalized] = order = locals.Count;
                        normalized = order;
                    }
                    output.Add(operation + " " + normalized);
                }
                else if (operation == "ldc.i4" && (Convert.ToInt32(operand) == 0 || Convert.ToInt32(operand) == 1))
                    output.Add("ldc.i4." + Convert.ToInt32(operand));
                else if (operand is Label label)
                {
                    Require(branches.TryGetValue(label, out int target), "Unresolved branch target.");
                    output.Add(operation + " " + target);
                }
                else if (operand is MemberInfo member)
                {
                    Require(members.TryGetValue(member, out string normalized), "Unexpected member in tracking contract.");
                    output.Add(operation + " " + normalized);
                }
                else
                {
                    // Any other operand, such as a string or an integer constant other than 0 or
                    // 1, is rejected.
                    Require(operand == null, "Unexpected operand in tracking contract.");
                    output.Add(operation);
                }
            }
            return string.Join(";", output);
        }

        private static void Require(bool condition, string reason)
        {
            if (!condition) throw Unsupported(reason);
        }

        /// <summary>
        /// Every failure shares this exception type and message prefix, so one catch of
        /// NotSupportedException covers every check.
        /// </summary>
        private static NotSupportedException Unsupported(string reason)
            => new NotSupportedException("Hunter clone tracking contract: " + reason);
    }
}
