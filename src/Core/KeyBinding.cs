using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterHammer.Core
{
    /// <summary>
    /// A keyboard shortcut: a main key tied to a modifier held with it, or none. Either side's
    /// ctrl, shift or alt key counts for the modifier. Read with <c>UnityInput.Current</c>.
    /// </summary>
    internal sealed class KeyBinding
    {
        /// <summary>
        /// Every binding made by Bind. Accepts and AnyComboDown scan it to find chords on the same
        /// key. Nothing is ever removed from it.
        /// </summary>
        private static readonly List<KeyBinding> All = new List<KeyBinding>();

        private readonly ConfigEntry<KeyModifier> _modifier;

        private KeyBinding(ConfigEntry<KeyCode> key, ConfigEntry<KeyModifier> modifier)
        {
            KeyEntry = key;
            _modifier = modifier;
        }

        internal ConfigEntry<KeyCode> KeyEntry { get; }
        internal KeyCode Key { get { return KeyEntry.Value; } }
        internal KeyModifier Modifier { get { return _modifier.Value; } }

        internal static KeyBinding Bind(ConfigFile config, string section, string name, KeyCode key, KeyModifier modifier, string description)
        {
            string modifierKey = name + " Modifier";
            // Rewrites the saved values before the Bind calls below read them.
            MoveOldShortcut(config, new ConfigDefinition(section, name), new ConfigDefinition(section, modifierKey));

            var binding = new KeyBinding(
                config.Bind(section, name, key, description),
                config.Bind(section, modifierKey, modifier, "Held with the " + name + " key: Shift, Ctrl or Alt (either side), or None for the key on its own."));
            All.Add(binding);
            return binding;
        }

        internal bool IsDown()
        {
            // A key of None never fires.
            return Key != KeyCode.None && UnityInput.Current.GetKeyDown(Key) && Accepts();
        }

        /// <summary>Whether the key is held right now, its modifier with it - for a hold to act on, like scrolling the paint slider.</summary>
        internal bool IsHeld()
        {
            return Key != KeyCode.None && UnityInput.Current.GetKey(Key) && Accepts();
        }

        /// <summary>
        /// That the modifier is held, and - where no modifier is set - not some other shortcut's chord
        /// with that key, so an unmodified shortcut doesn't fire for every chord that reuses its key.
        /// </summary>
        internal bool Accepts()
        {
            // With no modifier set this is always true.
            if (!ModifierHeld(Modifier))
                return false;

            // Other modifiers held as well don't block it. For example, Ctrl+P still fires while
            // Shift is down.
            if (Modifier != KeyModifier.None)
                return true;

            // For example, with both P and Ctrl+P bound, pressing P while holding Ctrl fires only
            // Ctrl+P.
            foreach (KeyBinding other in All)
            {
                if (!ReferenceEquals(other, this) && other.Modifier != KeyModifier.None && other.Key == Key && ModifierHeld(other.Modifier))
                    return false;
            }
            return true;
        }

        /// <summary>Whether any of the modifier chords was pressed this frame, so its action - not an overlapping un-modified one - can take it.</summary>
        internal static bool AnyComboDown()
        {
            foreach (KeyBinding binding in All)
            {
                // IsDown applies Accepts, so the modifier has to be held as well.
                if (binding.Modifier != KeyModifier.None && binding.IsDown())
                    return true;
            }
            return false;
        }

        /// <summary>The keys the hint line puts before an action, e.g. "Left Ctrl" + "P".</summary>
        internal string[] HintKeys()
        {
            switch (Modifier)
            {
                // The hint always names the left-side key, although either side is accepted.
                case KeyModifier.Shift: return new[] { "Left Shift", KeyName(Key) };
                case KeyModifier.Ctrl: return new[] { "Left Ctrl", KeyName(Key) };
                case KeyModifier.Alt: return new[] { "Left Alt", KeyName(Key) };
                default: return new[] { KeyName(Key) };
            }
        }

        public override string ToString()
        {
            string key = KeyName(Key);
            return Modifier == KeyModifier.None ? key : Modifier + " + " + key;
        }

        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
                // Shown one-based: Mouse0 reads as "Mouse 1".
                case KeyCode.Mouse0: return "Mouse 1";
                case KeyCode.Mouse1: return "Mouse 2";
                case KeyCode.Mouse2: return "Mouse 3";
                default: return key.ToString();
            }
        }

        private static bool ModifierHeld(KeyModifier modifier)
        {
            switch (modifier)
            {
                case KeyModifier.Shift:
                    return UnityInput.Current.GetKey(KeyCode.LeftShift) || UnityInput.Current.GetKey(KeyCode.RightShift);
                case KeyModifier.Ctrl:
                    return UnityInput.Current.GetKey(KeyCode.LeftControl) || UnityInput.Current.GetKey(KeyCode.RightControl);
                case KeyModifier.Alt:
                    return UnityInput.Current.GetKey(KeyCode.LeftAlt) || UnityInput.Current.GetKey(KeyCode.RightAlt);
                default:
                    return true;
            }
        }

        /// <summary>
        /// The shortcut was one setting holding the chord, e.g. "LeftControl + P"; the key moves to its
        /// own setting and the chord's modifier takes the modifier entry - only if no modifier is
        /// saved there yet.
        /// </summary>
        private static void MoveOldShortcut(ConfigFile config, ConfigDefinition keyDefinition, ConfigDefinition modifierDefinition)
        {
            // OrphanedEntries is read by reflection. If it is missing or isn't this dictionary,
            // nothing is moved.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                as Dictionary<ConfigDefinition, string>;
            string saved;
            // Nothing to do if the key isn't saved, or if its saved value already parses as a
            // single KeyCode.
            if (orphaned == null || !orphaned.TryGetValue(keyDefinition, out saved) || Enum.TryParse(saved, out KeyCode _))
                return;

            KeyboardShortcut shortcut = KeyboardShortcut.Deserialize(saved);
            orphaned[keyDefinition] = shortcut.MainKey.ToString();
            KeyModifier modifier = KeyModifier.None;
            // If several modifiers are saved, the last recognised one wins and the rest are
            // dropped.
            foreach (KeyCode held in shortcut.Modifiers)
            {
                switch (held)
                {
                    case KeyCode.LeftShift:
                    case KeyCode.RightShift:
                        modifier = KeyModifier.Shift;
                        break;
                    case KeyCode.LeftControl:
                    case KeyCode.RightControl:
                        modifier = KeyModifier.Ctrl;
                        break;
                    case KeyCode.LeftAlt:
                    case KeyCode.RightAlt:
                        modifier = KeyModifier.Alt;
                        break;
                }
            }
            // A modifier already saved is left as it is.
            if (!orphaned.ContainsKey(modifierDefinition))
                orphaned[modifierDefinition] = modifier.ToString();
        }
    }
}
