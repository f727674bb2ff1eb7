/*
 * Lets any Grasshopper geometric goo call ToFinchGeometry as an extension method, handing the
 * conversion to GrasshopperHelper.
 */
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel.Types;

namespace Finch.GrasshopperComponents.CustomGeometry
{
    public static class GeometricGooExtensions
    {
        public static Finch.Api.Geometry.GeometryBase ToFinchGeometry(this IGH_GeometricGoo goo)
        {
            return GrasshopperHelper.ToFinchGeometry(goo);
        }
    }
}
