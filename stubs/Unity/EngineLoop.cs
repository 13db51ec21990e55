// Stand-in only (no Unity counterpart): drives the engine. Frame() runs one frame; the input feed and the
// layer names are set here by the game stand-in.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Input.Advance();
            MonoBehaviour[] behaviours = Lifecycle.Behaviours.ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
                Run(behaviour, null);
            foreach (MonoBehaviour behaviour in behaviours)
                Run(behaviour, "Update");
            foreach (MonoBehaviour behaviour in behaviours)
                Run(behaviour, "LateUpdate");
            Lifecycle.FlushDestroyed();
        }

        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
                Input.Wanted.Add(key);
            else
                Input.Wanted.Remove(key);
        }

        public static void SetScroll(float delta) => Input.PendingScroll = delta;

        public static void DefineLayer(int index, string name) => LayerMask.Names[index] = name;

        private static void Run(MonoBehaviour behaviour, string method)
        {
            if (behaviour.Destroyed || !behaviour.Awoken || !behaviour.enabled || !behaviour.Owner.activeInHierarchy)
                return;
            if (!behaviour.Started)
            {
                behaviour.Started = true;
                Lifecycle.Call(behaviour, "Start");
            }
            if (method != null)
                Lifecycle.Call(behaviour, method);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// This is fixed at 0.05 seconds in this stub, so Time.time grows by exactly that each
        /// frame; Unity measures each frame's real length.
        /// </summary>
        public static float deltaTime => 0.05f;
    }

    public struct LayerMask
    {
        /// <summary>
        /// All names start null here, so NameToLayer gives -1 even for "Default" until DefineLayer
        /// sets it; Unity names its built-in layers itself.
        /// </summary>
        internal static readonly string[] Names = new string[32];

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Wanted = new HashSet<KeyCode>();
        internal static float PendingScroll;
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Before = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !Before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && Before.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void Advance()
        {
            Before.Clear();
            Before.UnionWith(Held);
            Held.Clear();
            Held.UnionWith(Wanted);
            mouseScrollDelta = new Vector2(0f, PendingScroll);
            PendingScroll = 0f;
        }
    }
}
