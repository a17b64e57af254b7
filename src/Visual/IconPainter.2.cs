using System;
using System.Collections.Generic;
using ChurchGlass.Core;
using UnityEngine;

namespace ChurchGlass.Visual
{
    /// <summary>The icons of the new pieces: anti-aliased supersampled rasters of the underlying 2-D geometry.</summary>
    internal static class IconPainter
    {
        private const int Size = 64;
        /// <summary>
        /// Four samples per pixel are averaged, which smooths the edges.
        /// </summary>
        private const int Sub = 2; // 2x2 samples per pixel
        private static readonly Color LeadColor = new(0.13f, 0.13f, 0.14f, 1f);
        private static readonly Color FrameColor = new(0.62f, 0.56f, 0.46f, 0.55f);

        /// <summary>A pane icon: the shape filled with one color, inside the outline of the large square.</summary>
        public static Sprite Pane(ShapeGeom g, Color c)
        {
            var frame = Shapes.Get(ShapeKind.Square, PaneSize.Large).Outline;
            // Span 1.12 spans the large square with a small margin; the outline of the large
            // square frames every size, so the icons show how big each shape is.
            return Paint(new[] { new Shape { Outline = g.Outline, Color = c } }, 1.12, 0.035, frame, "SG_IconPane");
        }

        /// <summary>Three overlapping, slightly rotated squares in shades of one color.</summary>
        public static Sprite Glass(Color c)
        {
            var shapes = new List<Shape>();
            var hex = Shapes.Get(ShapeKind.Square, PaneSize.Medium).Outline;
            for (int i = 0; i < 3; i++)
            {
                // Angles -18, -2 and 14 degrees for the three squares.
                double a = (-18 + 16 * i) * Math.PI / 180.0;
                double cs = Math.Cos(a);
                double sn = Math.Sin(a);
                var poly = new List<V2>();
                foreach (var v in hex)
                    poly.Add(new V2(v.X * cs - v.Y * sn - 0.16 + 0.15 * i, v.X * sn + v.Y * cs + 0.12 - 0.12 * i));
                // Shades 0.82, 0.91 and 1.00, getting lighter to the front.
                float m = 0.82f + 0.09f * i;
                shapes.Add(new Shape { Outline = poly, Color = new Color(c.r * m, c.g * m, c.b * m, 1f) });
            }
            return Paint(shapes, 1.05, 0.04, null, "SG_IconGlass");
        }

        private static Sprite Paint(IList<Shape> shapes, double span, double lead, List<V2>? frame, string name)
        {
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Color sum = Color.clear;
                    for (int sy = 0; sy < Sub; sy++)
                        for (int sx = 0; sx < Sub; sx++)
                        {
                            // Maps the sample to the middle of its sub-cell, then to model units
                            // centred on zero, from -span/2 to +span/2.
                            var p = new V2(((x + (sx + 0.5) / Sub) / Size - 0.5) * span, ((y + (sy + 0.5) / Sub) / Size - 0.5) * span);
                            sum += Sample(shapes, p, lead, frame);
                        }
                    // The average keeps alpha too, so a pixel half on the shape is half
                    // transparent.
                    px[y * Size + x] = sum / (Sub * Sub);
                }
            }
            return ToSprite(px, name);
        }

        private static Color Sample(IList<Shape> shapes, V2 p, double lead, List<V2>? frame)
        {
            // Goes from the last shape back, so later shapes are drawn on top.
            for (int i = shapes.Count - 1; i >= 0; i--)
            {
                var s = shapes[i];
                if (Poly.Contains(s.Outline, p))
                {
                    if (Poly.EdgeDistance(s.Outline, p) < lead)
                        return LeadColor;
                    // A soft diagonal shading across the face.
                    float f = 0.88f + 0.22f * (float)Math.Max(-0.5, Math.Min(0.5, (p.Y - p.X) * 0.6));
                    return new Color(Mathf.Clamp01(s.Color.r * f), Mathf.Clamp01(s.Color.g * f), Mathf.Clamp01(s.Color.b * f), 1f);
                }
            }
            if (frame != null && Poly.EdgeDistance(frame, p) < 0.012)
                return FrameColor;
            return Color.clear;
        }

        /// <summary>A picture's icon: the image on the glass with the frame around it, scaled to the larger side.</summary>
        public static Sprite Picture(PictureSpec spec, Texture2D tex)
        {
            var glass = spec.GlassOutline();
            var frame = spec.FrameOutline();
            // The longer side plus 4%, so the whole picture fits and keeps its aspect ratio.
            double cell = Math.Max(spec.Width, spec.Height) * 1.04;
            var px = new Color[Size * Size];
            var leadCol = new Color(0.6f, 0.6f, 0.62f, 1f); // the frame
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    V2 p = new V2(((x + 0.5) / Size - 0.5) * cell, ((y + 0.5) / Size - 0.5) * cell);
                    if (Poly.Contains(glass, p))
                    {
                        // Maps the glass rectangle, centred at the origin, to texture coordinates
                        // 0..1.
                        float u = (float)(p.X / spec.GlassWidth + 0.5);
                        float v = (float)(p.Y / spec.GlassHeight + 0.5);
                        Color s = tex.GetPixelBilinear(u, v);
                        // The image is brightened by 25% and clamped to stay in range.
                        px[y * Size + x] = new Color(Mathf.Clamp01(s.r * 1.25f), Mathf.Clamp01(s.g * 1.25f), Mathf.Clamp01(s.b * 1.25f), 1f);
                    }
                    else if (Poly.Contains(frame, p))
                        px[y * Size + x] = leadCol;
                    else
                        px[y * Size + x] = Color.clear;
                }
            }
            return ToSprite(px,"SG_IconPicture_" + spec.Key);
        }

        private static Sprite ToSprite(Color[] px, string name)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // The sprite keeps this texture; the flag stops Unity from unloading it as an unused
            // asset.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        }

        private struct Shape
        {
            public List<V2> Outline;
            public Color Color;
        }
    }
}
