/*
 * Declares the plugin's BepInEx config entries and binds them all in one Bind call. Bind has to
 * run before any entry's Value is read, because until then every field is null and both
 * dictionaries are empty. Building, dye and picture entries (sections 1 to 3) share one admin-only
 * attribute. Dye and picture recipe entries are generated, one per palette colour and one per
 * picture spec, into the two dictionaries. Client entries for light, camera, help and keys carry
 * no such attribute.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ChurchGlass.Core;
using UnityEngine;

namespace ChurchGlass
{
    public static class Cfg
    {
        // 1 - Building
        public static ConfigEntry<string> StationGlass;
        /// <summary>
        /// Prefab names of the stations needed for panes and for pictures; both default to the
        /// stonecutter, and an empty value is the documented way to require none.
        /// </summary>
        public static ConfigEntry<string> StationPanes;
        public static ConfigEntry<string> StationPictures;
        /// <summary>The base every melt takes ("Crystal:1,Tin:1").</summary>
        public static ConfigEntry<string> MeltBase;
        /// <summary>
        /// Pieces of glass per melt, held to 1..100 by its range in Bind; Items still clamps it
        /// with Math.Max(1, ...) when it builds or reapplies recipes.
        /// </summary>
        public static ConfigEntry<int> MeltYield;
        /// <summary>
        /// Health of panes and of picture windows, held in Bind to 1..1000 and 10..5000
        /// respectively.
        /// </summary>
        public static ConfigEntry<float> PaneHealth;
        public static ConfigEntry<float> PictureHealth;

        /// <summary>One dye per colour, keyed by colour id; the melt takes the base plus one of these.</summary>
        public static readonly Dictionary<int, ConfigEntry<string>> Dyes = new Dictionary<int, ConfigEntry<string>>();
        /// <summary>One recipe per picture window, keyed by its spec key.</summary>
        public static readonly Dictionary<string, ConfigEntry<string>> PictureRecipes =
            new Dictionary<string, ConfigEntry<string>>();

        // 4 - Client
        public static ConfigEntry<bool> SunLight;
        public static ConfigEntry<bool> ShowHelp;
        public static ConfigEntry<bool> CameraThroughGlass;
        public static ConfigEntry<float> LightStrength;
        public static ConfigEntry<float> GlowStrength;
        /// <summary>
        /// Cap on windows lighting at once, 0..24; at three lights each, the maximum of 24 windows
        /// means up to 72 lights.
        /// </summary>
        public static ConfigEntry<int> LitWindows;
        /// <summary>
        /// Key bindings read as Unity KeyCodes; KeySize and KeyScope share the default H, and their
        /// descriptions tie one to the pane being placed and the other to the glass cutter.
        /// </summary>
        public static ConfigEntry<KeyCode> KeySize;
        public static ConfigEntry<KeyCode> KeyTilt;
        public static ConfigEntry<KeyCode> KeyRecolor;
        public static ConfigEntry<KeyCode> KeyScope;

        /// <summary>
        /// One attribute object shared by every entry in sections 1 to 3, marking them admin-only
        /// for the configuration manager; it is created first in Bind, before any entry receives
        /// it.
        /// </summary>
        private static ConfigurationManagerAttributes _admin;

        public static void Bind(ConfigFile c)
        {
            _admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Station values are prefab names; Items trims the glass station value and turns null
            // into an empty string before using it.
            StationGlass = c.Bind("1 - Building", "StationGlass", "forge",
                new ConfigDescription("Crafting station where coloured glass is melted (prefab name, empty for none).",
                    null, _admin));
            StationPanes = c.Bind("1 - Building", "StationPanes", "piece_stonecutter",
                new ConfigDescription(
                    "Crafting station that has to be near to set and cut glass panes (prefab name, empty for none).", null, _admin));
            StationPictures = c.Bind("1 - Building", "StationPictures", "piece_stonecutter",
                new ConfigDescription(
                    "Crafting station that has to be near to build the picture windows (prefab name, empty for none).", null, _admin));
            // The default comes from Palette.BaseRecipe, in the same "Item:amount,Item:amount"
            // form that Items.MeltRecipe passes to Palette.Merge together with one dye.
            MeltBase = c.Bind("1 - Building", "MeltBase", Palette.BaseRecipe,
                new ConfigDescription("What every melt of coloured glass takes besides its dye, \"Item:amount,Item:amount\".",
                    null, _admin));
            // AcceptableValueRange makes BepInEx clamp values outside 1..100, so a value of 0 in
            // the file loads as 1.
            MeltYield = c.Bind("1 - Building", "MeltYield", Palette.MeltYield,
                new ConfigDescription(
                    "Pieces of glass one melt yields. A 1 m pane takes 4, a 2 m pane 16, a 50 cm or 25 cm pane 1.",
                    new AcceptableValueRange<int>(1, 100), _admin));
            PaneHealth = c.Bind("1 - Building", "PaneHealth", 20f,
                new ConfigDescription("Health of a glass pane or cut piece (the vanilla crystal wall has 10).",
                    new AcceptableValueRange<float>(1f, 1000f), _admin));
            PictureHealth = c.Bind("1 - Building", "PictureHealth", 300f,
                new ConfigDescription("Health of a picture window in its stone frame.",
                    new AcceptableValueRange<float>(10f, 5000f), _admin));

            // One Dye_<Key> entry per palette colour, defaulting to that colour's own dye; the
            // dictionary is keyed by Id, so two colours with the same Id would leave only the
            // later entry in Dyes.
            foreach (GlassColor color in Palette.All)
            {
                Dyes[color.Id] = c.Bind("2 - Dyes", "Dye_" + color.Key, color.Dye,
                    new ConfigDescription("Dye of one melt of " + color.EnItem.ToLowerInvariant() +
                        ", added to MeltBase (empty for none).", null, _admin));
            }

            // One Recipe_<Key> entry per picture spec, defaulting to its DefaultRecipe; assignment
            // by key means a repeated spec key keeps only the last bound entry.
            foreach (PictureSpec spec in PictureSpec.All)
            {
                PictureRecipes[spec.Key] = c.Bind("3 - Pictures", "Recipe_" + spec.Key, spec.DefaultRecipe,
                    new ConfigDescription("Build cost of the picture window \"" + spec.En + "\", \"Item:amount,Item:amount\".",
                        null, _admin));
            }

            // From here on the entries are client settings without the admin attribute; booleans
            // and key codes use the overload with a plain description and no range.
            SunLight = c.Bind("4 - Client", "SunLight", true,
                "The sun and moon shine coloured light through windows onto floors and walls.");
            LightStrength = c.Bind("4 - Client", "LightStrength", 1f,
                new ConfigDescription("Brightness of the coloured light that falls through windows.",
                    new AcceptableValueRange<float>(0f, 3f)));
            GlowStrength = c.Bind("4 - Client", "GlowStrength", 1f,
                new ConfigDescription("How brightly glass glows when daylight is behind it.",
                    new AcceptableValueRange<float>(0f, 3f)));
            LitWindows = c.Bind("4 - Client", "LitWindows", 8,
                new ConfigDescription(
                    "At most this many windows near you cast coloured light at the same time (three lights each).",
                    new AcceptableValueRange<int>(0, 24)));
            CameraThroughGlass = c.Bind("4 - Client", "CameraThroughGlass", true,
                "The camera looks through glass instead of jumping in front of every pane between it and you.");
            ShowHelp = c.Bind("4 - Client", "ShowHelp", true,
                "Show the size, tilt, cutter settings and keys while glass or a glass cutter is selected in the hammer.");
            KeySize = c.Bind("4 - Client", "KeySize", KeyCode.H,
                "Next size of the pane being placed (with Shift: previous).");
            KeyTilt = c.Bind("4 - Client", "KeyTilt", KeyCode.J,
                "Tilt the pane: upright, 26°, 45°, flat (with Shift: back).");
            KeyRecolor = c.Bind("4 - Client", "KeyRecolor", KeyCode.K,
                "Recolour the pane or piece you look at with the glass selected in the hammer (swaps the glass in your inventory).");
            KeyScope = c.Bind("4 - Client", "KeyScope", KeyCode.H,
                "With a glass cutter: cut the whole window or only the pane you look at.");
        }
    }
}
