// The host's part, played here by one short program: it loads FATE Aiming as BepInEx would,
// builds a small scene of the game, then runs frames and feeds input from commands, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using Cleverous.VaultInventory;
using GarreRel.FateAiming;
using PartGhost.FateControls;
using Tableflip;
using UnityEngine;
using UnityEngine.InputSystem;
using ZombieGhost.ModMenu;
using ZombieGhost.Rebind;
using Object = UnityEngine.Object;

namespace Example;

public static class Program
{
    public static void Main(string[] args)
    {
        using var game = new Game(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
        var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null && game.Run(line)) { }
    }
}

public sealed class Game : IDisposable
{
    public readonly AimingPlugin Plugin;
    readonly CameraTurnPlugin turn;
    bool quit;

    public Player Player { get; private set; }
    public InputBroker Broker { get; private set; }
    public CursorManager Cursors { get; private set; }
    public MiniMapIconUI CameraIcon { get; private set; }
    public Character Enemy { get; private set; }
    public InteractableSceneObject Usable { get; private set; }

    public Game(string configFolder)
    {
        Engine.Reset();
        InputBlocker.AnyBlockingUiMenuIsOpen = InventoryUI.IsDraggingItem = false;
        RebindApi.IsInputBlocked = ModMenuApi.IsInputBlocked = false;
        Screen.SetResolution(1920, 1080, true);
        Paths.ConfigPath = configFolder;
        BuildScene();
        // BepInEx keeps one object that holds every plug-in; the other plug-ins load first.
        var bepinex = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(bepinex);
        foreach (var type in typeof(CameraTurnPlugin).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
            bepinex.AddComponent(type);
        turn = bepinex.GetComponent<CameraTurnPlugin>();
        Plugin = bepinex.AddComponent<AimingPlugin>();
    }

    // The player at the origin, the camera behind and above it looking down at it, and in front
    // of it a usable object 1 unit out and an enemy 2.5 units out.
    void BuildScene()
    {
        Player = Add<Player>("Player", Vector3.zero);
        var camera = new GameObject("Main Camera");
        camera.transform.position = new Vector3(0f, 8f, -6f);
        camera.transform.rotation = Quaternion.AngleAxis(53.13f, new Vector3(1f, 0f, 0f));
        camera.AddComponent<Camera>();
        camera.AddComponent<ProdigyCamera>();
        Broker = Add<InputBroker>("InputBroker", Vector3.zero);
        Cursors = Add<CursorManager>("CursorManager", Vector3.zero);
        Cursors.VirtualCursor = new GameObject("VirtualCursor").AddComponent<RectTransform>();
        Cursors.UpdateCursorState(CursorManager.CursorState.Normal);
        CameraIcon = Add<MiniMapIconUI>("MiniMap.CameraIcon", Vector3.zero);
        CameraIcon.isCamera = true;
        Add<MiniMapIconUI>("MiniMap.PlayerIcon", Vector3.zero);
        Enemy = Add<Character>("Enemy", new Vector3(0f, 0f, 2.5f));
        Usable = Add<InteractableSceneObject>("Chest", new Vector3(0f, 0f, 1f));
    }

    static T Add<T>(string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    public ModMenuApi.Module Menu => ModMenuApi.Modules.Last();

    public float TurnYaw => (float)typeof(CameraTurnPlugin).GetField("yaw", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(turn);

    // The reticle centre, bottom-left origin, from this frame's GUI draws: they lie symmetric
    // about it, rotated or not.
    public Vector2? Reticle => GUI.draws.Count == 0 ? null : new Vector2(
        GUI.draws.Average(d => d.Rect.center.x), Screen.height - GUI.draws.Average(d => d.Rect.center.y));

    public string State() =>
        $"state: cursor={(Cursor.visible ? "shown" : "hidden")}/{Cursor.lockState} " +
        $"virtual={(Cursors.VirtualCursor.gameObject.activeSelf ? "on" : "off")} yaw={TurnYaw:0.0} " +
        $"reticle={Reticle?.ToString() ?? "none"} location={Broker.GetMouseLocation()} dest={Player.MoveDestination} " +
        $"attacks={Player.Attacks} uses={Usable.Uses} icon={CameraIcon.transform.eulerAngles.y:0.0}";

    // Runs one command; false after quit.
    public bool Run(string line)
    {
        var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        try
        {
            switch (words[0], words.Length)
            {
                case ("press", 2): InputSystem.Press(words[1]); break;
                case ("release", 2): InputSystem.Release(words[1]); break;
                case ("move", 3): InputSystem.Move(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)); break;
                case ("frame", 1 or 2):
                    for (int i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--) Engine.Frame();
                    Console.WriteLine(State());
                    break;
                case ("focus", 2): Engine.Focus(On(words[1])); break;
                case ("gamepad", 2): InputSystem.ConnectGamepad(On(words[1])); break;
                case ("menu", 2):
                    InputBlocker.AnyBlockingUiMenuIsOpen = On(words[1]);
                    if (On(words[1])) Cursors.SetCursorVisible(true);
                    break;
                case ("scene", 1): Engine.LoadScene(BuildScene); break;
                case ("rebind", 3): RebindApi.Rebind(words[1], words[2]); break;
                case ("capture", 2): RebindApi.IsInputBlocked = On(words[1]); break;
                case ("modmenu", 2): ModMenuApi.IsInputBlocked = On(words[1]); break;
                case ("set", 3): Menu.Set(words[1], words[2]); break;
                case ("preview", 1): Console.WriteLine(Preview()); break;
                case ("quit", 1): Quit(); return false;
                default: throw new FormatException("no such command");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.WriteLine($"skipped '{line.Trim()}': {ex.Message}");
        }
        return true;
    }

    static bool On(string word) => word == "on" || (word == "off" ? false : throw new FormatException("on or off"));

    // The preview's size, and its pixel at the centre and 10 px right of it (the right arm at the
    // default size).
    string Preview()
    {
        var texture = Menu.Preview("reticle.preview");
        var pixels = texture.GetPixels32();
        int centre = texture.height / 2 * texture.width + texture.width / 2;
        return $"preview: {texture.width}x{texture.height} centre={pixels[centre]} arm={pixels[centre + 10]}";
    }

    public void Quit()
    {
        if (quit) return;
        quit = true;
        Engine.Quit();
    }

    public void Dispose()
    {
        Quit();
        Engine.Reset();
    }
}
