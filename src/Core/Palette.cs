/*
 * Lists the twenty glass colours. Each GlassColor has its own position, key, English and German
 * panel and item names, sRGB colour and dye recipe. Palette looks colours up by position, falling
 * back to entry 0 for an invalid value, and steps through them cyclically. It also converts sRGB
 * to linear, finds the nearest colour by a weighted squared distance and merges "Item:Count"
 * recipe strings into item/count pairs. GlassColor's linear properties call Palette.ToLinear, so
 * the two types depend on each other.
 */
using System;
using System.Collections.Generic;

namespace ChurchGlass.Core
{
    /// <summary>
    /// Ein Farbton des Glasmenues. Die Id ist die Position in der Palette.
    /// </summary>
    public sealed class GlassColor
    {
        /// <summary>
        /// Equals the entry's position in Palette.All. Get and Next work on positions, so ids and
        /// order must stay in step.
        /// </summary>
        public readonly int Id;
        public readonly string Key;
        public readonly string En, De, EnItem, DeItem;       // Panel / Item
        public readonly double R, G, B;                      // Farbe des Glases, 0..1
        /// <summary>
        /// Uses the "Item:Count,..." form that Merge reads. Clear glass has an empty string, which
        /// Merge skips.
        /// </summary>
        public readonly string Dye;                          // reines Farbstoff-Rezept ("" = uneingefaerbt)

        public GlassColor(int id, string key, string en, string de, string enItem, string deItem,
                          double r, double g, double b, string dye)
        {
            Id = id; Key = key; En = en; De = de; EnItem = enItem; DeItem = deItem;
            R = r; G = g; B = b; Dye = dye;
        }

        /// <summary>
        /// For example, "clear" gives "sg_glass_clear".
        /// </summary>
        public string ItemPrefab => "sg_glass_" + Key;

        public double LinR => Palette.ToLinear(R);
        public double LinG => Palette.ToLinear(G);
        public double LinB => Palette.ToLinear(B);
    }

    public static class Palette
    {
        /// <summary>
        /// Written in the same "Item:Count" form as the dye recipes.
        /// </summary>
        public const string BaseRecipe = "Crystal:1,Tin:1";      // Grundrezept je Farbton
        public const int MeltYield = 20;

        /// <summary>Die Farben. Reihenfolge: Id = Index.</summary>
        public static readonly GlassColor[] All =
        {
            new GlassColor(0, "clear",    "Clear",       "Klar",      "Clear glass",     "Klarglas",      0.93,0.95,0.96, ""),
            new GlassColor(1, "milk",     "Milk white",  "Milchweiß", "Milk glass",      "Milchglas",     0.86,0.85,0.80, "BoneFragments:2"),
            new GlassColor(2, "smoke",    "Smoke grey",  "Rauchgrau", "Smoke glass",     "Rauchglas",     0.52,0.53,0.55, "Coal:1,BoneFragments:1"),
            new GlassColor(3, "black",    "Black",       "Schwarz",   "Black glass",     "Schwarzglas",   0.11,0.11,0.12, "Coal:3"),
            new GlassColor(4, "ruby",     "Ruby red",    "Rubinrot",  "Ruby glass",      "Rubinglas",     0.80,0.07,0.09, "Raspberry:5"),
            new GlassColor(5, "blood",    "Blood red",   "Blutrot",   "Blood glass",     "Blutglas",      0.48,0.03,0.05, "Bloodbag:2"),
            new GlassColor(6, "rose",     "Rose",        "Rosa",      "Rose glass",      "Rosenglas",     0.95,0.56,0.64, "Raspberry:3,BoneFragments:1"),
            new GlassColor(7, "orange",   "Orange",      "Orange",    "Orange glass",    "Orangeglas",    0.96,0.44,0.07, "Raspberry:3,Dandelion:3"),
            new GlassColor(8, "amber",    "Amber",       "Bernstein", "Amber glass",     "Bernsteinglas", 0.86,0.55,0.10, "Resin:4"),
            new GlassColor(9, "gold",     "Gold",        "Goldgelb",  "Gold glass",      "Goldglas",      0.98,0.82,0.16, "Dandelion:5"),
            new GlassColor(10,"peach",    "Peach",       "Pfirsich",  "Peach glass",     "Pfirsichglas",  0.96,0.76,0.60, "Honey:2,BoneFragments:1"),
            new GlassColor(11,"brown",    "Brown",       "Braun",     "Brown glass",     "Braunglas",     0.46,0.28,0.12, "Resin:2,Coal:1"),
            new GlassColor(12,"emerald",  "Emerald",     "Smaragd",   "Emerald glass",   "Smaragdglas",   0.10,0.64,0.30, "Guck:2"),
            new GlassColor(13,"leaf",     "Leaf green",  "Laubgrün",  "Leaf glass",      "Laubglas",      0.44,0.72,0.12, "Blueberries:3,Dandelion:3"),
            new GlassColor(14,"turquoise","Turquoise",   "Türkis",    "Turquoise glass", "Türkisglas",    0.08,0.64,0.66, "Blueberries:3,Guck:1"),
            new GlassColor(15,"sky",      "Sky blue",    "Himmelblau","Sky glass",       "Himmelsglas",   0.46,0.70,0.95, "Blueberries:3,BoneFragments:1"),
            new GlassColor(16,"cobalt",   "Cobalt blue", "Kobaltblau","Cobalt glass",    "Kobaltglas",    0.08,0.22,0.86, "Blueberries:5"),
            new GlassColor(17,"night",    "Night blue",  "Nachtblau", "Night glass",     "Nachtglas",     0.10,0.13,0.50, "Blueberries:4,Coal:1"),
            new GlassColor(18,"violet",   "Violet",      "Violett",   "Violet glass",    "Violettglas",   0.46,0.18,0.76, "Thistle:4"),
            new GlassColor(19,"purple",   "Purple",      "Purpur",    "Purple glass",    "Purpurglas",    0.58,0.07,0.42, "Raspberry:3,Blueberries:3"),
        };

