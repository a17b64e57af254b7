using System.Collections.Generic;
using System.Linq;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using Xunit;

namespace ChurchGlass.Tests
{
    /// <summary>The meshes that panes are built from.</summary>
    public class VisualTests
    {
        [Fact]
        public void CollidersAreOneConvexPrismPerPart()
        {
            var l = new List<V2> { new V2(0, 0), new V2(1, 0), new V2(1, 0.5), new V2(0.5, 0.5), new V2(0.5, 1), new V2(0, 1) };
            var cols = PaneMesh.Colliders(l);
            Assert.Equal(Poly.ConvexParts(l).Count, cols.Length);
            Assert.True(cols.Length > 1);
            Assert.All(cols, m => Assert.Equal(PaneMesh.ColliderHalf * 2, m.bounds.size.z, 4));
            Assert.Single(PaneMesh.Colliders(Outline.Rect(1, 1)));
        }

        [Fact]
        public void GlassCarriesThePaletteColour()
        {
            var cobalt = Palette.All.First(c => c.Key == "cobalt");
            var mesh = PaneMesh.Glass(ShapeKind.Circle, PaneSize.Medium, cobalt.Id);
            Assert.NotEmpty(mesh.colors);
            Assert.All(mesh.colors, c => Assert.Equal((float)cobalt.LinB, c.b, 3));   // linear, for the light
            Assert.Same(mesh, PaneMesh.Glass(ShapeKind.Circle, PaneSize.Medium, cobalt.Id));
        }
    }
}
