/*
 * Boots the plugin and world once through the World fixture, then checks what the plugin
 * registered: twenty glass items, hammer panes with their cost, station and snap points, free
 * cutter pieces, legacy shape prefabs kept off the hammer, and picture prefabs. Tests that change
 * config entries restore them in finally blocks, because every test in the class reads the same
 * world.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using UnityEngine;
using Xunit;

namespace ChurchGlass.Tests
{
    /// <summary>
    /// The host's start-up in this process, once: the plugin loaded as the loader does it, with a
    /// config file that already holds one changed entry, then the world.
    /// </summary>
    public sealed class World
    {
        public World()
        {
            // The config path is set and the file written before Start, so the plugin's config
            // binds to this file and reads PaneHealth as 30 instead of its default.
            Paths.ConfigPath = Path.Combine(Play.Dir(), "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "zap.churchglass.cfg"), "[1 - Building]\nPaneHealth = 30\n");
            Host.Program.Start();
            GameHost.StartWorld();
            EngineLoop.RunFrames(2);
        }
    }

    /// <summary>StartTests and VisualTests share the engine stand-in's static state, so they do not run in parallel.</summary>
    [CollectionDefinition("Engine")]
    public class EngineCollection
    {
    }

    [Collection("Engine")]
    public class StartTests : IClassFixture<World>
    {
        static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
        /// <summary>
        /// Recipes with no item are skipped, and Single throws if an item has no melt recipe or
        /// more than one.
        /// </summary>
        static Recipe MeltOf(string item) => ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == item);
        /// <summary>
        /// Keeps the requirement order, so a compared string such as "Crystal:1,Tin:1,Resin:3" also
        /// checks the order.
        /// </summary>
        static string Cost(Piece.Requirement[] reqs) =>
            string.Join(",", reqs.Select(r => r.m_resItem.name + ":" + r.m_amount));

        [Fact]
        public void PluginRegistersItemsPiecesAndPictures()
        {
            var glass = ObjectDB.instance.m_items.Where(i => i.name.StartsWith("sg_glass_")).ToList();
            Assert.Equal(20, glass.Count);

            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            foreach (var c in Palette.All)
            {
                var pane = Prefab("sg_pane_" + c.Key);
                Assert.Equal(c.ItemPrefab + ":4", Cost(pane.GetComponent<Piece>().m_resources));
                Assert.Equal("piece_stonecutter", pane.GetComponent<Piece>().m_craftingStation.name);
                // Passing true counts snap points on inactive children too.
                Assert.Equal(8, pane.GetComponentsInChildren<Transform>(true).Count(t => t.CompareTag("snappoint")));
                Assert.Contains(pane, hammer);
            }
            foreach (var t in new[] { CutTool.Straight, CutTool.Compass, CutTool.Template })
                Assert.Empty(Prefab(Pieces.CutterPrefabName(t)).GetComponent<Piece>().m_resources);

            var legacy = Shapes.All.SelectMany(k => Shapes.Sizes.Select(s => Prefab(Shapes.PrefabName(k, s)))).ToList();
            // Null lookups are left out, so this counts how many of the name and size combinations
            // have a registered prefab.
            Assert.Equal(45, legacy.Count(p => p != null));
            Assert.DoesNotContain(legacy, hammer.Contains);
            Assert.All(PictureSpec.All, s => Assert.NotNull(Prefab(s.Prefab)));
        }

        [Fact]
        public void ConfigIsReadAndReappliedWhileRunning()
        {
            var pane = Prefab("sg_pane_cobalt");
            // 30 comes from the file written in World, which proves the existing entry was read.
            Assert.Equal(30f, pane.GetComponent<WearNTear>().m_health);
            Cfg.StationPanes.Value = "piece_workbench";
            try
            {
                Assert.Equal("piece_workbench", pane.GetComponent<Piece>().m_craftingStation.name);
                // The change is also saved back to the config file on disk.
                Assert.Contains("StationPanes = piece_workbench", File.ReadAllText(ChurchGlassPlugin.Instance.Config.ConfigFilePath));
            }
            finally { Cfg.StationPanes.Value = "piece_stonecutter"; }
        }

        [Fact]
        public void MeltRecipesFollowTheDyeAndSkipUnknownItems()
        {
            var amber = Palette.All.First(c => c.Key == "amber");
            var entry = Cfg.Dyes[amber.Id];
            var before = entry.Value;
            entry.Value = "Nothing:3,Resin:3";
            // "Nothing" names no known item and is dropped, so only Resin:3 follows the fixed
            // Crystal and Tin cost.
            try { Assert.Equal("Crystal:1,Tin:1,Resin:3", Cost(MeltOf(amber.ItemPrefab).m_resources)); }
            finally { entry.Value = before; }
        }

        [Fact]
        public void IconsArePaintedInTheGlassColour()
        {
            var icon = ObjectDB.instance.GetItemPrefab("sg_glass_ruby").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            var px = icon.texture.GetPixels().Where(p => p.a > 0.5f).ToList();
            Assert.NotEmpty(px);
            // Only pixels with alpha above 0.5 count, and their average red must be more than
            // twice their average blue.
            Assert.True(px.Average(p => p.r) > 2 * px.Average(p => p.b));
            Assert.NotNull(Prefab("sg_pane_ruby").GetComponent<Piece>().m_icon);
        }
    }
}
