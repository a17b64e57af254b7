/*
 * Holds the templates for picture windows: frame shape, outer size, English and German texts, and
 * a default recipe. Resource names are derived from the template key. Outline builds a lancet,
 * circle or round-arch polygon for any width and height and centres it on the origin. GlassOutline
 * and FrameOutline call it with the inner glass size or the outer frame size. ReadLead loads a
 * lead layout from a text file as one polygon per line. All holds the five built-in templates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ChurchGlass.Core
{
    /// <summary>
    /// Vorlage eines Bildfensters: Rahmenform, Masse, Texte und Rezept.
    /// </summary>
    public sealed class PictureSpec
    {
        /// <summary>
        /// These are mutable fields, filled in by the object initialisers in All.
        /// </summary>
        public string Key, En, De, DescEn, DescDe;
        public PictureFrame Frame;
        public double Width, Height;            // Rahmen aussen, m
        public const double FrameWidth = 0.15;  // Rahmenstaerke
        /// <summary>
        /// The glass is the outer width minus the frame on both sides, so a 2.0 m window has 1.7 m
        /// of glass and a 3.0 m window has 2.7 m.
        /// </summary>
        public double GlassWidth => Width - 2 * FrameWidth;     // Glas innen
        public double GlassHeight => Height - 2 * FrameWidth;
        public string DefaultRecipe;

        /// <summary>
        /// For example, "odin" gives "sg_picture_odin" and "picture_odin.png".
        /// </summary>
        public string Prefab => "sg_picture_" + Key;
        public string Texture => "picture_" + Key + ".png";
        /// <summary>Bleiform als editierbare Textzeilen (Punktfolge).</summary>
        public string LeadFile => "picture_" + Key + ".lead";

        public List<V2> GlassOutline() => Outline(GlassWidth, GlassHeight);
        public List<V2> FrameOutline() => Outline(Width, Height);

        /// <summary>
        /// The lancet and round-arch shapes are built in the box 0..w × 0..h and shifted to the
        /// centre at the end. The circle is built centred already and returns early.
        /// </summary>
        public List<V2> Outline(double w, double h, int arcSegments = 40)
        {
            var o = new List<V2>();
            switch (Frame)
            {
                case PictureFrame.Circle:
                    // With the default of 40 segments this makes 80 points around an ellipse,
                    // which is a circle when w equals h.
                    for (int k = 0; k < arcSegments * 2; k++)
                    {
                        double a = 2 * Math.PI * k / (arcSegments * 2);
                        o.Add(new V2(w / 2 * Math.Cos(a), h / 2 * Math.Sin(a)));
                    }
                    return o;
                // pfeil is the height of the straight sides, and a half circle of radius w/2 sits
                // on top. A 3 × 3 frame gives sides of 1.5 and an apex at height 3.
                case PictureFrame.RoundArch:
                    {
                        // Rundbogen: Rechteck mit aufgesetztem Halbkreis
                        double pfeil = h - w / 2;
                        // The points go counter-clockwise: bottom edge, then up the right side.
                        o.Add(new V2(0, 0));
                        o.Add(new V2(w, 0));
                        o.Add(new V2(w, pfeil));
                        // Scheitelbogen: rechts -> links
                        for (int k = 1; k < arcSegments; k++)
                        {
                            // Runs from π/40 to 39π/40. The arc endpoints (w, pfeil) and (0,
                            // pfeil) are added separately, so they are not duplicated.
                            double ang = Math.PI * k / arcSegments;
                            o.Add(new V2(w / 2 + w / 2 * Math.Cos(ang), pfeil + w / 2 * Math.Sin(ang)));
                        }
                        o.Add(new V2(0, pfeil));
                        break;
                    }
                // Any frame other than Circle or RoundArch gets the pointed arch. Each side is an
                // arc of radius 1.25w centred on the opposite side's extension at height pfeil,
                // and both arcs meet at (w/2, h).
                default:
                    // Spitzbogen, Radius 1.25 w
                    {
                        double pfeil = h - w;
                        double R = 1.25 * w;
                        // This angle has cosine 0.6 and sine 0.8, so the right arc ends at x =
                        // -0.25w + 0.75w = w/2 and y = pfeil + w = h. For a 2 × 4 frame: pfeil =
                        // 2, R = 2.5 and the apex is at (1, 4).
                        double apexAngle = Math.Atan2(w, 0.75 * w);
                        // 20 steps per arc with the default segment count.
                        int bs = arcSegments / 2;
                        o.Add(new V2(0, 0));
                        o.Add(new V2(w, 0));
                        o.Add(new V2(w, pfeil));
                        // rechter Bogen bis zur Spitze
                        for (int k = 1; k <= bs; k++)
                        {
                            double a = apexAngle * k / bs;
                            o.Add(new V2(-0.25 * w + R * Math.Cos(a), pfeil + R * Math.Sin(a)));
                        }
                        // linker Bogen von der Spitze
                        for (int k = 1; k < bs; k++)
                        {
                            // Starts one step past the apex. Because k stays below bs, the angle
                            // π, which would land on (0, pfeil), is never reached; that point is
                            // added next.
                            double a = Math.PI - apexAngle + apexAngle * k / bs;
                            o.Add(new V2(1.25 * w + R * Math.Cos(a), pfeil + R * Math.Sin(a)));
                        }
                        o.Add(new V2(0, pfeil));
                        break;
                    }
            }
            // auf Mittelpunkt zentrieren
            var c = new V2(w / 2, h / 2);
            // The shift centres the box 0..w × 0..h on the origin.
            for (int k = 0; k < o.Count; k++) o[k] = o[k] - c;
            return o;
        }

        /// <summary>Bleiform einer Vorlage: je Zeile ein Feld als Punktfolge (x y x y ...).
        /// Leere Zeilen und Zeilen mit # werden uebersprungen.</summary>
        public static List<List<V2>> ReadLead(string path)
        {
            var fields = new List<List<V2>>();
            // A missing file makes File.ReadAllLines throw.
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Only the space character separates values.
                string[] v = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A line needs at least 4 values, that is two points.
                if (v.Length < 4) continue;
                var poly = new List<V2>();
                // An odd trailing value is ignored, so "0 0 1 0 1" gives the points (0,0) and
                // (1,0). A value that does not parse as a number makes double.Parse throw and
                // stops the whole read.
                for (int k = 0; k + 1 < v.Length; k += 2)
                    poly.Add(new V2(double.Parse(v[k], CultureInfo.InvariantCulture),
                                    double.Parse(v[k + 1], CultureInfo.InvariantCulture)));
                fields.Add(poly);
            }
            return fields;
        }

        /// <summary>
        /// Width and Height are the outer frame sizes: 2 × 4 m for the lancets and 3 × 3 m for the
        /// circle and the round arch.
        /// </summary>
        public static readonly PictureSpec[] All =
        {
            new PictureSpec{Key="odin",       Frame=PictureFrame.Lancet,    Width=2.00, Height=4.00,
                En="Allfather window",   De="Allvaterfenster",
                DescEn="Odin the wanderer under his wide hat, spear Gungnir in hand, Huginn and Muninn on his shoulders.",
                DescDe="Odin der Wanderer unter dem breiten Hut, den Speer Gungnir in der Hand, Hugin und Munin auf den Schultern.",
                DefaultRecipe="Crystal:4,Tin:3,Stone:10,Blueberries:8,Dandelion:4,Raspberry:4"},
            new PictureSpec{Key="yggdrasil",  Frame=PictureFrame.Circle, Width=3.00, Height=3.00,
                En="Yggdrasil rose",     De="Yggdrasil-Rose",
                DescEn="A rose window: the world tree with its roots in the wells and the eagle in its crown.",
                DescDe="Ein Rosenfenster: der Weltenbaum, die Wurzeln in den Brunnen, der Adler in der Krone.",
                DefaultRecipe="Crystal:4,Tin:3,Stone:12,Blueberries:6,Dandelion:4,Guck:3"},
            new PictureSpec{Key="thor",       Frame=PictureFrame.Lancet,    Width=2.00, Height=4.00,
                En="Thunderer window",   De="Donnererfenster",
                DescEn="Thor fishing for the Midgard Serpent, Mjölnir raised under a sky of lightning.",
                DescDe="Thor angelt nach der Midgardschlange, Mjölnir erhoben unter einem Himmel voller Blitze.",
                DefaultRecipe="Crystal:4,Tin:3,Stone:10,Blueberries:8,Raspberry:4,Dandelion:3"},
            new PictureSpec{Key="longship",   Frame=PictureFrame.RoundArch, Width=3.00, Height=3.00,
                En="Longship window",    De="Langschiff-Fenster",
                DescEn="A dragon ship under a striped sail, crossing the sea towards a rising sun.",
                DescDe="Ein Drachenschiff unter gestreiftem Segel auf dem Weg über das Meer in die aufgehende Sonne.",
                DefaultRecipe="Crystal:4,Tin:3,Stone:12,Blueberries:8,Dandelion:5,Raspberry:5"},
            new PictureSpec{Key="fenrir",     Frame=PictureFrame.Lancet,    Width=2.00, Height=4.00,
                En="Fenrir window",      De="Fenrir-Fenster",
                DescEn="The great wolf howls at the moon, bound by the fetter Gleipnir.",
                DescDe="Der große Wolf heult den Mond an, gebunden mit der Fessel Gleipnir.",
                DefaultRecipe="Crystal:4,Tin:3,Stone:10,Blueberries:6,BoneFragments:6,Thistle:3"}
        };
    }
}
