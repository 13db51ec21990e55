// The host: points BepInEx at a config folder, starts the game stand-in, loads the plug-ins as BepInEx's
// chainloader does, then runs the game's frames from a script (a file, or standard input).
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        var configIndex = Array.IndexOf(args, "--config");
        Paths.ConfigPath = Path.GetFullPath(configIndex >= 0 ? args[configIndex + 1] : "config");
        var script = Array.Find(args, arg => arg != "--config" && (configIndex < 0 || arg != args[configIndex + 1]));

        var game = GameHost.Start();
        var manager = new GameObject("BepInEx_Manager");
        Load(manager, typeof(Jotunn.Main));
        Load(manager, typeof(BetterHammer.BetterHammerPlugin));
        Load(manager, typeof(PaintBrush.PaintBrushPlugin));

        using TextReader input = script != null ? new StreamReader(script) : System.Console.In;
        game.Run(input, System.Console.Out);
    }

    private static void Load(GameObject manager, Type type)
    {
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
        var info = new PluginInfo { Metadata = metadata };
        Chainloader.PluginInfos[metadata.GUID] = info;
        info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
    }
}
