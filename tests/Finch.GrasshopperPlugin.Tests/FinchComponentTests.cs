using System;
using System.Linq;
using System.Net.Http;
using Finch.Example;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    /// <summary>
    /// Every class in the "Finch" collection gets the same FinchServerFixture instance, so the
    /// server, its data folder and the documents written here are shared across classes.
    /// </summary>
    [Collection("Finch")]
    public class FinchComponentTests
    {
        private readonly FinchServerFixture server;

        public FinchComponentTests(FinchServerFixture server)
        {
            this.server = server;
            // Write appends ".json", so the layout is projects/<id>,
            // projects/<id>/variants/<variant id> and variants/<variant id>/data/outputs/<name>.
            server.Write("projects/p-demo", "{\"id\": \"p-demo\", \"name\": \"Demo\"}");
            server.Write("projects/p-demo/variants/v-base", "{\"id\": \"v-base\", \"name\": \"Base\"}");
            server.Write("projects/p-demo/variants/v-tall", "{\"id\": \"v-tall\", \"name\": \"Tall option\"}");
            // Only v-base has a buildings document (with an empty value); v-tall has stats only.
            server.Write("variants/v-base/data/outputs/variant_stats", Stats(1200));
            server.Write("variants/v-base/data/outputs/buildings", "{\"type\": \"buildings\", \"value\": []}");
            server.Write("variants/v-tall/data/outputs/variant_stats", Stats(2400));
            // Two projects share the name "Twin", which gives the ambiguous-name case of
            // ReportsWhatItCannotFind.
            server.Write("projects/p-twin1", "{\"id\": \"p-twin1\", \"name\": \"Twin\"}");
            server.Write("projects/p-twin2", "{\"id\": \"p-twin2\", \"name\": \"Twin\"}");
            server.Write("projects/p-sync", "{\"id\": \"p-sync\", \"name\": \"Sync\"}");
            server.Write("projects/p-sync/variants/v-sync", "{\"id\": \"v-sync\", \"name\": \"Live\"}");
            server.Write("variants/v-sync/data/outputs/variant_stats", Stats(100));
        }

        /// <summary>
        /// Stats(1200) gives {"type": "variant_stats", "version": "1", "value": {"totalGfa": 1200,
        /// "buildingCount": 1}}.
        /// </summary>
        private static string Stats(double gfa) =>
            "{\"type\": \"variant_stats\", \"version\": \"1\", \"value\": {\"totalGfa\": " + gfa + ", \"buildingCount\": 1}}";

        /// <summary>
        /// Run("Demo", "*") builds "f = Finch\nf.Refresh Data = true\nf.Project = Demo\nf.Variants
        /// = *\nk = Key Figures\nk.Finch Data &lt;- f.Finch Data\n", with one Variants line per
        /// pattern in the order given. The host is returned so a test can run more script on the
        /// same document.
        /// </summary>
        private static Host Run(string project, params string[] variants)
        {
            var host = new Host();
            host.Run("f = Finch\nf.Refresh Data = true\nf.Project = " + project + "\n" +
                string.Concat(variants.Select(v => "f.Variants = " + v + "\n")) +
                "k = Key Figures\nk.Finch Data <- f.Finch Data\n");
            return host;
        }

        /// <summary>
        /// Joins the text of every Total Gfa item of k with spaces, so the two Demo variants give
        /// "1200 2400".
        /// </summary>
        private static string Gfa(Host host) => string.Join(" ", host.Items("k", "Total Gfa").Select(i => i.Text));

        [Fact]
        public void ReadsOneBranchPerMatchingVariantAndOnlyTheRequestedData()
        {
            var byName = Run("Demo", "*");
            // "*" matches both variants, and each lands on its own branch, {0} and {1}.
            Assert.Equal("Done", byName["f"].Message);
            Assert.Equal(new[] { ("{0}", "Demo:Base"), ("{1}", "Demo:Tall option") }, byName.Items("f", "Finch Data"));
            Assert.Equal(new[] { "1200", "2400" }, byName.Items("k", "Total Gfa").Select(i => i.Text));

            // Only Key Figures is wired, and the package holds only outputs/variant_stats,
            // although v-base also has a buildings document on the server.
            var package = (FinchDataPackageType)byName["f"].Params.Output[0].VolatileData.get_FirstItem(true);
            Assert.Equal(new[] { "outputs/variant_stats" }, package.Value.VariantData.Keys);

            // The project is given by id here. The expected order shows that matching ignores case
            // and follows the order of the patterns, not the order of the variants.
            var byId = Run("p-demo", "TALL*", "base");
            Assert.Equal(new[] { "Demo:Tall option", "Demo:Base" }, byId.Items("f", "Finch Data").Select(i => i.Text));

            // a project without object templates: the objects reader gives nothing, the others read on
            var withObjects = Run("Demo", "*");
            // A second script on the same host wires Objects In Variant to the existing f.
            withObjects.Run("o = Objects In Variant\no.Finch Data <- f.Finch Data\n");
            Assert.Empty(withObjects.Messages("f"));
            Assert.Equal("1200 2400", Gfa(withObjects));
            Assert.Empty(withObjects.Items("o", "Name"));

            // two Finch components on one variant keep the data their own readers ask for
            const string finch = "f = Finch\nf.Project = Demo\nf.Variants = Base\n";
            var two = new Host();
            two.Run(finch + "k = Key Figures\nk.Finch Data <- f.Finch Data\n" +
                "g = Finch\ng.Project = Demo\ng.Variants = Base\nb = Building\nb.Finch Data <- g.Finch Data\n");
            two.Run("f.Variants = Base\ng.Variants = Base\n");
            Assert.Equal("1200", Gfa(two));
            Assert.Contains("outputs/buildings", ((FinchDataPackageType)two["g"].Params.Output[0].VolatileData.get_FirstItem(true)).Value.VariantData.Keys);

            // a reader wired through two Data parameters is found and read; one whose Data parameter is wired to the
            // Finch component last is read on the Finch component's next solve, and on the solves after it
            var relayed = new Host();
            // The reader is reached only through two generic Data parameters, so the Finch
            // component must follow the chain to find what k needs. WaitUntil polls for up to
            // 10000 ms.
            relayed.Run(finch + "k = Key Figures\n");
            var first = new Param_GenericObject();
            var second = new Param_GenericObject();
            relayed.Document.AddObject(first, false);
            relayed.Document.AddObject(second, false);
            first.AddSource(relayed["f"].Params.Output[0]);
            second.AddSource(first);
            relayed["k"].Params.Input[0].AddSource(second);
            Assert.True(relayed.WaitUntil(() => Gfa(relayed) == "1200", 10000));

            var late = new Host();
            late.Run(finch + "b = Building\nb.Finch Data <- f.Finch Data\nk = Key Figures\n");
            var data = new Param_GenericObject();
            late.Document.AddObject(data, false);
            late["k"].Params.Input[0].AddSource(data);
            // The Data parameter is wired to f only after k is already wired to it, which is the
            // late case the comment above describes.
            data.AddSource(late["f"].Params.Output[0]);
            late.Run("f.Variants = Base\nsolve\nf.Variants = Base\n");
            Assert.Equal("1200", Gfa(late));
        }

        [Theory]
        [InlineData("Nope", "*", "No project found with the name or id Nope")]
        [InlineData("Demo", "nothing*", "No matching variant found for nothing*")]
        [InlineData("Twin", "*", "More than one project with the same name Twin")]
        public void ReportsWhatItCannotFind(string project, string variants, string error)
        {
            var host = Run(project, variants);
            // Messages are trimmed before the check, and Contains allows other messages beside the
            // expected error.
            Assert.Contains("Error: " + error, host.Messages("f").Select(m => m.Trim()));
            Assert.Empty(host.Items("f", "Finch Data"));
        }

        [Fact]
        public void WithoutAServerAddressAsksToLogIn()
        {
            // With no FINCH_API_URL the plug-in has no server address. The finally block restores
            // the fixture's Url because the variable is process-wide and later tests need the
            // server.
            Environment.SetEnvironmentVariable("FINCH_API_URL", null);
            try
            {
                var host = Run("Demo", "*");
                Assert.Equal(new[] { "Error: Failed to load Projects and Variants, make sure that you are logged into the Finch Rhino plugin" }, host.Messages("f"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("FINCH_API_URL", server.Url);
            }
        }

        [Fact]
        public void ChangedDataOnTheServerMarksItOutdatedOrResolvesWithAutoSync()
        {
            // a document that cannot be read is the Finch component's error; mended, it is read on the next solve
            server.Write("variants/v-sync/data/outputs/variant_stats", "{\"type\": \"variant_stats\", \"value\": 5}");
            var host = Run("Sync", "Live");
            // The stats value is 5 rather than an object, so reading fails and the error shows on
            // f.
            Assert.NotEmpty(host.Messages("f"));
            server.Write("variants/v-sync/data/outputs/variant_stats", Stats(100));
            // Setting Refresh Data again makes f read the mended document.
            host.Run("f.Refresh Data = true\n");
            Assert.Equal("100", Gfa(host));

            // A PUT from outside the plug-in changes the data on the server; f only reports "Data
            // outdated!" and k keeps the old 100.
            server.Send(HttpMethod.Put, "variants/v-sync/data/outputs/variant_stats", Stats(150));
            Assert.True(host.WaitUntil(() => host["f"].Message == "Data outdated!", 10000));
            Assert.Equal("100", Gfa(host));

            // With AutoSync switched on, the pending change arrives without a refresh. The second
            // PUT checks that syncing continues after the first update.
            host.Click("f", "AutoSync: On");
            Assert.True(host.WaitUntil(() => Gfa(host) == "150", 10000));
            server.Send(HttpMethod.Put, "variants/v-sync/data/outputs/variant_stats", Stats(175));
            Assert.True(host.WaitUntil(() => Gfa(host) == "175", 10000));
        }
    }
}
