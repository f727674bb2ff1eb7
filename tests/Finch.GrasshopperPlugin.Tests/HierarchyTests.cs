/*
 * Checks the components that read a project's space types, programs and custom properties, and a
 * variant's buildings, stories, units and spaces. The constructor writes a project with two space
 * types, one program and two custom properties, and a variant "Two towers" whose building "0" uses
 * digit ids while "b1" uses lettered ids. For the variant "Bare" it writes no data at all. Run
 * lower-cases each component name into its label and connects it to one Finch component, and the
 * assertions read outputs by that label. The space type and program flags (NIA, GFA, UFA
 * exclusion, slab cut, vertical transport) drive the Exclude, Hole and Vertical outputs and what
 * the menu options change.
 */
using System;
using System.Linq;
using Finch.Example;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    /// <summary>
    /// Space Types, Custom Properties, Building, Story, Unit and Space on a variant with two buildings: "0" with
    /// digit ids and "b1" with lettered ones (b1-s0-u1), whose paths must come out the same way.
    /// </summary>
    [Collection("Finch")]
    public class HierarchyTests
    {
        /// <summary>
        /// Relative data prefix of variant i3-v.
        /// </summary>
        private const string Data = "variants/i3-v/data/";

        /// <summary>
        /// Bedroom is excluded from NIA, and Stair is excluded from GFA, cuts the slab and counts
        /// as vertical transport. The Residential program is excluded from NIA and UFA.
        /// </summary>
        public HierarchyTests(FinchServerFixture server)
        {
            server.Write("projects/i3-p", "{\"id\": \"i3-p\", \"name\": \"I3 Project\", \"spaceTypes\": [" +
                "{\"id\": \"st-bed\", \"displayName\": \"Bedroom\", \"color\": \"#00FF00\", \"class\": \"bedroom\", \"niaExclude\": true, \"customPropertyValues\": {\"cp-beds\": 2}}," +
                "{\"id\": \"st-stair\", \"displayName\": \"Stair\", \"color\": \"#0000FF\", \"gfaExclude\": true, \"slabCut\": true, \"verticalTransportation\": true}]," +
                "\"programs\": [{\"id\": \"pr-res\", \"displayName\": \"Residential\", \"color\": \"#FF8000\", \"niaExclude\": true, \"ufaExclude\": true, \"customPropertyValues\": {\"cp-people\": 4}}]," +
                "\"customProperties\": [{\"id\": \"cp-people\", \"displayName\": \"People\", \"scope\": \"program\", \"measure\": \"count\", \"unit\": \"persons\"}," +
                "{\"id\": \"cp-beds\", \"displayName\": \"Beds\", \"scope\": \"space type\", \"measure\": \"count\", \"unit\": \"beds\"}]}");
            server.Write("projects/i3-p/variants/i3-v", "{\"id\": \"i3-v\", \"name\": \"Two towers\"}");
            // "Bare" has no datasets written for it.
            server.Write("projects/i3-p/variants/i3-bare", "{\"id\": \"i3-bare\", \"name\": \"Bare\"}");
            // Anchor groups with a location and a direction, printed by Building's Anchor Point.
            server.Write(Data + "inputs/groups", Doc("[{\"id\": \"g-a\", \"location\": [0,0,0], \"direction\": [1,0,0]}, {\"id\": \"g-b\", \"location\": [100,0,0], \"direction\": [0,1,0]}]"));
            // Default outer wall width, which Building prints as 300.
            server.Write(Data + "inputs/default_wall_widths", Doc("{\"outer\": {\"value\": {\"site\": {\"default\": 300}}}}"));
            // Tower A names group g-a. Tower B has no input group id.
            server.Write(Data + "outputs/buildings", Doc("[{\"id\": \"0\", \"name\": \"Tower A\", \"inputGroupId\": \"g-a\", \"mesh\": " + Mesh(0) + "}, {\"id\": \"b1\", \"name\": \"Tower B\", \"mesh\": " + Mesh(100) + "}]"));
            // Wall guides: edge 1 repeats edge 0 reversed, edge 2 is a separator, edge 3 comes from a unit plan.
            string guides = "{\"guides\": {\"0\": " + Guide("simple", 200, "story-plan") + ", \"1\": " + Guide("simple", 200, "story-plan") + ", \"2\": " + Guide("none", 0, "story-plan") + ", \"3\": " + Guide("simple", 100, "unit-plan") + "}, " +
                "\"edgeGraph\": {\"vertices\": [[0,0,0],[10,0,0],[10,10,0]], \"edges\": [[0,1],[1,0],[1,2],[0,2]]}}";
            // Stories are written as 0-10, 0-2, 0-0 with heights 3300, 3200, 3000, so the order by
            // number differs from the order by text. Only 0-0 has a hole and wall guides.
            server.Write(Data + "outputs/stories", Doc("[" + Story("0-10", 3300, Poly(Sq(0, 0, 10, 10))) + ", " + Story("0-2", 3200, Poly(Sq(0, 0, 10, 10))) + ", " +
                Story("0-0", 3000, Poly(Sq(0, 0, 10, 10), Sq(4, 4, 6, 6)), guides) + ", " + Story("b1-s0", 2800, Poly(Sq(100, 0, 110, 10))) + "]"));
            // Unit 0-0-0 has a program and a GIA boundary, and b1-s0-u1 has neither.
            server.Write(Data + "outputs/units", Doc("[{\"id\": \"0-0-0\", \"storyId\": \"0-0\", \"programID\": \"pr-res\", \"boundsPolygon\": " + Poly(Sq(0, 0, 5, 10)) +
                ", \"polygon\": " + Poly(Sq(1, 1, 5, 9)) + ", \"giaBoundary\": " + Poly(Sq(0.5, 0.5, 5, 9.5)) + "}, " +
                "{\"id\": \"b1-s0-u1\", \"storyId\": \"b1-s0\", \"boundsPolygon\": " + Poly(Sq(100, 0, 105, 10)) + ", \"polygon\": " + Poly(Sq(101, 1, 105, 9)) + "}]"));
            // Bedroom spans x 0..3 and Stair 3..5, and b1's space has a null space type.
            server.Write(Data + "outputs/spaces", Doc("[" + Space("0-0-0-0", "0-0-0", "st-bed", 0, 3) + ", " + Space("0-0-0-1", "0-0-0", "st-stair", 3, 5) + ", " + Space("b1-s0-u1-x0", "b1-s0-u1", null, 100, 105) + "]"));
            // The variant's calculated People result is 12 for pr-res, and there is no Beds
            // result.
            server.Write(Data + "outputs/variant_stats", Doc("{\"totalGfa\": 250, \"buildingCount\": 2, \"customProperties\": {\"pr-res\": {\"cp-people\": 12}}}"));
            server.Write(Data + "outputs/walls", Doc("[]"));
        }

        /// <summary>
        /// Every document uses type "t" and version "1", with the given value.
        /// </summary>
        private static string Doc(string value) => "{\"type\": \"t\", \"version\": \"1\", \"value\": " + value + "}";

        /// <summary>
        /// Closed rectangle at z 0, five points, the last repeating the first.
        /// </summary>
        private static string Sq(double x0, double y0, double x1, double y1) =>
            "{\"type\": \"polyline\", \"points\": [[" + x0 + "," + y0 + ",0],[" + x1 + "," + y0 + ",0],[" + x1 + "," + y1 + ",0],[" + x0 + "," + y1 + ",0],[" + x0 + "," + y0 + ",0]]}";

        private static string Poly(params string[] rings) => "{\"type\": \"polygon\", \"polylines\": [" + string.Join(",", rings) + "]}";

        /// <summary>
        /// One triangle from x to x + 10 along x, then up to y 10.
        /// </summary>
        private static string Mesh(double x) => "{\"type\": \"mesh\", \"vertices\": [[" + x + ",0,0],[" + (x + 10) + ",0,0],[" + (x + 10) + ",10,0]], \"faces\": [[0,1,2]]}";

        /// <summary>
        /// A wall guide with a type, a width and a source.
        /// </summary>
        private static string Guide(string type, double width, string source) => "{\"type\": {\"type\": \"" + type + "\", \"width\": " + width + "}, \"source\": \"" + source + "\"}";

        /// <summary>
        /// Every story's interior is the square 1..9, which the Net menu option shows. Without
        /// guides, wallGuides is written as JSON null.
        /// </summary>
        private static string Story(string id, double height, string exterior, string guides = "null") =>
            "{\"id\": \"" + id + "\", \"height\": " + height + ", \"exteriorPolygon\": " + exterior + ", \"interiorPolygon\": " + Poly(Sq(1, 1, 9, 9)) + ", \"wallGuides\": " + guides + "}";

        /// <summary>
        /// The polygon is the bounds inset by 1 on the left and in y, e.g. Space(…, 0, 3) gives
        /// bounds 0..3 and polygon 1..3 x 1..9.
        /// </summary>
        private static string Space(string id, string unit, string type, double x0, double x1) =>
            "{\"id\": \"" + id + "\", \"unitId\": \"" + unit + "\", \"spaceTypeId\": " + (type == null ? "null" : "\"" + type + "\"") +
            ", \"boundsPolygon\": " + Poly(Sq(x0, 0, x1, 10)) + ", \"polygon\": " + Poly(Sq(x0 + 1, 1, x1, 9)) + "}";

        /// <summary>
        /// Printed form of a planar Brep with a single outer loop.
        /// </summary>
        private static string Brep(double x0, double y0, double x1, double y1) =>
            $"brep outer polyline {x0},{y0},0 {x1},{y0},0 {x1},{y1},0 {x0},{y1},0 {x0},{y0},0";

        /// <summary>
        /// Each component is labelled with its name in lower case, e.g. "Space Types" becomes
        /// "space types", and connected to f.
        /// </summary>
        private static Host Run(string variant, params string[] components)
        {
            var host = new Host();
            host.Run("f = Finch\nf.Refresh Data = true\nf.Project = I3 Project\nf.Variants = " + variant + "\n" +
                string.Concat(components.Select(c => c.ToLower() + " = " + c + "\n" + c.ToLower() + ".Finch Data <- f.Finch Data\n")));
            return host;
        }

        /// <summary>
        /// Only the texts, for outputs whose paths are checked elsewhere or do not matter.
        /// </summary>
        private static string[] Texts(Host host, string label, string output) => host.Items(label, output).Select(i => i.Text).ToArray();

        /// <summary>
        /// Pairs each text with one path, matching the tuple form of Host.Items.
        /// </summary>
        private static (string, string)[] Items(string path, params string[] texts) => texts.Select(t => (path, t)).ToArray();

        [Fact]
        public void SpaceTypesListsTheProjectsSpaceTypes()
        {
            var host = Run("Two towers", "Space Types");
            Assert.Equal(Items("{0}", "Bedroom", "Stair"), host.Items("space types", "Space Type"));
            // Stair has no class and prints "None".
            Assert.Equal(new[] { "bedroom", "None" }, Texts(host, "space types", "Space Type Class"));
            Assert.Equal(new[] { "#00FF00", "#0000FF" }, Texts(host, "space types", "Space Type Color"));
        }

        [Fact]
        public void CustomPropertiesOfProgramsAndSpaceTypesWithTheVariantsResults()
        {
            var host = Run("Two towers", "Custom Properties");
            Assert.Equal(Items("{0}", "People", "Beds"), host.Items("custom properties", "Property Name"));
            Assert.Equal(new[] { "program", "space type" }, Texts(host, "custom properties", "Scope"));
            Assert.Equal(new[] { "persons", "beds" }, Texts(host, "custom properties", "Unit"));
            // Values come from each definition's customPropertyValues: 4 people on the program and
            // 2 beds on Bedroom.
            Assert.Equal(new[] { "4", "2" }, Texts(host, "custom properties", "Value"));
            Assert.Equal(new[] { "Residential", "Bedroom" }, Texts(host, "custom properties", "Display Name"));
            // Results come from variant_stats. Beds has none there and prints null.
            Assert.Equal(new[] { "12", "<null>" }, Texts(host, "custom properties", "Calculated Result"));
        }

        [Fact]
        public void BuildingGivesMassesIdsAnchorsNamesAndStoryHeightsSortedById()
        {
            var host = Run("Two towers", "Building");
            Assert.Equal(Items("{0}", "0", "b1"), host.Items("building", "Building Id"));
            Assert.Equal(new[] { "Tower A", "Tower B" }, Texts(host, "building", "Building Name"));
            // Each mesh's box shows its x offset: 0..10 for Tower A and 100..110 for Tower B.
            Assert.Equal(new[] { "mesh 3 vertices 1 faces, box 0,0,0 10,10,0", "mesh 3 vertices 1 faces, box 100,0,0 110,10,0" }, Texts(host, "building", "Building Mass"));
            // Tower B has no input group id: it takes the group at its own index.
            string nl = Environment.NewLine;
            // Prints the group id, location, direction and location, one per line.
            Assert.Equal(new[] { $"g-a{nl}0,0,0{nl}1,0,0{nl}0,0,0", $"g-b{nl}100,0,0{nl}0,1,0{nl}100,0,0" }, Texts(host, "building", "Anchor Point"));
            // Stories 0-10, 0-2, 0-0 come in that order; the heights follow the story number, not the text.
            Assert.Equal(new[] { ("{0;0}", "3000"), ("{0;0}", "3200"), ("{0;0}", "3300"), ("{0;1}", "2800") }, host.Items("building", "Story Height"));
            // One value, taken from the site's default outer width.
            Assert.Equal(new[] { "300" }, Texts(host, "building", "Outer Wall Width"));
        }

        [Fact]
        public void StoryGivesSurfacesPrefixedIdsAndTheStoryPlansWallsOncePerEdge()
        {
            // Ids get the variant id and "_" as a prefix. The last path index is the story number,
            // so 0-10 lands on {0;0;10}, and the lettered b1-s0 reads as story 0 of building 1.
            var host = Run("Two towers", "Story");
            Assert.Equal(new[] { ("{0;0;0}", "i3-v_0-0"), ("{0;0;2}", "i3-v_0-2"), ("{0;0;10}", "i3-v_0-10"), ("{0;1;0}", "i3-v_b1-s0") }, host.Items("story", "Id"));
            // Story 0-0 comes first, with its 4..6 hole as an inner loop.
            Assert.Equal(Brep(0, 0, 10, 10) + " inner polyline 4,4,0 6,4,0 6,6,0 4,6,0 4,4,0", Texts(host, "story", "Stories")[0]);
            // Edges 0 and 1 are the same line in both directions and give one wall. Edge 2 has
            // type none and becomes a separator. Edge 3 comes from a unit plan and is not listed.
            Assert.Equal(Items("{0;0;0}", "polyline 0,0,0 10,0,0"), host.Items("story", "Walls"));
            Assert.Equal(Items("{0;0;0}", "200"), host.Items("story", "Wall Width"));
            Assert.Equal(Items("{0;0;0}", "polyline 10,0,0 10,10,0"), host.Items("story", "Separators"));
            // The walls output has a branch for each of the four stories, although only 0-0 has
            // walls.
            Assert.Equal(4, host["story"].Params.Output[2].VolatileData.Paths.Count);
        }

        [Fact]
        public void UnitGivesOneBranchPerUnitWithItsStoryHeightAndProgram()
        {
            var host = Run("Two towers", "Unit");
            // The path ends in the unit number, so b1-s0-u1 lands on {0;1;0;1}.
            Assert.Equal(new[] { ("{0;0;0;0}", "i3-v_0-0-0"), ("{0;1;0;1}", "i3-v_b1-s0-u1") }, host.Items("unit", "Unit Id"));
            Assert.Equal(new[] { Brep(0, 0, 5, 10), Brep(100, 0, 105, 10) }, Texts(host, "unit", "Surface"));
            Assert.Equal(new[] { "3000", "2800" }, Texts(host, "unit", "Height"));
            // The colour comes from the unit's program (#FF8000 gives 255,128,0), or white without
            // one.
            Assert.Equal(new[] { "color 255,128,0", "color 255,255,255" }, Texts(host, "unit", "Color"));
            Assert.Equal(new[] { "Residential", "Undefined" }, Texts(host, "unit", "Program"));
            // Neither unit is excluded under the default boundary, even though Residential is
            // excluded from NIA.
            Assert.Equal(new[] { "False", "False" }, Texts(host, "unit", "Exclude"));
        }

        [Fact]
        public void SpaceGivesEverySpaceOfAUnitOnItsBranch()
        {
            var host = Run("Two towers", "Space");
            // Both of unit 0-0-0's spaces share its branch.
            Assert.Equal(new[] { ("{0;0;0;0}", "i3-v_0-0-0-0"), ("{0;0;0;0}", "i3-v_0-0-0-1"), ("{0;1;0;1}", "i3-v_b1-s0-u1-x0") }, host.Items("space", "Space Id"));
            Assert.Equal(new[] { Brep(0, 0, 3, 10), Brep(3, 0, 5, 10), Brep(100, 0, 105, 10) }, Texts(host, "space", "Surface"));
            // Each space takes the height of its story.
            Assert.Equal(new[] { "3000", "3000", "2800" }, Texts(host, "space", "Height"));
            Assert.Equal(new[] { "color 0,255,0", "color 0,0,255", "color 255,255,255" }, Texts(host, "space", "Color"));
            Assert.Equal(new[] { "Bedroom", "Stair", "Undefined" }, Texts(host, "space", "Space Type"));
            // Stair is excluded from GFA and is the only space marked excluded by default.
            Assert.Equal(new[] { "False", "True", "False" }, Texts(host, "space", "Exclude"));
            // Hole follows slab cut and Vertical follows vertical transport, so only Stair is
            // true.
            Assert.Equal(new[] { "false", "true", "false" }, Texts(host, "space", "Hole"));
            Assert.Equal(new[] { "false", "true", "false" }, Texts(host, "space", "Vertical"));
        }

        /// <summary>
        /// Each case picks a menu option and checks the component's message, the first branch's
        /// surfaces and the first Exclude value. For Unit UFA the surfaces are the two space
        /// polygons, 1..3 and 4..5, rather than the unit polygon.
        /// </summary>
        [Theory]
        [InlineData("Story", "Net", "Stories", "Net", "brep outer polyline 1,1,0 9,1,0 9,9,0 1,9,0 1,1,0", null)]
        [InlineData("Space", "Net", "Surface", "Net", "brep outer polyline 1,1,0 3,1,0 3,9,0 1,9,0 1,1,0 | brep outer polyline 4,1,0 5,1,0 5,9,0 4,9,0 4,1,0", "True")]
        [InlineData("Unit", "NIA", "Surface", "NIA", "brep outer polyline 1,1,0 5,1,0 5,9,0 1,9,0 1,1,0", "True")]
        [InlineData("Unit", "GIA", "Surface", "GIA", "brep outer polyline 0.5,0.5,0 5,0.5,0 5,9.5,0 0.5,9.5,0 0.5,0.5,0", "False")]
        [InlineData("Unit", "UFA", "Surface", "UFA", "brep outer polyline 1,1,0 3,1,0 3,9,0 1,9,0 1,1,0 | brep outer polyline 4,1,0 5,1,0 5,9,0 4,9,0 4,1,0", "True")]
        public void TheMenuSwitchesTheBoundaryAndWhatExcludeMeans(string component, string click, string output, string label, string surfaces, string exclude)
        {
            var host = Run("Two towers", component);
            string c = component.ToLower();
            // Clicks the menu item by name on the component.
            host.Run("click " + c + " " + click);
            Assert.Equal(label, host[c].Message);
            // Only the first branch is compared, which holds unit 0-0-0, its spaces, or story 0-0.
            var first = host.Items(c, output).First().Path;
            Assert.Equal(surfaces, string.Join(" | ", host.Items(c, output).Where(i => i.Path == first).Select(i => i.Text)));
            // Story has no Exclude output, so its case passes null.
            if (exclude != null)
            {
                Assert.Equal(exclude, Texts(host, c, "Exclude")[0]);
            }
        }

        /// <summary>
        /// Building and Story warn when their dataset is missing, and the others stay silent.
        /// </summary>
        [Theory]
        [InlineData("Key Figures", null)]
        [InlineData("Custom Properties", null)]
        [InlineData("Building", "Warning: No outputs/buildings in this variant, nothing to show. Generate the variant in Finch first.")]
        [InlineData("Story", "Warning: No outputs/stories in this variant, nothing to show. Generate the variant in Finch first.")]
        [InlineData("Unit", null)]
        [InlineData("Space", null)]
        public void AVariantWithoutItsDataGivesEmptyOutputsOrTheComponentsMessage(string component, string message)
        {
            var host = Run("Bare", component);
            string c = component.ToLower();
            // When no message is given, exactly zero messages are expected.
            Assert.Equal(message == null ? new string[0] : new[] { message }, host.Messages(c));
            // Every output must be empty, whether or not a warning was shown.
            Assert.All(host[c].Params.Output, o => Assert.Empty(host.Items(c, o.Name)));
        }
    }
}
