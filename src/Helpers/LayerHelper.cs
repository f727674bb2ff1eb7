namespace Finch
{
    /// <summary>
    /// The names of the groups kept under the "custom geometry" root of a variant's inputs/context.
    /// </summary>
    public static class LayerHelper
    {
        public static readonly string centerlineGeometryGroupName = "centerline";
        public static readonly string gridLinesGeometryGroupName = "grid_lines";
    }
}
