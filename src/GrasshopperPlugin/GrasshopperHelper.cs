/*
 * Static helpers connect Grasshopper and Rhino data with the Finch API. They log with a fixed
 * prefix, count distinct projects in a data tree, turn dashed ids into sort keys and tree paths,
 * convert geometry both ways, and fetch variant and project data through SyncHelper using
 * RhinoHelper.PluginConfig. Grasshopper goo going to Finch passes through type-specific branches
 * into GeometryHelper. Finch geometry coming back goes through RhinoHelper, and then Bézier curves
 * and meshes are adjusted for Grasshopper. The class keeps no state of its own apart from the log
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperTypes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Plugin;
using Rhino.Commands;
using Rhino.Geometry;
using Brep = Rhino.Geometry.Brep;
using Curve = Rhino.Geometry.Curve;
using Encoding = System.Text.Encoding;
using Mesh = Rhino.Geometry.Mesh;
using Polyline = Rhino.Geometry.Polyline;
using Project = Finch.Api.Project;
using Timer = System.Threading.Timer;

namespace Finch.GrasshopperPlugin
{
    public enum FinchCategories
    {
        Data,
        Debug,
        Display,
        Finch,
        Geometry,
        Hierarchy,
        Libraries,
        Reference,
        GeneratePlans
    }

    public static class GrasshopperHelper
    {
        /// <summary>
        /// Debug, WriteError and Info pass this prefix to LogHelper, and so does the
        /// conversion-failure message in ToFinchGeometry; the unsupported-curve message there uses
        /// "[Finch] " instead.
        /// </summary>
        private static readonly string grasshopperPrefix = "[Finch:Grasshopper] ";

        public static void Debug(string message)
        {
            LogHelper.Debug(message, grasshopperPrefix);
        }

        public static void WriteError(string message)
        {
            LogHelper.WriteError(message, grasshopperPrefix);
        }

        /// <summary>
        /// Counts distinct project ids over every branch, so several packages from one project
        /// count once, and an empty tree gives 0. The foreach casts each item to
        /// FinchDataPackageType. Items whose goo, value, project or id is null are skipped rather
        /// than counted.
        /// </summary>
        public static int CheckNumberOfProjects(GH_Structure<IGH_Goo> finchDataPackages)
        {
            var hashSet = new HashSet<string>();

            foreach (GH_Path path in finchDataPackages.Paths)
            {
                System.Collections.IList branch = finchDataPackages.get_Branch(path);
                foreach (FinchDataPackageType goo in branch)
                {
                    if (goo == null || goo.Value == null || goo.Value.Project == null ||
                        goo.Value.Project.Id == null) continue;
                    hashSet.Add(goo.Value.Project.Id);
                }
            }

            return hashSet.Count;
        }

        /// <summary>
        /// Null and empty sections are dropped before joining, so ("a", "", "b") gives
        /// "a&lt;br/&gt;&lt;br/&gt;b" with no blank gap.
        /// </summary>
        public static string BuildHelp(params string[] sections)
        {
            return string.Join("<br/><br/>", sections.Where(s => !string.IsNullOrEmpty(s)));
        }

        public static Bitmap GetEmbeddedResource(string name)
        {
            return EmbeddedResourceHelper.GetEmbeddedResource(name);
        }

        /// <summary>
        /// Keeps only digit characters: "U3" becomes "3" and "T12" becomes "12", while a part with
        /// no digits becomes an empty string.
        /// </summary>
        private static string StripLetters(string str)
        {
            return new string(str.Where(c => char.IsDigit(c)).ToArray());
        }

        /// <summary>
        /// Concatenates every digit after the first dash, across all later segments. "U3-A1-M4-S5"
        /// gives 145 and "L1-T12" gives 12. A null id, a missing or trailing dash, or no digits
        /// gives int.MaxValue, so such ids sort last.
        /// </summary>
        public static int GetSortIndexFromId(string id)
        {
            if (id == null)
            {
                return int.MaxValue;
            }

            // example "U3-A1-M4-S5" or "L1-T12"
            int dashIndex = id.IndexOf('-');
            if (dashIndex < 0 || dashIndex + 1 >= id.Length)
            {
                return int.MaxValue;
            }

            int value = 0;
            bool foundDigit = false;
            
            for (int i = dashIndex + 1; i < id.Length; i++)
            {
                if (char.IsDigit(id[i]))
                {
                    value = value * 10 + (id[i] - '0');
                    foundDigit = true;
                }
            }

            return foundDigit ? value : int.MaxValue;
        }

        /// <summary>
        /// Gives one path index per dash-separated part, keeping only its digits: "U3-A1-M4" gives
        /// {3,1,4}, and with dataPath {0} it gives {0,3,1,4}. A part without digits makes int.Parse
        /// throw a FormatException.
        /// </summary>
        public static GH_Path GetPathFromId(string unitId, int[] dataPath=null)
        {
            int[] path = Array.ConvertAll(unitId.Split('-'), x => int.Parse(StripLetters(x)));
            if (dataPath != null)
                path = dataPath.Concat(path).ToArray();
            return new GH_Path(path);
        }

        /// <summary>
        /// Returns null when the dictionary is null, the key is absent, the entry is null, or its
        /// Value is not a T.
        /// </summary>
        public static T GetVariantValue<T>(Dictionary<string, Finch.Api.VariantData> variantDataDic, string path) where T : class
        {
            if (variantDataDic == null || !variantDataDic.ContainsKey(path)) return null;

            return variantDataDic[path]?.Value as T;
        }

        /// <summary>
        /// Returns null for a polygon with no polylines and logs the id. Otherwise it returns
        /// RhinoHelper's result, which may also be null and is logged too.
        /// </summary>
        public static Brep CreateBrep(Polygon polygon, string id)
        {
            if (polygon?.Polylines == null || polygon.Polylines.Length == 0)
            {
                Debug("Polygon without lines " + id);
                return null;
            }

            var brep = RhinoHelper.PolygonToPlanarBrepWithHoles(polygon);
            if (brep == null)
            {
                Debug("Could not create brep " + id);
            }

            return brep;
        }

        /// <summary>
        /// Scales about the world origin, so a scale of 1 leaves positions unchanged. Polylines
        /// become PolylineCurves and other curves are wrapped directly. Anything that is not a
        /// curve is silently left out of the group.
        /// </summary>
        public static GH_GeometryGroup CreateGHGeometryGroup(List<object> geometryList, double scale = 1)
        {
            GH_GeometryGroup group = new GH_GeometryGroup();
            Transform transform = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), scale);
            
            foreach (var geometry in geometryList)
            {
                // Polyline needs to be converted to Curve
                if (geometry is Polyline polyline)
                {
                    GH_Curve converted = new GH_Curve(polyline.ToPolylineCurve());
                    var transformed = converted.Transform(transform);
                    group.Objects.Add(transformed);
                }
                else
                {
                    GH_Curve converted = geometry is Curve curve ? new GH_Curve(curve) : null;
                    if (converted != null)
                    {
                        var transformed = converted.Transform(transform);
                        group.Objects.Add(transformed);
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// Converts the whole goo through GH_Convert and lets GeometryHelper return a list. The
        /// list overload below instead calls ToFinchGeometry per item and drops nulls.
        /// </summary>
        public static List<Finch.Api.Geometry.GeometryBase> ToFinchGeometries(IGH_GeometricGoo gh_Geometry)
        {
            return GeometryHelper.ToFinchGeometries(GH_Convert.ToGeometryBase(gh_Geometry));
        }

        public static List<Finch.Api.Geometry.GeometryBase> ToFinchGeometries(List<IGH_GeometricGoo> gh_Geometries)
        {
            List<Finch.Api.Geometry.GeometryBase> geometries = new List<Api.Geometry.GeometryBase>();

            foreach (var gh_Geometry in gh_Geometries)
            {
                var geometry = ToFinchGeometry(gh_Geometry);
                if (geometry != null)
                    geometries.Add(geometry);
            }
            
            return geometries;
        }

        /// <summary>
        /// Breps and meshes go straight to GeometryHelper. Curves are accepted only when they are
        /// polylines. Any other goo goes through GH_Convert, and a conversion exception yields null
        /// instead of propagating.
        /// </summary>
        public static Finch.Api.Geometry.GeometryBase ToFinchGeometry(IGH_GeometricGoo goo)
        {
            Finch.Api.Geometry.GeometryBase geometry;
            // Sometimes GH_Convert.ToGeometryBase produce geometries that we need special handling for
            switch (goo)
            {
                case GH_Brep ghBrep:
                    geometry = GeometryHelper.ToFinchGeometry(ghBrep.Value);
                    break;
                case GH_Curve ghCurve:
                    // Non-NURBS curves are converted first so that IsPolyline and TryGetPolyline
                    // are asked of a single curve type.
                    NurbsCurve nurbsCurve = ghCurve.Value is NurbsCurve curve ? curve : ghCurve.Value.ToNurbsCurve();
                    if (nurbsCurve.IsPolyline())
                    {
                        if (nurbsCurve.TryGetPolyline(out Polyline polyline))
                        {
                            geometry = GeometryHelper.ToFinchGeometry(polyline);
                        }
                        else
                        {
                            geometry = null;
                        }
                    }
                    else
                    {
                        LogHelper.Debug("ToFinchGeometry Unsupported nurbs conversion " + nurbsCurve.ToString(), "[Finch] ");
                        geometry = null;
                    }

                    break;
                case GH_Mesh ghMesh:
                    geometry = GeometryHelper.ToFinchGeometry(ghMesh.Value);
                    break;
                default:
                    try
                    {
                        geometry = GeometryHelper.ToFinchGeometry(GH_Convert.ToGeometryBase(goo));
                    }
                    catch (Exception error)
                    {
                        // The exception is reported and then swallowed; callers see only a null
                        // result.
                        Logging.CaptureException(error);
                        // Using AddRuntimeMessage causes Grasshopper to turn red, we don't want that since sometimes 
                        // we try to add e.g. points to geometries that can include points, in those cases we should
                        // quietly not include them instead
                        LogHelper.Debug("Failed to convert " + goo.GetType() + " " + error.Message, grasshopperPrefix);
                        geometry = null;
                    }

                    break;
            }

            return geometry;
        }

        public static string ToFinchColor(GH_Colour ghColour)
        {
            return GeometryHelper.ToFinchColor(ghColour.Value);
        }

        /// <summary>
        /// Turns a pattern where * matches any run of characters into an anchored regex, escaping
        /// everything else. For example, "A*.b" becomes "^A.*\.b$".
        /// </summary>
        public static string WildCardToRegular(string value)
        {
            return "^" + Regex.Escape(value).Replace("\\*", ".*") + "$";
        }

        /// <summary>
        /// Story-height URLs are fetched with FetchStoryHeights and wrapped in a VariantData of
        /// type "story_height". All other URLs are delegated unchanged.
        /// </summary>
        public static async Task<Finch.Api.VariantData> FetchVariantDataFromUrl(string url)
        {
            // We don't use this in the Grasshopper plugin today, handle story_height differently
            if (url.Contains("inputs/story_height.json"))
            {
                var result = new Finch.Api.VariantData();
                var storyHeights = await SyncHelper.FetchStoryHeights(url, RhinoHelper.PluginConfig);
                result.Type = "story_height";
                result.Value = storyHeights;
                return result;
            }

            return await SyncHelper.FetchVariantDataFromUrl(url, RhinoHelper.PluginConfig);
        }

        public static List<object> ConvertFinchGeometryToRhinoGeometries(List<Finch.Api.Geometry.GeometryBase> shape2d)
        {
            var geometries = RhinoHelper.ConvertFinchGeometryToRhinoGeometries(shape2d, false);
            // For NonUniformRational BSpline make sure to call ToNurbsCurve on bezier curves 
            // When we add them to grasshopper (otherwise they wont join into large surfaces)
            List<object> result = new List<object>();
            // Other geometry is passed through as returned by RhinoHelper; only Bézier curves are
            // replaced by their NURBS form.
            foreach (var geometry in geometries)
            {
                if (geometry is BezierCurve bezier)
                {
                    result.Add(bezier.ToNurbsCurve());
                }
                else
                {
                    result.Add(geometry);
                }
            }

            return result;
        }

        public static object ConvertFinchGeometryToRhinoGeometry(Finch.Api.Geometry.GeometryBase geometry)
        {
            var geom = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(geometry, false);
            if (geom is Mesh mesh)
            {
                // With an angle tolerance of 0, every edge is unwelded, so each face gets its own
                // vertices. The mesh is changed in place before being returned.
                mesh.Unweld(0, true);
                return mesh;
            }
            else return geom;
        }

        internal static void Info(string message)
        {
            LogHelper.Info(message, grasshopperPrefix);
        }

        /// <summary>
        /// Returns the root when its name equals the whole layerName. Otherwise it walks the
        /// slash-separated names level by level. At each level it moves to the last child group
        /// with a matching name, because the foreach reads the items of the group it started from.
        /// A name with no match leaves the current group in place, so "A/X" with no X yields group
        /// A.
        /// </summary>
        internal static GeometryGroup FindGeometryGroup(string layerName, GeometryGroup geom)
        {
            if (geom.Name == layerName)
                return geom;
            var layers = layerName.Split('/');
            GeometryGroup found = geom;
            foreach (var layer in layers)
            {
                foreach (var item in found.items)
                {
                    if (item is GeometryGroup group)
                    {
                        if (layer == group.Name)
                        {
                            found = group;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Throws when the curve is not a polyline. It returns null if GeometryHelper does not
        /// produce a Finch Polyline.
        /// </summary>
        internal static Finch.Api.Geometry.Polyline GH_CurveToFinchPolyline(GH_Curve curve)
        {
            if (!curve.Value.TryGetPolyline(out Polyline polyline) || polyline == null)
                throw new Exception("failed to convert from Rhino Polyline to Finch Polyline");
            var geometry = GeometryHelper.ToFinchGeometry(polyline);
            return geometry as Finch.Api.Geometry.Polyline;
        }

        /// <summary>
        /// Unlike the polygon and polyline converters, this returns null instead of throwing when
        /// the curve does not convert to a polyline.
        /// </summary>
        internal static LineSegment GH_CurveToLineSegment(GH_Curve adjacencySegment)
        {
             var converted = GeometryHelper.ToFinchGeometry(adjacencySegment.Value);
             if (converted is Finch.Api.Geometry.Polyline polyline)
             {
                 return new LineSegment() { Points = polyline.points };
             }
             return null;
        }

        /// <summary>
        /// The resulting polygon holds exactly one polyline and no holes. A curve that is not a
        /// polyline throws.
        /// </summary>
        internal static Finch.Api.Geometry.Polygon GH_CurveToFinchPolygon(GH_Curve bounds)
        {
            var polygon = new Finch.Api.Geometry.Polygon();
            if (!bounds.Value.TryGetPolyline(out Polyline polyline) || polyline == null)
                throw new Exception("Failed to convert from Rhino Polyline to Finch Polygon");
            var converted = GeometryHelper.ToFinchGeometry(polyline);
            polygon.Polylines = new Finch.Api.Geometry.Polyline[] { converted as Finch.Api.Geometry.Polyline };
            return polygon;
        }

        /// <summary>
        /// Curves that do not convert to a Finch Polyline are dropped, so the result can be shorter
        /// than the input.
        /// </summary>
        internal static List<Finch.Api.Geometry.Polyline> ToFinchGeometries(Curve[] polylines)
        {
            List<Finch.Api.Geometry.Polyline> result = new List<Api.Geometry.Polyline>();
            
            foreach (var polyline in polylines)
            {
                var converted = GeometryHelper.ToFinchGeometry(polyline);
                if (converted is Finch.Api.Geometry.Polyline polylineConverted)
                    result.Add(polylineConverted);
            }

            return result;
        }

        /// <summary>
        /// Matches by id exactly first. Only when no id matches does it compare names ignoring
        /// case. It can return several projects, or an empty list.
        /// </summary>
        internal static List<Project> FindProjects(string selectedProject, List<Project> allProjects)
        {
            List<Project> result = allProjects.Where(p => p.Id == selectedProject).ToList();
            if (result.Count == 0)
            {
                result = allProjects.Where(p => string.Equals(p.Name, selectedProject, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return result;
        }

        /// <summary>
        /// Runs the fetch on the thread pool and blocks the caller until it finishes. A failure
        /// surfaces from Wait wrapped in an AggregateException.
        /// </summary>
        internal static Project GetFullProjectData(string id)
        {
            var task = Task.Run(() => Finch.Api.SyncHelper.FetchProject(id, RhinoHelper.PluginConfig));
            task.Wait();
            return task.Result;
        }
    }
}
