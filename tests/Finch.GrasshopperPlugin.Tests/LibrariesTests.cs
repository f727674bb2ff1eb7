/*
 * Tests the plan-template and object libraries through scripted Plan Library, Plan Library Upload,
 * Object Library and Object Library Upload components. The constructor seeds templates and objects
 * in the personal library, which has organizationId "", and in organization i8 Acme, tagged so
 * that each filter picks a known subset. Upload tests send and then read back either through the
 * library components in a later solve or by querying the server's collection with organizationId
 * and tags. Texts flattens an output's items into text, and Input reaches a named input so
 * transition and window objects built in code can be set as persistent data.
 */
using System.Linq;
using System.Net.Http;
using Finch.Api;
using Finch.Example;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    /// <summary>
    /// Shares the "Finch" collection and its server fixture with the hierarchy tests; xUnit runs
    /// tests of one collection one at a time.
    /// </summary>
    [Collection("Finch")]
    public class LibrariesTests
    {
        /// <summary>
        /// A closed 6000 by 4000 rectangle used as plan bounds, which comes back from Plan Library
        /// as four segments.
        /// </summary>
        private const string Bounds = "polyline 0,0,0 6000,0,0 6000,4000,0 0,4000,0 0,0,0";
        private readonly FinchServerFixture server;

        public LibrariesTests(FinchServerFixture server)
        {
            this.server = server;
            // The organization looked up by its name, i8 Acme, in the Organization inputs.
            server.Write("organizations/i8-acme", "{\"id\": \"i8-acme\", \"name\": \"i8 Acme\"}");
            // T1 and T2 share i8-lib in the personal library but differ in i8-a and i8-b; T3
            // repeats T1's tags in Acme, so only the organization input separates them.
            Write("plan_templates", "i8-t1", "i8 T1", "", TemplateFields, "i8-lib", "i8-a");
            Write("plan_templates", "i8-t2", "i8 T2", "", TemplateFields, "i8-lib", "i8-b");
            Write("plan_templates", "i8-t3", "i8 T3", "i8-acme", TemplateFields, "i8-lib", "i8-a");
            Write("plan_objects", "i8-o1", "i8 Chair", "", ObjectFields, "i8-seat");
            // the Armchair has no 2d symbol at all, the others an empty one
            Write("plan_objects", "i8-o2", "i8 Armchair", "", "", "i8-seat", "i8-soft");
            // The Desk is the only object in Acme, and all three objects carry i8-seat.
            Write("plan_objects", "i8-o3", "i8 Desk", "i8-acme", ObjectFields, "i8-seat");
        }

        /// <summary>
        /// The remaining fields of an empty plan template; it starts with a comma because Write
        /// appends it straight after the tags array.
        /// </summary>
        private const string TemplateFields = ", \"bounds\": {\"type\": \"polygon\", \"polylines\": []}, \"wallGuides\": {\"guides\": {}, \"edgeGraph\": {\"vertices\": [], \"edges\": []}}, " +
            "\"transitions\": [], \"windows\": [], \"subContainers\": [], \"constraints\": []";

        /// <summary>
        /// An empty 2d symbol; passing "" instead, as for the Armchair, leaves the shape2d key out
        /// entirely.
        /// </summary>
        private const string ObjectFields = ", \"shape2d\": []";

        // A library document: organizationId "" is the personal library
        private void Write(string collection, string id, string name, string organizationId, string fields, params string[] tags) =>
            server.Write(collection + "/" + id, "{\"id\": \"" + id + "\", \"name\": \"" + name + "\", \"organizationId\": \"" + organizationId + "\", \"tags\": [" +
                string.Join(",", tags.Select(t => "\"" + t + "\"")) + "]" + fields + "}");

        /// <summary>
        /// Joins the texts of a component output's items with " | ", giving "" for no items.
        /// </summary>
        private static string Texts(Host host, string label, string output) => string.Join(" | ", host.Items(label, output).Select(i => i.Text));

        /// <summary>
        /// Finds the input parameter by its display name; First throws if the component has no such
        /// input.
        /// </summary>
        private static GH_Param Input(Host host, string label, string name) => (GH_Param)host[label].Params.Input.First(p => p.Name == name);

        [Fact]
        public void PlanTemplateUploadedToAnOrganisationComesBackFromPlanLibrary()
        {
            var host = new Host();
            // Of the three space bounds, the tiny triangle named Garage with class garage is
            // skipped, so the library reads back only Bedroom and Kitchen.
            host.Run("u = Plan Library Upload\nu.Plan Bounds = " + Bounds + "\nu.Walls = polyline 3000,0,0 3000,4000,0\nu.Wall Width = 150\n" +
                "u.Space Dividers = polyline 0,2000,0 3000,2000,0\n" +
                "u.Space Bounds = polyline 0,0,0 3000,0,0 3000,4000,0 0,4000,0 0,0,0\nu.Space Bounds = polyline 0,0,0 1,0,0 1,1,0 0,0,0\n" +
                "u.Space Bounds = polyline 3000,0,0 6000,0,0 6000,4000,0 3000,4000,0 3000,0,0\n" +
                // "garage" is not a space class: that space is skipped, the next keeps its own name and class
                "u.Space Bounds Names = Bedroom\nu.Space Bounds Names = Garage\nu.Space Bounds Names = Kitchen\n" +
                "u.Space Bounds Classes = bedroom\nu.Space Bounds Classes = garage\nu.Space Bounds Classes = kitchen\n" +
                "u.Tags = i8-flat\nu.Name = \"i8 Flat\"\nu.Organization = i8 Acme\nu.Public = true\n" +
                // a second upload in the same solve, to the personal library and without Public
                "p = Plan Library Upload\np.Plan Bounds = " + Bounds + "\np.Walls = polyline 0,0,0 1,0,0\np.Tags = i8-own\np.Name = \"i8 Own\"\n");
            // the door and the window, as the Transition and Window components give them
            Input(host, "u", "Transitions").SetPersistentData(new TransitionType(new GH_Transition(new Transition { DefinitionId = "door", Location = new[] { 1500.0, 0, 0 }, Direction = new[] { 1.0, 0, 0 }, Scale = 1 })));
            // The window has scale 1.5 and reads back 1800 wide, while the door has scale 1 and
            // reads back 900 wide.
            Input(host, "u", "Windows").SetPersistentData(new WindowType(new GH_Window(new Window { DefinitionId = "standard", Location = new[] { 4500.0, 4000, 0 }, Direction = new[] { 1.0, 0, 0 }, Scale = 1.5 })));
            // Both uploads are sent in one solve; the Plan Library then loads Acme templates
            // tagged i8-flat, and Plan Template Geometry takes its Json output.
            host.Run("u.Send = true\np.Send = true\nsolve\nl = Plan Library\nl.Organization = i8 Acme\nl.Tags = i8-flat\nl.Load Plan Templates = true\n" +
                "g = Plan Template Geometry\ng.Plan Template <- l.Json\n");

            Assert.Empty(host.Messages("u"));
            Assert.Equal("polyline 0,0,0 6000,0,0 | polyline 6000,0,0 6000,4000,0 | polyline 6000,4000,0 0,4000,0 | polyline 0,4000,0 0,0,0", Texts(host, "l", "Plan Bounds"));
            Assert.Equal(new[] { ("{0}", "polyline 3000,0,0 3000,4000,0") }, host.Items("l", "Walls"));
            Assert.Equal("150", Texts(host, "l", "Wall Widths"));
            Assert.Equal("polyline 0,2000,0 3000,2000,0", Texts(host, "l", "Space Dividers"));
            Assert.Equal("plane 1500,0,0 x 1,0,0 z 0,0,1", Texts(host, "l", "Transition Planes"));
            Assert.Equal("900 door", Texts(host, "l", "Transition Widths") + " " + Texts(host, "l", "Transition Types"));
            // The window plane's z axis comes back as 0,0,-1, unlike the transition plane's 0,0,1.
            Assert.Equal("plane 4500,4000,0 x 1,0,0 z 0,0,-1", Texts(host, "l", "Window Planes"));
            Assert.Equal("1800 standard", Texts(host, "l", "Window Widths") + " " + Texts(host, "l", "Window Types"));
            Assert.Equal(new[] { ("{0;1}", "Bedroom"), ("{0;2}", "Kitchen") }, host.Items("l", "Space Bounds Names"));
            // Each kept space comes back as four segments on its own branch, and the first is
            // shown here.
            Assert.Equal(new[] { "{0;1} 4 polyline 0,0,0 3000,0,0", "{0;2} 4 polyline 3000,0,0 6000,0,0" },
                host.Items("l", "Space Bounds").GroupBy(i => i.Path).Select(g => g.Key + " " + g.Count() + " " + g.First().Text));
            Assert.Equal("i8-flat", Texts(host, "l", "Tags"));
            Assert.Equal("i8 Flat true", Texts(host, "l", "Name") + " " + Texts(host, "l", "Public"));
            Assert.Equal("polyline 0,0,0 6000,0,0 6000,4000,0 0,4000,0 0,0,0", Texts(host, "g", "Bounds"));
            // p named no organization, so its template sits in the personal library; the query
            // passes an empty organizationId and its own tag.
            var own = JArray.Parse(server.Send(HttpMethod.Get, "plan_templates?organizationId=&tags=i8-own")).Single();
            // p never set Public, so the template is stored as private.
            Assert.Equal("i8 Own private", own["name"] + " " + own["visibility"]);
        }

        [Theory]
        [InlineData(null, "i8-lib", "{0} i8 T1 | {1} i8 T2")]
        [InlineData(null, "i8-lib,i8-a", "{0} i8 T1")]
        [InlineData("i8 Acme", "i8-a", "{0} i8 T3")]
        [InlineData(null, "i8-none", "")]
        public void PlanLibraryListsOneLibraryByEveryTag(string organization, string tags, string names)
        {
            var host = new Host();
            // With no organization the personal library is read, so T3 is never listed; several
            // tags must all match, so i8-lib with i8-a gives T1 only, and an unknown tag gives no
            // items.
            host.Run("l = Plan Library\n" + (organization == null ? "" : "l.Organization = " + organization + "\n") +
                string.Concat(tags.Split(',').Select(t => "l.Tags = " + t + "\n")) + "l.Load Plan Templates = true\n" +
                // a second Plan Library loading in the same solve keeps its own templates
                "m = Plan Library\nm.Organization = i8 Acme\nm.Tags = i8-a\nm.Load Plan Templates = true\n");
            Assert.Equal(names, string.Join(" | ", host.Items("l", "Name").Select(i => i.Path + " " + i.Text)));
            Assert.Equal("i8 T3", Texts(host, "m", "Name"));
        }

        [Theory]
        [InlineData(new[] { "150", "100" }, 150, 100)]
        [InlineData(new[] { "150" }, 150, 150)]
        [InlineData(new[] { "wide" }, 120, 120)]
        [InlineData(new string[0], 120, 120)]
        public void WallsJoinIntoTheEdgeGraphWithTheirWidthsAndConstraints(string[] widths, double first, double second)
        {
            // The tag includes the widths, so each data row queries only its own template.
            string tag = "i8-graph-" + widths.Length + string.Concat(widths);
            var host = new Host();
            // Two widths apply one to each wall, and a single width repeats for both; a
            // non-numeric width or none at all gives 120. The constraint flags true then false
            // constrain only the first wall.
            host.Run("u = Plan Library Upload\nu.Plan Bounds = " + Bounds + "\nu.Walls = polyline 0,0,0 3000,0,0\nu.Walls = polyline 3000,0,0 3000,4000,0\n" +
                string.Concat(widths.Select(w => "u.Wall Width = " + w + "\n")) + "u.Walls Constraints = true\nu.Walls Constraints = false\n" +
                "u.Space Dividers = polyline 3000,2000,0 0,2000,0\nu.Space Divider Constraints = true\nu.Tags = " + tag + "\nu.Name = Graph\n" +
                "u.Space Bounds = polyline 0,0,0 3000,0,0 3000,4000,0 0,4000,0 0,0,0\nu.Send = true\n");

            var template = (JObject)JArray.Parse(server.Send(HttpMethod.Get, "plan_templates?organizationId=&tags=" + tag)).Single();
            // a space without the optional name and class
            Assert.Equal("", (string)template["subContainers"].Single()["spaceTypeId"]);
            var graph = template["wallGuides"]["edgeGraph"];
            // The two walls share the vertex 3000,0,0, so it is stored once as index 1, and the
            // divider adds vertices 3 and 4.
            Assert.Equal("[[0,1],[1,2],[3,4]]", graph["edges"].ToString(Newtonsoft.Json.Formatting.None));
            // Replace strips ".0" so the vertices compare without caring whether they are written
            // as floats or integers.
            Assert.Equal("[[0,0,0],[3000,0,0],[3000,4000,0],[3000,2000,0],[0,2000,0]]", graph["vertices"].ToString(Newtonsoft.Json.Formatting.None).Replace(".0", ""));
            var guides = template["wallGuides"]["guides"];
            // Guides are keyed by their order: the two walls as simple with their widths, then the
            // divider as none with width 0.
            Assert.Equal(new[] { "simple " + first, "simple " + second, "none 0" }, new[] { "0", "1", "2" }.Select(k => guides[k]["type"]["type"] + " " + (double)guides[k]["type"]["width"]));
            Assert.Equal("[{\"type\":\"verticesFixedDistance\",\"vertices\":[[0,0,0],[3000,0,0]]},{\"type\":\"verticesFixedDistance\",\"vertices\":[[3000,2000,0],[0,2000,0]]}]",
                template["constraints"].ToString(Newtonsoft.Json.Formatting.None).Replace(".0", ""));
        }

        [Fact]
        public void ObjectUploadedComesBackByNameAndTagAndUploadingWithItsIdUpdatesIt()
        {
            var host = new Host();
            // The object goes to Acme with two tags, and the Filter I8 B* still matches "i8 Bed",
            // so name matching ignores case.
            host.Run("o = Object Library Upload\no.Object 2d = polyline 0,0,0 2000,0,0 2000,1600,0\no.Inner Bounds = polyline 0,0,0 2000,0,0 2000,1600,0 0,1600,0 0,0,0\n" +
                "o.Outer Bounds = polyline -500,-500,0 2500,-500,0 2500,1600,0 -500,1600,0 -500,-500,0\no.T = i8-bed\no.T = i8-sleep\n" +
                "o.Name = \"i8 Bed\"\no.Organization = i8 Acme\no.Send = true\nsolve\n" +
                "ol = Object Library\nol.Organization = i8 Acme\nol.Filter = I8 B*\nol.Tag = i8-sleep\nol.Load Objects = true\n");
            Assert.Equal("polyline 0,0,0 2000,0,0 2000,1600,0", Texts(host, "ol", "Object 2d"));
            Assert.Equal("polyline 0,0,0 2000,0,0 2000,1600,0 0,1600,0 0,0,0", Texts(host, "ol", "Inner Bounds"));
            Assert.Equal("polyline -500,-500,0 2500,-500,0 2500,1600,0 -500,1600,0 -500,-500,0", Texts(host, "ol", "Outer Bounds"));
            Assert.Equal("i8 Bed: i8-bed | i8-sleep", Texts(host, "ol", "Name") + ": " + Texts(host, "ol", "Tags"));
            // The generated id is kept to prove that the later send updated this object rather
            // than creating a new one.
            string id = Texts(host, "ol", "Id");

            // Wiring the listed Id back into the upload and resending with a new name and tag
            // changes the existing object, and the library reload picks it up through the new
            // filter.
            host.Run("o.Id <- ol.Id\no.Send = false\nsolve\no.Send = true\no.T = i8-bunk\no.Name = \"i8 Bunk bed\"\nsolve\n" +
                "ol.Load Objects = false\nsolve\nol.Load Objects = true\nol.Filter = *bunk*\nol.Tag = i8-bunk\n");
            Assert.Equal(new[] { ("{0}", "i8 Bunk bed") }, host.Items("ol", "Name"));
            Assert.Equal(id + " i8-bunk", Texts(host, "ol", "Id") + " " + Texts(host, "ol", "Tags"));
            // Only one Acme object carries i8-bunk, so the update did not add a second copy.
            Assert.Single(JArray.Parse(server.Send(HttpMethod.Get, "plan_objects?organizationId=i8-acme&tags=i8-bunk")));
        }

        [Theory]
        [InlineData(null, "I8 CHAIR", null, "i8 Chair")]
        [InlineData(null, "*chair", "i8-seat", "i8 Chair | i8 Armchair")]
        [InlineData(null, "i8*", "i8-soft", "i8 Armchair")]
        [InlineData("i8 Acme", null, "i8-seat", "i8 Desk")]
        public void ObjectLibraryFiltersOneLibraryByNameAndTag(string organization, string filter, string tag, string names)
        {
            var host = new Host();
            // A filter without * must match the whole name, so I8 CHAIR misses Armchair; *chair
            // matches both; the tag i8-soft keeps only the Armchair; Acme holds only the Desk.
            host.Run("ol = Object Library\n" + (organization == null ? "" : "ol.Organization = " + organization + "\n") +
                (filter == null ? "" : "ol.Filter = " + filter + "\n") + (tag == null ? "" : "ol.Tag = " + tag + "\n") + "ol.Load Objects = true\n");
            Assert.Equal(names, Texts(host, "ol", "Name"));
            // Every listed object's 2d output is a null item on the same path as its name, whether
            // its shape2d is empty or missing.
            Assert.Equal(host.Items("ol", "Name").Select(i => (i.Path, "<null>")), host.Items("ol", "Object 2d"));
        }

        [Theory]
        [InlineData("Plan Library", "x.Organization = i8 Nope\nx.Load Plan Templates = true", "Error: Organization i8 Nope not found")]
        [InlineData("Object Library", "x.Organization = i8 Nope\nx.Load Objects = true", "Error: Organization i8 Nope not found")]
        [InlineData("Plan Library Upload", "x.Plan Bounds = " + Bounds + "\nx.Walls = polyline 0,0,0 1,0,0\nx.Name = Lost\nx.Organization = i8 Nope\nx.Send = true", "Error: Organization i8 Nope not found")]
        [InlineData("Plan Library Upload", "x.Plan Bounds = " + Bounds + "\nx.Walls = polyline 0,0,0 1,0,0\nx.Send = true", "Warning: Input parameter Name failed to collect data")]
        [InlineData("Object Library Upload", "x.Object 2d = polyline 0,0,0 1,0,0\nx.Send = true", "Warning: Input parameter Name failed to collect data")]
        public void AnUnknownOrganisationOrAMissingNameIsReported(string component, string inputs, string message)
        {
            var host = new Host();
            host.Run("x = " + component + "\n" + inputs + "\n");
            // Each bad setup gives exactly one message on the component: an unknown organization
            // as an error, a missing name as a warning.
            Assert.Equal(new[] { message }, host.Messages("x"));
        }
    }
}
