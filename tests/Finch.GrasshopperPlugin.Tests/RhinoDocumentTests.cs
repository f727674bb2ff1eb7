/*
 * Tests components that read the active Rhino document: its units, text objects and block
 * instances, plus the Text component's drawing. Each test swaps in a new RhinoDoc in its
 * constructor and Dispose, so units, layers, blocks and objects never carry from one test to the
 * next. Definitions mix document commands (units, text, layer, block, insert), "solve" and "click"
 * with component lines, and some tests run further lines on the same host to check that components
 * solve again after the document changes.
 */
using System;
using System.Linq;
using Finch.Example;
using Grasshopper.Kernel;
using Rhino;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    // The Rhino document is the stand-in's one ActiveDoc: every test draws into a fresh one and leaves a fresh one.
    [Collection("Finch")]
    public class RhinoDocumentTests : IDisposable
    {
        /// <summary>
        /// Frame lies on Blocks::Frames. Pair holds its own polyline on Blocks plus a Frame
        /// inserted at 10,0,0 and turned 90°. Both blocks are then placed once on Site, and the
        /// Pair instance is also turned 90°.
        /// </summary>
        private const string Blocks =
            "layer Blocks::Frames\nblock i10-Frame = polyline 0,0,0 2,0,0 2,1,0\n" +
            "layer Blocks\nblock i10-Pair = polyline 0,0,0 0,5,0\nblock i10-Pair = insert i10-Frame 10,0,0 90\n" +
            "layer Site\ninsert i10-Frame 100,0,0\ninsert i10-Pair 0,100,0 90\nb = Rhino Block\n";

        public RhinoDocumentTests(FinchServerFixture server)
        {
            RhinoDoc.ActiveDoc = new RhinoDoc();
        }

        public void Dispose()
        {
            RhinoDoc.ActiveDoc = new RhinoDoc();
        }

        private static Host Run(string definition)
        {
            var host = new Host();
            host.Run(definition);
            return host;
        }

        /// <summary>
        /// Unlike grouped text, each item stays a separate "path text" string, so repeated paths
        /// can be compared in order.
        /// </summary>
        private static string[] Texts(Host host, string label, string output) => host.Items(label, output).Select(i => i.Path + " " + i.Text).ToArray();

        [Theory]
        [InlineData("Meters", "1000", "0.001")]
        [InlineData("Millimeters", "1", "1")]
        [InlineData("Feet", "304.8", "0.00328083989501312")]
        [InlineData("Kilometers", "Not supported", "Not supported")]
        public void RhinoUnitGivesTheFactorsToAndFromMillimetres(string units, string toMm, string fromMm)
        {
            // Kilometers is expected to give "Not supported" for both factors. For Feet, from-mm
            // is 1 / 304.8.
            var host = Run("units " + units + "\nu = Rhino Unit\n");
            Assert.Equal(new[] { units }, host.Items("u", "Unit").Select(i => i.Text));
            Assert.Equal(new[] { toMm }, host.Items("u", "Unit To Mm").Select(i => i.Text));
            Assert.Equal(new[] { fromMm }, host.Items("u", "Mm to Unit").Select(i => i.Text));
        }

        [Fact]
        public void RhinoUnitAndRhinoTextSolveAgainWhenTheDocumentChanges()
        {
            // After the first solve, switching to centimetres must solve Rhino Unit again (10 mm
            // per unit), and Rhino Text must pick up the second text.
            var host = Run("units Meters\ntext 1,2,0 \"Hello world\"\nu = Rhino Unit\nr = Rhino Text\nsolve\nunits Centimeters\ntext 5,0,3 Second\n");
            Assert.Equal(new[] { "10" }, host.Items("u", "Unit To Mm").Select(i => i.Text));
            Assert.Equal(new[] { "{0} Hello world", "{0} Second" }, Texts(host, "r", "Text"));
            Assert.Equal(new[] { "{0} plane 1,2,0 x 1,0,0 z 0,0,1", "{0} plane 5,0,3 x 1,0,0 z 0,0,1" }, Texts(host, "r", "Plane"));
            // deleted from the canvas (r), or closed with its document (d), Rhino Text hears the Rhino document no more
            host.Run("d = Rhino Text\n");
            // Once r is off the canvas and d's document is closed, adding "Third" must change
            // neither output.
            host.Document.RemoveObject(host["r"], false);
            host.Document.Context = GH_DocumentContext.Close;
            host.Run("text 9,9,0 Third\n");
            Assert.Equal(new[] { "{0} Hello world", "{0} Second" }, Texts(host, "r", "Text"));
            Assert.Equal(new[] { "{0} Hello world", "{0} Second" }, Texts(host, "d", "Text"));
        }

        [Fact]
        public void RhinoBlockPlacesEachInstanceWithItsNestedBlocks()
        {
            var host = Run(Blocks);
            Assert.Equal(new[] { "{0} plane 100,0,0 x 1,0,0 z 0,0,1", "{1} plane 0,100,0 x 0,1,0 z 0,0,1" }, Texts(host, "b", "Plane"));
            Assert.Equal(new[] { "{0} i10-Frame", "{1} i10-Pair" }, Texts(host, "b", "Name"));
            Assert.Equal(new[] { "{0} Site", "{1} Site" }, Texts(host, "b", "Block Layer"));
            // Pair's polyline 0,5 turned 90° becomes -5,0, then +0,100. Its nested Frame point 2,1
            // becomes -1,2 +10,0 = 9,2, then turned again to -2,9 +0,100 = -2,109.
            Assert.Equal(new[] { "{0} polyline 100,0,0 102,0,0 102,1,0", "{1} polyline 0,100,0 -5,100,0", "{1} polyline 0,110,0 -2,110,0 -2,109,0" },
                Texts(host, "b", "Geometry"));
            // Geometry Layer gives each piece's own layer, not the instance's. By default only the
            // last path segment is shown.
            Assert.Equal(new[] { "{0} Frames", "{1} Blocks", "{1} Frames" }, Texts(host, "b", "Geometry Layer"));
        }

        [Fact]
        public void RhinoBlockShowsFullLayerPathsOnRequest()
        {
            // The menu choice switches to full paths, and the next click switches back.
            var host = Run(Blocks + "click b Show Full Layer Path\n");
            Assert.Equal(new[] { "{0} Blocks::Frames", "{1} Blocks", "{1} Blocks::Frames" }, Texts(host, "b", "Geometry Layer"));
            host.Run("click b Show Layer Name Only\n");
            Assert.Equal(new[] { "{0} Frames", "{1} Blocks", "{1} Frames" }, Texts(host, "b", "Geometry Layer"));
        }

        [Fact]
        public void RhinoBlockAppliesEveryLevelOfNesting()
        {
            var host = Run("layer L\nblock i10-A = polyline 0,0,0 1,0,0\nblock i10-B = insert i10-A 10,0,0 90\n" +
                "block i10-C = insert i10-B 100,0,0\ninsert i10-C 1000,0,0 90\nb = Rhino Block\n");
            // Segment 0,0–1,0 becomes 10,0–10,1 in B, then 110,0–110,1 in C. Turned 90° and moved
            // by 1000, that gives 1000,110–999,110.
            Assert.Equal(new[] { "{0} polyline 1000,110,0 999,110,0" }, Texts(host, "b", "Geometry"));
        }

        [Fact]
        public void TextDrawsAtItsPointsWithItsSizesAndColours()
        {
            // One colour covers both texts, and the default size is 20.
            var host = Run("t = Text\nt.Location = point 0,0,0\nt.Location = point 1,1,1\nt.Text = A\nt.Text = B\nt.Color = color 255,0,0\n");
            Assert.Equal(new[] { "text \"A\" at 0,0,0 size 20 color 255,0,0", "text \"B\" at 1,1,1 size 20 color 255,0,0" }, host.Draw("t").Select(Host.Describe));
            // The expected output has C replacing A and B, while sizes 5 and 8 pair with the two
            // locations in order.
            host.Run("t.Size = 5\nt.Size = 8\nt.Text = C\n");
            Assert.Equal(new[] { "text \"C\" at 0,0,0 size 5 color 255,0,0", "text \"C\" at 1,1,1 size 8 color 255,0,0" }, host.Draw("t").Select(Host.Describe));
            // a plane wired into Location gives its origin
            var wired = Run("text 1,2,0 \"Hello\"\ntext 5,6,0 \"World\"\nr = Rhino Text\nt = Text\nt.Location <- r.Plane\nt.Text <- r.Text\n");
            // With no Color input, the texts are expected in black (0,0,0).
            Assert.Equal(new[] { "text \"Hello\" at 1,2,0 size 20 color 0,0,0", "text \"World\" at 5,6,0 size 20 color 0,0,0" }, wired.Draw("t").Select(Host.Describe));
        }
    }
}
