using System.Collections.Generic;
using System.Linq;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using Xunit;

namespace ChurchGlass.Tests
{
    /// <summary>The meshes that panes are built from.</summary>
    [Collection("Engine")]
    public class VisualTests
    {
        [Fact]
        public void CollidersAreConvexPrismsThatCoverTheOutline()
        {
            // An L with a vertex 5 mm in from its bottom edge, within the tolerance that the colliders drop.
            var l = new List<V2> { new V2(0, 0), new V2(0.5, 0.005), new V2(1, 0), new V2(1, 0.5), new V2(0.5, 0.5), new V2(0.5, 1), new V2(0, 1) };
            var cols = PaneMesh.Colliders(l);
            Assert.True(cols.Length > 1);
            Assert.All(cols, m => Assert.Equal(PaneMesh.ColliderHalf * 2, m.bounds.size.z, 4));
            Assert.Equal(0.75, cols.Sum(FrontArea), 4);
            Assert.Single(PaneMesh.Colliders(Outline.Rect(1, 1)));
            // A circle round the middle of the top edge leaves a U that no corner sees whole.
            Cutter.Split(Outline.Rect(1, 1), new[] { CutPath.Circle(new V2(0, 0.5), 0.5) }, out var parts);
            Assert.All(parts, q => Assert.Equal(System.Math.Abs(Poly.SignedArea(q)), PaneMesh.Colliders(q).Sum(FrontArea), 0.02));
        }

        // The area of a prism's front cap: its triangles that lie in front of the pane's plane.
        static double FrontArea(UnityEngine.Mesh m)
        {
            var (v, t) = (m.vertices, m.triangles);
            double area = 0;
            for (int i = 0; i < t.Length; i += 3)
                if (v[t[i]].z > 0 && v[t[i + 1]].z > 0 && v[t[i + 2]].z > 0)
                    area += UnityEngine.Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude / 2;
            return area;
        }

        [Fact]
        public void GlassCarriesThePaletteColour()
        {
            var cobalt = Palette.All.First(c => c.Key == "cobalt");
            var mesh = PaneMesh.Glass(ShapeKind.Circle, PaneSize.Medium, cobalt.Id);
            Assert.NotEmpty(mesh.colors);
            Assert.All(mesh.colors, c => Assert.Equal((float)cobalt.LinB, c.b, 3));   // linear, for the light
        }
    }
}
