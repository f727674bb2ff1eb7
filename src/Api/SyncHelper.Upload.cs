using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Finch.Api.Payloads;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch.Api
{
    /// <summary>
    /// Puts world-space items of a story into the local coordinates of the story's plan template, which transform
    /// (a Finch 4x4 matrix) places in the variant.
    /// </summary>
    public delegate List<T> ToLocalCoords<T>(List<T> items, double[] transform);

    /// <summary>
    /// The uploads. Each answers the server's action id, which the components register to follow their progress.
    /// </summary>
    public static partial class SyncHelper
    {
        /// <summary>
        /// Held by the uploads that read a document, change their part and write it back (the story plans, the variant's
        /// context), around each read and its write, so that uploads sent at the same time keep each other's changes.
        /// </summary>
        public static readonly object DocumentLock = new object();

        /// <summary>
        /// A new, empty variant of the project; null when the server fails.
        /// </summary>
        public static async Task<Variant> CreateVariant(string projectId, string name, PluginConfig config)
        {
            try
            {
                return await HttpRequestHelper.Send<Variant>(HttpMethod.Post, "projects/" + projectId + "/variants", new { name }, config).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogHelper.WriteError("Creating variant " + name + " failed: " + e.Message, "[Finch] ");
                return null;
            }
        }

        /// <summary>
        /// Writes one data document of the variant, where its download reads it.
        /// </summary>
        public static async Task<string> UploadVariantData(string variantId, string path, VariantData data, PluginConfig config)
        {
            var answer = await HttpRequestHelper.Send<JObject>(HttpMethod.Put, "variants/" + variantId + "/data/" + path, data, config).ConfigureAwait(false);
            return (string)answer["id"];
        }

        /// <summary>
        /// Writes the building masses and input groups, keyed by their data paths.
        /// </summary>
        public static async Task<string> UploadBuildingMassAndGroup(string variantId, Dictionary<string, VariantData> data, PluginConfig config)
        {
            string actionId = null;
            foreach (var entry in data)
            {
                actionId = await UploadVariantData(variantId, entry.Key, entry.Value, config).ConfigureAwait(false);
            }
            return actionId;
        }

        /// <summary>
        /// Keeps an action of the variant for the server to apply.
        /// </summary>
        public static async Task<string> UploadAction(string variantId, FinchAction action, PluginConfig config)
        {
            var answer = await HttpRequestHelper.Send<JObject>(HttpMethod.Post, "variants/" + variantId + "/actions", action, config).ConfigureAwait(false);
            return (string)answer["id"];
        }

        public static Task<string> UploadStoryHeight(string variantId, StoryHeightPayLoad payload, PluginConfig config)
        {
            return UploadAction(variantId, new FinchAction { Type = "updateStoryHeight", Payload = payload }, config);
        }

        public static Task<string> UploadBuildingName(string variantId, BuildingName payload, PluginConfig config)
        {
            return UploadAction(variantId, new FinchAction { Type = "updateBuildingName", Payload = payload }, config);
        }

        public static Task<string> UploadWallGuideSegments(string variantId, WallGuideSegmentPayload payload, PluginConfig config)
        {
            return UploadAction(variantId, new FinchAction { Type = "addStoryWalls", Payload = payload }, config);
        }

        public static Task<string> RemoveStoryPlans(string variantId, RemoveStoryPlansPayload payload, PluginConfig config)
        {
            return UploadAction(variantId, new FinchAction { Type = "removeStoryPlans", Payload = payload }, config);
        }

        public static Task<string> AssignProgram(string variantId, AssignProgramPayload payload, PluginConfig config)
        {
            return UploadAction(variantId, new FinchAction { Type = "assignProgram", Payload = payload }, config);
        }

        public static Task<string> AssignSpaceType(string variantId, SetSpaceTypePayload payload, PluginConfig config)
        {
            return UploadAction(variantId, new FinchAction { Type = "setSpaceType", Payload = payload }, config);
        }

        public static Task<List<string>> UploadWindowsToPlanTemplates(string variantId, WindowUploadPayload payload, ToLocalCoords<Window> toLocal, PluginConfig config)
        {
            return UploadToStoryPlans(variantId, "windows", payload.WindowsByStoryId, toLocal, config);
        }

        public static Task<List<string>> UploadBalconiesToPlanTemplates(string variantId, BalconyUploadPayload payload, ToLocalCoords<PlanBalcony> toLocal, PluginConfig config)
        {
            return UploadToStoryPlans(variantId, "balconies", payload.BalconiesByStoryId, toLocal, config);
        }

        /// <summary>
        /// Replaces the items under name in the plan template of each story, in the template's local coordinates: the
        /// plan_templates document with the variant's and the story's ids, which its transform places in the variant.
        /// One action id per template.
        /// </summary>
        private static async Task<List<string>> UploadToStoryPlans<T>(string variantId, string name, Dictionary<string, List<T>> itemsByStoryId, ToLocalCoords<T> toLocal, PluginConfig config)
        {
            var actionIds = new List<string>();
            foreach (var story in itemsByStoryId)
            {
                string query = "?variantId=" + Uri.EscapeDataString(variantId) + "&storyId=" + Uri.EscapeDataString(story.Key);
                var plans = await HttpRequestHelper.Get<List<JObject>>(planTemplatesPath + query, config).ConfigureAwait(false);
                if (plans.Count == 0)
                {
                    throw new Exception("Story " + story.Key + " has no plan template");
                }
                JObject plan = plans[0];
                var local = toLocal(story.Value, plan["transform"]?.ToObject<double[]>());
                plan[name] = JToken.FromObject(local, JsonSerializer.Create(HttpRequestHelper.Settings));
                var answer = await HttpRequestHelper.Send<JObject>(HttpMethod.Put, planTemplatesPath + "/" + (string)plan["id"], plan, config).ConfigureAwait(false);
                actionIds.Add((string)answer["id"]);
            }
            return actionIds;
        }

        /// <summary>
        /// The variant's data documents at these paths, by path; the paths the manifest lacks are left out.
        /// </summary>
        public static async Task<Dictionary<string, VariantData>> FetchInputVariantData(List<VariantDataInfo> manifest, string[] paths, PluginConfig config)
        {
            var data = new Dictionary<string, VariantData>();
            foreach (VariantDataInfo info in manifest.Where(i => paths.Contains(i.Path)))
            {
                data[info.Path] = await FetchVariantDataFromUrl(info.Url, config).ConfigureAwait(false);
            }
            return data;
        }
    }
}
