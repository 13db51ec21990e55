// Stand-in for the game itself (no counterpart in the game's code): starts the engine side, builds the
// world, runs the script's input line by line and prints what the player sees.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class GameHost
{
    // Script commands by their first word; other stand-ins add theirs.
    public static readonly Dictionary<string, Action<string[], TextWriter>> Commands = new Dictionary<string, Action<string[], TextWriter>>
    {
        ["frames"] = (args, output) => Frames(Int(args[0])),
        ["hold"] = (args, output) => SetKeys(args, true),
        ["release"] = (args, output) => SetKeys(args, false),
        ["press"] = (args, output) => Press(args[0].Split('+').Select(Key).ToArray()),
        ["button"] = (args, output) => Press(ZInput.TryGetKey(args[0], out KeyCode key) ? new[] { key } : throw new ArgumentException("no button " + args[0])),
        ["wheel"] = (args, output) => Wheel(Float(args[0])),
        ["aim"] = (args, output) => Aim(Point(args, 0)),
        ["move"] = (args, output) => Move(Point(args, 0)),
        ["select"] = Select,
        ["spawn"] = (args, output) => Spawn(args),
        ["give"] = (args, output) => Give(args[0], Int(args[1])),
        ["take"] = (args, output) => Player.m_localPlayer.GetInventory().RemoveItem(Item(args[0]).m_shared.m_name, Int(args[1])),
        ["chest"] = (args, output) => Chest(args),
        ["drop"] = (args, output) => ItemDrop.DropItem(Item(args[0]), Int(args[1]), Point(args, 2), Quaternion.identity),
        ["type"] = (args, output) => Type(string.Join(" ", args)),
        ["popup"] = (args, output) => Answer(args[0] == "yes"),
        ["debug"] = (args, output) => Player.m_debugMode = args[0] == "on",
        ["worldkey"] = (args, output) => ZoneSystem.instance.SetGlobalKey(Enum.Parse<GlobalKeys>(args[0], true)),
        ["show"] = Show,
    };

    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_released = new HashSet<KeyCode>();
    private static int s_releaseFrame = -1;
    private static TextWriter s_output;
    private static Vector3 s_aim;

    private GameHost()
    {
    }

    // The engine side that exists before the plug-ins load: layers and the game's words.
    public static GameHost Start()
    {
        EngineLoop.DefineLayer(0, "Default");
        EngineLoop.DefineLayer(9, "character");
        EngineLoop.DefineLayer(10, "piece");
        EngineLoop.DefineLayer(11, "piece_nonsolid");
        EngineLoop.DefineLayer(12, "terrain");
        EngineLoop.DefineLayer(13, "Default_small");
        EngineLoop.DefineLayer(14, "item");
        new Localization();
        return new GameHost();
    }

    // Builds the world, runs its first frame, then the script.
    public void Run(TextReader script, TextWriter output)
    {
        s_output = output;
        BuildWorld();
        EngineLoop.Frame();
        for (string line = script.ReadLine(); line != null; line = script.ReadLine())
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            output.WriteLine("> " + line);
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!Commands.TryGetValue(words[0], out Action<string[], TextWriter> command))
            {
                output.WriteLine("unknown command: " + words[0]);
                continue;
            }
            try
            {
                command(words.Skip(1).ToArray(), output);
            }
            catch (Exception exception)
            {
                output.WriteLine("error: " + exception.GetType().Name + ": " + exception.Message);
            }
        }
        output.Flush();
    }

    internal static void Print(string line) => (s_output ?? System.Console.Out).WriteLine(line);

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.Frame();
        }
    }

    private static void SetKeys(string[] names, bool held)
    {
        foreach (KeyCode key in names.Select(Key))
        {
            if (held)
            {
                s_held.Add(key);
            }
            else
            {
                s_held.Remove(key);
            }
            EngineLoop.SetKey(key, held);
        }
    }

    // Down for one frame; keys also held by `hold` stay held. A key let go by the last press with no
    // frame since gets that frame first, so it is seen going up before it goes down again.
    private static void Press(KeyCode[] keys)
    {
        if (s_releaseFrame == Time.frameCount && keys.Any(s_released.Contains))
        {
            EngineLoop.Frame();
        }
        foreach (KeyCode key in keys)
        {
            EngineLoop.SetKey(key, true);
        }
        EngineLoop.Frame();
        s_released.Clear();
        s_released.UnionWith(keys.Where(key => !s_held.Contains(key)));
        s_releaseFrame = Time.frameCount;
        foreach (KeyCode key in s_released)
        {
            EngineLoop.SetKey(key, false);
        }
    }

    private static void Wheel(float delta)
    {
        EngineLoop.SetScroll(delta);
        EngineLoop.Frame();
    }

    // The camera looks from the player's eye at the aimed point.
    private static void Aim(Vector3 point)
    {
        s_aim = point;
        Transform camera = GameCamera.instance.transform;
        camera.position = Player.m_localPlayer.m_eye.position;
        if (point != camera.position)
        {
            camera.rotation = Quaternion.LookRotation(point - camera.position);
        }
    }

    private static void Move(Vector3 position)
    {
        Player.m_localPlayer.transform.position = position;
        Aim(s_aim);
    }

    private static void Select(string[] args, TextWriter output)
    {
        Piece piece = Prefab(args[0]).GetComponent<Piece>();
        if (piece == null || !Player.m_localPlayer.SetSelectedPiece(piece))
        {
            output.WriteLine("select: " + args[0] + " is not offered by the tool");
        }
    }

    // A built piece at the pose, with ZDO ints given as key=value.
    private static GameObject Spawn(string[] args)
    {
        bool hasYaw = args.Length > 4 && !args[4].Contains('=');
        GameObject built = UnityEngine.Object.Instantiate(Prefab(args[0]), Point(args, 1), Quaternion.Euler(0f, hasYaw ? Float(args[4]) : 0f, 0f));
        ZDO zdo = built.GetComponent<ZNetView>().GetZDO();
        foreach (string pair in args.Skip(hasYaw ? 5 : 4))
        {
            string[] parts = pair.Split('=');
            zdo.Set(parts[0], Int(parts[1]));
        }
        return built;
    }

    private static void Give(string item, int amount)
    {
        ItemDrop.ItemData stack = Item(item).Clone();
        stack.m_stack = amount;
        if (!Player.m_localPlayer.GetInventory().AddItem(stack))
        {
            Print("give: the inventory is full");
        }
    }

    private static void Chest(string[] args)
    {
        Inventory inventory = Spawn(new[] { "piece_chest_wood", args[0], args[1], args[2] }).GetComponent<Container>().GetInventory();
        for (int i = 3; i + 1 < args.Length; i += 2)
        {
            ItemDrop.ItemData stack = Item(args[i]).Clone();
            stack.m_stack = Int(args[i + 1]);
            inventory.AddItem(stack);
        }
    }

    // Types into the open text box, else into the open text entry popup, and confirms.
    private static void Type(string text)
    {
        if (TextInput.IsVisible())
        {
            TextInput.instance.Type(text);
        }
        else if (UnifiedPopup.Top is TextEntryPopup entry)
        {
            if (entry.m_validate != null && !entry.m_validate(text))
            {
                Print("popup: not accepted");
                return;
            }
            entry.m_ok(text);
        }
        else
        {
            Print("type: no text box is open");
        }
    }

    private static void Answer(bool yes)
    {
        switch (UnifiedPopup.Top)
        {
            case YesNoPopup question:
                (yes ? question.m_yes : question.m_no)?.Invoke();
                break;
            case TextEntryPopup entry when !yes:
                entry.m_cancel?.Invoke();
                break;
            default:
                Print("popup: none to answer");
                break;
        }
    }

    private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name) ?? throw new ArgumentException("no prefab " + name);

    private static ItemDrop.ItemData Item(string name)
    {
        ItemDrop item = Prefab(name).GetComponent<ItemDrop>();
        return item != null ? item.m_itemData : throw new ArgumentException(name + " is not an item");
    }

    private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

    private static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);

    private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static Vector3 Point(string[] args, int first) => new Vector3(Float(args[first]), Float(args[first + 1]), Float(args[first + 2]));
}
