/*
 * Downloads projects, variants, manifests and variant data documents through HttpRequestHelper,
 * and types each data document's value by its data path. FetchVariantDataFromUrl does the typing:
 * it reads the JSON document, gets the data path from the url with DataPath, looks it up in
 * variantDataTypes and converts the value to that type. FetchStoryHeights and
 * DownloadDefaultWallWidths both go through it; the latter finds its url in a manifest that
 * FetchManifestData returns. Of the calls here, only FetchProjects catches server failures and
 * answers null; the others pass exceptions on to their caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Finch.Api.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch.Api
{
    /// <summary>
    /// The calls to the Finch server. Variant data documents are {"type", "version", "value"}; the value is read
    /// as the C# type of its data path.
    /// </summary>
    public static partial class SyncHelper
    {
        /// <summary>
        /// Shared by the type table and the manifest lookup in DownloadDefaultWallWidths, so both
        /// use the same key.
        /// </summary>
        private static readonly string defaultWallWidthsPath = "inputs/default_wall_widths";

        /// <summary>
        /// Keys are data paths in the form DataPath returns, without the "/data/" prefix or ".json"
        /// suffix. A path missing from this table leaves its value as a raw JToken.
        /// </summary>
        private static readonly Dictionary<string, Type> variantDataTypes = new Dictionary<string, Type>
        {
            { "inputs/groups", typeof(List<InputGroup>) },
            { "inputs/building_mass", typeof(List<GeometryBase>) },
            { "inputs/site_boundary", typeof(MultiPolygon) },
            { "inputs/context", typeof(GeometryGroup) },
            { defaultWallWidthsPath, typeof(Dictionary<string, WallDefaultWidth>) },
            { "outputs/buildings", typeof(List<Building>) },
            { "outputs/stories", typeof(List<Story>) },
            { "outputs/units", typeof(List<Unit>) },
            { "outputs/spaces", typeof(List<Space>) },
            { "outputs/walls", typeof(List<Wall>) },
            { "outputs/wall_segments", typeof(List<WallSegment>) },
            { "outputs/dividers", typeof(List<Divider>) },
            { "outputs/balconies", typeof(List<Balcony>) },
            { "outputs/transition_instances", typeof(List<Transition>) },
            { "outputs/window_instances", typeof(List<Window>) },
            { "outputs/plan_object_instances", typeof(List<PlanObjectInstance>) },
            { "outputs/variant_stats", typeof(VariantStats) }
        };

        /// <summary>
        /// The projects the user can see, in the organisation when one is given; null when nobody is logged in or the server fails.
        /// </summary>
        public static async Task<List<Project>> FetchProjects(string organizationId, PluginConfig config)
        {
            // A null config or empty ApiUrl answers null before any request is made.
            if (string.IsNullOrEmpty(config?.ApiUrl))
            {
                return null;
            }
            try
            {
                // A null id sends no query at all, while an empty id still sends the parameter
                // with an empty value.
                string query = organizationId == null ? "" : "?organizationId=" + Uri.EscapeDataString(organizationId);
                return await HttpRequestHelper.Get<List<Project>>("projects" + query, config).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogHelper.WriteError("Fetching projects failed: " + e.Message, "[Finch] ");
                return null;
            }
        }

        public static Task<Project> FetchProject(string projectId, PluginConfig config)
        {
            return HttpRequestHelper.Get<Project>("projects/" + projectId, config);
        }

        public static Task<List<Variant>> FetchVariants(string projectId, PluginConfig config)
        {
            return HttpRequestHelper.Get<List<Variant>>("projects/" + projectId + "/variants", config);
        }

        public static Task<List<VariantDataInfo>> FetchManifestData(string variantId, PluginConfig config)
        {
            return HttpRequestHelper.Get<List<VariantDataInfo>>("variants/" + variantId + "/manifest", config);
        }

        /// <summary>
        /// Downloads one data document of a variant, its value typed by the data path at the end of the url.
        /// </summary>
        public static async Task<VariantData> FetchVariantDataFromUrl(string url, PluginConfig config)
        {
            JObject document = await HttpRequestHelper.Get<JObject>(url, config).ConfigureAwait(false);
            JToken value = document["value"];
            // When typed is false, the conditional below keeps the value as a JToken.
            bool typed = variantDataTypes.TryGetValue(DataPath(url), out Type type);
            // A missing "value" field and a JSON null both give a null Value, so ToObject never
            // sees a null token.
            return new VariantData
            {
                Type = (string)document["type"],
                Version = (string)document["version"],
                Value = value == null || value.Type == JTokenType.Null ? null
                    : typed ? value.ToObject(type, JsonSerializer.Create(HttpRequestHelper.Settings)) : value
            };
        }

        public static async Task<object> FetchStoryHeights(string url, PluginConfig config)
        {
            return (await FetchVariantDataFromUrl(url, config).ConfigureAwait(false)).Value;
        }

        public static Task<List<FurnitureObject>> FetchPlanObjectTemplate(string projectId, PluginConfig config)
        {
            return HttpRequestHelper.Get<List<FurnitureObject>>("projects/" + projectId + "/plan_object_templates", config);
        }

        /// <summary>
        /// The default wall widths of the variant, from its manifest; null when it has none.
        /// </summary>
        public static async Task<Dictionary<string, WallDefaultWidth>> DownloadDefaultWallWidths(Variant variant, List<VariantDataInfo> manifest, PluginConfig config)
        {
            // A null manifest gives null here through the null-conditional. Find returns the first
            // entry whose path matches.
            VariantDataInfo info = manifest?.Find(i => i.Path == defaultWallWidthsPath);
            if (info == null)
            {
                return null;
            }
            // The "as" cast answers null, rather than throwing, when the url's data path does not
            // map to the dictionary type.
            return (await FetchVariantDataFromUrl(info.Url, config).ConfigureAwait(false)).Value as Dictionary<string, WallDefaultWidth>;
        }

        /// <summary>
        /// The data path of a variant data url: ".../data/outputs/buildings.json" gives "outputs/buildings".
        /// </summary>
        private static string DataPath(string url)
        {
            // The url must be absolute, or the Uri constructor throws. Unescaping turns
            // percent-encoded characters back into the path text that the table keys use.
            string path = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            // For the path "/variants/v1/data/outputs/walls.json", this finds the first "/data/",
            // keeps "outputs/walls.json", and the next step drops ".json" to give "outputs/walls".
            int dataIndex = path.IndexOf("/data/", StringComparison.Ordinal);
            // Without "/data/", the whole path is kept with its leading slash, so it matches no
            // key in the table.
            path = dataIndex < 0 ? path : path.Substring(dataIndex + "/data/".Length);
            return path.EndsWith(".json") ? path.Substring(0, path.Length - ".json".Length) : path;
        }
    }
}
