using System;
using System.Collections.Generic;
using ChurchGlass.Core;
using UnityEngine;

namespace ChurchGlass.Visual
{
    /// <summary>
    /// Icons for the glazing pieces (panes, cutters, loose glass and picture panes), drawn in
    /// code. Each pixel is point-sampled (2×2 supersampled) against the pieces' outlines.
    /// Near an edge it shows a dark lead rim. Inside, it shows the piece's own colour with a
    /// simple face light.
    /// </summary>
    internal static class IconPainter
    {
        /// <summary>
        /// Every icon is a 64×64 texture.
        /// </summary>
        private const int Size = 64;
        private static readonly Color LeadColor = new Color(0.13f, 0.13f, 0.14f, 1f);
        /// <summary>
        /// Alpha 0.55 leaves the frame glint half see-through.
        /// </summary>
        private static readonly Color FrameColor = new Color(0.62f, 0.56f, 0.46f, .55f);
        private static readonly Color CutGold = new Color(1f, 0.82f, 0.38f, 1f);

        /// <summary>One pane's icon: its shape, coloured like the pane and rimmed with lead,
        /// over the outline of the large square as a frame glint.</summary>
        public static Sprite Pane(ChurchGlass.Core.ShapeGeom g, Color c)
        {
            // The large square is used as the frame for every pane, so smaller shapes show smaller
            // within the same outline.
            var frame = ChurchGlass.Core.Shapes.Get(ChurchGlass.Core.ShapeKind.Square,
                ChurchGlass.Core.PaneSize.Large).Outline;
            return Paint(new[] { new Shape { Outline = g.Outline, Color = c } },
                1.12, 0.035, frame, "SG_IconPane");
        }

        /// <summary>A plain square pane in the given colour.</summary>
        public static Sprite Pane(Color c) => Paint(
            new[] { new Shape { Outline = ChurchGlass.Core.Outline.Rect(0.86, 0.86), Color = c } },
            1.0, 0.045, null, "SG_IconPaneColor");

