using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BetterHammer.Core
{
    /// <summary>
    /// Applies the patches one mod feature at a time, and watches them afterwards, so the mod always
    /// loads and only ever loses a feature when something we use no longer exists, instead of every
    /// game update making it totally unloadable.
    ///
    /// An error that shows something is missing from the game is blamed on the first of the mod's
    /// own patch classes on its stack, or, when the mod's code ran but none of its frames belong to
    /// a patch, on the patches of the method that threw.
    /// </summary>
    internal static class SafePatcher
    {
        private const string DebugSection = "Debug";
        private const string DisabledFeaturesKey = "DisabledFeatures";

        private static Harmony _harmony;
        private static ManualLogSource _log;

        private static readonly Assembly OurAssembly = typeof(SafePatcher).Assembly;
        /// <summary>
        /// Looked up by name because Guard is private. Every guard is a finalizer pointing at this
        /// one method, so comparing against it tells guards from real patches.
        /// </summary>
        private static readonly MethodInfo GuardMethod = AccessTools.Method(typeof(SafePatcher), "Guard");
        /// <summary>
        /// Holds every patch class, with null as the feature of a core patch. FindOwners relies on
        /// that null to tell core patches from feature patches.
        /// </summary>
        private static readonly Dictionary<Type, string> Owners = new Dictionary<Type, string>();
        private static readonly Dictionary<string, List<Type>> Features = new Dictionary<string, List<Type>>();
        private static readonly HashSet<string> Off = new HashSet<string>();
        /// <summary>
        /// Resolved callees, shared by every feature, so a helper reached from several patch
        /// classes is read only once. Only reads that succeeded are stored.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<MethodBase>> Callees = new Dictionary<MethodBase, List<MethodBase>>();

        /// <summary>
        /// Keyed by OpCode.Value. For two-byte opcodes that value is the 0xFE-prefixed number read
        /// as a negative short, and MemberTokens builds its keys the same way.
        /// </summary>
        private static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes)
            .GetFields(BindingFlags.Static | BindingFlags.Public)
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(code => code.Value);

        /// <summary>
        /// False if the patches couldn't be applied at all, and the mod is off.
        /// </summary>
        public static bool ModEnabled { get; private set; }

        /// <summary>
        /// An unknown feature name counts as off, and so does every feature once the mod is off.
        /// </summary>
        public static bool IsOn(string feature) =>
            ModEnabled && Features.ContainsKey(feature) && !Off.Contains(feature);

        /// <summary>
        /// Applies every patch defined by the mod, one feature at a time.
        ///
        /// A feature is what a patch or class is marked with: unmarked patches are the ones that make
        /// the mod work at all, and if one of those can't be patched the whole mod turns itself off.
        /// </summary>
        /// <returns>True if the mod enabled itself, false if it had to turn itself off.</returns>
        public static bool PatchAll(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;

            var core = new List<Type>();

            foreach (Type type in AccessTools.GetTypesFromAssembly(OurAssembly))
            {
                // Only types with their own HarmonyPatch attribute count as patch classes. Nested
                // types are tied to their class through Outermost.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;

                string feature = type.GetCustomAttribute<FeatureAttribute>()?.Name;
                Owners[type] = feature;

                if (feature == null) core.Add(type);
                else
                {
                    if (Features.TryGetValue(feature, out List<Type> types))
                        types.Add(type);
                    else
                        Features[feature] = new List<Type> { type };
                }
            }

            var disabled = ReadDisabledFeatures(config);

            // Core patches go first, and ModEnabled stays false until all of them applied. A
            // failure here therefore unpatches at once instead of through the deferred path in
            // TurnModOff.
            foreach (Type type in core)
            {
                if (!TryPatch(type, out string reason))
                {
                    TurnModOff($"{type.Name} couldn't be patched ({reason})");
                    return false;
                }
            }

            ModEnabled = true;

            foreach (var feature in Features)
            {
                if (disabled.Contains(feature.Key))
                {
                    Off.Add(feature.Key);
                    _log.LogInfo($"Feature \"{feature.Key}\" is off: turned off in the config.");
                    continue;
                }

                foreach (Type type in feature.Value)
                {
                    if (TryPatch(type, out string reason)) continue;

                    Off.Add(feature.Key);
                    // Takes back the types of this feature that were already patched, so a feature
                    // is never left half applied.
                    Unpatch(feature.Value);
                    _log.LogError($"Feature \"{feature.Key}\" is off: {type.Name} couldn't be patched ({reason}). " +
                        "The game may have changed; the rest of the mod still works.");
                    break;
                }
            }

            // Guards go on last, so they land only on methods that still carry a patch after the
            // failures above.
            AddGuards();

            return true;
        }

        private static HashSet<string> ReadDisabledFeatures(ConfigFile config)
        {
            var result = new HashSet<string>();
            if (Features.Count == 0) return result;

            var known = string.Join(", ", Features.Keys);
            var names = config.Bind(DebugSection, DisabledFeaturesKey, "",
                $"For testing: features to turn off, separated by commas. Leave empty to play normally. " +
                $"Features: {known}.").Value;

            foreach (var raw in names.Split(','))
            {
                var name = raw.Trim();
                if (name.Length == 0) continue;

                // Names match case-insensitively, but the stored key keeps its own spelling,
                // because Off and IsOn compare it exactly.
                var feature = Features.Keys.FirstOrDefault(key =>
                    string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
                if (feature != null) result.Add(feature);
                else _log.LogWarning($"DisabledFeatures: there is no feature called \"{name}\". Features: {known}.");
            }

            return result;
        }

        /// <summary>
        /// Patches one type, and tells whether it should have been able to.
        ///
        /// Two reasons to say that it shouldn't have been able to: patching it throws, which the error
        /// says, or the code that the patch may run refers to something the game no longer has, in
        /// which case the patch is taken away again.
        /// </summary>
        private static bool TryPatch(Type type, out string reason)
        {
            try
            {
                List<MethodInfo> patches = _harmony.CreateClassProcessor(type).Patch();
                // Only a type that actually patched something is checked for missing members.
                reason = patches != null && patches.Count > 0 ? FindMissingMember(type) : null;

                if (reason != null)
                {
                    Unpatch(new List<Type> { type });
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                reason = Describe(exception);
                return false;
            }
        }

        /// <summary>
        /// Says what a patch's code may run that the game no longer has, without running anything.
        /// </summary>
        private static string FindMissingMember(Type type)
        {
            var pending = new Stack<MethodBase>();
            // Nested types count as part of the patch class, so methods declared inside them are
            // checked too.
            foreach (Type part in AccessTools.GetTypesFromAssembly(OurAssembly)
                .Where(t => Outermost(t) == type))
            {
                foreach (MethodBase method in part.GetMethods(AccessTools.allDeclared)) pending.Push(method);
                foreach (MethodBase method in part.GetConstructors(AccessTools.allDeclared)) pending.Push(method);
            }

            var seen = new HashSet<MethodBase>();
            while (pending.Count > 0)
            {
                MethodBase method = pending.Pop();
                // The seen set stops cycles, such as two methods that call each other.
                if (!seen.Add(method)) continue;

                if (!Callees.TryGetValue(method, out List<MethodBase> callees))
                {
                    callees = ReadCallees(method, out string problem);
                    if (problem != null) return $"{method.DeclaringType?.Name}.{method.Name} uses something the game no longer has ({problem})";
                    Callees[method] = callees;
                }

                foreach (MethodBase callee in callees) pending.Push(callee);
            }

            return null;
        }

        /// <summary>
        /// The mod's own methods and type initializers that a method refers to, found by resolving
        /// the tokens in its body; a token that can't be resolved gives the reason instead.
        /// </summary>
        private static List<MethodBase> ReadCallees(MethodBase method, out string reason)
        {
            reason = null;
            var callees = new List<MethodBase>();
            // Abstract methods and methods without a body give no callees.
            byte[] il = method.IsAbstract ? null : method.GetMethodBody()?.GetILAsByteArray();
            if (il == null) return callees;

            // The generic arguments are passed so that tokens referring to the type's or the
            // method's own type parameters can resolve.
            Type[] typeContext = method.DeclaringType is { IsGenericType: true } t ? t.GetGenericArguments() : null;
            Type[] methodContext = method.IsGenericMethod ? method.GetGenericArguments() : null;

            try
            {
                foreach (int token in MemberTokens(il))
                {
                    MemberInfo member = method.Module.ResolveMember(token, typeContext, methodContext);

                    if (member is MethodBase called && called.DeclaringType?.Assembly == OurAssembly)
                        callees.Add(called is MethodInfo generic && called.IsGenericMethod
                            ? generic.GetGenericMethodDefinition() : called);

                    // Using a type or one of its members can run its static constructor, so that
                    // constructor is followed too.
                    Type owner = member as Type ?? member.DeclaringType;
                    if (owner?.Assembly == OurAssembly && owner.TypeInitializer != null)
                        callees.Add(owner.TypeInitializer);
                }
            }
            catch (Exception exception)
            {
                reason = Describe(exception);
                return null;
            }

            return callees;
        }

        /// <summary>
        /// The member tokens a method refers to, whatever instruction they are in.
        /// </summary>
        private static IEnumerable<int> MemberTokens(byte[] il)
        {
            var position = 0;
            while (position < il.Length)
            {
                short value = il[position++];
                // A 0xFE byte starts a two-byte opcode, and the next byte completes it.
                if (value == 0xFE) value = (short)(0xFE00 | il[position++]);
                OpCode code = OpCodesByValue[value];

                switch (code.OperandType)
                {
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        // Only these operand kinds hold member tokens. String and signature tokens
                        // are stepped over, since ResolveMember doesn't resolve them.
                        yield return BitConverter.ToInt32(il, position);
                        position += 4;
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        position += 1;
                        break;
                    case OperandType.InlineVar:
                        position += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        position += 8;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch holds a 4-byte count followed by that many 4-byte targets. With
                        // 3 targets the operand is 4 + 3 * 4 = 16 bytes.
                        position += 4 + BitConverter.ToInt32(il, position) * 4;
                        break;
                    case OperandType.InlineNone:
                        break;
                    default:
                        // The remaining kinds, such as InlineI, InlineBrTarget, InlineString and
                        // ShortInlineR, are 4 bytes long.
                        position += 4;
                        break;
                }
            }
        }

        /// <summary>
        /// Takes away the patches of the given types, and the guard of every method that has no other
        /// patch of ours left.
        /// </summary>
        private static void Unpatch(List<Type> types)
        {
            // Copied first, because unpatching changes the set being iterated.
            foreach (MethodBase original in _harmony.GetPatchedMethods().ToList())
            {
                foreach (MethodInfo patch in OurPatches(original).ToList())
                {
                    if (types.Contains(Outermost(patch.DeclaringType))) _harmony.Unpatch(original, patch);
                }

                // A method left with only its guard loses the guard as well. All is also true for
                // a method with no patches of ours at all.
                if (OurPatches(original).All(patch => patch == GuardMethod)) _harmony.Unpatch(original, GuardMethod);
            }
        }

        /// <summary>
        /// The patches we applied ourselves, on the method that they patch.
        /// </summary>
        private static IEnumerable<MethodInfo> OurPatches(MethodBase original)
        {
            HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
            return info == null
                ? Array.Empty<MethodInfo>()
                : info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Where(patch => patch.owner == _harmony.Id).Select(patch => patch.PatchMethod);
        }

        /// <summary>
        /// Puts a guard on every patched method, last: it catches the errors that the game's methods
        /// throw themselves once something we patch broke, and says which feature is to blame.
        /// </summary>
        private static void AddGuards()
        {
            foreach (MethodBase original in _harmony.GetPatchedMethods().ToList())
            {
                try
                {
                    // A finalizer sees the exceptions thrown by the original and by every prefix
                    // and postfix on it.
                    _harmony.Patch(original, finalizer: new HarmonyMethod(GuardMethod));
                }
                catch (Exception exception)
                {
                    _log.LogWarning($"Couldn't guard {original.DeclaringType?.Name}.{original.Name} " +
                        $"({Describe(exception)}); a game update that breaks it will show up as errors instead.");
                }
            }
        }

        /// <summary>
        /// Runs after every patched method: if the method threw because something is missing from the
        /// game, turns off the features to blame (or the whole mod, if a core patch is to blame) and
        /// swallows the error.
        /// </summary>
        private static Exception Guard(Exception __exception, MethodBase __originalMethod)
        {
            // Once the mod is off, errors pass through unchanged.
            if (!ModEnabled) return __exception;

            Exception cause = Innermost(__exception);
            // Only errors that show something missing from the game are handled;
            // MissingMethodException and MissingFieldException derive from MissingMemberException.
            // Any other error is rethrown.
            if (!(cause is MissingMemberException) && !(cause is TypeLoadException)) return __exception;

            HashSet<string> blamed = FindOwners(__exception, __originalMethod, out bool core);

            if (core)
            {
                TurnModOff(Describe(__exception));
                return null;
            }

            // An error that can't be blamed on any feature is rethrown rather than hidden.
            if (blamed.Count == 0) return __exception;

            foreach (string feature in blamed)
            {
                // Add returns false for a feature that is already off, which keeps it from being
                // logged and unpatched twice.
                if (!Off.Add(feature)) continue;

                _log.LogError($"Feature \"{feature}\" is off: {Describe(__exception)}. " +
                    "The game may have changed; the rest of the mod still works.");

                var types = Features[feature];
                // Unpatching is queued onto the main thread instead of done here, inside the
                // finalizer of a method that is still running.
                ThreadingHelper.Instance.StartSyncInvoke(() => Unpatch(types));
            }

            // Returning null swallows the exception, so the call ends as if the method had
            // returned normally.
            return null;
        }

        /// <summary>
        /// Who is to blame for an error thrown by a patched method: the first patch class of the mod
        /// on the error's stack, or, if the mod's code ran but none of its frames belong to a patch,
        /// the patches on the method that threw.
        /// </summary>
        private static HashSet<string> FindOwners(Exception exception, MethodBase original, out bool core)
        {
            var blamed = new HashSet<string>();
            core = false;
            var sawOurCode = false;

            // Frames run from the throw site outward, so the first patch class found is the one
            // nearest the error.
            foreach (StackFrame frame in new StackTrace(exception).GetFrames() ?? Array.Empty<StackFrame>())
            {
                Type type = Outermost(frame.GetMethod()?.DeclaringType);
                if (type == null || type.Assembly != OurAssembly) continue;

                sawOurCode = true;
                // A helper type of ours records that our code ran but doesn't stop the search, so
                // the patch class that called it is still found.
                if (!Owners.TryGetValue(type, out string feature)) continue;

                core = feature == null;
                if (!core) blamed.Add(feature);
                return blamed;
            }

            // With none of our frames on the stack, the error is the game's own and nothing is
            // blamed.
            if (!sawOurCode) return blamed;

            foreach (MethodInfo patch in OurPatches(original))
            {
                if (patch == GuardMethod) continue;
                if (!Owners.TryGetValue(Outermost(patch.DeclaringType), out string feature)) continue;

                if (feature == null)
                    core = true;
                else
                    blamed.Add(feature);
            }

            return blamed;
        }

        private static void TurnModOff(string reason)
        {
            var wasOn = ModEnabled;
            ModEnabled = false;

            _log.LogError($"The mod is off: {reason}. The game may have changed; wait for an update of this mod.");

            // When called from Guard a patched method is still running, so the unpatch is
            // deferred. During PatchAll nothing patched is running yet, so it unpatches at once.
            if (wasOn) ThreadingHelper.Instance.StartSyncInvoke(() => _harmony.UnpatchAll(_harmony.Id));
            else _harmony.UnpatchAll(_harmony.Id);
        }

        private static Type Outermost(Type type)
        {
            while (type?.DeclaringType != null) type = type.DeclaringType;
            return type;
        }

        private static Exception Innermost(Exception exception)
        {
            while (exception?.InnerException != null) exception = exception.InnerException;
            return exception;
        }

        private static string Describe(Exception exception)
        {
            exception = Innermost(exception);
            // Keeps only the first line of the innermost message, giving one line such as
            // "TypeLoadException: <first line>".
            var message = exception.Message.Split('\n')[0].Trim();
            return $"{exception.GetType().Name}: {message}";
        }
    }
}
