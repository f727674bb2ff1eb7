/*
 * Checks that the plugin registered the Finch category with symbol 'F' and an icon, and that the
 * Finch and Key Figures components are listed.
 */
using System.Linq;
using Finch.Example;
using Grasshopper;
using Xunit;

namespace Finch.GrasshopperPlugin.Tests
{
    [Collection("Finch")]
    public class StartTests
    {
        public StartTests(FinchServerFixture server)
        {
        }

        [Fact]
        public void PluginLoadsItsCategoryAndComponents()
        {
            Assert.Equal('F', Instances.ComponentServer.GetCategorySymbolName("Finch"));
            Assert.NotNull(Instances.ComponentServer.GetCategoryIcon("Finch"));
            Assert.Contains("Finch", Host.ComponentNames);
            Assert.Contains("Key Figures", Host.ComponentNames);
        }
    }
}
