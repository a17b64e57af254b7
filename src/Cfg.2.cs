using BepInEx.Configuration;
using UnityEngine;
using ChurchGlass.Core;

namespace ChurchGlass
{
    // Everything that is in the mod's configuration file.
    public static class Cfg
    {
        public static ConfigEntry<string> StationGlass, StationPanes, StationPictures;
        public static ConfigEntry<string> MeltBase;
        public static ConfigEntry<int> MeltYield;
        public static ConfigEntry<float> PaneHealth, PictureHealth;

        public static ConfigEntry<bool> SunLight, ShowPalette, WheelColor;
        public static ConfigEntry<float> LightStrength, GlowStrength;
        public static ConfigEntry<int> LitWindows;
        public static ConfigEntry<KeyCode> KeyColor, KeyTurn, KeyTilt, KeyRecolor;

        public static readonly System.Collections.Generic.Dictionary<int, ConfigEntry<string>> Dyes =
            new System.Collections.Generic.Dictionary<int, ConfigEntry<string>>();
        public static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<string>> PictureRecipes =
            new System.Collections.Generic.Dictionary<string, ConfigEntry<string>>();

        // The fields that change the game are marked admin-only.
        private static ConfigurationManagerAttributes _admin;

        public static void Bind(ConfigFile c)
        {
            // One shared attributes object marks every game-changing entry; only the client
            // section below binds without it, so those settings stay per player.
            _admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            StationGlass = c.Bind("1 - Building", "StationGlass", "forge",
                new ConfigDescription("Crafting station where coloured glass is melted (prefab name, empty for none).",
                    null, _admin));
            StationPanes = c.Bind("1 - Building", "StationPanes", "piece_stonecutter",
                new ConfigDescription("Crafting station that has to be near to set glass panes (prefab name, empty for none).",
                    null, _admin));
            StationPictures = c.Bind("1 - Building", "StationPictures", "piece_stonecutter",
                new ConfigDescription("Crafting station that has to be near to build the picture windows (prefab name, empty for none).",
                    null, _admin));
            // The format is parsed by Palette.Merge together with each colour's dye, so both
            // strings must use the same "Item:amount" list syntax.
            MeltBase = c.Bind("1 - Building", "MeltBase", "Crystal:1,Tin:1",
                new ConfigDescription("What every melt of coloured glass takes besides its dye, \"Item:amount,Item:amount\".",
                    null, _admin));
            // With the default 20, one melt fills five 1 m panes (4 each) or twenty small panes (1
            // each).
            MeltYield = c.Bind("1 - Building", "MeltYield", 20,
                new ConfigDescription("Pieces of glass one melt yields. A 1 m square pane takes 4, a 50 cm or 25 cm pane takes 1.",
                    new AcceptableValueRange<int>(1, 100), _admin));
            PaneHealth = c.Bind("1 - Building", "PaneHealth", 20f,
                new ConfigDescription("Health of a glass pane (the vanilla crystal wall has 10).",
                    new AcceptableValueRange<float>(1f, 1000f), _admin));
            PictureHealth = c.Bind("1 - Building", "PictureHealth", 300f,
                new ConfigDescription("Health of a picture window in its stone frame.",
                    new AcceptableValueRange<float>(10f, 5000f), _admin));
            // One entry per palette colour, keyed by its Id; Items.MeltRecipe falls back to the
            // colour's built-in dye when no entry exists for an Id.
            foreach (GlassColor col in Palette.All)
            {
                Dyes[col.Id] = c.Bind("2 - Dyes", "Dye_" + col.Key, col.Dye,
                    new ConfigDescription("Dye of one melt of " + col.EnItem.ToLowerInvariant() +
                                          ", added to MeltBase (empty for none).", null, _admin));
            }
            // Keyed by PictureSpec.Key, so two specs sharing a key would share one entry and the
            // later default would be lost.
            foreach (PictureSpec p in PictureSpec.All)
            {
                PictureRecipes[p.Key] = c.Bind("3 - Pictures", "Recipe_" + p.Key, p.DefaultRecipe,
                    new ConfigDescription("Build cost of the picture window \"" + p.En + "\", \"Item:amount,Item:amount\".",
                        null, _admin));
            }

            SunLight = c.Bind("4 - Client", "SunLight", true,
                "The sun and moon shine coloured light through windows onto floors and walls.");
            LightStrength = c.Bind("4 - Client", "LightStrength", 1.0f,
                new ConfigDescription("Brightness of the coloured light that falls through windows.",
                    new AcceptableValueRange<float>(0f, 3f)));
            GlowStrength = c.Bind("4 - Client", "GlowStrength", 1.0f,
                new ConfigDescription("How brightly glass glows when daylight is behind it.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Each lit window uses three lights, so the upper bound of 24 allows at most 72
            // coloured lights; 0 turns the light off entirely.
            LitWindows = c.Bind("4 - Client", "LitWindows", 8,
                new ConfigDescription("At most this many windows near you cast coloured light at the same time (three lights each).",
                    new AcceptableValueRange<int>(0, 24)));
            ShowPalette = c.Bind("4 - Client", "ShowPalette", true,
                "Show the colour palette and the keys while a glass pane is selected in the hammer.");
            WheelColor = c.Bind("4 - Client", "WheelColor", true,
                "Left Alt + mouse wheel chooses the glass colour while placing.");
            KeyColor = c.Bind("4 - Client", "KeyColor", KeyCode.N, "Next glass colour (with Shift: previous).");
            KeyTurn = c.Bind("4 - Client", "KeyTurn", KeyCode.H, "Turn the pane a quarter within its own plane (with Shift: back).");
            // The tilt steps cycle through these four angles in order; Shift walks the cycle
            // backwards.
            KeyTilt = c.Bind("4 - Client", "KeyTilt", KeyCode.J, "Tilt the pane: upright, 26°, 45°, flat (with Shift: back).");
            KeyRecolor = c.Bind("4 - Client", "KeyRecolor", KeyCode.K, "Recolour the pane you look at with the chosen colour (swaps the glass in your inventory).");
        }
    }
}
