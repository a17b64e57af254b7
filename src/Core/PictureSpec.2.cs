using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ChurchGlass.Core {
    // A picture window: a framed panel with a fixed outline, whose artwork
    // comes from a texture and whose lead lines come from a separate file.
    public sealed class PictureSpec {
        public string Key;
        public string En, De, DescEn, DescDe;
        public PictureFrame Frame;
        public double Width;
        public double Height;
        public const double FrameWidth = 0.15;
        public string DefaultRecipe;

        /// <summary>
        /// The frame is taken off both sides, e.g. a 2.0 wide panel leaves 1.7 of glass.
        /// </summary>
        public double GlassWidth { get { return Width - 2 * FrameWidth; } }
        public double GlassHeight { get { return Height - 2 * FrameWidth; } }
        public string Prefab { get { return "sg_picture_" + Key; } }
        public string Texture { get { return "picture_" + Key + ".png"; } }
        public string LeadFile { get { return "picture_" + Key + ".lead"; } }

        public List<V2> GlassOutline() { return Outline(GlassWidth, GlassHeight); }

        // Silhouette of the whole panel with the frame, same curves as the
        // glass outline but grown to the full size.
        public List<V2> FrameOutline() { return Outline(Width, Height); }

        /// <summary>
        /// Returns an anticlockwise outline centred on the origin. Lancet and round arch need h at
        /// least w (round arch h at least w/2) or the straight sides run downward.
        /// </summary>
        public List<V2> Outline(double w, double h, int arcSegments = 40) {
            var points = new List<V2>();
            switch (Frame) {
                case PictureFrame.RoundArch: {
                    // The semicircle of radius w/2 sits on top of the straight sides, so its top
                    // reaches exactly h.
                    double straight = h - w / 2;
                    points.Add(new V2(0, 0)); points.Add(new V2(w, 0));
                    points.Add(new V2(w, straight));
                    for (int i = 1; i < arcSegments; i++) {
                        double a = Math.PI * i / arcSegments;
                        points.Add(new V2(w / 2 + w / 2 * Math.Cos(a), straight + w / 2 * Math.Sin(a)));
                    }
                    points.Add(new V2(0, straight));
                    break;
                }
                // The ellipse is already centred, so it returns early and skips the shift below.
                case PictureFrame.Circle:
                    for (int i = 0; i < arcSegments * 2; i++) {
                        double a = 2 * Math.PI * i / (arcSegments * 2);
                        points.Add(new V2(w / 2 * Math.Cos(a), h / 2 * Math.Sin(a)));
                    }
                    return points;
                case PictureFrame.Lancet:
                default: {
                    double shoulder = h - w;
                    // Each arc is centred a quarter width outside the opposite side with radius
                    // 1.25w, so it passes through its own shoulder corner and the two meet at the
                    // centre line.
                    double r = w * 1.25, cx1 = -0.25 * w, cx2 = 1.25 * w, cy = shoulder;
                    // Sweep angle where the arc from the left centre reaches x = w/2, height w
                    // above the shoulder, so the apex lies at h.
                    double start = Math.Atan2(w, 0.75 * w);
                    int seg = arcSegments / 2;
                    points.Add(new V2(0, 0)); points.Add(new V2(w, 0));
                    points.Add(new V2(w, shoulder));
                    for (int i = 1; i <= seg; i++) {
                        double a = start * i / seg;
                        points.Add(new V2(cx1 + r * Math.Cos(a), cy + r * Math.Sin(a)));
                    }
                    // Stops one step short because the apex was already added by the first arc.
                    for (int i = 1; i < seg; i++) {
                        double a = Math.PI - start + start * i / seg;
                        points.Add(new V2(cx2 + r * Math.Cos(a), cy + r * Math.Sin(a)));
                    }
                    points.Add(new V2(0, shoulder));
                    break;
                }
            }
            // The arched outlines are built from the lower left corner, so
            // they are moved to sit around the centre.
            V2 c = new V2(w / 2, h / 2);
            for (int i = 0; i < points.Count; i++) points[i] = points[i] - c;
            return points;
        }

        // Reads lead loops, one per line as space separated coordinate
        // pairs; empty lines and lines starting with '#' are skipped.
        public static List<List<V2>> ReadLead(string path) {
            var result = new List<List<V2>>();
            foreach (string line in File.ReadAllLines(path)) {
                string l = line.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                string[] parts = l.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4) continue;
                var loop = new List<V2>();
                for (int i = 0; i + 1 < parts.Length; i += 2) {
                    loop.Add(new V2(double.Parse(parts[i], CultureInfo.InvariantCulture),
                                    double.Parse(parts[i + 1], CultureInfo.InvariantCulture)));
                }
                result.Add(loop);
            }
            return result;
        }

        /// <summary>
        /// Prefab, texture and lead file names derive from Key, so keys must stay unique.
        /// </summary>
        public static readonly PictureSpec[] All = new PictureSpec[] {
            new PictureSpec {
                Key = "odin", Frame = PictureFrame.Lancet, Width = 2.0, Height = 4.0,
                En = "Allfather window", De = "Allvaterfenster",
                DescEn = "Odin the wanderer under his wide hat, spear Gungnir in hand, Huginn and Muninn on his shoulders.",
                DescDe = "Odin der Wanderer unter dem breiten Hut, den Speer Gungnir in der Hand, Hugin und Munin auf den Schultern.",
                DefaultRecipe = "Crystal:4,Tin:3,Stone:10,Blueberries:8,Dandelion:4,Raspberry:4"
            },
            new PictureSpec {
                Key = "yggdrasil", Frame = PictureFrame.Circle, Width = 3.0, Height = 3.0,
                En = "Yggdrasil rose", De = "Yggdrasil-Rose",
                DescEn = "A rose window: the world tree with its roots in the wells and the eagle in its crown.",
                DescDe = "Ein Rosenfenster: der Weltenbaum, die Wurzeln in den Brunnen, der Adler in der Krone.",
                DefaultRecipe = "Crystal:4,Tin:3,Stone:12,Blueberries:6,Dandelion:4,Guck:3"
            },
            new PictureSpec {
                Key = "thor", Frame = PictureFrame.Lancet, Width = 2.0, Height = 4.0,
                En = "Thunderer window", De = "Donnererfenster",
                DescEn = "Thor fishing for the Midgard Serpent, Mjölnir raised under a sky of lightning.",
                DescDe = "Thor angelt nach der Midgardschlange, Mjölnir erhoben unter einem Himmel voller Blitze.",
                DefaultRecipe = "Crystal:4,Tin:3,Stone:10,Blueberries:8,Raspberry:4,Dandelion:3"
            },
            new PictureSpec {
                Key = "longship", Frame = PictureFrame.RoundArch, Width = 3.0, Height = 3.0,
                En = "Longship window", De = "Langschiff-Fenster",
                DescEn = "A dragon ship under a striped sail, crossing the sea towards a rising sun.",
                DescDe = "Ein Drachenschiff unter gestreiftem Segel auf dem Weg über das Meer in die aufgehende Sonne.",
                DefaultRecipe = "Crystal:4,Tin:3,Stone:12,Blueberries:8,Dandelion:5,Raspberry:5"
            },
            new PictureSpec {
                Key = "fenrir", Frame = PictureFrame.Lancet, Width = 2.0, Height = 4.0,
                En = "Fenrir window", De = "Fenrir-Fenster",
                DescEn = "The great wolf howls at the moon, bound by the fetter Gleipnir.",
                DescDe = "Der große Wolf heult den Mond an, gebunden mit der Fessel Gleipnir.",
                DefaultRecipe = "Crystal:4,Tin:3,Stone:10,Blueberries:6,BoneFragments:6,Thistle:3"
            },
        };
    }
}
