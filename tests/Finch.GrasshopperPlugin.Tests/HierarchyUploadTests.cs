/*
 * Runs a Finch component against project I6 Project and then drives the upload components through
 * a Host using text scripts, reading back what the server fixture stored. The constructor seeds
 * JSON documents for three variants of that project and for two other projects. Those variants
 * have one building, two buildings on separate input groups, and one building with no mass. Each
 * test calls Run, whose second script turns on the trigger (Send or Create) only after the first
 * has wired and loaded everything. Get, Actions and Numbers turn the stored documents into parsed
 * JSON, ordinally sorted strings or rounded coordinate text, so assertions do not depend on stored
 * order or floating-point noise.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Finch.Example;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    /// <summary>
    /// Create Variant and the uploads of a variant's hierarchy, each flipped to Send once its Finch data has loaded,
    /// as a user does; what they send is read back from the server stand-in.
    /// </summary>
    [Collection("Finch")]
    public class HierarchyUploadTests
    {
        /// <summary>
        /// Path prefix of variant i6-v's data documents; the tests append inputs/... or outputs/...
        /// to it for both seeding and reading back.
        /// </summary>
        private const string Data = "variants/i6-v/data/";
        private readonly FinchServerFixture server;

        public HierarchyUploadTests(FinchServerFixture server)
        {
            // The project's space types and programs are matched by display name without regard to
            // case, so BATH gives st-bath and residential gives pr-res in the assign tests below.
            this.server = server;
            server.Write("projects/i6-p", "{\"id\": \"i6-p\", \"name\": \"I6 Project\", \"spaceTypes\": [{\"id\": \"st-bed\", \"displayName\": \"Bedroom\"}, {\"id\": \"st-bath\", \"displayName\": \"Bath\"}]," +
                " \"programs\": [{\"id\": \"pr-res\", \"displayName\": \"Residential\"}, {\"id\": \"pr-off\", \"displayName\": \"Office\"}]}");
            server.Write("projects/i6-p/variants/i6-v", "{\"id\": \"i6-v\", \"name\": \"Base\"}");
            server.Write(Data + "inputs/groups", Doc("[{\"id\": \"g-a\", \"location\": [0,0,0], \"direction\": [1,0,0]}]"));
            server.Write(Data + "inputs/building_mass", Doc("[" + Mesh + "]"));
            server.Write(Data + "outputs/buildings", Doc("[{\"id\": \"0\", \"name\": \"A\", \"inputGroupId\": \"g-a\", \"mesh\": " + Mesh + "}]"));
            // Variant i6-v has two seeded stories, 0-0 and 0-1, each 3000 high, under a mass 9000
            // high.
            server.Write(Data + "outputs/stories", Doc("[" + Story("0-0") + ", " + Story("0-1") + "]"));
            // a second variant with two buildings, each on its own input group
            server.Write("projects/i6-p/variants/i6-t", "{\"id\": \"i6-t\", \"name\": \"Two\"}");
            // Group g-b sits 20000 along x, so a transform applied to the second building shows up
            // only on it.
            server.Write("variants/i6-t/data/inputs/groups", Doc("[{\"id\": \"g-a\", \"location\": [0,0,0], \"direction\": [1,0,0]}, {\"id\": \"g-b\", \"location\": [20000,0,0], \"direction\": [1,0,0]}]"));
            server.Write("variants/i6-t/data/inputs/building_mass", Doc("[" + Mesh + ", " + Mesh + "]"));
            server.Write("variants/i6-t/data/outputs/buildings", Doc("[{\"id\": \"0\", \"name\": \"A\", \"inputGroupId\": \"g-a\", \"mesh\": " + Mesh + "}, " +
                "{\"id\": \"1\", \"name\": \"B\", \"inputGroupId\": \"g-b\", \"mesh\": " + Mesh + "}]"));
            // a third variant whose building has no mass
            server.Write("projects/i6-p/variants/i6-x", "{\"id\": \"i6-x\", \"name\": \"Bare\"}");
            // Variant i6-x gets a building with no mesh and no inputs at all, which exercises the
            // story height case with nothing to measure.
            server.Write("variants/i6-x/data/outputs/buildings", Doc("[{\"id\": \"0\", \"name\": \"A\"}]"));
            server.Write("projects/i6-q", "{\"id\": \"i6-q\", \"name\": \"I6 Other\"}");
            server.Write("projects/i6-q/variants/i6-w", "{\"id\": \"i6-w\", \"name\": \"Base\"}");
            server.Write("projects/i6-n", "{\"id\": \"i6-n\", \"name\": \"I6 New\"}");
            // xUnit builds a new instance for each test, so this runs before every test; emptying
            // the actions folders keeps Actions() to what the current test sent, and emptying
            // i6-n's variants lets the Create Variant tests count from zero.
            foreach (string folder in new[] { "variants/i6-v/actions", "variants/i6-t/actions", "variants/i6-x/actions", "projects/i6-n/variants" })
            {
                string path = Path.Combine(server.DataFolder, folder);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                Directory.CreateDirectory(path);
            }
        }

        // A building mass 9000 high.
        private const string Mesh = "{\"type\": \"mesh\", \"vertices\": [[0,0,0],[10,0,0],[10,10,9000]], \"faces\": [[0,1,2]]}";

        /// <summary>
        /// A 3000-high story whose exterior is a closed 10 by 10 square, with the first point
        /// repeated at the end.
        /// </summary>
        private static string Story(string id) => "{\"id\": \"" + id + "\", \"height\": 3000, \"exteriorPolygon\": {\"type\": \"polygon\", \"polylines\": " +
            "[{\"type\": \"polyline\", \"points\": [[0,0,0],[10,0,0],[10,10,0],[0,10,0],[0,0,0]]}]}}";

        /// <summary>
        /// Wraps a value in the typed document envelope; seeded documents use type "t", while
        /// uploads write their own type, such as array&lt;mesh&gt;, which the tests assert.
        /// </summary>
        private static string Doc(string value) => "{\"type\": \"t\", \"version\": \"1\", \"value\": " + value + "}";

        // The Finch component on Base of the project, the components, a solve, then Send (or Create) turned on.
        private static Host Run(string components, string send, string project = "I6 Project", string variants = "Base")
        {
            // Refresh Data is set in the first script so the Finch data is loaded before the
            // second script turns the trigger on; setting the trigger in the same script would
            // fire it too early.
            var host = new Host();
            host.Run("f = Finch\nf.Refresh Data = true\nf.Project = " + project + "\nf.Variants = " + variants + "\n" + components);
            host.Run(send);
            return host;
        }

        /// <summary>
        /// Parses the body of a GET against the server fixture, whether an object document or an
        /// array of actions.
        /// </summary>
        private JToken Get(string path) => JToken.Parse(server.Send(HttpMethod.Get, path));

        // The actions kept for the variant as "type payload", sorted.
        private string[] Actions(string variant = "i6-v") =>
            Get("variants/" + variant + "/actions").Select(a => a["type"] + " " + a["payload"].ToString(Newtonsoft.Json.Formatting.None)).OrderBy(a => a, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Each point becomes its coordinates rounded to 6 places and joined by commas, with points
        /// joined by spaces; [[100,0,0],[100,10,0]] gives "100,0,0 100,10,0", and the rounding
        /// absorbs error from rotations.
        /// </summary>
        private static string Numbers(JToken points) => string.Join(" ", points.Select(p => string.Join(",", p.Select(c => Math.Round((double)c, 6)))));

        [Fact]
        public void CreateVariantMakesVariantsTheFinchComponentThenReads()
        {
            var host = Run("c = Create Variant\nc.Project = I6 New\nc.Variant Names = Option A\nc.Variant Names = Option B\nf.Variants = *\n", "c.Create = true", "I6 New");
            // A second refresh is needed because the Finch component loaded its variants before
            // Create added Option A and Option B.
            host.Run("f.Refresh Data = true");
            Assert.Equal(new[] { "I6 New:Option A", "I6 New:Option B" }, host.Items("f", "Finch Data").Select(i => i.Text).OrderBy(t => t));
        }

        [Theory]
        [InlineData("n", 0)]
        [InlineData("y", 11)]
        public void AboveTenNamesCreateVariantAsksFirst(string answer, int created)
        {
            // Eleven names is above ten, so Create Variant asks on the console; the answer is fed
            // through Console.In and restored in finally so later tests read the real input.
            TextReader input = Console.In;
            Console.SetIn(new StringReader(answer + "\n"));
            try
            {
                // The project is named here by its id i6-n while the Finch component uses the name
                // I6 New; "n" creates none of the variants and "y" creates all 11.
                Run("c = Create Variant\nc.Project = i6-n\n" + string.Concat(Enumerable.Range(0, 11).Select(i => "c.Variant Names = V" + i + "\n")), "c.Create = true", "I6 New");
            }
            finally
            {
                Console.SetIn(input);
            }
            Assert.Equal(created, Get("projects/i6-n/variants").Count());
        }

        [Fact]
        public void BuildingMassUploadSendsABrepAsAMeshOnlyWhenSendTurnsTrue()
        {
            // The 10 by 20 by 30 box comes back as a mesh of 24 vertices and 12 triangles, which
            // is four unshared corners and two triangles for each of its six faces.
            var host = Run("m = Building Mass Upload\nm.Building Mass = box 0,0,0 10,20,30\nm.Finch Data <- f.Finch Data\n", "m.Send = true");
            var mass = Get(Data + "inputs/building_mass");
            Assert.Equal("array<mesh>", (string)mass["type"]);
            var mesh = mass["value"].Single();
            Assert.Equal("mesh", (string)mesh["type"]);
            Assert.Equal(24, mesh["vertices"].Count());
            Assert.Equal(12, mesh["faces"].Count(f => f.Count() == 3));
            // Takes the per-axis minimum and then the per-axis maximum of the vertices, so the
            // box's extent reads "0,0,0 10,20,30".
            Assert.Equal("0,0,0 10,20,30", string.Join(" ", new Func<double[], double>[] { c => c.Min(), c => c.Max() }
                .Select(f => string.Join(",", Enumerable.Range(0, 3).Select(axis => f(mesh["vertices"].Select(v => (double)v[axis]).ToArray()))))));

            // Send staying true sends nothing more; false, then true again sends the new mass.
            host.Run("m.Building Mass = box 0,0,0 1,1,1");
            // Changing the mass while Send stays true leaves the stored document exactly as it
            // was.
            Assert.Equal(mass.ToString(), Get(Data + "inputs/building_mass").ToString());
            // Only a false, solve, true sequence resends; the new 1 by 1 by 1 box then has a top z
            // of 1.
            host.Run("m.Send = false\nsolve\nm.Send = true");
            Assert.Equal(1, Get(Data + "inputs/building_mass")["value"][0]["vertices"].Max(v => (double)v[2]));
        }

        [Fact]
        public void BuildingTransformMovesTheMassAndTheGroupTheBuildingComponentReadsBack()
        {
            // The transform moves 100 along x and turns 90 degrees, so (x,y) becomes (100-y,x):
            // (10,0,0) goes to (100,10,0) and (10,10,9000) to (90,10,9000). The group's direction
            // turns from (1,0,0) to (0,1,0).
            var host = Run("b = Building\nb.Finch Data <- f.Finch Data\nt = Building Transform\nt.Building Id <- b.Building Id\nt.Transform = transform 100,0,0 90\nt.Finch Data <- f.Finch Data\n", "t.Send = true");
            Assert.Equal("100,0,0 100,10,0 90,10,9000", Numbers(Get(Data + "inputs/building_mass")["value"][0]["vertices"]));
            var group = Get(Data + "inputs/groups")["value"].Single();
            Assert.Equal("g-a 100,0,0 0,1,0", group["id"] + " " + Numbers(new JArray(group["location"], group["direction"])));
            Assert.Equal("array<input_group>", (string)Get(Data + "inputs/groups")["type"]);

            // The upload changed the variant: the Finch component is outdated, and a second send is refused until it is refreshed.
            Assert.True(host.WaitUntil(() => host["f"].Message == "Data outdated!", 10000));
            host.Run("t.Send = false\nsolve\nt.Send = true");
            Assert.Equal(new[] { "Error: Input data is outdated, please refesh the Finch Component." }, host.Messages("t"));
            host.Run("f.Refresh Data = true");
            // After the refresh the Building component reads g-a's new location back as its anchor
            // point.
            Assert.StartsWith("g-a" + Environment.NewLine + "100,0,0", host.Items("b", "Anchor Point").Single().Text);

            // two buildings: each takes the transform at its id's place
            Run("b = Building\nb.Finch Data <- f.Finch Data\nt = Building Transform\nt.Building Id <- b.Building Id\nt.Transform = transform 5000,0,0 90\n" +
                "t.Transform = transform 0,-3000,0\nt.Finch Data <- f.Finch Data\n", "t.Send = true", variants: "Two");
            // The first transform applies to building 0 on g-a (moved to 5000,0,0 and turned to
            // 0,1,0). The second applies to building 1 on g-b, which is shifted from 20000,0,0 to
            // 20000,-3000,0 with its direction unchanged, and its mass moves -3000 in y.
            var groups = Get("variants/i6-t/data/inputs/groups")["value"];
            Assert.Equal(new[] { "g-a 5000,0,0 0,1,0", "g-b 20000,-3000,0 1,0,0" }, groups.Select(g => g["id"] + " " + Numbers(new JArray(g["location"], g["direction"]))));
            Assert.Equal("0,-3000,0 10,-3000,0 10,-2990,9000", Numbers(Get("variants/i6-t/data/inputs/building_mass")["value"][1]["vertices"]));
        }

        [Fact]
        public void StoryHeightAssignGroupsTheStoriesByHeightUpToTheBuildingsTop()
        {
            // Variants = * loads all three variants of the project, so one send records actions
            // for i6-v, i6-t and i6-x.
            Run("b = Building\nb.Finch Data <- f.Finch Data\nh = Building Story Height Assign\nh.Building Id <- b.Building Id\nh.Story Height = 3000\nh.Story Height = 3500\nh.Finch Data <- f.Finch Data\n", "h.Send = true", variants: "*");
            // The last height repeats until the stories reach the 9000 top: 0-0 takes 3000, 0-1
            // reaches 6500 and 0-2 reaches 10000, which covers 9000, so story 0-2 appears even
            // though only two stories were seeded.
            Assert.Equal(new[] { "updateStoryHeight {\"height\":3000.0,\"storyIds\":[\"0-0\"]}", "updateStoryHeight {\"height\":3500.0,\"storyIds\":[\"0-1\",\"0-2\"]}" }, Actions());
            // each variant its own buildings' stories
            Assert.Equal(new[] { "0-0", "1-0" }.Select(id => "updateStoryHeight {\"height\":3000.0,\"storyIds\":[\"" + id + "\"]}")
                .Concat(new[] { "0", "1" }.Select(b => "updateStoryHeight {\"height\":3500.0,\"storyIds\":[\"" + b + "-1\",\"" + b + "-2\"]}")), Actions("i6-t"));
            // a building with no mass to measure keeps the heights as given
            Assert.Equal(new[] { "updateStoryHeight {\"height\":3000.0,\"storyIds\":[\"0-0\"]}", "updateStoryHeight {\"height\":3500.0,\"storyIds\":[\"0-1\"]}" }, Actions("i6-x"));
        }

        [Theory]
        [InlineData("true", "Office", "assignProgram {\"programId\":\"pr-off\",\"unitIds\":[\"0-0-0\"]}|assignProgram {\"programId\":\"pr-res\",\"unitIds\":[\"0-0-1\",\"0-0-3\"]}", null)]
        [InlineData("false", "Office", "", null)]
        [InlineData("true", "Kitchen", "", "[Finch:Grasshopper] Error: Program Kitchen does not exist for this project")]
        public void UnitProgramAssignGroupsTheVariantsUnitsByProgram(string send, string first, string actions, string printed)
        {
            // Console.Out is captured so the printed error for an unknown program can be checked,
            // and it is restored in finally.
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Unit ids carry a variant prefix; i6-w_0-0-2 belongs to the other project and is
                // absent from the expected actions. The first unit gets the first program and the
                // rest get the last one, so 0-0-0 is Office and 0-0-1 and 0-0-3 are Residential.
                Run("p = Unit Program Assign\np.Unit Id = i6-v_0-0-0\np.Unit Id = i6-v_0-0-1\np.Unit Id = i6-w_0-0-2\np.Unit Id = i6-v_0-0-3\n" +
                    "p.Program = " + first + "\np.Program = residential\np.Finch Data <- f.Finch Data\n", "p.Send = " + send);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal(actions, string.Join("|", Actions()));
            // When no error is expected, the check is that nothing containing "Error" was printed.
            Assert.Equal(printed != null, output.ToString().Contains(printed ?? "Error"));
        }

        [Fact]
        public void SpaceTypeAssignSendsTheSpaceIdsWithoutTheVariantPrefix()
        {
            // The i6-v_ prefix is stripped where present and unprefixed ids pass as they are; BATH
            // applies to the first space and bedroom to the remaining two.
            Run("s = Space Type Assign\ns.Space Id = i6-v_0-0-0-0\ns.Space Id = 0-0-0-1\ns.Space Id = i6-v_0-0-1-0\ns.Space Type = BATH\ns.Space Type = bedroom\ns.Finch Data <- f.Finch Data\n", "s.Send = true");
            Assert.Equal(new[] { "setSpaceType {\"spaceTypeId\":\"st-bath\",\"spaceIds\":[\"0-0-0-0\"]}", "setSpaceType {\"spaceTypeId\":\"st-bed\",\"spaceIds\":[\"0-0-0-1\",\"0-0-1-0\"]}" }, Actions());
        }

        [Fact]
        public void StoryWallUploadRemovesThePlanThenAddsWallsAndSeparatorsToEachStory()
        {
            // The three-point wall polyline gives two segments with width 200.5 parsed from text,
            // the separator gives one segment of type none and width 0, and Remove Walls adds a
            // removeStoryPlans action for each story id coming from the Story component.
            Run("s = Story\ns.Finch Data <- f.Finch Data\nw = Story Wall Upload\nw.Id <- s.Id\nw.Walls = polyline 0,0,0 10,0,0 10,10,0\nw.Walls Width = \"200.5\"\n" +
                "w.Separators = polyline 5,0,0 5,10,0\nw.Remove Walls = true\nw.Finch Data <- f.Finch Data\n", "w.Send = true");
            string segments = "{\"geometry\":{\"type\":\"simple\",\"width\":200.5},\"lineSegment\":{\"points\":[[0.0,0.0,0.0],[10.0,0.0,0.0]]}}," +
                "{\"geometry\":{\"type\":\"simple\",\"width\":200.5},\"lineSegment\":{\"points\":[[10.0,0.0,0.0],[10.0,10.0,0.0]]}}," +
                "{\"geometry\":{\"type\":\"none\",\"width\":0.0},\"lineSegment\":{\"points\":[[5.0,0.0,0.0],[5.0,10.0,0.0]]}}";
            // Sorted ordinally to match Actions(), so each addStoryWalls line comes before the
            // removeStoryPlans lines.
            Assert.Equal(new[] { "0-0", "0-1" }.SelectMany(id => new[] { "addStoryWalls {\"wallGuideSegments\":[" + segments + "],\"storyIds\":[\"" + id + "\"]}", "removeStoryPlans {\"storyPlans\":[\"" + id + "\"]}" })
                .OrderBy(a => a, StringComparer.Ordinal), Actions());
        }

        [Fact]
        public void AnUploadRefusesASecondProject()
        {
            // Component h gets Finch Data from both f (I6 Project) and g (I6 Other).
            var host = Run("g = Finch\ng.Refresh Data = true\ng.Project = I6 Other\ng.Variants = Base\nh = Building Story Height Assign\nh.Building Id = 0\nh.Story Height = 3000\n" +
                "h.Finch Data <- f.Finch Data\nh.Finch Data <- g.Finch Data\n", "h.Send = true");
            // With two projects connected, the send is refused with this message and no action
            // reaches i6-v.
            Assert.Equal(new[] { "Error: To many projects (2) connected" }, host.Messages("h"));
            Assert.Empty(Actions());
        }
    }
}
