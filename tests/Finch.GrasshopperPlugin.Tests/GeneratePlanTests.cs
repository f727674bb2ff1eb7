/*
 * Tests for Generate Plan and the readers chained to it: Plan Data, Plan Score, Plan Template
 * Geometry, Plan Objects and Doors. The constructor writes two plan templates of organisation
 * i9-org into the shared server's data folder. `Run` selects an organisation through
 * FINCH_ORGANIZATION_ID only for the length of one script. `Jobs` lists an organisation's
 * generate-plan jobs on the server, and the tests compare job counts before and after a script to
 * see how many requests were sent.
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
    /// Shares the FinchServerFixture with the other classes of the "Finch" collection.
    /// </summary>
    [Collection("Finch")]
    public class GeneratePlanTests
    {
        /// <summary>
        /// A closed 6000 by 4000 rectangle that runs counter-clockwise, with its first point
        /// repeated at the end; it is the flat template's bounds.
        /// </summary>
        private const string Ring = "[[0,0,0],[6000,0,0],[6000,4000,0],[0,4000,0],[0,0,0]]";
        /// <summary>
        /// A 1600 by 2000 rectangle given with two coordinates per point, used as the bed's shape
        /// and bounds.
        /// </summary>
        private const string Bed = "[[0,0],[1600,0],[1600,2000],[0,2000],[0,0]]";
        /// <summary>
        /// The same rectangle as Ring in the other direction, (0,0) to (0,4000) to (6000,4000) to
        /// (6000,0), which is clockwise, written as a script polyline value.
        /// </summary>
        private const string Clockwise = "polyline 0,0,0 0,4000,0 6000,4000,0 6000,0,0 0,0,0";
        /// <summary>
        /// Wires the readers: d and s read g's Plan Templates, t reads each template, o reads t's
        /// Plan Objects and r reads t's Doors.
        /// </summary>
        private const string Plans = "d = Plan Data\nd.Plan Templates <- g.Plan Templates\ns = Plan Score\ns.Plan Templates <- g.Plan Templates\n" +
            "t = Plan Template Geometry\nt.Plan Template <- g.Plan Templates\no = Plan Objects\no.Plan Objects <- t.Plan Objects\nr = Doors\nr.Doors <- t.Doors\n";
        private readonly FinchServerFixture server;

        public GeneratePlanTests(FinchServerFixture server)
        {
            this.server = server;
            server.Write("plan_templates/i9-flat", "{\"id\": \"i9-flat\", \"name\": \"i9 Flat\", \"organizationId\": \"i9-org\", \"tags\": [\"i9-flat\"], " +
                "\"continent\": \"Europe\", \"measurementSystem\": \"metric\", \"programs\": [{\"id\": \"i9-resi\", \"displayName\": \"Residential\"}], " +
                "\"bounds\": {\"type\": \"polygon\", \"polylines\": [{\"type\": \"polyline\", \"points\": " + Ring + "}]}, " +
                "\"walls\": [{\"multiPolygon\": {\"type\": \"multipolygon\", \"polygons\": [{\"type\": \"polygon\", \"polylines\": [{\"type\": \"polyline\", \"points\": [[2950,0,0],[3050,0,0],[3050,4000,0],[2950,0,0]]}]}]}}], " +
                "\"wallGuides\": {\"guides\": {\"0\": {\"type\": {\"type\": \"simple\", \"width\": 100}}, \"1\": {\"type\": {\"type\": \"none\", \"width\": 0}}}, " +
                "\"edgeGraph\": {\"vertices\": [[3000,0,0],[3000,4000,0],[0,2000,0]], \"edges\": [[0,1],[2,0]]}}, " +
                "\"spaceTypes\": [{\"id\": \"i9-bedroom\", \"displayName\": \"Bedroom\"}], \"subContainers\": [" +
                "{\"spaceTypeId\": \"i9-bedroom\", \"bounds\": {\"type\": \"polygon\", \"polylines\": [{\"type\": \"polyline\", \"points\": [[0,0,0],[3000,0,0],[3000,4000,0],[0,0,0]]}]}}, " +
                "{\"transform\": [1,0,0,0, 0,1,0,0, 0,0,1,0, 3000,0,0,1], \"bounds\": {\"type\": \"polygon\", \"polylines\": [{\"type\": \"polyline\", \"points\": [[0,0,0],[3000,0,0],[3000,4000,0],[0,0,0]]}]}}], " +
                "\"transitions\": [{\"definitionId\": \"double_door\", \"location\": [1234,0,0], \"direction\": [1,0,0], \"scale\": 1}], " +
                "\"planObjectTemplates\": [{\"id\": \"i9-bed\", \"name\": \"i9 Bed\", \"shape2d\": [{\"type\": \"polyline\", \"points\": " + Bed + "}], " +
                "\"bounds\": {\"polylines\": [{\"points\": " + Bed + "}]}, \"accessibilityBounds\": {\"polylines\": [{\"points\": [[-600,0],[2200,0],[2200,2000],[-600,2000],[-600,0]]}]}}], " +
                "\"planObjects\": [{\"planObjectTemplateId\": \"i9-bed\", \"location\": [1111,500,0], \"direction\": [0,1,0]}]}");
            // The studio template has no continent, measurement system, programs or walls. It has
            // two transitions: a sliding_door without a scale and a door at 2000,0.
            server.Write("plan_templates/i9-studio", "{\"id\": \"i9-studio\", \"name\": \"i9 Studio\", \"organizationId\": \"i9-org\", \"tags\": [], " +
                "\"bounds\": {\"type\": \"polygon\", \"polylines\": [{\"type\": \"polyline\", \"points\": [[0,0,0],[4000,0,0],[4000,4000,0],[0,4000,0],[0,0,0]]}]}, " +
                "\"transitions\": [{\"definitionId\": \"sliding_door\", \"location\": [500,0,0], \"direction\": [1,0,0]}, {\"definitionId\": \"door\", \"location\": [2000,0,0], \"direction\": [1,0,0], \"scale\": 1}]}");
            // Makes sure the folder for generated jobs exists before any test sends or lists jobs.
            Directory.CreateDirectory(Path.Combine(server.DataFolder, "generate_plan_jobs"));
        }

        // Runs the definition with that organisation selected in the Finch panel
        private static Host Run(string organization, string definition, Host host = null)
        {
            // Saves the current selection so the finally block can restore it even if the script
            // throws. A null organisation clears the variable, which is the no-organisation case
            // at the end.
            string selected = Environment.GetEnvironmentVariable("FINCH_ORGANIZATION_ID");
            Environment.SetEnvironmentVariable("FINCH_ORGANIZATION_ID", organization);
            try
            {
                // Passing a host lets a test run more script on the same document.
                host = host ?? new Host();
                host.Run(definition);
                return host;
            }
            finally
            {
                Environment.SetEnvironmentVariable("FINCH_ORGANIZATION_ID", selected);
            }
        }

        /// <summary>
        /// Clockwise bounds, outer walls along the top edge and Generate true, followed by the
        /// reader wiring.
        /// </summary>
        private static Host Generate() =>
            Run("i9-org", "g = Generate Plan\ng.Bounds = " + Clockwise + "\ng.Outer Walls = polyline 0,4000,0 6000,4000,0\ng.Generate = true\n" + Plans);

        // The public and user libraries hold other tests' templates too: the organisation's results come last
        private static int Org(Host host) => host.Items("d", "Library").FindIndex(i => i.Text == "org");

        /// <summary>
        /// Joins with " | " the texts of all items of one output on one branch path; for example,
        /// Space Types on {k;0} gives "Bedroom".
        /// </summary>
        private static string Texts(Host host, string label, string output, string path) =>
            string.Join(" | ", host.Items(label, output).Where(i => i.Path == path).Select(i => i.Text));

        // The item outputs of Plan Data and Plan Score: one item per result, on one branch
        private static string[] OrgItems(Host host, string label, params string[] outputs) =>
            Enumerable.Range(Org(host), host.Items("d", "Library").Count - Org(host))
                .Select(k => string.Join(" ", outputs.Select(o => host.Items(label, o)[k].Text))).ToArray();

        /// <summary>
        /// Lists the jobs the server holds for one organisation; comparing counts shows how many
        /// requests a script sent.
        /// </summary>
        private JArray Jobs(string organization) => JArray.Parse(server.Send(HttpMethod.Get, "generate_plan_jobs?orgId=" + organization));

        [Fact]
        public void GeneratePlanGivesTheOrganisationsTemplatesBestFirstWithTheirLibrary()
        {
            var host = Generate();
            Assert.Empty(host.Messages("g"));
            // Only results whose Library is "org" belong to i9-org, and their ids carry the "org-"
            // prefix.
            var results = host.Items("g", "Plan Templates").Select(i => JObject.Parse(i.Text)).Where(r => (string)r["Library"] == "org");
            // The flat template (0.767) comes before the studio (0.6), best first.
            Assert.Equal(new[] { "org-i9-flat i9 Flat 0.767", "org-i9-studio i9 Studio 0.6" },
                results.Select(r => r["Id"] + " " + r["PlanTemplate"]["Name"] + " " + r["Scores"]["CombinedScore"]["PlanScore"]));
        }

        [Fact]
        public void PlanDataReadsTheMetadata()
        {
            var host = Generate();
            // The studio has no region or measurement system, so those items read "<null>".
            Assert.Equal(new[] { "org i9 Flat Europe metric", "org i9 Studio <null> <null>" }, OrgItems(host, "d", "Library", "Name", "Region", "Measure System"));
            // Tags and programs are lists, so they sit on their own branch {0;k} for result k.
            Assert.Equal("i9-flat Residential", Texts(host, "d", "Tags", "{0;" + Org(host) + "}") + " " + Texts(host, "d", "Program", "{0;" + Org(host) + "}"));
        }

        [Fact]
        public void PlanScoreReadsTheScores()
        {
            // Each row is Score, Adaptivity, Daylight and Compliance. The combined score equals
            // the mean of the other three: (1 + 0.3 + 1) / 3 ≈ 0.767 and (0.833 + 0.3 + 0.667) / 3
            // = 0.6.
            Assert.Equal(new[] { "0.767 1 0.3 1", "0.6 0.833 0.3 0.667" },
                OrgItems(Generate(), "s", "Score", "Score - Adaptivity", "Score - Daylight", "Score - Compliance"));
        }

        [Fact]
        public void PlanTemplateGeometryReadsTheGeometry()
        {
            var host = Generate();
            int k = Org(host);
            // Template-wide outputs sit on {0;k}, while the per-space outputs below sit on {k;i},
            // with i the sub-container index.
            Assert.Equal("polyline 0,0,0 6000,0,0 6000,4000,0 0,4000,0 0,0,0", Texts(host, "t", "Bounds", "{0;" + k + "}"));
            Assert.Equal("polyline 2950,0,0 3050,0,0 3050,4000,0 2950,0,0", Texts(host, "t", "Walls - Polylines", "{0;" + k + "}"));
            // Centerlines come from the simple guide edge 3000,0 to 3000,4000; Separators come
            // from the guide of type none.
            Assert.Equal("polyline 3000,0,0 3000,4000,0", Texts(host, "t", "Walls - Centerlines", "{0;" + k + "}"));
            Assert.Equal("polyline 0,2000,0 3000,0,0", Texts(host, "t", "Separators", "{0;" + k + "}"));
            // The second space's triangle is moved by the transform's translation of 3000 in x.
            Assert.Equal("polyline 3000,0,0 6000,0,0 6000,4000,0 3000,0,0", Texts(host, "t", "Space Bounds", "{" + k + ";1}"));
            Assert.Equal("Bedroom", Texts(host, "t", "Space Types", "{" + k + ";0}"));
            // A sub-container without a spaceTypeId reads Undefined.
            Assert.Equal("Undefined", Texts(host, "t", "Space Types", "{" + k + ";1}"));
            Assert.Equal("double_door XY:1234, 0 Dir:1, 0 Scale:1", Texts(host, "t", "Doors", "{0;" + k + "}"));
            Assert.Equal("i9 Bed", Texts(host, "t", "Plan Objects", "{0;" + k + "}"));
        }

        [Fact]
        public void PlanObjectsDecomposesThePlacedObjects()
        {
            var host = Generate();
            string path = "{0;" + Org(host) + "}";
            // The plane's origin is the object's location, and its x axis is the direction 0,1,0.
            Assert.Equal("i9 Bed plane 1111,500,0 x 0,1,0 z 0,0,1", Texts(host, "o", "Name", path) + " " + Texts(host, "o", "Plane", path));
            // The accessibility bounds are turned so that local x runs along 0,1: local (u,v)
            // becomes (1111 - v, 500 + u), so (-600,0) gives 1111,-100 and (2200,2000) gives
            // -889,2700.
            Assert.Contains("polyline 1111,-100,0 1111,2700,0 -889,2700,0 -889,-100,0 1111,-100,0", host.Items("o", "Outer Bounds").Where(i => i.Path == "{" + Org(host) + ";0}").Select(i => i.Text));
        }

        [Fact]
        public void DoorsDecomposesTheDoors()
        {
            var host = Generate();
            int k = Org(host);
            string path = "{0;" + k + "}";
            // Type, Width and Plane hold one item per door on {0;k}; a double_door is 1600 wide.
            Assert.Equal("double_door 1600 plane 1234,0,0 x 1,0,0 z 0,0,1", string.Join(" ", new[] { "Type", "Width", "Plane" }.Select(o => Texts(host, "r", o, path))));
            // Geometry is on {k;i} for door i, and its first line starts at 434, which is 1234
            // minus half the width of 1600.
            Assert.Contains("polyline 434,0,0 434,800,0", host.Items("r", "Geometry").Where(i => i.Path == "{" + k + ";0}").Select(i => i.Text));

            // the studio's unknown door type: a warning, width 0 and no geometry; its other door is whole
            string studio = "{0;" + (k + 1) + "}";
            Assert.Contains("Warning: Unknown transition definition id 'sliding_door'.", host.Messages("r"));
            // The studio's doors are listed in order on one branch: sliding_door with width 0,
            // then door with width 900.
            Assert.Equal("sliding_door | door 0 | 900", Texts(host, "r", "Type", studio) + " " + Texts(host, "r", "Width", studio));
            // The door at 2000 gives a line at 1550, which is 2000 minus half of 900.
            Assert.Equal("polyline 1550,0,0 1550,900,0", host.Items("r", "Geometry").First(i => i.Path == "{" + (k + 1) + ";1}").Text);
            Assert.DoesNotContain(host.Items("r", "Geometry"), i => i.Path == "{" + (k + 1) + ";0}");
        }

        // Each edge of the bounds, made clockwise, goes in pieces: entrance where an Entrance curve lies on it,
        // else outer where an Outer Walls curve does, else simple
        [Theory]
        [InlineData(Clockwise, "", "", "simple 0,0 0,4000 | simple 0,4000 6000,4000 | simple 6000,4000 6000,0 | simple 6000,0 0,0")]
        [InlineData("polyline 0,0,0 6000,0,0 6000,4000,0 0,4000,0 0,0,0", "", "", "simple 0,0 0,4000 | simple 0,4000 6000,4000 | simple 6000,4000 6000,0 | simple 6000,0 0,0")]
        [InlineData(Clockwise, "polyline 1000,0,0 2000,0,0", "polyline 6000,4000,0 0,4000,0",
            "simple 0,0 0,4000 | outer 0,4000 6000,4000 | simple 6000,4000 6000,0 | simple 6000,0 2000,0 | entrance 2000,0 1000,0 | simple 1000,0 0,0")]
        [InlineData(Clockwise, "polyline 0,4000,0 3000,4000,0", "polyline 0,4000,0 6000,4000,0 6000,0,0",
            "simple 0,0 0,4000 | entrance 0,4000 3000,4000 | outer 3000,4000 6000,4000 | outer 6000,4000 6000,0 | simple 6000,0 0,0")]
        [InlineData(Clockwise, "polyline 1000,5,0 5999.5,5,0", "", "simple 0,0 0,4000 | simple 0,4000 6000,4000 | simple 6000,4000 6000,0 | entrance 6000,0 1000,0 | simple 1000,0 0,0")]
        public void TheBoundsGoClockwiseWithEachEdgeClassified(string bounds, string entrance, string outer, string segments)
        {
            // A fresh organisation per case means the server holds exactly one job for it, which
            // Single relies on.
            string organization = "i9-edges-" + Guid.NewGuid().ToString("N");
            var host = Run(organization, "g = Generate Plan\ng.Bounds = " + bounds + "\n" + (entrance == "" ? "" : "g.Entrance = " + entrance + "\n") +
                (outer == "" ? "" : "g.Outer Walls = " + outer + "\n") + "g.Generate = true\n");
            Assert.Empty(host.Messages("g"));
            var request = Jobs(organization).Single()["params"];
            // The bounds are sent clockwise even when given counter-clockwise, as in the second
            // case.
            Assert.Equal("0,0 0,4000 6000,4000 6000,0 0,0", string.Join(" ", request["bounds"]["polylines"][0]["points"].Select(p => p[0] + "," + p[1])));
            // In the third case the entrance from 1000 to 2000 splits the bottom edge, run from
            // 6000,0 to 0,0, into three pieces. In the fourth case the entrance wins over the
            // outer wall where both lie on the top edge. In the last case the curve lies 5 off the
            // edge and ends 0.5 short of the corner, yet it is still classed as an entrance, and
            // that piece starts at the corner 6000,0.
            Assert.Equal(segments, string.Join(" | ", request["adjacentSegments"].Select(s => s["type"] + " " + string.Join(" ", s["points"].Select(p => p[0] + "," + p[1])))));
        }

        [Fact]
        public void SendsOnlyWhenGenerateTurnsTrueAndKeepsEachIterationsResults()
        {
            const string Other = "polyline 0,0,0 0,4000,0 4000,4000,0 4000,0,0 0,0,0";
            int jobs = Jobs("i9-org").Count;
            var host = Run("i9-org", "g = Generate Plan\ng.Bounds = " + Clockwise + "\ng.Bounds = " + Other + "\ng.Generate = false\n");
            Assert.Equal(jobs, Jobs("i9-org").Count);
            Assert.Empty(host.Items("g", "Plan Templates"));

            // Turning Generate true sends one job per iteration.
            Run("i9-org", "g.Generate = true\n", host);
            var results = host.Items("g", "Plan Templates");
            Assert.Equal(new[] { "{0;0}", "{0;1}" }, results.Select(i => i.Path).Distinct());
            Assert.NotEqual(Texts(host, "g", "Plan Templates", "{0;0}"), Texts(host, "g", "Plan Templates", "{0;1}"));
            // Setting Generate true again, solving and then setting it false sends nothing more,
            // and the results stay.
            Run("i9-org", "g.Generate = true\nsolve\ng.Generate = false\n", host);
            Assert.Equal(jobs + 2, Jobs("i9-org").Count);
            Assert.Equal(results, host.Items("g", "Plan Templates"));

            // a changed input starts its iteration afresh; the other keeps its results
            Run("i9-org", "g.Bounds = " + Clockwise + "\ng.Bounds = polyline 0,0,0 0,4000,0 5000,4000,0 5000,0,0 0,0,0\n", host);
            // Only the second iteration's bounds changed, so only its results are cleared.
            Assert.Equal(results.Where(i => i.Path == "{0;0}"), host.Items("g", "Plan Templates"));
            Run("i9-org", "g.Generate = true\n", host);
            // Turning Generate true again sends both iterations, which brings the count to 4 more
            // than at the start.
            Assert.Equal(jobs + 4, Jobs("i9-org").Count);
        }

        [Theory]
        [InlineData("i9-org", "polyline 0,0,0 6000,0,0 6000,4000,0 0,4000,0", "Error: Bounds polyline must be closed")]
        [InlineData("i9-org", "polyline 0,0,0 6000,0,0", "Error: Bounds must be a closed polyline")]
        [InlineData(null, Clockwise, "Error: Select an organisation in the Finch panel to use Generate Plan.")]
        public void AnOpenBoundsOrNoOrganisationIsTheComponentsErrorAndSendsNothing(string organization, string bounds, string message)
        {
            int jobs = Jobs("i9-org").Count;
            // The first case has four points that do not return to the start. The second has too
            // few points for a closed ring. The third has no organisation selected.
            var host = Run(organization, "g = Generate Plan\ng.Bounds = " + bounds + "\ng.Generate = true\n");
            Assert.Equal(new[] { message }, host.Messages("g"));
            Assert.Empty(host.Items("g", "Plan Templates"));
            // An unchanged job count shows that nothing was sent in any of these cases.
            Assert.Equal(jobs, Jobs("i9-org").Count);
        }
    }
}
