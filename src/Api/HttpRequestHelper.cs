/*
 * Sends JSON requests to the Finch server through one shared HttpClient and reads answers with the
 * same serializer settings the models are written with. Send resolves the url against the
 * configured ApiUrl and writes any body with camel-case names and GeometryBaseConverter. It turns
 * a failed status into an HttpRequestException that carries the response body. Get is Send without
 * a body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Finch.Api
{
    /// <summary>
    /// Requests to the Finch server, and the one JSON setting of all Finch models (IgnoreNullSettings is the same
    /// without null properties).
    /// </summary>
    public static class HttpRequestHelper
    {
        /// <summary>
        /// One client serves every request and is reused across calls.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new GeometryBaseConverter() }
        };

        /// <summary>
        /// Converters is the same collection object as in Settings, so a converter added to either
        /// list is seen by both.
        /// </summary>
        public static readonly JsonSerializerSettings IgnoreNullSettings = new JsonSerializerSettings
        {
            ContractResolver = Settings.ContractResolver,
            Converters = Settings.Converters,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Sends a request to the server in the config (relative or absolute url) and reads the JSON answer as T.
        /// </summary>
        internal static async Task<T> Send<T>(HttpMethod method, string url, object body, PluginConfig config, CancellationToken cancellationToken = default)
        {
            // Checked before any request is built, so a missing address fails without network
            // traffic.
            if (string.IsNullOrEmpty(config?.ApiUrl))
            {
                throw new InvalidOperationException("Not logged in to Finch: no server address");
            }
            // The added slash keeps the last path segment: base 'x/api' with url 'projects' gives
            // 'x/api/projects', not 'x/projects'; an absolute url replaces the base.
            var request = new HttpRequestMessage(method, new Uri(new Uri(config.ApiUrl.TrimEnd('/') + "/"), url));
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/json");
            }
            using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // The body is read before the status check so the error message can include it.
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(method + " " + url + ": " + (int)response.StatusCode + " " + text);
                }
                // An empty or "null" body deserializes to default(T).
                return JsonConvert.DeserializeObject<T>(text, Settings);
            }
        }

        internal static Task<T> Get<T>(string url, PluginConfig config, CancellationToken cancellationToken = default)
        {
            return Send<T>(HttpMethod.Get, url, null, config, cancellationToken);
        }
    }
}
