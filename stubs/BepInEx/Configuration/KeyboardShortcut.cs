// Stand-in for BepInEx's KeyboardShortcut: a main key with modifier keys, read from text such as
// "LeftControl + P".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        private KeyboardShortcut(KeyCode mainKey, KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return _modifiers ?? Array.Empty<KeyCode>(); }
        }

        /// <summary>The main key is the last key that is no Ctrl, Shift or Alt key; text that isn't keys gives no shortcut.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = new List<KeyCode>();
            foreach (string part in str.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Enum.TryParse(part, true, out KeyCode key))
                {
                    return new KeyboardShortcut();
                }
                keys.Add(key);
            }
            if (keys.Count == 0)
            {
                return new KeyboardShortcut();
            }
            int main = keys.FindLastIndex(key => !IsModifier(key));
            if (main < 0)
            {
                main = keys.Count - 1;
            }
            return new KeyboardShortcut(keys[main], keys.Where((key, index) => index != main).ToArray());
        }

        private static bool IsModifier(KeyCode key)
        {
            return key == KeyCode.LeftControl || key == KeyCode.RightControl || key == KeyCode.LeftShift
                || key == KeyCode.RightShift || key == KeyCode.LeftAlt || key == KeyCode.RightAlt;
        }
    }
}
