// The start of the mod: does the plugin loader's and the game's part (with the stand-ins under
// stubs/) and plays a script of player actions; see the README.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using ChurchGlass.UI;
using Jotunn.Managers;
using UnityEngine;

namespace ChurchGlass.Host
{
    using Console = System.Console;

    /// <summary>
    /// Host entry point. Main first calls Start, then either lets the self test run the frames or
    /// builds the world and plays the script line by line through Play, whose "show" command prints
    /// the state through Show.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The exit code is Application.exitCode after a self test. After a script it is always 0,
        /// because Play prints its complaints instead of failing; only an exception that Play does
        /// not catch ends the run early.
        /// </summary>
        public static int Main(string[] args)
        {
            Start();
            // Start has already added the plugin and run one frame, so any SelfTest component that
            // exists by now decides the mode.
            if (UnityEngine.Object.FindObjectsOfType<ChurchGlass.Dev.SelfTest>().Length > 0)
            {
                // The self test enters the world from the start menu itself and quits when done;
                // when it does not start (no -savedir folder), the script is played as usual.
                while (!Application.quitRequested) EngineLoop.RunFrame();
                return Application.exitCode;
            }
            GameHost.StartWorld();
            // Two frames run before the first script line, so everything created with the world
            // has had its first frames.
            EngineLoop.RunFrames(2);
            // The first argument is a script path unless it is "-savedir". For example, "host
            // run.txt" reads run.txt, while "host -savedir dir" or no argument reads the script
            // from standard input.
            var script = args.Length > 0 && args[0] != "-savedir" ? File.ReadAllText(args[0]) : Console.In.ReadToEnd();
            // Only '\n' splits lines; a trailing '\r' from CRLF text is removed by the Trim in
            // Play.
            foreach (var line in script.Split('\n')) Play(line);
            return 0;
        }

        /// <summary>
        /// The loader's part: opens the plugin dll beside this program (Assets next to it) and adds
        /// its plugin class to a kept object; then the game's start menu, whose prefabs raise
        /// Jotunn's vanilla-prefabs event.
        /// </summary>
        public static void Start()
        {
            // Invariant culture makes number parsing and the "0.###" output use '.' whatever the
            // machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var dll = Path.Combine(AppContext.BaseDirectory, "ChurchGlass.dll");
            // First throws when no type both derives from BaseUnityPlugin and carries BepInPlugin,
            // so a missing plugin stops the host here.
            var type = Assembly.LoadFrom(dll).GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // The plugin instance is created by AddComponent on a manager object that survives
            // scene loads.
            manager.AddComponent(type);
            // The start menu is built before the vanilla-prefabs event is raised, so the prefabs
            // exist when handlers of that event look them up.
            GameHost.StartMenu();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            EngineLoop.RunFrame();
        }

