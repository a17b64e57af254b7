/*
 * BepInEx entry point: on Awake it records its instance, logger and folder, binds the config,
 * registers language strings, items and pieces, and applies every Harmony patch in its assembly.
 * It then ensures the sun glass, HUD and cut preview objects and may start a self-test. Each frame
 * it forwards to Selection.Update, and on destroy it removes its patches.
 */
using BepInEx;
using BepInEx.Logging;
using ChurchGlass.Dev;
using ChurchGlass.Gameplay;
using ChurchGlass.UI;
using ChurchGlass.Visual;
using HarmonyLib;
using Jotunn.Utils;
using System.IO;

namespace ChurchGlass
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ChurchGlassPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.churchglass";
        public const string PluginName = "ChurchGlass";
        public const string PluginVersion = "1.1.0";

        public static ChurchGlassPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }
        private Harmony _harmony;

        /// <summary>
        /// Before Awake sets PluginDir, this yields a relative path such as Assets/fileName.
        /// </summary>
        public static string AssetPath(string fileName) => Path.Combine(PluginDir ?? "", "Assets", fileName);

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            // Must precede Pieces.Init, which subscribes to SettingChanged on the bound entries.
            Cfg.Bind(Config);
            Lang.Register();
            Items.Init();
            Pieces.Init();
            _harmony = new Harmony(PluginGuid);
            // Scanning the whole assembly also picks up nested patch classes, such as the
            // world-start hook inside Pieces.
            _harmony.PatchAll(typeof(ChurchGlassPlugin).Assembly);
            SunGlass.Ensure();
            GlassHud.Ensure();
            CutPreview.Ensure();
            SelfTest.TryStart(gameObject);
        }

        private void Update()
        {
            Selection.Update();
        }

        private void OnDestroy()
        {
            // Removes only patches under this plugin's GUID, and skips the call if Awake failed
            // before the Harmony instance was created.
            _harmony?.UnpatchAll(PluginGuid);
        }
    }
}
