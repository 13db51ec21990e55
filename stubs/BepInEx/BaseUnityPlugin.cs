// Stand-in for BepInEx's BaseUnityPlugin: the plug-in's config file, log source and info.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private readonly BepInPlugin _metadata;

        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute this fails with a NullReferenceException, while
            // BepInEx throws an InvalidOperationException.
            _metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, _metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(_metadata.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }

        public PluginInfo Info
        {
            get { return Chainloader.PluginInfos[_metadata.GUID]; }
        }
    }
}
