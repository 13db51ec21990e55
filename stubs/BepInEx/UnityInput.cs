// Stand-in for BepInEx's UnityInput: key state read through UnityEngine.Input.
using UnityEngine;

namespace BepInEx
{
    public sealed class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();

        public bool GetKey(KeyCode key)
        {
            return Input.GetKey(key);
        }

        public bool GetKeyDown(KeyCode key)
        {
            return Input.GetKeyDown(key);
        }
    }
}