        /// <summary>Plays one script line; see the README for the commands.</summary>
        public static void Play(string raw)
        {
            // Text after '#' is a comment. Trim also drops '\r', so blank and comment-only lines
            // do nothing.
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) return;
            // Runs of spaces count as one separator.
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The second word splits on '+'. For "key E+Shift+Ctrl", mods is [E, Shift, Ctrl]:
            // mods[0] is the key or amount, and Has checks only the rest, ignoring case.
            var mods = w.Length > 1 ? w[1].Split('+') : new string[0];
            bool Has(string m) => mods.Skip(1).Contains(m, StringComparer.OrdinalIgnoreCase);
            // A missing word throws IndexOutOfRangeException and a malformed number throws
            // FormatException; neither is caught, so a bad line ends the whole run.
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "select":
                    Console.WriteLine(GameHost.Select(w[1]) ? "selected " + w[1] : "not available: " + w[1]);
                    break;
                case "look":
                    GameHost.Look(new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6)));
                    break;
                case "key":
                    // The key name is parsed ignoring case, so "key e+shift" works as well.
                    GameHost.Key((KeyCode)Enum.Parse(typeof(KeyCode), mods[0], true), Has("Shift"), Has("Ctrl"), Has("Alt"));
                    break;
                case "wheel":
                    GameHost.Wheel(int.Parse(mods[0], CultureInfo.InvariantCulture), Has("Ctrl"), Has("Alt"));
                    break;
                case "hold":
                    // Only the exact word "on" switches it on; any other third word switches it
                    // off.
                    GameHost.Hold(w[1], w[2] == "on");
                    break;
                case "place": GameHost.Place(); break;
                case "remove": GameHost.Remove(); break;
                case "copy": GameHost.Copy(); break;
                case "frames":
                    EngineLoop.RunFrames(int.Parse(w[1], CultureInfo.InvariantCulture));
                    break;
                case "give":
                    if (!GameHost.Give(w[1], int.Parse(w[2], CultureInfo.InvariantCulture))) Console.WriteLine("unknown item: " + w[1]);
                    break;
                case "nocost": GameHost.NoCost(w[1] == "on"); break;
                case "time": GameHost.SetTime(F(1)); break;
                case "lang":
                    if (!GameHost.SetLanguage(w[1])) Console.WriteLine("unknown language: " + w[1]);
                    break;
                case "set":
                    // Underscores in the section word become spaces. For example, "set My_Section
                    // Key a b" looks up section "My Section", key "Key", with the value "a b".
                    var entry = ChurchGlassPlugin.Instance.Config[w[1].Replace('_', ' '), w[2]];
                    var text = string.Join(" ", w.Skip(3));
                    // Enum values are parsed case-sensitively; other types go through
                    // Convert.ChangeType with invariant culture.
                    entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, text)
                        : Convert.ChangeType(text, entry.SettingType, CultureInfo.InvariantCulture);
                    break;
                case "craft":
                    // Craft gives null on success and a reason string on failure.
                    Console.WriteLine(GameHost.Craft(w[1]) is string why ? $"cannot craft {w[1]}: {why}" : "crafted " + w[1]);
                    break;
                case "load":
                    // The colour is stored as the mod stores it, under its ZDO key.
                    var zdo = GameHost.Load(w[1], new Vector3(F(2), F(3), F(4)));
                    if (zdo == null) Console.WriteLine("unknown piece: " + w[1]);
                    else if (w.Length > 5) zdo.Set(Keys.Color, Palette.All.First(c => c.Key == w[5]).Id);
                    // One frame runs after every load, even for an unknown piece.
                    EngineLoop.RunFrame();
                    break;
                case "show": Show(); break;
                default:
                    Console.WriteLine("unknown command: " + w[0]);
                    break;
            }
        }

        static void Show()
        {
            // Show needs a spawned local player; before the player exists, the inventory call
            // below fails.
            var player = Player.m_localPlayer;
            Console.WriteLine("help: " + GlassHud.Shown);
            foreach (var m in MessageHud.instance.TakeNewMessages()) Console.WriteLine("message: " + m);
            foreach (var c in Palette.All)
            {
                // Glass is counted by the item name "$" plus the colour's item prefab; colours
                // with none are not printed.
                int n = player.GetInventory().CountItems("$" + c.ItemPrefab, -1, true);
                if (n > 0) Console.WriteLine($"glass: {c.Key} {n}");
            }
            foreach (var piece in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                // The placement ghost has no ZDO and is not in the world.
                if (piece.GetComponent<ZNetView>()?.IsValid() != true) continue;
                var p = piece.transform.position;
                var pane = piece.GetComponent<GlassPane>();
                // The "(Clone)" suffix is dropped and coordinates are printed to at most three
                // decimals.
                var at = $"{piece.name.Replace("(Clone)", "")} at ({p.x:0.###}, {p.y:0.###}, {p.z:0.###})";
                if (pane == null || pane.Shape == null) Console.WriteLine("piece: " + at);
                else Console.WriteLine($"piece: {at} colour {Palette.Get(pane.ColorId).Key} units {pane.Units} " +
                    $"area {Math.Abs(Poly.SignedArea(pane.Shape)):0.####} points {pane.Shape.Count}");
            }
            var plan = Cutting.Current;
            if (plan != null)
                Console.WriteLine($"cut: {plan.Tool} pieces {plan.Pieces} panes {plan.Cuts.Count} lines {ChurchGlass.Visual.CutPreview.CutSegments}{(plan.Failed ? " failed" : "")}");
            // A window counts as lit when at least one of its lights is present and enabled.
            Console.WriteLine($"lit windows: {SunGlass.Windows.Count(w => w.Lights != null && w.Lights.Any(l => l != null && l.enabled))} of {SunGlass.Windows.Count}");
            if (GameCamera.instance != null) Console.WriteLine($"camera distance: {GameCamera.instance.GetCameraDistance():0.###}");
        }
    }
}
