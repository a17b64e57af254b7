using System;
using System.Collections.Generic;

namespace ChurchGlass.Core {
    // One cast colour. R,G,B are the tint of the finished glass in sRGB.
    // Dye lists the ingredients this colour adds on top of the base recipe.
    public sealed class GlassColor {
        /// <summary>
        /// Id must equal the colour's index in Palette.All, since Get and Next index the array
        /// directly.
        /// </summary>
        public readonly int Id;
        public readonly string Key;
        public readonly string En, De, EnItem, DeItem;
        public readonly double R, G, B;
        public readonly string Dye;

        public GlassColor(int id, string key, string en, string de, string enItem, string deItem,
                          double r, double g, double b, string dye) {
            Id = id; Key = key; En = en; De = de; EnItem = enItem; DeItem = deItem;
            R = r; G = g; B = b; Dye = dye;
        }

        /// <summary>
        /// Prefab names derive from Key, so renaming a key renames the item prefab.
        /// </summary>
        public string ItemPrefab { get { return "sg_glass_" + Key; } }

        // The tint in linear space.
        public double LinR { get { return Palette.ToLinear(R); } }
        public double LinG { get { return Palette.ToLinear(G); } }
        public double LinB { get { return Palette.ToLinear(B); } }
    }

    public static class Palette {
        // Ingredients every glass colour shares, its dye comes on top.
        public const string BaseRecipe = "Crystal:1,Tin:1";
        /// <summary>
        /// Number of items one melt produces; not used in this file.
        /// </summary>
        public const int MeltYield = 20;

        // The reference palette in sRGB, with the dye each colour needs.
        public static readonly GlassColor[] All = new GlassColor[] {
            new GlassColor(0,  "clear",     "Clear",       "Klar",         "Clear glass",   "Klarglas",      0.93, 0.95, 0.96, ""),
            new GlassColor(1,  "milk",      "Milk white",  "Milchweiß",    "Milk glass",    "Milchglas",     0.86, 0.85, 0.80, "BoneFragments:2"),
            new GlassColor(2,  "smoke",     "Smoke grey",  "Rauchgrau",    "Smoke glass",   "Rauchglas",     0.52, 0.53, 0.55, "Coal:1,BoneFragments:1"),
            new GlassColor(3,  "black",     "Black",       "Schwarz",      "Black glass",   "Schwarzglas",   0.11, 0.11, 0.12, "Coal:3"),
            new GlassColor(4,  "ruby",      "Ruby red",    "Rubinrot",     "Ruby glass",    "Rubinglas",     0.80, 0.07, 0.09, "Raspberry:5"),
            new GlassColor(5,  "blood",     "Blood red",   "Blutrot",      "Blood glass",   "Blutglas",      0.48, 0.03, 0.05, "Bloodbag:2"),
            new GlassColor(6,  "rose",      "Rose",        "Rosa",         "Rose glass",    "Rosenglas",     0.95, 0.56, 0.64, "Raspberry:3,BoneFragments:1"),
            new GlassColor(7,  "orange",    "Orange",      "Orange",       "Orange glass",  "Orangeglas",    0.96, 0.44, 0.07, "Raspberry:3,Dandelion:3"),
            new GlassColor(8,  "amber",     "Amber",       "Bernstein",    "Amber glass",   "Bernsteinglas", 0.86, 0.55, 0.10, "Resin:4"),
            new GlassColor(9,  "gold",      "Gold",        "Goldgelb",     "Gold glass",    "Goldglas",      0.98, 0.82, 0.16, "Dandelion:5"),
            new GlassColor(10, "peach",     "Peach",       "Pfirsich",     "Peach glass",   "Pfirsichglas",  0.96, 0.76, 0.60, "Honey:2,BoneFragments:1"),
            new GlassColor(11, "brown",     "Brown",       "Braun",        "Brown glass",   "Braunglas",     0.46, 0.28, 0.12, "Resin:2,Coal:1"),
            new GlassColor(12, "emerald",   "Emerald",     "Smaragd",      "Emerald glass", "Smaragdglas",   0.10, 0.64, 0.30, "Guck:2"),
            new GlassColor(13, "leaf",      "Leaf green",  "Laubgrün",     "Leaf glass",    "Laubglas",      0.44, 0.72, 0.12, "Blueberries:3,Dandelion:3"),
            new GlassColor(14, "turquoise", "Turquoise",   "Türkis",       "Turquoise glass","Türkisglas",   0.08, 0.64, 0.66, "Blueberries:3,Guck:1"),
            new GlassColor(15, "sky",       "Sky blue",    "Himmelblau",   "Sky glass",     "Himmelsglas",   0.46, 0.70, 0.95, "Blueberries:3,BoneFragments:1"),
            new GlassColor(16, "cobalt",    "Cobalt blue", "Kobaltblau",   "Cobalt glass",  "Kobaltglas",    0.08, 0.22, 0.86, "Blueberries:5"),
            new GlassColor(17, "night",     "Night blue",  "Nachtblau",    "Night glass",   "Nachtglas",     0.10, 0.13, 0.50, "Blueberries:4,Coal:1"),
            new GlassColor(18, "violet",    "Violet",      "Violett",      "Violet glass",  "Violettglas",   0.46, 0.18, 0.76, "Thistle:4"),
            new GlassColor(19, "purple",    "Purple",      "Purpur",       "Purple glass",  "Purpurglas",    0.58, 0.07, 0.42, "Raspberry:3,Blueberries:3"),
        };

        /// <summary>
        /// Out-of-range ids fall back to the first colour instead of throwing, so a bad stored id
        /// shows as clear glass.
        /// </summary>
        public static GlassColor Get(int id) { return id >= 0 && id < All.Length ? All[id] : All[0]; }

        /// <summary>
        /// Wraps in both directions over the palette, e.g. id 0 step -1 gives 19 with twenty
        /// colours.
        /// </summary>
        public static int Next(int id, int step) {
            int n = All.Length;
            return ((id + step) % n + n) % n;
        }

        // sRGB to linear, values at or below 0.04045 lie on the linear segment.
        public static double ToLinear(double c) { return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }

        // Nearest palette colour, with the channels weighted 2:4:3.
        public static GlassColor Nearest(double r, double g, double b) {
            GlassColor best = All[0];
            double bs = double.MaxValue;
            foreach (GlassColor c in All) {
                double dr = c.R - r, dg = c.G - g, db = c.B - b;
                double s = 2 * dr * dr + 4 * dg * dg + 3 * db * db;
                if (s < bs) { bs = s; best = c; }
            }
            return best;
        }

        // Merge "a:2,b:1" style recipes, amounts of repeated ingredients add up.
        public static List<ValueTuple<string, int>> Merge(params string[] recipes) {
            var list = new List<ValueTuple<string, int>>();
            foreach (string r in recipes) {
                // Null or blank recipes, such as the empty dye of clear glass, contribute nothing.
                if (string.IsNullOrWhiteSpace(r)) continue;
                string[] parts = r.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts) {
                    string[] kv = part.Split(':');
                    int amount;
                    if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out amount) || amount < 1) continue;
                    string item = kv[0].Trim();
                    // Item names are matched case-sensitively after trimming.
                    int index = list.FindIndex(x => x.Item1 == item);
                    if (index >= 0) {
                        list[index] = new ValueTuple<string, int>(item, list[index].Item2 + amount);
                    } else {
                        list.Add(new ValueTuple<string, int>(item, amount));
                    }
                }
            }
            return list;
        }
    }
}
