using System.IO;
using BepInEx;
using BepInEx.Logging;
using ChurchGlass.Dev;
using ChurchGlass.Gameplay;
using ChurchGlass.UI;
using HarmonyLib;
using Jotunn.Utils;

namespace ChurchGlass
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ChurchGlassPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.churchglass";
        public const string PluginName = "ChurchGlass";
        public const string PluginVersion = "1.0.0";

        private Harmony _harmony = null!;

        public static ChurchGlassPlugin Instance { get; private set; } = null!;
        public static string PluginDir { get; private set; } = null!;
        public static ManualLogSource Log { get; private set; } = null!;

        /// <summary>Path of a file in the plugin's Assets folder.</summary>
        public static string AssetPath(string fileName)
        {
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Asset paths are built relative to this folder.
            PluginDir = Path.GetDirectoryName(Info.Location);
            // Config has to be bound first, as item and piece setup read its values.
            Cfg.Bind(Config);
            Lang.Register();
            Items.Init();
            // Only subscribes here; the pieces are built once the vanilla prefabs are available.
            Pieces.Init();
            _harmony = new Harmony(PluginGuid);
            // Patches every Harmony class in this assembly, including the world-start hook in
            // Pieces.
            _harmony.PatchAll(typeof(ChurchGlassPlugin).Assembly);
            SunGlass.Ensure();
            PaletteHud.Ensure();
            SelfTest.TryStart(gameObject);
        }

        private void Update()
        {
            Selection.Update();
        }

        private void OnDestroy()
        {
            // Null-conditional, as Awake may fail before the Harmony instance is created.
            _harmony?.UnpatchSelf();
        }
    }
}
