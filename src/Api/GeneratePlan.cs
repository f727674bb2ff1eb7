/*
 * Data shapes for plan generation. A GeneratePlan request carries an organisation id and params
 * with a bounds polygon and typed segments of its edges. The job record tracks status and
 * progress. Each result carries its library, an optional template and four score entries. Results
 * can also be grouped by library in MultiScopeGeneratePlanResults.
 */
using System.Collections.Generic;
using Finch.Api.Geometry;

namespace Finch.Api
{
    // A generate-plan request, run under the organisation OrgId.
    public class GeneratePlan
    {
        public string OrgId { get; set; }
        public GeneratePlanParams Params { get; set; }
    }

    public class GeneratePlanParams
    {
        public Polygon Bounds { get; set; }
        public AdjacentSegment[] AdjacentSegments { get; set; }
    }

    // A piece of a bounds edge and its kind: "entrance", "outer" (facade) or "simple".
    public class AdjacentSegment
    {
        public string Type { get; set; }
        public double[][] Points { get; set; }

        public static AdjacentSegment Entrance(double[] p0, double[] p1)
        {
            return Create("entrance", p0, p1);
        }

        public static AdjacentSegment Outer(double[] p0, double[] p1)
        {
            return Create("outer", p0, p1);
        }

        public static AdjacentSegment Simple(double[] p0, double[] p1)
        {
            return Create("simple", p0, p1);
        }

        /// <summary>
        /// Every factory goes through here, so each segment has exactly two points, p0 then p1,
        /// stored as the very arrays passed in rather than copies.
        /// </summary>
        private static AdjacentSegment Create(string type, double[] p0, double[] p1)
        {
            return new AdjacentSegment { Type = type, Points = new[] { p0, p1 } };
        }
    }

    // Progress runs from 0 to 1.
    public class GeneratePlanJob
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public double Progress { get; set; }
        /// <summary>
        /// Only these three exact strings are terminal, and the comparison is case-sensitive, so a
        /// null or differently cased status counts as still running.
        /// </summary>
        public bool IsTerminal => Status == "succeeded" || Status == "failed" || Status == "cancelled";
    }

    // PlanTemplate is null in abridged list results; Library is "public", "user" or "org".
    public class GeneratePlanResult
    {
        public string Id { get; set; }
        public string Library { get; set; }
        public PlanTemplate PlanTemplate { get; set; }
        public GeneratePlanScores Scores { get; set; }
    }

    public class GeneratePlanScores
    {
        public ScoreEntry CombinedScore { get; set; }
        public ScoreEntry AdaptivityScore { get; set; }
        public ScoreEntry DaylightEfficiency { get; set; }
        public ScoreEntry SpaceEfficiency { get; set; }
    }

    public class ScoreEntry
    {
        public double PlanScore { get; set; }
    }

    public class MultiScopeGeneratePlanResults
    {
        /// <summary>
        /// The three lists start empty rather than null, so code reading a scope that was never
        /// filled gets an empty list.
        /// </summary>
        public List<GeneratePlanResult> Public { get; set; } = new List<GeneratePlanResult>();
        public List<GeneratePlanResult> User { get; set; } = new List<GeneratePlanResult>();
        public List<GeneratePlanResult> Org { get; set; } = new List<GeneratePlanResult>();
    }
}
