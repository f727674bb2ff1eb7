// Stand-in for the Finch plan generator, a service that can't be had: a job is done as soon as it is sent, and its
// plans are the stored plan templates of the libraries it names, scored by how they fit the requested bounds
// (README.md, "The Finch server stand-in").
using System.Collections.Specialized;
using System.Text.Json.Nodes;

namespace FinchServer
{
    public static class GeneratePlan
    {
        /// <summary>
        /// POST generate_plan_jobs and GET generate_plan_jobs/id/results; null for what the generic store answers.
        /// </summary>
        public static (int, string)? Answer(string root, string method, string[] parts, NameValueCollection query, string body)
        {
            if (method == "POST" && parts.Length == 1)
            {
                return Start(root, JsonNode.Parse(body).AsObject());
            }
            if (method == "GET" && parts.Length == 3 && parts[2] == "results" && File.Exists(Path.Combine(root, parts[0], parts[1] + ".json")))
            {
                return (200, Results(Path.Combine(root, string.Join("/", parts)), int.TryParse(query["limit"], out int limit) ? limit : 16));
            }
            return null;
        }

        // Stores the job, done, with the request, and one result per template and library under job/results
        static (int, string) Start(string root, JsonObject request)
        {
            string orgId = request["orgId"]?.ToString() ?? "";
            var bounds = Ring(request["params"]?["bounds"]);
            if (bounds.Count < 3)
            {
                return (400, new JsonObject { ["error"] = "the bounds need 3 points" }.ToJsonString());
            }
            string id = Guid.NewGuid().ToString();
            string results = Path.Combine(root, "generate_plan_jobs", id, "results");
            Directory.CreateDirectory(results);
            string templates = Path.Combine(root, "plan_templates");
            foreach (string file in Directory.Exists(templates) ? Directory.GetFiles(templates, "*.json") : new string[0])
            {
                var template = JsonNode.Parse(File.ReadAllText(file)).AsObject();
                var ring = Ring(template["bounds"]);
                if (ring.Count < 3)
                {
                    continue;
                }
                string organizationId = template["organizationId"]?.ToString();
                var libraries = new List<string>();
                if (template["visibility"]?.ToString() == "public") libraries.Add("public");
                if (organizationId == "") libraries.Add("user");
                if (orgId != "" && organizationId == orgId) libraries.Add("org");
                foreach (string library in libraries)
                {
                    string resultId = library + "-" + template["id"];
                    var result = new JsonObject
                    {
                        ["id"] = resultId,
                        ["library"] = library,
                        ["planTemplate"] = template.DeepClone(),
                        ["scores"] = Scores(bounds, ring, request["params"]["adjacentSegments"] as JsonArray)
                    };
                    File.WriteAllText(Path.Combine(results, resultId + ".json"), result.ToJsonString());
                }
            }
            string job = new JsonObject { ["id"] = id, ["status"] = "succeeded", ["progress"] = 1, ["orgId"] = orgId, ["params"] = request["params"]?.DeepClone() }.ToJsonString();
            File.WriteAllText(Path.Combine(root, "generate_plan_jobs", id + ".json"), job);
            return (200, job);
        }

        // Space efficiency: the smaller area over the larger; adaptivity: the same for the widths and depths of the
        // boxes, averaged; daylight: the share of the requested boundary marked outer; combined: their mean
        static JsonObject Scores(List<(double X, double Y)> request, List<(double X, double Y)> template, JsonArray segments)
        {
            double space = Fit(Area(template), Area(request));
            double adaptivity = (Fit(Size(template, p => p.X), Size(request, p => p.X)) + Fit(Size(template, p => p.Y), Size(request, p => p.Y))) / 2;
            double outer = 0;
            foreach (var segment in segments ?? new JsonArray())
            {
                if (segment?["type"]?.ToString() == "outer")
                {
                    var points = Points(segment["points"]);
                    outer += Length(points[0], points[1]);
                }
            }
            double perimeter = request.Select((p, i) => Length(p, request[(i + 1) % request.Count])).Sum();
            double daylight = perimeter > 0 ? Math.Min(1, outer / perimeter) : 0;
            JsonObject Score(double value) => new JsonObject { ["planScore"] = Math.Round(value, 3) };
            return new JsonObject
            {
                ["combinedScore"] = Score((space + adaptivity + daylight) / 3),
                ["adaptivityScore"] = Score(adaptivity),
                ["daylightEfficiency"] = Score(daylight),
                ["spaceEfficiency"] = Score(space)
            };
        }

        // The job's results of each library, best combined score first, up to limit each, without their templates
        static string Results(string folder, int limit)
        {
            var all = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Select(f => JsonNode.Parse(File.ReadAllText(f)).AsObject()).ToList() : new List<JsonObject>();
            var answer = new JsonObject();
            foreach (string library in new[] { "public", "user", "org" })
            {
                var list = new JsonArray();
                foreach (var result in all.Where(r => r["library"]?.ToString() == library)
                    .OrderByDescending(r => (double)r["scores"]["combinedScore"]["planScore"]).ThenBy(r => r["id"].ToString(), StringComparer.Ordinal).Take(limit))
                {
                    result.Remove("planTemplate");
                    list.Add(result);
                }
                answer[library] = list;
            }
            return answer.ToJsonString();
        }

        // The outer ring of a polygon, without its closing point
        static List<(double X, double Y)> Ring(JsonNode polygon)
        {
            var points = Points(polygon?["polylines"]?[0]?["points"]);
            if (points.Count > 1 && points[0] == points[^1])
            {
                points.RemoveAt(points.Count - 1);
            }
            return points;
        }

        static List<(double X, double Y)> Points(JsonNode points)
        {
            return (points as JsonArray ?? new JsonArray()).Select(p => ((double)p[0], (double)p[1])).ToList();
        }

        static double Area(List<(double X, double Y)> ring)
        {
            return Math.Abs(ring.Select((p, i) => p.X * ring[(i + 1) % ring.Count].Y - ring[(i + 1) % ring.Count].X * p.Y).Sum()) / 2;
        }

        static double Size(List<(double X, double Y)> ring, Func<(double X, double Y), double> axis)
        {
            return ring.Max(axis) - ring.Min(axis);
        }

        static double Fit(double a, double b)
        {
            return Math.Max(a, b) > 0 ? Math.Min(a, b) / Math.Max(a, b) : 0;
        }

        static double Length((double X, double Y) a, (double X, double Y) b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }
    }
}
