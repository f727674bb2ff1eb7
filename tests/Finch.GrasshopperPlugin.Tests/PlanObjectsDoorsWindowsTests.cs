/*
 * Tests that Finch components read plan objects, doors and windows from a variant, and that
 * Transition and Window build them from planes. The constructor writes one project with three
 * variants into the shared server fixture: a full "Base", an "Unknown types" variant, and a "No
 * windows yet" variant whose window list is null. Read builds a definition where a Finch
 * component, refreshed and set to the project and variant by name, feeds its Finch Data into the
 * component under test, labelled "c". Text flattens that component's output into one comparable
 * string.
 */
using System.Linq;
using Finch.Example;
using Finch.GrasshopperTypes;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    [Collection("Finch")]
    public class PlanObjectsDoorsWindowsTests
    {
        /// <summary>
        /// Closed 1600 by 2000 outline; the last point repeats the first. It serves as both the
        /// bed's 2D shape and its bounds.
        /// </summary>
        private const string Bed = "[[0,0],[1600,0],[1600,2000],[0,2000],[0,0]]";

        public PlanObjectsDoorsWindowsTests(FinchServerFixture server)
        {
            server.Write("projects/i5-p", "{\"id\": \"i5-p\", \"name\": \"i5 Plan\"}");
            server.Write("projects/i5-p/variants/i5-v", "{\"id\": \"i5-v\", \"name\": \"Base\"}");
            server.Write("projects/i5-p/variants/i5-bad", "{\"id\": \"i5-bad\", \"name\": \"Unknown types\"}");
            server.Write("projects/i5-p/variants/i5-x", "{\"id\": \"i5-x\", \"name\": \"No windows yet\"}");
            // The bed has a polyline and a mesh in shape2d, but the expected Object 2d group holds
            // only the polyline. Its accessibility bounds reach 600 past each side in x (-600 to
            // 2200), and these are what Outer Bounds is expected to show.
            server.Write("projects/i5-p/plan_object_templates/i5-bed", "{\"id\": \"i5-bed\", \"name\": \"Bed\", " +
                "\"shape2d\": [{\"type\": \"polyline\", \"points\": " + Bed + "}, {\"type\": \"mesh\", \"vertices\": [[0,0,0],[1600,0,0],[0,400,0]], \"faces\": [[0,1,2]]}], " +
                "\"bounds\": {\"polylines\": [{\"points\": " + Bed + "}]}, " +
                "\"accessibilityBounds\": {\"polylines\": [{\"points\": [[-600,0],[2200,0],[2200,2000],[-600,2000],[-600,0]]}]}}");
            // The sofa has no shape or bounds, so Objects In Variant expects <null> for its Object
            // 2d and no Outer Bounds item at its path.
            server.Write("projects/i5-p/plan_object_templates/i5-sofa", "{\"id\": \"i5-sofa\", \"name\": \"Sofa\"}");
            // Both beds sit in unit b0-s1-u2, and the expected Objects Position path {0;0;1;2}
            // ends with that unit's numbers. The flipped bed is expected with its plane's z axis
            // reversed (0,0,-1).
            server.Write("variants/i5-v/data/outputs/plan_object_instances", Data(
                "{\"planObjectTemplateId\": \"i5-bed\", \"unitId\": \"b0-s1-u2\", \"location\": [1000,2000,0], \"direction\": [0,1,0]}," +
                "{\"planObjectTemplateId\": \"i5-bed\", \"unitId\": \"b0-s1-u2\", \"location\": [5000,2000,0], \"direction\": [0,1,0], \"isFlipped\": true}"));
            // Expected widths are 900, 900 and 1800. Scale 0 gives the same 900 as scale 1, and
            // 1.125 on double_door gives 1800.
            server.Write("variants/i5-v/data/outputs/transition_instances", Data(
                "{\"definitionId\": \"door\", \"location\": [1000,0,0], \"direction\": [1,0,0], \"scale\": 0}," +
                "{\"definitionId\": \"door\", \"location\": [3000,0,0], \"direction\": [1,0,0], \"isFlipped\": true, \"scale\": 1}," +
                "{\"definitionId\": \"double_door\", \"location\": [6000,0,0], \"direction\": [0,1,0], \"scale\": 1.125}"));
            // Scale 0 gives the default width 1200 and sill 900. Scale 1.5 gives 1800 (1200 ×
            // 1.5). Windows Position expects the plane origin at location z + sill + height/2,
            // e.g. 3000 + 900 + 600 = 4500 and 3000 + 600 + 750 = 4350.
            server.Write("variants/i5-v/data/outputs/window_instances", Data(
                "{\"definitionId\": \"standard\", \"location\": [2000,0,3000], \"direction\": [1,0,0], \"scale\": 0}," +
                "{\"definitionId\": \"standard\", \"location\": [4000,0,3000], \"direction\": [1,0,0], \"scale\": 1.5, \"sillHeight\": 600, \"height\": 1500}"));
            // These door and window definition ids are unknown to the tested components, which
            // AnUnknownTypeInTheVariantIsTheComponentsError expects as each component's single
            // error.
            server.Write("variants/i5-bad/data/outputs/plan_object_instances", Data(
                "{\"planObjectTemplateId\": \"i5-sofa\", \"location\": [0,0,0], \"direction\": [1,0,0]}," +
                "{\"planObjectTemplateId\": \"i5-bed\", \"location\": [0,0,0], \"direction\": [1,0,0]}"));
            server.Write("variants/i5-bad/data/outputs/transition_instances", Data("{\"definitionId\": \"garage\", \"location\": [0,0,0], \"direction\": [1,0,0]}"));
            server.Write("variants/i5-bad/data/outputs/window_instances", Data("{\"definitionId\": \"skylight\", \"location\": [0,0,0], \"direction\": [1,0,0]}"));
            // A null value with no version is expected to give empty output and no messages, not
            // an error.
            server.Write("variants/i5-x/data/outputs/window_instances", "{\"type\": \"instances\", \"value\": null}");
        }

        /// <summary>
        /// Wraps the comma-separated items in the instances envelope that the variant outputs use.
        /// </summary>
        private static string Data(string items) => "{\"type\": \"instances\", \"version\": \"1\", \"value\": [" + items + "]}";

        private static Host Run(string definition)
        {
            var host = new Host();
            host.Run(definition);
            return host;
        }

        /// <summary>
        /// The variant is chosen by its name, with "*" for every variant. The component under test
        /// is always labelled "c".
        /// </summary>
        private static Host Read(string variant, string component) =>
            Run("f = Finch\nf.Refresh Data = true\nf.Project = i5 Plan\nf.Variants = " + variant + "\nc = " + component + "\nc.Finch Data <- f.Finch Data\n");

        /// <summary>
        /// GroupBy keeps the order in which each path first appears. Items join with " | " and
        /// branches with " ; ", so an output with no items gives "".
        /// </summary>
        private static string Text(Host host, string label, string output) =>
            string.Join(" ; ", host.Items(label, output).GroupBy(i => i.Path).Select(g => g.Key + " " + string.Join(" | ", g.Select(i => i.Text))));

        // One run a component: its outputs and what each holds, in pairs.
        [Theory]
        [InlineData("Objects In Variant", "*", "Name", "{0;0} Bed ; {0;1} Sofa ; {1;0} Bed", "Outer Bounds", "{0;0} polyline -600,0,0 2200,0,0 2200,2000,0 -600,2000,0 -600,0,0 ; {1;0} polyline -600,0,0 2200,0,0 2200,2000,0 -600,2000,0 -600,0,0",
            "Object 2d", "{0;0} group [polyline 0,0,0 1600,0,0 1600,2000,0 0,2000,0 0,0,0] ; {0;1} <null> ; {1;0} group [polyline 0,0,0 1600,0,0 1600,2000,0 0,2000,0 0,0,0]")]
        [InlineData("Objects Position", "Base", "Plane", "{0;0;1;2} plane 1000,2000,0 x 0,1,0 z 0,0,1 | plane 5000,2000,0 x 0,1,0 z 0,0,-1", "Id", "{0;0;1;2} i5-bed | i5-bed")]
        [InlineData("Transitions In Variant", "Base", "Door Width", "{0} 900 | 1800", "Door Types", "{0} door | double_door")]
        [InlineData("Transitions Position", "Base", "Plane", "{0} plane 1000,0,0 x 1,0,0 z 0,0,1 | plane 3000,0,0 x 1,0,0 z 0,0,-1 | plane 6000,0,0 x 0,1,0 z 0,0,1",
            "Door Width", "{0} 900 | 900 | 1800")]
        [InlineData("Windows In Variant", "Base", "Window Width", "{0} 1200 | 1800", "Sill Height", "{0} 900 | 600")]
        [InlineData("Windows In Variant", "No windows yet", "Window Width", "")]
        [InlineData("Windows Position", "Base", "Plane", "{0} plane 2000,0,4500 x 1,0,0 z 0,-1,0 | plane 4000,0,4350 x 1,0,0 z 0,-1,0", "Window Height", "{0} 1200 | 1500")]
        [InlineData("Windows Position", "No windows yet", "Plane", "")]
        public void ReadsTheVariantsObjectsDoorsAndWindows(string component, string variants, params string[] outputsAndExpected)
        {
            var host = Read(variants, component);
            Assert.Empty(host.Messages("c"));
            // The params hold output-name and expected-text pairs, so i steps by two.
            for (int i = 0; i < outputsAndExpected.Length; i += 2)
            {
                Assert.Equal(outputsAndExpected[i + 1], Text(host, "c", outputsAndExpected[i]));
            }
        }

        [Fact]
        public void ScalesADoorsSymbolWithItsWidth()
        {
            var host = Read("Base", "Transitions In Variant");
            // Transitions In Variant lists one item per door type ("door | double_door"), so item
            // 1 is the double door's symbol.
            var doubleDoor = host.Items("c", "Transition 2d")[1].Text;
            // The symbol starts at -900 with a 900-long leaf, half of the double door's 1800
            // width.
            Assert.StartsWith("group [polyline -900,0,0 -900,900,0, polyline -900,900,0 ", doubleDoor);
        }

        [Theory]
        [InlineData("Transitions In Variant", "Solution exception:Unknown door garage")]
        [InlineData("Transitions Position", "Solution exception:Unknown door type garage")]
        [InlineData("Windows In Variant", "Solution exception:Unknown window skylight")]
        [InlineData("Windows Position", "Solution exception:Unknown window type skylight")]
        public void AnUnknownTypeInTheVariantIsTheComponentsError(string component, string error)
        {
            // The whole message list must equal this one error, so no warnings may come with it.
            Assert.Equal(new[] { "Error: " + error }, Read("Unknown types", component).Messages("c"));
        }

        [Fact]
        public void TransitionBuildsDoorsFromPlanesWidthsAndTypes()
        {
            // Two planes and two widths share one type. The second plane's y axis is 0,-1,0, so
            // that door is expected flipped, with scale 2 (1800 / 900).
            var host = Run("t = Transition\nt.Plane = plane 1000,0,0 1,0,0 0,1,0\nt.Plane = plane 3000,0,0 1,0,0 0,-1,0\n" +
                "t.Door Width = 900\nt.Door Width = 1800\nt.Door Types = door\n");
            Assert.Equal("{0} door XY:1000, 0 Dir:1, 0 Scale:1 | door XY:3000, 0 Dir:1, 0 Scale:2 Flipped", Text(host, "t", "Transition"));
            // The second door's leaf starts at 3000 - 1800/2 = 2100 and runs 1800 along -y.
            Assert.Equal("polyline 2100,0,0 2100,-1800,0", host.Items("t", "Door Geometry").First(i => i.Path == "{0;1}").Text);
        }

        [Fact]
        public void WindowBuildsWindowsWithTheirOpening()
        {
            // Width 1800 gives scale 1.5 (1800 / 1200), with the default standard type.
            var host = Run("w = Window\nw.Plane = plane 2000,0,3000 1,0,0 0,0,1\nw.Window Width = 1800\nw.Sill Height = 600\n");
            Assert.Equal("{0} standard XY:2000, 0 Dir:1, 0 Scale:1.5 Sill:600", Text(host, "w", "Window"));
            // The opening spans x 2000 ± 900 = 1100..2900 and z 3000 + 600 = 3600 up to 3600 +
            // 1200 = 4800.
            Assert.Equal("{0;0} brep outer polyline 1100,0,3600 2900,0,3600 2900,0,4800 1100,0,4800 1100,0,3600", Text(host, "w", "Window Geometry"));
        }

        [Theory]
        [InlineData(UnitSystem.Meters, "0.9", 1)]
        [InlineData(UnitSystem.Meters, "36\"", 1.016)]
        [InlineData(UnitSystem.Feet, "2' 6\"", 0.846667)]
        public void ReadsAWidthInTheDocumentsUnitsOrFeetAndInches(UnitSystem units, string width, double scale)
        {
            // The unit system lives on the shared ActiveDoc, so finally resets it to millimetres
            // for later tests. Worked widths: 0.9 m = 900 mm gives scale 1; 36" = 914.4 mm gives
            // 914.4 / 900 = 1.016; 2' 6" = 762 mm gives 0.846667.
            RhinoDoc.ActiveDoc.ModelUnitSystem = units;
            try
            {
                var host = Run("t = Transition\nt.Plane = plane 0,0,0 1,0,0 0,1,0\nt.Door Width = " + width + "\nt.Door Types = door\n");
                var door = (TransitionType)host["t"].Params.Output[0].VolatileData.get_FirstItem(true);
                // Compared to six decimal places, because the inch conversions don't give exact
                // scales.
                Assert.Equal(scale, door.Value.Transition.Scale, 6);
            }
            finally
            {
                RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Millimeters;
            }
        }

        [Theory]
        [InlineData("t = Transition\nt.Plane = plane 0,0,0 1,0,0 0,1,0\nt.Door Width = 900\nt.Door Types = garage\n",
            "Error: Unknown Door Type garage, valid types are door, double_door, opening")]
        [InlineData("t = Transition\nt.Plane = plane 0,0,0 1,0,0 0,1,0\nt.Door Width = wide\nt.Door Types = door\n",
            "Error: Solution exception:Can't convert wide into a number")]
        [InlineData("t = Window\nt.Plane = plane 0,0,0 1,0,0 0,1,0\nt.Window Width = 900\nt.Window Types = skylight\n",
            "Error: Unknown Window Type skylight, valid types are standard, floor_to_ceiling, small")]
        public void AnUnknownTypeOrUnreadableWidthIsTheComponentsMessage(string definition, string message)
        {
            var host = Run(definition);
            // An unknown type gives a message listing the valid types. An unparseable width
            // instead surfaces as a solution exception.
            Assert.Equal(new[] { message }, host.Messages("t"));
            // Either failure leaves the first output empty.
            Assert.Empty(host.Items("t", host["t"].Params.Output[0].Name));
        }

        [Fact]
        public void MovingAWindowOrDoorLeavesTheOriginalInPlace()
        {
            var host = Run("t = Transition\nt.Plane = plane 0,0,0 1,0,0 0,1,0\nt.Door Width = 900\nt.Door Types = door\n" +
                "w = Window\nw.Plane = plane 0,0,0 1,0,0 0,0,1\nw.Window Width = 1200\n");
            var move = Transform.Translation(100, 0, 0);
            var door = (TransitionType)host["t"].Params.Output[0].VolatileData.get_FirstItem(true);
            var window = (WindowType)host["w"].Params.Output[0].VolatileData.get_FirstItem(true);
            // Transform returns a new moved object. The asserts below check that the original
            // still sits at x = 0.
            Assert.Equal(100, ((TransitionType)door.Transform(move)).Value.Location[0]);
            Assert.Equal(100, ((WindowType)window.Transform(move)).Value.Location[0]);
            Assert.Equal(0, door.Value.Location[0]);
            Assert.Equal(0, window.Value.Location[0]);
        }
    }
}