        /// <summary>
        /// Any id outside 0..19, such as -1 or 20, falls back to clear (entry 0) instead of
        /// throwing.
        /// </summary>
        public static GlassColor Get(int id) => (id >= 0 && id < All.Length) ? All[id] : All[0];

        /// <summary>
        /// Wraps both ways: 19 + 1 gives 0, and 0 - 1 gives 19.
        /// </summary>
        public static int Next(int id, int step) => ((id + step) % All.Length + All.Length) % All.Length;

        /// <summary>sRGB-Wert nach linear.</summary>
        public static double ToLinear(double c)
            => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

        /// <summary>Naechster Farbton der Palette (gewichteter Abstand).</summary>
        public static GlassColor Nearest(double r, double g, double b)
        {
            // Starts from clear. Because the test is strictly less-than, an exact tie keeps the
            // earlier entry.
            GlassColor best = All[0]; double bestD = double.MaxValue;
            foreach (var c in All)
            {
                double dr = c.R - r, dg = c.G - g, db = c.B - b;
                // The squared differences of the sRGB components are weighted 2, 4 and 3, so green
                // counts most. An input equal to emerald (0.10, 0.64, 0.30) gives d = 0 and
                // returns emerald.
                var d = 2 * dr * dr + 4 * dg * dg + 3 * db * db;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Fuegt Rezepte der Form "Item:Anzahl,..." zusammen; mehrfach genannte
        /// Bestandteile addieren sich.
        /// </summary>
        public static List<(string, int)> Merge(params string[] recipes)
        {
            // Items keep the order in which they first appear, and each lookup is a linear scan.
            var result = new List<(string, int)>();
            foreach (var recipe in recipes)
            {
                // Null, empty and blank recipes, such as clear's dye, contribute nothing.
                if (string.IsNullOrWhiteSpace(recipe)) continue;
                // Both ',' and ';' separate entries, and empty pieces are dropped.
                foreach (var part in recipe.Split(new[] { ',', ';' },
                                                  StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split(':');
                    int n;
                    // Entries without exactly one colon, with a count that does not parse or with
                    // a count of 0 or less are skipped silently. "Coal:x" and "Coal:0" both add
                    // nothing.
                    if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out n) || n <= 0) continue;
                    string item = kv[0].Trim();
                    // Items are matched by exact, case-sensitive name after trimming.
                    // Merge(BaseRecipe, "Crystal:2") gives Crystal 3 and Tin 1.
                    int idx = result.FindIndex(x => x.Item1 == item);
                    if (idx >= 0) result[idx] = (item, result[idx].Item2 + n);
                    else result.Add((item, n));
                }
            }
            return result;
        }
    }
}
