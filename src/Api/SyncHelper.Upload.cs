using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Finch.Api.Payloads;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch.Api
{
    /// <summary>
    /// Puts world-space items of a story into the local coordinates of the story's plan template, which is placed in
    /// the variant at location, its x axis along direction.
    /// </summary>
    public delegate List<T> ToLocalCoords<T>(List<T> items, double[] location, double[] direction);

    /// <summary>
    /// The uploads. Each answers the server's action id, which the components register to follow their progress.
    /// </summary>
    public static partial class SyncHelper
    {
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
        /// Replaces the items under name in the plan template of each story (variants/{id}/story_plans/{storyId}),
        /// in the template's local coordinates; one action id per template.
        /// </summary>
        private static async Task<List<string>> UploadToStoryPlans<T>(string variantId, string name, Dictionary<string, List<T>> itemsByStoryId, ToLocalCoords<T> toLocal, PluginConfig config)
        {
            var actionIds = new List<string>();
            foreach (var story in itemsByStoryId)
            {
                string url = "variants/" + variantId + "/story_plans/" + story.Key;
                var plan = await HttpRequestHelper.Get<JObject>(url, config).ConfigureAwait(false);
                var local = toLocal(story.Value, plan["location"]?.ToObject<double[]>(), plan["direction"]?.ToObject<double[]>());
                plan[name] = JToken.FromObject(local, JsonSerializer.Create(HttpRequestHelper.Settings));
                var answer = await HttpRequestHelper.Send<JObject>(HttpMethod.Put, url, plan, config).ConfigureAwait(false);
                actionIds.Add((string)answer["id"]);
            }
            return actionIds;
        }
    }
}
