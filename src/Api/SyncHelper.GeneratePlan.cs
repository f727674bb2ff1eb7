using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Finch.Api
{
    /// <summary>
    /// The plan generator: a job under generate_plan_jobs on the server, and its results from the public, user and
    /// organisation libraries.
    /// </summary>
    public static partial class SyncHelper
    {
        /// <summary>
        /// A relative path, resolved against the config's ApiUrl.
        /// </summary>
        private static readonly string generatePlanJobsPath = "generate_plan_jobs";

        public static Task<GeneratePlanJob> StartGeneratePlan(GeneratePlan request, PluginConfig config)
        {
            // The answer is the new job; the other calls here take its id.
            return HttpRequestHelper.Send<GeneratePlanJob>(HttpMethod.Post, generatePlanJobsPath, request, config);
        }

        public static Task<GeneratePlanJob> GetGeneratePlanJob(string jobId, PluginConfig config)
        {
            return HttpRequestHelper.Get<GeneratePlanJob>(generatePlanJobsPath + "/" + jobId, config);
        }

        /// <summary>
        /// The job's best results of each library, up to limit each, without their plan templates. The job already
        /// names its organisation.
        /// </summary>
        public static Task<MultiScopeGeneratePlanResults> GetGeneratePlanResultsMultiScope(string jobId, PluginConfig config, int limit, string orgId, CancellationToken cancellationToken)
        {
            // Only the limit goes in the query.
            return HttpRequestHelper.Get<MultiScopeGeneratePlanResults>(generatePlanJobsPath + "/" + jobId + "/results?limit=" + limit, config, cancellationToken);
        }

        public static Task<GeneratePlanResult> GetGeneratePlanResult(string jobId, string resultId, PluginConfig config, CancellationToken cancellationToken)
        {
            return HttpRequestHelper.Get<GeneratePlanResult>(generatePlanJobsPath + "/" + jobId + "/results/" + resultId, config, cancellationToken);
        }
    }
}
