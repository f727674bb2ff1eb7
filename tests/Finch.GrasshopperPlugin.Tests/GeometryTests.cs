/*
 * Checks the Finch geometry reader components against JSON documents that the constructor writes
 * into the shared Finch server fixture for project I4 Geometry. Small string builders compose the
 * list, polyline, ring, polygon, multipolygon, mesh and group documents, so each expected output
 * can be traced back to the coordinates written here. Run wires a Finch component to one named
 * reader in a fresh Host and fails on any message from it. Texts flattens an output into "path
 * text" strings for comparison. The Full variant carries every dataset, while the constructor
 * writes only an empty custom geometry context for the Empty variant.
 */
using System;
using System.Linq;
using Finch.Example;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share the server fixture and never run in parallel with
    /// each other, so the data written below cannot be overwritten mid-test.
    /// </summary>
    [Collection("Finch")]
    public class GeometryTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so these writes run again before each one.
        /// Story b0-s0 has a 2 x 2 m hole at 4000..6000, and story b0-s1 is a plain slab at height
        /// 3000.
        /// </summary>
        public GeometryTests(FinchServerFixture server)
        {
            // One space type and one program, so Balcony can turn ids into display names and
            // colours.
            server.Write("projects/i4-p", "{\"id\": \"i4-p\", \"name\": \"I4 Geometry\", " +
                "\"spaceTypes\": [{\"id\": \"st-bal\", \"displayName\": \"Loggia\", \"color\": \"#00FF00\"}], " +
                "\"programs\": [{\"id\": \"pr-res\", \"displayName\": \"Residential\", \"color\": \"#0000FF\"}]}");
            server.Write("projects/i4-p/variants/i4-full", "{\"id\": \"i4-full\", \"name\": \"Full\"}");
            server.Write("projects/i4-p/variants/i4-empty", "{\"id\": \"i4-empty\", \"name\": \"Empty\"}");
            // Relative prefix for every dataset of the Full variant.
            string data = "variants/i4-full/data/";
            server.Write(data + "outputs/stories", Data(
                "{\"id\": \"b0-s0\", \"interiorPolygon\": " + Polygon(Ring(0, 0, 10000, 10000, 0), Ring(4000, 4000, 6000, 6000, 0)) + "}",
                "{\"id\": \"b0-s1\", \"interiorPolygon\": " + Polygon(Ring(0, 0, 10000, 10000, 3000)) + "}"));
            // Three balconies on b0-s1. The first has a hole, a mesh, a space type and a program,
            // the second has only a program, and the third has neither, which exercises the
            // "Undefined" fallbacks.
            server.Write(data + "outputs/balconies", Data(
                "{\"storyId\": \"b0-s1\", \"polygon\": " + Polygon(Ring(0, -2000, 3000, 0, 3000), Ring(1000, -1500, 2000, -500, 3000)) +
                    ", \"meshes\": [" + Mesh(3000) + "], \"area\": 5, \"spaceTypeId\": \"st-bal\", \"programId\": \"pr-res\"}",
                "{\"storyId\": \"b0-s1\", \"polygon\": " + Polygon(Ring(5000, -1500, 7000, 0, 3000)) + ", \"area\": 3, \"programId\": \"pr-res\"}",
                "{\"storyId\": \"b0-s1\", \"polygon\": " + Polygon(Ring(8000, -1500, 9000, 0, 3000)) + ", \"area\": 1.5}"));
            // One story-scoped wall and one unit-scoped wall, which the Walls component sends to
            // its story and unit outputs respectively.
            server.Write(data + "outputs/walls", Data(
                "{\"scope\": \"story\", \"storyId\": \"b0-s0\", \"multiPolygon\": " + MultiPolygon(Polygon(Ring(0, 0, 10000, 200, 0))) + ", \"mesh\": " + Mesh(0) + "}",
                "{\"scope\": \"unit\", \"storyId\": \"b0-s0\", \"unitId\": \"b0-s0-u1\", \"multiPolygon\": " + MultiPolygon(Polygon(Ring(5000, 0, 5100, 10000, 0))) + ", \"mesh\": " + Mesh(0) + "}"));
            // Unit u1 is the second unit listed, which is why its items land on branches ending in
            // index 1.
            server.Write(data + "outputs/units", Data("{\"id\": \"b0-s0-u0\"}", "{\"id\": \"b0-s0-u1\"}"));
            // Unit u0 has a segment but no divider, so Unit Dividers gives it a null item.
            server.Write(data + "outputs/wall_segments", Data(
                "{\"storyId\": \"b0-s0\", \"unitId\": \"b0-s0-u0\", \"segment\": " + Line("0,0,0", "5000,0,0") + ", \"geometry\": {\"type\": \"simple\", \"width\": 200}}",
                "{\"storyId\": \"b0-s0\", \"unitId\": \"b0-s0-u1\", \"segment\": " + Line("5000,0,0", "5000,10000,0") + ", \"geometry\": {\"type\": \"simple\", \"width\": 100}}"));
            server.Write(data + "outputs/dividers", Data(
                "{\"storyId\": \"b0-s0\", \"unitId\": \"b0-s0-u1\", \"segment\": " + Line("5000,5000,0", "10000,5000,0") + "}"));
            // Two parcels, the first with a hole, so Site Boundary gives two branches.
            server.Write(data + "inputs/site_boundary", "{\"type\": \"site_boundary\", \"value\": " +
                MultiPolygon(Polygon(Ring(-5000, -5000, 15000, 15000, 0), Ring(2000, 2000, 3000, 3000, 0)), Polygon(Ring(20000, 0, 25000, 5000, 0))) + "}");
            // Lines that sit directly in centerline, grid_lines or stairwell_attractor_point are
            // skipped by Custom Geometry, while nested groups such as axis are kept. trees is a
            // normal group, and its line and its nested group's line both come out.
            server.Write(data + "inputs/context", "{\"type\": \"context\", \"value\": " + Group("custom geometry", "",
                Group("trees", "#00FF00", Line("0,0,0", "1,0,0"), Group("small", "#FF0000", Line("0,1,0", "1,1,0"))),
                Group("centerline", "", Line("0,0,0", "0,10,0"), Group("axis", "#0000FF", Line("5,0,0", "5,10,0"))),
                Group("grid_lines", "", Line("0,0,0", "20,0,0"), Line("0,5,0", "20,5,0")),
                Group("stairwell_attractor_point", "", Line("3,3,0", "3,3,1"))) + "}");
            // Written to the variant path directly, without the Full prefix.
            server.Write("variants/i4-empty/data/inputs/context", "{\"type\": \"context\", \"value\": " + Group("custom geometry", "") + "}");
        }

        /// <summary>
        /// Wraps the items in a list document, e.g. Data("{a}", "{b}") gives value [{a}, {b}].
        /// </summary>
        private static string Data(params string[] items) => "{\"type\": \"list\", \"version\": \"1\", \"value\": [" + string.Join(", ", items) + "]}";

        /// <summary>
        /// Each "x,y,z" string becomes one JSON array, so Line("0,0,0", "1,0,0") gives points
        /// [[0,0,0], [1,0,0]].
        /// </summary>
        private static string Line(params string[] points) => "{\"type\": \"polyline\", \"points\": [" + string.Join(", ", points.Select(p => "[" + p + "]")) + "]}";

        /// <summary>
        /// Closed axis-aligned rectangle at height z with five points, the last repeating the
        /// first: Ring(0,0,10,10,0) gives 0,0 10,0 10,10 0,10 0,0.
        /// </summary>
        private static string Ring(double x0, double y0, double x1, double y1, double z) =>
            Line($"{x0},{y0},{z}", $"{x1},{y0},{z}", $"{x1},{y1},{z}", $"{x0},{y1},{z}", $"{x0},{y0},{z}");

        /// <summary>
        /// The first ring is the outline and any further rings are holes, as the slab and balcony
        /// tests read them.
        /// </summary>
        private static string Polygon(params string[] rings) => "{\"type\": \"polygon\", \"polylines\": [" + string.Join(", ", rings) + "]}";

        private static string MultiPolygon(params string[] polygons) => "{\"type\": \"multipolygon\", \"polygons\": [" + string.Join(", ", polygons) + "]}";

        /// <summary>
        /// One 1000 x 1000 quad at height z, which prints as "mesh 4 vertices 1 faces, box 0,0,z
        /// 1000,1000,z".
        /// </summary>
        private static string Mesh(double z) =>
            $"{{\"type\": \"mesh\", \"vertices\": [[0,0,{z}],[1000,0,{z}],[1000,1000,{z}],[0,1000,{z}]], \"faces\": [[0,1,2,3]]}}";

        /// <summary>
        /// An empty colour string marks a group with no colour of its own.
        /// </summary>
        private static string Group(string name, string color, params string[] items) =>
            $"{{\"type\": \"group\", \"name\": \"{name}\", \"color\": \"{color}\", \"items\": [" + string.Join(", ", items) + "]}";

        /// <summary>
        /// Builds a Finch component f and the reader c, loads the chosen variant, and connects f's
        /// Finch Data to c.
        /// </summary>
        private static Host Run(string component, string variant = "Full")
        {
            var host = new Host();
            host.Run("f = Finch\nf.Refresh Data = true\nf.Project = I4 Geometry\nf.Variants = " + variant + "\n" +
                "c = " + component + "\nc.Finch Data <- f.Finch Data\n");
            // Any warning or error on c fails the test here, before its outputs are compared.
            Assert.Empty(host.Messages("c"));
            return host;
        }

        /// <summary>
        /// Pairs each item's data tree path with its printed text, e.g. "{0;0;1} polyline ...".
        /// </summary>
        private static string[] Texts(Host host, string output) => host.Items("c", output).Select(i => i.Path + " " + i.Text).ToArray();

        /// <summary>
        /// The printed form of a Ring with the same corners, used to match outlines against
        /// outputs.
        /// </summary>
        private static string Square(double x0, double y0, double x1, double y1, double z) =>
            $"polyline {x0},{y0},{z} {x1},{y0},{z} {x1},{y1},{z} {x0},{y1},{z} {x0},{y0},{z}";

        [Fact]
        public void BalconyGivesEveryRingAndOneAreaNameAndColourPerBalconyOnItsStory()
        {
            // Balconies come on path {0;0;1}, meaning building 0 and story index 1. Each hole ring
            // stays in the same branch as its outline, so four rings come from three balconies.
            var host = Run("Balcony");
            Assert.Equal(new[]
            {
                "{0;0;1} " + Square(0, -2000, 3000, 0, 3000), "{0;0;1} " + Square(1000, -1500, 2000, -500, 3000),
                "{0;0;1} " + Square(5000, -1500, 7000, 0, 3000), "{0;0;1} " + Square(8000, -1500, 9000, 0, 3000)
            }, Texts(host, "Outline"));
            // Only the first balcony has a mesh, so Meshes has one item.
            Assert.Equal(new[] { "{0;0;1} mesh 4 vertices 1 faces, box 0,0,3000 1000,1000,3000" }, Texts(host, "Meshes"));
            Assert.Equal(new[] { "5", "3", "1.5" }, host.Items("c", "Area").Select(i => i.Text));
            // A balcony without a space type id prints "Undefined".
            Assert.Equal(new[] { "Loggia", "Undefined", "Undefined" }, host.Items("c", "Space Type").Select(i => i.Text));
            Assert.Equal(new[] { "Residential", "Residential", "Undefined" }, host.Items("c", "Program").Select(i => i.Text));
            // Space type colour wins over program colour: the first balcony has both and is green,
            // the second only the blue program colour, and the third falls back to 190,200,210.
            Assert.Equal(new[] { "color 0,255,0", "color 0,0,255", "color 190,200,210" }, host.Items("c", "Color").Select(i => i.Text));
            // Story 0 has no balconies but still gets its branch {0;0;0}.
            Assert.Contains(new GH_Path(0, 0, 0), host["c"].Params.Output[0].VolatileData.Paths);
        }

        /// <summary>
        /// The slab is 500 mm thick, converted to the document units: 0.5 in metres and 500 / 304.8
        /// = 1.64042 in feet. The story above has its bottom at 3000 minus that value, e.g. 2999.5.
        /// </summary>
        [Theory]
        [InlineData(UnitSystem.Millimeters, "-500", "2500")]
        [InlineData(UnitSystem.Meters, "-0.5", "2999.5")]
        [InlineData(UnitSystem.Feet, "-1.64042", "2998.35958")]
        public void SlabsKeepTheirHolesAndAreHalfAMetreThickInTheDocumentUnits(UnitSystem units, string bottom, string bottomAbove)
        {
            // RhinoDoc.ActiveDoc is shared, so the finally block restores millimetres for every
            // later test.
            RhinoDoc.ActiveDoc.ModelUnitSystem = units;
            try
            {
                var host = Run("Slabs");
                // Story 0's slab has more vertices and faces than story 1's because its hole adds
                // edges around the opening.
                Assert.Equal(new[]
                {
                    "{0;0;0} mesh 40 vertices 24 faces, box 0,0," + bottom + " 10000,10000,0",
                    "{0;0;1} mesh 18 vertices 8 faces, box 0,0," + bottomAbove + " 10000,10000,3000"
                }, Texts(host, "Slabs Meshes"));
                // the hole is cut: the top faces cover 10 x 10 m less the 2 x 2 m hole
                var output = host["c"].Params.Output[host["c"].Params.IndexOfOutputParam("Slabs Meshes")];
                // get_FirstItem(true) skips nulls and takes the first item, which is story 0's
                // slab.
                var slab = ((GH_Mesh)output.VolatileData.get_FirstItem(true)).Value;
                // Adds up the triangle areas of the faces with all three corners at z 0: 10000 x
                // 10000 minus 2000 x 2000 gives 96,000,000 mm², compared to three decimal places.
                Assert.Equal(96000000, slab.Faces.Where(f => new[] { f.A, f.B, f.C }.All(v => slab.Vertices[v].Z == 0))
                    .Sum(f => Vector3d.CrossProduct(slab.Vertices[f.B] - slab.Vertices[f.A], slab.Vertices[f.C] - slab.Vertices[f.A]).Length / 2), 3);
            }
            finally
            {
                RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Millimeters;
            }
        }

        [Fact]
        public void WallsGiveTheirMeshesAndOutlinesByUnitAndByStory()
        {
            // The unit wall belongs to b0-s0-u1, the second unit, so its branch ends in 1. The
            // story wall goes to the story's branch {0;0;0}.
            var host = Run("Walls");
            Assert.Equal(new[] { "{0;0;0;1} mesh 4 vertices 1 faces, box 0,0,0 1000,1000,0" }, Texts(host, "Unit Wall Meshes"));
            Assert.Equal(new[] { "{0;0;0;1} " + Square(5000, 0, 5100, 10000, 0) }, Texts(host, "Unit Wall Polylines"));
            Assert.Equal(new[] { "{0;0;0} mesh 4 vertices 1 faces, box 0,0,0 1000,1000,0" }, Texts(host, "Story Wall Meshes"));
            Assert.Equal(new[] { "{0;0;0} " + Square(0, 0, 10000, 200, 0) }, Texts(host, "Story Wall Polylines"));
        }

        [Fact]
        public void WallGuidesGiveLinesWidthsAndDividersPerUnitAndStoryWithNullWhereThereAreNone()
        {
            // Unit branches follow unit order, so u0's segment is at {0;0;0;0} and u1's at
            // {0;0;0;1}.
            var host = Run("Wall Guides");
            Assert.Equal(new[] { "{0;0;0;0} polyline 0,0,0 5000,0,0", "{0;0;0;1} polyline 5000,0,0 5000,10000,0" }, Texts(host, "Unit"));
            Assert.Equal(new[] { "{0;0;0;0} 200", "{0;0;0;1} 100" }, Texts(host, "Unit Wall Widths"));
            // u0 has no divider, so it gets a null item instead of losing its branch.
            Assert.Equal(new[] { "{0;0;0;0} <null>", "{0;0;0;1} polyline 5000,5000,0 10000,5000,0" }, Texts(host, "Unit Dividers"));
            // Story b0-s1 has no segments and gets a single null on {0;0;1}, which keeps the
            // branches in step with the stories.
            Assert.Equal(new[] { "{0;0;0} polyline 0,0,0 5000,0,0", "{0;0;0} polyline 5000,0,0 5000,10000,0", "{0;0;1} <null>" }, Texts(host, "Story"));
            Assert.Equal(new[] { "{0;0;0} 200", "{0;0;0} 100", "{0;0;1} <null>" }, Texts(host, "Story Wall Widths"));
            Assert.Equal(new[] { "{0;0;0} polyline 5000,5000,0 10000,5000,0", "{0;0;1} <null>" }, Texts(host, "Story Dividers"));
        }

        [Fact]
        public void SiteBoundaryGivesOneBranchPerParcelWithItsHoles()
        {
            // Each parcel gets its own branch {0;i}, and the hole ring stays in its parcel's
            // branch.
            var host = Run("Site Boundary");
            Assert.Equal(new[]
            {
                "{0;0} " + Square(-5000, -5000, 15000, 15000, 0), "{0;0} " + Square(2000, 2000, 3000, 3000, 0),
                "{0;1} " + Square(20000, 0, 25000, 5000, 0)
            }, Texts(host, "Site Boundary"));
        }

        [Fact]
        public void CustomGeometryNamesNestedLayersAndSkipsWhatSitsDirectlyInTheHiddenGroups()
        {
            // Only the lines inside trees and inside nested groups of the hidden groups come out.
            // The lines placed directly in centerline, grid_lines and stairwell_attractor_point
            // are dropped.
            var host = Run("Custom Geometry");
            Assert.Equal(new[] { "{0} polyline 0,0,0 1,0,0", "{0} polyline 0,1,0 1,1,0", "{0} polyline 5,0,0 5,10,0" }, Texts(host, "Geometry"));
            // The layer is the group path joined with "/", starting from the root group's name.
            Assert.Equal(new[] { "custom geometry/trees", "custom geometry/trees/small", "custom geometry/centerline/axis" },
                host.Items("c", "Layer").Select(i => i.Text));
            // Each item takes its own innermost group's colour, e.g. the small line is red rather
            // than trees' green.
            Assert.Equal(new[] { "color 0,255,0", "color 255,0,0", "color 0,0,255" }, host.Items("c", "Color").Select(i => i.Text));
        }

        [Theory]
        [InlineData("Centerline", "Centerline", "polyline 0,0,0 0,10,0", "polyline 5,0,0 5,10,0")]
        [InlineData("Gridlines", "Grid Lines", "polyline 0,0,0 20,0,0", "polyline 0,5,0 20,5,0")]
        public void CenterlineAndGridlinesGiveTheItemsOfTheirGroup(string component, string output, string first, string second)
        {
            // Each component returns every line under its group, including the nested axis line
            // for Centerline.
            Assert.Equal(new[] { "{0} " + first, "{0} " + second }, Texts(Run(component), output));
        }

        /// <summary>
        /// Run already asserts there are no messages, so every reader here must stay silent on a
        /// variant that lacks its data.
        /// </summary>
        [Theory]
        [InlineData("Balcony")]
        [InlineData("Slabs")]
        [InlineData("Walls")]
        [InlineData("Wall Guides")]
        [InlineData("Site Boundary")]
        [InlineData("Custom Geometry")]
        [InlineData("Centerline")]
        [InlineData("Gridlines")]
        public void AVariantWithoutTheirDataGivesEmptyOutputs(string component)
        {
            var host = Run(component, "Empty");
            // Every output parameter of c, not only the first, must be empty.
            Assert.All(host["c"].Params.Output, output => Assert.Empty(host.Items("c", output.Name)));
        }
    }
}
