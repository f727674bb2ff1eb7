using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch.Api
{
    /// <summary>
    /// The plan and object libraries: plan_templates and plan_objects on the server, each document with the
    /// organizationId of its library ("" for the personal library) and its tags.
    /// </summary>
    public static partial class SyncHelper
    {
        private static readonly string planTemplatesPath = "plan_templates";
        private static readonly string planObjectsPath = "plan_objects";

        public static Task<List<Organization>> GetOrganizations(PluginConfig config)
        {
            return HttpRequestHelper.Get<List<Organization>>("organizations", config);
        }

        /// <summary>
        /// The id of the user's organisation with that name; an error when there is none.
        /// </summary>
        public static async Task<string> GetOrganizationId(string organizationName, PluginConfig config)
        {
            var organizations = await HttpRequestHelper.Get<List<Organization>>("organizations?name=" + Uri.EscapeDataString(organizationName), config).ConfigureAwait(false);
            if (organizations.Count == 0)
            {
                throw new Exception("Organization " + organizationName + " not found");
            }
            return organizations[0].Id;
        }

        public static Task<List<PlanTemplateSummary>> FetchPlanTemplateList(string organizationId, List<string> tags, PluginConfig config)
        {
            return HttpRequestHelper.Get<List<PlanTemplateSummary>>(planTemplatesPath + LibraryQuery(organizationId, tags), config);
        }

        public static Task<PlanTemplate> FetchPlanTemplate(string planTemplateId, PluginConfig config)
        {
            return HttpRequestHelper.Get<PlanTemplate>(planTemplatesPath + "/" + planTemplateId, config);
        }

        /// <summary>
        /// Creates the template in the personal library; returns its id.
        /// </summary>
        public static Task<string> UploadPlanTemplateUser(PlanTemplate template, PluginConfig config)
        {
            return CreateInLibrary(planTemplatesPath, template, "", config);
        }

        /// <summary>
        /// Creates the template in the library of the organisation with that name; returns its id.
        /// </summary>
        public static async Task<string> UploadPlanTemplate(PlanTemplate template, string organization, PluginConfig config)
        {
            string organizationId = await GetOrganizationId(organization, config).ConfigureAwait(false);
            return await CreateInLibrary(planTemplatesPath, template, organizationId, config).ConfigureAwait(false);
        }

        public static Task<List<FurnitureObject>> FetchPlanObjects(string tagFilter, PluginConfig config)
        {
            return FetchPlanObjects("", tagFilter, config);
        }

        public static Task<List<FurnitureObject>> FetchPlanObjects(string organizationId, string tagFilter, PluginConfig config)
        {
            var tags = tagFilter == null ? new List<string>() : new List<string> { tagFilter };
            return HttpRequestHelper.Get<List<FurnitureObject>>(planObjectsPath + LibraryQuery(organizationId, tags), config);
        }

        public static Task<FurnitureObject> FetchPlanObject(string objectId, PluginConfig config)
        {
            return HttpRequestHelper.Get<FurnitureObject>(planObjectsPath + "/" + objectId, config);
        }

        /// <summary>
        /// Creates an empty object in the personal library and returns it with its id.
        /// </summary>
        public static Task<FurnitureObject> CreateFurnitureObject(string name, PluginConfig config)
        {
            return CreateFurnitureObject("", name, config);
        }

        public static async Task<FurnitureObject> CreateFurnitureObject(string organizationId, string name, PluginConfig config)
        {
            string id = await CreateInLibrary(planObjectsPath, new FurnitureObject { Name = name }, organizationId, config).ConfigureAwait(false);
            return new FurnitureObject(name, id);
        }

        /// <summary>
        /// Overwrites the object with the object's id, in the library it is in; returns the action id.
        /// </summary>
        public static async Task<string> UploadFurnitureObject(FurnitureObject furnitureObject, PluginConfig config)
        {
            string path = planObjectsPath + "/" + furnitureObject.Id;
            JObject stored = await HttpRequestHelper.Get<JObject>(path, config).ConfigureAwait(false);
            JObject document = JObject.FromObject(furnitureObject, JsonSerializer.Create(HttpRequestHelper.Settings));
            document["organizationId"] = stored["organizationId"];
            JObject answer = await HttpRequestHelper.Send<JObject>(HttpMethod.Put, path, document, config).ConfigureAwait(false);
            return (string)answer["id"];
        }

        private static async Task<string> CreateInLibrary(string collection, object item, string organizationId, PluginConfig config)
        {
            JObject document = JObject.FromObject(item, JsonSerializer.Create(HttpRequestHelper.IgnoreNullSettings));
            document["organizationId"] = organizationId;
            JObject created = await HttpRequestHelper.Send<JObject>(HttpMethod.Post, collection, document, config).ConfigureAwait(false);
            return (string)created["id"];
        }

        /// <summary>
        /// The documents of one library ("" or null: the personal one) that carry every tag.
        /// </summary>
        private static string LibraryQuery(string organizationId, List<string> tags)
        {
            return "?organizationId=" + Uri.EscapeDataString(organizationId ?? "") + string.Concat(tags.Select(tag => "&tags=" + Uri.EscapeDataString(tag)));
        }
    }
}
