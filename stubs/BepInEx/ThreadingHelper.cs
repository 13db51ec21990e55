// Stand-in for BepInEx's ThreadingHelper: actions queued to run on the main loop's next Update.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper _instance;
        private readonly List<Action> _queue = new List<Action>();

        public static ThreadingHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    var holder = new GameObject("BepInEx_ThreadingHelper");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<ThreadingHelper>();
                }
                return _instance;
            }
        }

        public void StartSyncInvoke(Action action)
        {
            lock (_queue)
            {
                _queue.Add(action);
            }
        }

        private void Update()
        {
            Action[] actions;
            lock (_queue)
            {
                actions = _queue.ToArray();
                _queue.Clear();
            }
            foreach (Action action in actions)
            {
                // No exception is caught here, so a throwing action stops the rest, while BepInEx
                // catches and logs each one.
                action();
            }
        }
    }
}