        /// <summary>A cutter's icon: four small glass squares with the tool's cut drawn across
        /// them in gold. The cut is a diagonal for the straight cutter, a circle for the
        /// compass, and a pointed arch for templates.</summary>
        public static Sprite Cutter(ChurchGlass.Core.CutTool tool)
        {
            var shapes = new List<Shape>();
            var tints = new[]
            {
                new Color(0.55f, 0.72f, 0.92f), new Color(0.9f, 0.86f, 0.62f),
                new Color(0.62f, 0.86f, 0.74f), new Color(0.88f, 0.66f, 0.7f),
            };
            int k = 0;
            // Squares of 0.44 centred at ±0.22 meet edge to edge and fill -0.44..0.44 with no
            // gaps.
            foreach (var offset in new[]
                     {
                         new ChurchGlass.Core.V2(-0.22, -0.22), new ChurchGlass.Core.V2(0.22, -0.22),
                         new ChurchGlass.Core.V2(0.22, 0.22), new ChurchGlass.Core.V2(-0.22, 0.22),
                     })
            {
                var square = new List<ChurchGlass.Core.V2>();
                foreach (var q in ChurchGlass.Core.Outline.Rect(0.44, 0.44))
                    square.Add(q + offset);
                // Each tint is darkened by 15%. Sample returns opaque colours, so the scaled alpha
                // has no effect.
                shapes.Add(new Shape { Outline = square, Color = tints[k++] * 0.85f });
            }

            List<ChurchGlass.Core.CutPath> paths;
            switch (tool)
            {
                case ChurchGlass.Core.CutTool.Straight:
                    // Corner to corner across the four squares.
                    paths = new List<ChurchGlass.Core.CutPath>
                    {
                        ChurchGlass.Core.CutPath.Segment(new ChurchGlass.Core.V2(-0.44, -0.44),
                                                         new ChurchGlass.Core.V2(0.44, 0.44)),
                    };
                    break;
                case ChurchGlass.Core.CutTool.Compass:
                    paths = new List<ChurchGlass.Core.CutPath>
                    {
                        ChurchGlass.Core.CutPath.Circle(new ChurchGlass.Core.V2(0, 0), 0.3),
                    };
                    break;
                default:
                    // The arch template is fitted into the same -0.44..0.44 box as the squares.
                    paths = ChurchGlass.Core.Glazing.Template(ChurchGlass.Core.WindowTemplate.PointedArch,
                        -0.44, -0.44, 0.44, 0.44);
                    break;
            }
            var segments = new List<(ChurchGlass.Core.V2, ChurchGlass.Core.V2)>();
            // The paths are flattened once here instead of for every subsample.
            foreach (var cp in paths) segments.AddRange(cp.Segments());

            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Color acc = Color.clear;
                    for (int oy = 0; oy < 2; oy++)
                        for (int ox = 0; ox < 2; ox++)
                        {
                            // Subsamples sit at a quarter and three quarters of each pixel, mapped
                            // to -0.5..0.5. For x=0 and ox=0 that is 0.25/64 − 0.5 ≈ -0.496.
                            var p = new ChurchGlass.Core.V2((x + (ox + .5) / 2) / Size - .5,
                                                  (y + (oy + .5) / 2) / Size - .5);
                            double dist = double.MaxValue;
                            foreach (var (a, b) in segments)
                                dist = Math.Min(dist, ChurchGlass.Core.Poly.SegmentDistance(a, b, p));
                            // The gold band, 0.028 either side of the cut, covers glass and lead
                            // alike.
                            acc += dist < 0.028 ? CutGold : Sample(shapes, p, 0.022, null);
                        }
                    // Clear subsamples add no alpha, so a pixel half covered by glass comes out
                    // half transparent, which softens the edges.
                    px[y * Size + x] = acc / 4f;
                }
            }
            return ToSprite(px, "SG_IconCutter_" + tool);
        }

        public static Sprite Glass(Color c)
        {
            // Three overlapping tilted pane-squares, each a slightly different tint of the glass.
            var shapes = new List<Shape>();
            var sq = ChurchGlass.Core.Shapes.Get(ChurchGlass.Core.ShapeKind.Square,
                ChurchGlass.Core.PaneSize.Medium).Outline;
            for (int i = 0; i < 3; i++)
            {
                // Gives tilts of -18°, -2° and 14°. The offsets move the panes from (-0.16, 0.12)
                // through (-0.01, 0) to (0.14, -0.12).
                double ang = (-18.0 + 16.0 * i) * Math.PI / 180.0; // degrees to radians
                double ca = Math.Cos(ang), sa = Math.Sin(ang);
                var polyPane = new List<ChurchGlass.Core.V2>();
                foreach (var p in sq)
                    polyPane.Add(new ChurchGlass.Core.V2(
                        p.X * ca - p.Y * sa - 0.16 + 0.15 * i,
                        p.X * sa + p.Y * ca + 0.12 - 0.12 * i));
                // Brightness steps are 0.82, 0.91 and 1.00, so the front pane is the brightest.
                float bump = 0.82f + 0.09f * i;
                shapes.Add(new Shape
                {
                    Outline = polyPane,
                    Color = new Color(c.r * bump, c.g * bump, c.b * bump, 1f),
                });
            }
            return Paint(shapes, 1.05, 0.04, null, "SG_IconGlass");
        }

        /// <summary>Paint a list of shapes (back→front), with an optional frame outline, into
        /// an icon. Every pixel is point-sampled against the shapes. The glass is lit by a face
        /// plane that is brighter toward the upper left. Edges stay crisp, with no blur per
        /// shape.</summary>
        private static Sprite Paint(IList<Shape> shapes, double span, double lead, List<ChurchGlass.Core.V2> frame, string name)
        {
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Color acc = Color.clear;
                    for (int oy = 0; oy < 2; oy++)
                        for (int ox = 0; ox < 2; ox++)
                        {
                            var p = new ChurchGlass.Core.V2((x + (ox + .5) / 2) / Size - .5,
                                                  (y + (oy + .5) / 2) / Size - .5) * span;
                            acc += Sample(shapes, p, lead, frame);
                        }
                    px[y * Size + x] = acc / 4f;
                }
            }
            return ToSprite(px, name);
        }

        /// <summary>Colour of a single pixel, or clear. Inside a shape it is the glass shade,
        /// lit by its position. Near a shape edge it is dark lead. Where no shape covers it, on
        /// the frame edge, it is the frame glint.</summary>
        private static Color Sample(IList<Shape> shapes, ChurchGlass.Core.V2 p, double lead, List<ChurchGlass.Core.V2> frame)
        {
            // The list runs back to front, so scanning from the end makes the frontmost shape
            // containing the point win.
            for (int i = shapes.Count - 1; i >= 0; i--)
            {
                var shape = shapes[i];
                if (!ChurchGlass.Core.Poly.Contains(shape.Outline, p)) continue;
                // The lead is tested only inside the outline, so the rim sits within the shape and
                // does not widen it.
                if (ChurchGlass.Core.Poly.EdgeDistance(shape.Outline, p) < lead) return LeadColor;
                // A flat face light, brighter toward the upper left.
                float faceLight = 0.88f + 0.22f * (float)Math.Max(-0.5, Math.Min(0.5, (p.Y - p.X) * 0.6));
                return new Color(
                    Mathf.Clamp01(shape.Color.r * faceLight),
                    Mathf.Clamp01(shape.Color.g * faceLight),
                    Mathf.Clamp01(shape.Color.b * faceLight), 1f);
            }
            // The frame glint shows only where no shape covers the point, in a band 0.012 either
            // side of the frame outline.
            if (frame != null && ChurchGlass.Core.Poly.EdgeDistance(frame, p) < .012) return FrameColor;
            return Color.clear;
        }

        /// <summary>
        /// A picture pane's icon. The art is mapped across the glass area and brightened
        /// inside the glass outline. A grey frame surrounds it out to the frame outline.
        /// </summary>
        public static Sprite Picture(ChurchGlass.Core.PictureSpec spec, Texture2D tex)
        {
            var outline = spec.GlassOutline();
            var frameOutline = spec.FrameOutline();
            // The span is 4% over the longer side, so a Width×Height area keeps its aspect with
            // about 2% margin on each side.
            double span = Math.Max(spec.Width, spec.Height) * 1.04;
            var px = new Color[Size * Size];
            var frameColor = new Color(0.6f, 0.6f, 0.62f, 1f);
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // One sample per pixel here, with no supersampling, unlike the other icons.
                var p = new ChurchGlass.Core.V2(((x + 0.5) / Size - 0.5) * span, ((y + 0.5) / Size - 0.5) * span);
                if (ChurchGlass.Core.Poly.Contains(outline, p))
                {
                    // Map the point into the art's 0..1 across the glass area.
                    float u = (float)(p.X / spec.GlassWidth + 0.5);
                    float v = (float)(p.Y / spec.GlassHeight + 0.5);
                    var c = tex.GetPixelBilinear(u, v);
                    // Brightened by 25% and clamped, so channels above 0.8 saturate.
                    px[y * Size + x] = new Color(Mathf.Clamp01(c.r * 1.25f), Mathf.Clamp01(c.g * 1.25f), Mathf.Clamp01(c.b * 1.25f), 1f);
                }
                else if (ChurchGlass.Core.Poly.Contains(frameOutline, p))
                {
                    px[y * Size + x] = frameColor;
                }
                else px[y * Size + x] = Color.clear;
            }
            return ToSprite(px, "SG_IconPicture_" + spec.Key);
        }

        /// <summary>
        /// Each call allocates a new texture and sprite. Nothing here destroys them.
        /// </summary>
        private static Sprite ToSprite(Color[] px, string name)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name };
            tex.filterMode = FilterMode.Bilinear; // soften the art; the edges are already supersampled
            tex.wrapMode = TextureWrapMode.Clamp;
            // Keeps Resources.UnloadUnusedAssets from dropping the texture while the sprite still
            // uses it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.SetPixels(px);
            tex.Apply();
            // Centre pivot at 100 pixels per unit makes the sprite 0.64 units across.
            return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), 100f);
        }

        // ----- types -----

        private struct Shape { public List<ChurchGlass.Core.V2> Outline; public Color Color; }
    }
}
