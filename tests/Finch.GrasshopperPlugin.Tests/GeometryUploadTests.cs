/*
 * Exercises the upload components that write geometry back to variant i7-v, then checks the
 * results either as JSON fetched with Get or as the outputs of a reader component built after the
 * upload. Because uploads change server state, the constructor rewrites the project, both stories,
 * the context and two plan templates, and deletes the site boundary file, the variant's actions
 * folder and variant Two's folder. It also gives every test a new RhinoDoc, which Dispose replaces
 * again. Block places curves in that document so that a Rhino Block component r can feed them to
 * an upload, and Parcels is the shared curve set for the site boundary and error tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Finch.Example;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    /// <summary>
    /// The uploads of geometry to a variant, flipped to Send once the Finch data has loaded; what they stored is read
    /// from the server stand-in or printed back by the matching reader. Curves come from a block drawn in the Rhino
    /// document, as the Rhino Block component reads it.
    /// </summary>
    [Collection("Finch")]
    public class GeometryUploadTests : IDisposable
    {
        /// <summary>
        /// Relative data prefix of the Base variant i7-v, the target of every upload here.
        /// </summary>
        private const string Data = "variants/i7-v/data/";
        /// <summary>
        /// Kept so that tests can read and rewrite stored documents after construction.
        /// </summary>
        private readonly FinchServerFixture server;

        public GeometryUploadTests(FinchServerFixture server)
        {
            this.server = server;
            // Each test starts from a new document before it defines the i7-Curves block.
            RhinoDoc.ActiveDoc = new RhinoDoc();
            // Balcony Upload matches these display names without regard to case, so "loggia" and
            // "RESIDENTIAL" resolve to st-log and pr-res.
            server.Write("projects/i7-p", "{\"id\": \"i7-p\", \"name\": \"I7 Project\", \"spaceTypes\": [{\"id\": \"st-log\", \"displayName\": \"Loggia\"}], " +
                "\"programs\": [{\"id\": \"pr-res\", \"displayName\": \"Residential\"}]}");
            server.Write("projects/i7-p/variants/i7-v", "{\"id\": \"i7-v\", \"name\": \"Base\"}");
            // Variant Two is used as a second upload target. Its folder is deleted below, so it
            // starts with no stored context.
            server.Write("projects/i7-p/variants/i7-t", "{\"id\": \"i7-t\", \"name\": \"Two\"}");
            // A second project, used to connect two projects to one upload in the error test.
            server.Write("projects/i7-q", "{\"id\": \"i7-q\", \"name\": \"I7 Other\"}");
            server.Write("projects/i7-q/variants/i7-w", "{\"id\": \"i7-w\", \"name\": \"Base\"}");
            // A closed three-point ring used as the exterior of both stories.
            string square = "{\"type\": \"polygon\", \"polylines\": [" + Line("0,0,0", "10,0,0", "10,10,0", "0,0,0") + "]}";
            server.Write(Data + "outputs/stories", "{\"type\": \"list\", \"value\": [{\"id\": \"0-0\", \"exteriorPolygon\": " + square + "}, {\"id\": \"0-1\", \"exteriorPolygon\": " + square + "}]}");
            // "old" is the only visible layer. The error test checks that it is still first to
            // prove that nothing was sent.
            server.Write(Data + "inputs/context", "{\"type\": \"context\", \"value\": " + Group("custom geometry", Group("old", Line("0,0,0", "1,0,0")),
                Group("centerline", Line("0,0,0", "0,10,0")), Group("grid_lines", Line("0,0,0", "20,0,0")), Group("stairwell_attractor_point", Line("3,3,0", "3,3,1"))) + "}");
            // story 0-0's plan template is turned a quarter about z and moved to 1000,0,0; 0-1's is moved up 3000
            Template("i7-sp0", "0-0", "0,1,0,0, -1,0,0,0, 0,0,1,0, 1000,0,0,1");
            // Plan template for story 0-1, with only a 3000 z move.
            Template("i7-sp1", "0-1", "1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,3000,1");
            // File.Delete does not throw when the file is missing, so the site boundary test
            // always starts without one.
            File.Delete(Path.Combine(server.DataFolder, Data, "inputs/site_boundary.json"));
            // Removes earlier actions and variant Two's data, so the action count and Two's
            // context start empty. Directory.Delete throws on a missing folder, hence the Exists
            // check.
            foreach (string folder in new[] { "variants/i7-v/actions", "variants/i7-t" })
            {
                string path = Path.Combine(server.DataFolder, folder);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
        }

        /// <summary>
        /// Replaces the active document so that this class's block does not linger into other test
        /// classes.
        /// </summary>
        public void Dispose()
        {
            RhinoDoc.ActiveDoc = new RhinoDoc();
        }

        /// <summary>
        /// Writes a plan template for variant i7-v and the given story, tagged i7-story so that the
        /// Plan Library loads it. Its windows and balcony lists start out empty or absent and are
        /// filled by the uploads.
        /// </summary>
        private void Template(string id, string storyId, string transform) =>
            server.Write("plan_templates/" + id, "{\"id\": \"" + id + "\", \"variantId\": \"i7-v\", \"storyId\": \"" + storyId + "\", \"organizationId\": \"\", \"tags\": [\"i7-story\"], " +
                "\"transform\": [" + transform + "], \"bounds\": {\"type\": \"polygon\", \"polylines\": []}, \"wallGuides\": {\"guides\": {}, \"edgeGraph\": {\"vertices\": [], \"edges\": []}}, " +
                "\"transitions\": [], \"windows\": [], \"subContainers\": [], \"constraints\": []}");

        private static string Line(params string[] points) => "{\"type\": \"polyline\", \"points\": [" + string.Join(", ", points.Select(p => "[" + p + "]")) + "]}";

        /// <summary>
        /// Groups written here have no colour.
        /// </summary>
        private static string Group(string name, params string[] items) => "{\"type\": \"group\", \"name\": \"" + name + "\", \"color\": \"\", \"items\": [" + string.Join(", ", items) + "]}";

        // A block of curves in the Rhino document, placed at 1000,0,0 and read by the Rhino Block component r.
        private static string Block(params string[] polylines) =>
            "layer Site\n" + string.Concat(polylines.Select(p => "block i7-Curves = polyline " + p + "\n")) + "insert i7-Curves 1000,0,0\nr = Rhino Block\n";

        // Outer 0..100 with a hole, an island in the hole, a parcel beside it, and an open curve.
        private static readonly string Parcels = Block("0,0,0 100,0,0 100,100,0 0,100,0 0,0,0", "10,10,0 50,10,0 50,50,0 10,50,0 10,10,0",
            "20,20,0 30,20,0 30,30,0 20,20,0", "200,0,0 300,0,0 300,100,0 200,0.0005,0", "500,0,0 600,0,0");

        /// <summary>
        /// The first script builds and solves the components with the Finch data loaded. Only the
        /// second script sets Send, so the upload sees that loaded data.
        /// </summary>
        private static Host Run(string components, string send)
        {
            var host = new Host();
            host.Run("f = Finch\nf.Refresh Data = true\nf.Project = I7 Project\nf.Variants = Base\n" + components);
            host.Run(send);
            return host;
        }

        /// <summary>
        /// Sends a GET for the stored path and parses the reply as JSON.
        /// </summary>
        private JToken Get(string path) => JToken.Parse(server.Send(HttpMethod.Get, path));

        /// <summary>
        /// Prints each ring's points as x,y rounded to six decimals, with z dropped and rings
        /// joined by " / ". For example, a ring 0,0 10,0 10,10 0,0 prints "0,0 10,0 10,10 0,0".
        /// </summary>
        private static string Rings(JToken polygon) =>
            string.Join(" / ", polygon["polylines"].Select(ring => string.Join(" ", ring["points"].Select(p => string.Join(",", p.Take(2).Select(c => Math.Round((double)c, 6)))))));

        /// <summary>
        /// Joins "path text" pairs with " | " so that a whole output compares as one string.
        /// </summary>
        private static string Texts(Host host, string label, string output) => string.Join(" | ", host.Items(label, output).Select(i => i.Path + " " + i.Text));

        [Fact]
        public void WindowUploadPutsWindowsOnEachStorysPlanTemplateInItsCoordinatesWhichThePlanLibraryReads()
        {
            // The window at world point 1000,2000 and the balcony block are uploaded to every
            // story id, so each plan template receives both.
            var host = Run("s = Story\ns.Finch Data <- f.Finch Data\nw = Window\nw.Plane = plane 1000,2000,0 0,1,0 0,0,1\nw.Window Width = 1800\n" +
                "u = Window Upload\nu.Id <- s.Id\nu.Windows <- w.Window\nu.Finch Data <- f.Finch Data\n" +
                Block("0,0,0 100,0,0 100,100,0 0,0,0") + "b = Balcony Upload\nb.Id <- s.Id\nb.Balconies <- r.Geometry\nb.Finch Data <- f.Finch Data\n", "u.Send = true\nb.Send = true");
            // Loads the two templates by their tag and prints their windows back in template
            // coordinates.
            host.Run("p = Plan Library\np.Tags = i7-story\np.Load Plan Templates = true\n");
            // For story 0-0 the template's move is undone first, taking 1000,2000 to 0,2000. The
            // quarter turn is then undone, taking that point to 2000,0 and the x axis 0,1,0 to
            // 1,0,0. Story 0-1's template only moves in z, so x and y stay at 1000,2000.
            Assert.Equal("{0} plane 2000,0,0 x 1,0,0 z 0,0,-1 | {1} plane 1000,2000,0 x 0,1,0 z 0,0,-1", Texts(host, "p", "Window Planes"));
            // a Balcony Upload sent in the same solve keeps the windows, and they keep its balconies
            Assert.All(new[] { "i7-sp0", "i7-sp1" }, id => Assert.Single(Get("plan_templates/" + id)["balconies"]));
        }

        [Fact]
        public void BalconyUploadPutsPolygonsWithHolesAndStableIdsOnThePlanTemplates()
        {
            // An outer square with a triangular hole, plus an open curve from 500,0 to 600,0,
            // which cannot become a balcony.
            var host = Run(Block("0,0,0 100,0,0 100,100,0 0,100,0 0,0,0", "10,10,0 50,10,0 50,50,0 10,10,0", "500,0,0 600,0,0") +
                "s = Story\ns.Finch Data <- f.Finch Data\nb = Balcony Upload\nb.Id <- s.Id\nb.Balconies <- r.Geometry\nb.Space Type = loggia\nb.Program = RESIDENTIAL\nb.Finch Data <- f.Finch Data\n", "b.Send = true");
            // The open curve is counted and skipped with a warning, and the closed rings are still
            // sent.
            Assert.Equal(new[] { "Warning: Skipped 1 curve(s) that could not be closed, balconies must be closed curves" }, host.Messages("b"));
            // Single fails unless exactly one balcony was stored on the template.
            var first = Get("plan_templates/i7-sp0")["balconies"].Single();
            // The block is inserted at 1000,0,0, so the outer ring sits at 1000..1100 in the
            // world. Undoing 0-0's move and quarter turn maps x,y to y,-x, e.g. 100,100 becomes
            // 100,-100.
            Assert.Equal("0,0 0,-100 100,-100 100,0 0,0 / 10,-10 10,-50 50,-50 10,-10", Rings(first["polygon"]));
            Assert.Equal("st-log pr-res", first["spaceTypeId"] + " " + first["programId"]);
            var second = Get("plan_templates/i7-sp1")["balconies"].Single();
            // Story 0-1's template only moves up, so x and y keep their world values.
            Assert.Equal("1000,0 1100,0 1100,100 1000,100 1000,0 / 1010,10 1050,10 1050,50 1010,10", Rings(second["polygon"]));
            // The same outline on two stories gets two different ids.
            Assert.NotEqual((string)first["id"], (string)second["id"]);

            // Sent again, the same outline on the same story keeps its id.
            server.Write("plan_templates/i7-sp0", Get("plan_templates/i7-sp0").ToString().Replace((string)first["id"], "changed"));
            // Send goes back to false, then a solve, then true again, which triggers a second
            // upload. It returns the first id, so the id is worked out again rather than read back
            // from the stored balcony.
            host.Run("b.Send = false\nsolve\nb.Send = true");
            Assert.Equal((string)first["id"], (string)Get("plan_templates/i7-sp0")["balconies"][0]["id"]);
        }

        [Fact]
        public void SiteBoundaryUploadMakesParcelsWithHolesThatTheSiteBoundaryReaderPrintsBack()
        {
            // Sends Parcels: an outer square with a hole, an island inside that hole, a parcel
            // beside it, and an open curve.
            var host = Run(Parcels + "u = Site Boundary Upload\nu.Site Boundary <- r.Geometry\nu.Finch Data <- f.Finch Data\n", "u.Send = true");
            // The open curve 500..600 is skipped, and the four closed rings are uploaded.
            Assert.Equal(new[] { "Warning: Skipped 1 curve(s) that could not be closed, site boundaries must be closed curves" }, host.Messages("u"));
            Assert.Equal("site_boundary", (string)Get(Data + "inputs/site_boundary")["type"]);
            // Refresh Data reloads from the server so that the reader sees the uploaded boundary.
            host.Run("f.Refresh Data = true\nb = Site Boundary\nb.Finch Data <- f.Finch Data\n");
            // The island inside the hole becomes its own parcel {0;1}. The parcel beside it ends
            // 0.0005 off its start and still counts as closed, coming back as 1200,0,0. The block
            // insert shifts every x by 1000.
            Assert.Equal("{0;0} polyline 1000,0,0 1100,0,0 1100,100,0 1000,100,0 1000,0,0 | {0;0} polyline 1010,10,0 1050,10,0 1050,50,0 1010,50,0 1010,10,0 | " +
                "{0;1} polyline 1020,20,0 1030,20,0 1030,30,0 1020,20,0 | {0;2} polyline 1200,0,0 1300,0,0 1300,100,0 1200,0,0", Texts(host, "b", "Site Boundary"));
        }

        [Fact]
        public void OuterWallWidthUploadKeepsTheActionOfTheVariant()
        {
            // Run's result is ignored, and the check is made on the stored action.
            Run("o = Outer Wall Width Upload\no.Wall Width = 300\no.Finch Data <- f.Finch Data\n", "o.Send = true");
            // Single requires exactly one action, which the constructor's folder deletion makes
            // possible.
            var action = Get("variants/i7-v/actions").Single();
            // The payload is printed without indentation, and the width comes back as a double,
            // 300.0.
            Assert.Equal("updateOuterWallWidth {\"outerWallWidth\":300.0}", action["type"] + " " + action["payload"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void CustomGeometryUploadReplacesTheLayersAndKeepsTheHiddenGroups()
        {
            // c is connected to Finch components for both Base and Two, so it uploads the same two
            // layers to both variants. d adds a grid line to Base in the same solve.
            var host = Run("c = Custom Geometry Upload\nc.Geometry = polyline 0,0,0 5,0,0\nc.Geometry = polyline 0,5,0 5,5,0\nc.Layer = trees/small\nc.Layer = walls\n" +
                "c.Color = color 0,255,0\nc.Color = color 0,0,255\nc.Finch Data <- f.Finch Data\ne = Finch\ne.Refresh Data = true\ne.Project = I7 Project\ne.Variants = Two\nc.Finch Data <- e.Finch Data\n" +
                "d = Grid Lines Upload\nd.Grid Lines = polyline 0,7,0 20,7,0\nd.Finch Data <- f.Finch Data\n", "c.Send = true\nd.Send = true");
            // A refresh, then readers for each kind of geometry.
            host.Run("f.Refresh Data = true\ng = Custom Geometry\ng.Finch Data <- f.Finch Data\nl = Centerline\nl.Finch Data <- f.Finch Data\n" +
                "k = Gridlines\nk.Finch Data <- f.Finch Data\n");
            // a Grid Lines Upload sent in the same solve is kept too
            Assert.Equal("{0} polyline 0,7,0 20,7,0", Texts(host, "k", "Grid Lines"));
            Assert.Equal("{0} polyline 0,0,0 5,0,0 | {0} polyline 0,5,0 5,5,0", Texts(host, "g", "Geometry"));
            // Each layer path is put under the custom geometry root.
            Assert.Equal("{0} custom geometry/trees/small | {0} custom geometry/walls", Texts(host, "g", "Layer"));
            Assert.Equal("{0} color 0,255,0 | {0} color 0,0,255", Texts(host, "g", "Color"));
            // The Centerline upload was not used, so its stored line survives the layer
            // replacement.
            Assert.Equal("{0} polyline 0,0,0 0,10,0", Texts(host, "l", "Centerline"));
            // After the two new layers come the kept hidden groups. "old" is gone, and grid_lines
            // now sits last after its upload.
            Assert.Equal(new[] { "centerline", "stairwell_attractor_point", "grid_lines" },
                Get(Data + "inputs/context")["value"]["items"].Skip(2).Select(g => (string)g["name"]));
            // Two, in the same branch after Base, has no stored context: it gets none of Base's hidden groups
            Assert.Equal(new[] { "trees", "walls" }, Get("variants/i7-t/data/inputs/context")["value"]["items"].Select(g => (string)g["name"]));
        }

        [Theory]
        [InlineData("Centerline Upload", "Centerline", "Centerline", "Gridlines", "Grid Lines", "{0} polyline 0,0,0 20,0,0")]
        [InlineData("Grid Lines Upload", "Grid Lines", "Gridlines", "Centerline", "Centerline", "{0} polyline 0,0,0 0,10,0")]
        public void CenterlineAndGridLinesUploadsReplaceTheirGroupThatTheirReaderPrintsBack(string upload, string name, string reader, string other, string otherName, string kept)
        {
            // Uploads two lines to one hidden group, then reads back that group, the other hidden
            // group and the visible layers.
            var host = Run("u = " + upload + "\nu." + name + " = polyline 0,0,0 0,50,0\nu." + name + " = polyline 10,0,0 10,50,0\nu.Finch Data <- f.Finch Data\n", "u.Send = true");
            host.Run("f.Refresh Data = true\nr = " + reader + "\nr.Finch Data <- f.Finch Data\nk = " + other + "\nk.Finch Data <- f.Finch Data\ng = Custom Geometry\ng.Finch Data <- f.Finch Data\n");
            // The uploaded group holds exactly the two new lines.
            Assert.Equal("{0} polyline 0,0,0 0,50,0 | {0} polyline 10,0,0 10,50,0", Texts(host, "r", name));
            // The other hidden group keeps the line the constructor wrote.
            Assert.Equal(kept, Texts(host, "k", otherName));
            // Custom Geometry still shows "old", so the visible layers are untouched.
            Assert.Equal("{0} polyline 0,0,0 1,0,0", Texts(host, "g", "Geometry"));
        }

        // Errors show on the solve after the upload: the uploaders solve again when done, Custom Geometry Upload when Send goes back.
        [Theory]
        [InlineData("b = Balcony Upload\nb.Id = i7-v_0-0\nb.Balconies <- r.Geometry\nb.Space Type = Kitchen\n", "solve", "Error: Space Type Kitchen does not exist for this project")]
        [InlineData("b = Balcony Upload\nb.Id = i7-v_0-0\nb.Balconies <- r.Geometry\nb.Program = Office\n", "solve", "Error: Program Office does not exist for this project")]
        [InlineData("b = Outer Wall Width Upload\nb.Wall Width = 0\n", "solve", "Error: Wall width must be a positive number (got 0mm)")]
        [InlineData("b = Custom Geometry Upload\nb.Geometry = polyline 0,0,0 5,0,0\nb.Layer = trees\nb.Color = color 0,0,0\ng = Finch\ng.Refresh Data = true\ng.Project = I7 Other\ng.Variants = Base\nb.Finch Data <- g.Finch Data\n",
            "b.Send = false", "Error: To many projects (2) connected")]
        public void AWrongInputGivesTheComponentsMessageAndSendsNothing(string components, string then, string message)
        {
            // Parcels supplies r.Geometry to the balcony cases. Every case connects b to f, and
            // the Custom Geometry case also connects it to g for I7 Other, which gives two
            // projects.
            var host = Run(Parcels + components + "b.Finch Data <- f.Finch Data\n", "b.Send = true");
            // The message is checked on this later solve.
            host.Run(then);
            // Exactly one message, and nothing else.
            Assert.Equal(new[] { message }, host.Messages("b"));
            // No balcony list was written onto the template.
            Assert.Null(Get("plan_templates/i7-sp0")["balconies"]);
            // No actions folder means no wall width action was sent.
            Assert.False(Directory.Exists(Path.Combine(server.DataFolder, "variants/i7-v/actions")));
            // The context still starts with "old", so no layers were replaced.
            Assert.Equal("old", (string)Get(Data + "inputs/context")["value"]["items"][0]["name"]);
        }
    }
}
