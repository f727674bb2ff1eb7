/*
 * Turns a tree of placement planes with text widths, optional types, sill heights and heights into
 * Finch Window objects plus 3d preview geometry. SolveInstance walks the plane branches by index,
 * and BranchOrLast picks the matching branch of every other input; within a branch, values are
 * paired by clamped index. Each window type is checked against WindowHelper.WindowDefinitions, and
 * its width becomes a scale through TransitionComponent.CalculateDoorScale. ParseOptionalDimension
 * turns sill height and height into parsed values or null. ValidWindowTypes caches the type list
 * the first time RegisterInputParams reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace Finch.GrasshopperComponents
{
    public class WindowComponent : GH_Component
    {
        /// <summary>
        /// SolveInstance resolves inputs by these names, so they must match the names used at
        /// registration.
        /// </summary>
        public static readonly string windowWidthName = "Window Width";
        public static readonly string planeName = "Plane";
        public static readonly string windowTypeName = "Window Types";
        public static readonly string sillHeightName = "Sill Height";
        public static readonly string windowHeightName = "Window Height";

        /// <summary>
        /// Used whenever the Type input is absent or blank, so it must itself be a key of
        /// WindowDefinitions, or every defaulted window reports an unknown type.
        /// </summary>
        private const string defaultWindowType = "standard";

        // this field holds the valid types, the actual types are defined in WindowHelper
        // computed lazily so its not null, the WindowDefinitions are filled in after the constructor
        // which may be after this gets computed.
        private static string _validWindowTypes = null;

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must not
        /// change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a3c7e8f1-5b2d-4a9e-b6f0-8d1c3e7a2f54");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.windows.png");
            }
        }

        protected override string HelpDescription => Finch.GrasshopperPlugin.GrasshopperHelper.BuildHelp(new string[] {
            Description,
            "<b>Matching</b><br/>The Plane tree drives this component. For each plane branch it looks for the matching branch path in Width, Type, Sill Height and Height; failing that it takes the branch at the same <i>position</i>; failing that, the last branch. That middle step matters: planes grafted to {0;0}..{0;2} and widths to {1;0}..{1;2} match no path, and without it every plane would silently take the last width.<br/><br/>Within a branch the values are paired by index and clamped, so a single width covers every plane in the branch.<br/><br/><b>Values</b><br/>Width, sill height and height are text. A bare number is read in the unit the input description names, which follows the Rhino document: millimetres on a metric document, feet on an imperial one. Feet and inch notation such as 5' 6\" is accepted too, on either.<br/><br/>A bare number is parsed in the Windows locale, so on a Swedish or German Rhino write 1200,5 rather than 1200.5. Note this differs from the Wall Width output of the Story component, which is always written with a dot.<br/><br/>Type must be one of the valid Finch window types listed in the Type input description; anything else is an error naming the valid values.<br/><br/>Type, Sill Height and Height are optional and fall back to the Finch defaults.<br/><br/>The Window output is what Window Upload and Plan Library Upload consume; Window Geometry is 3d preview geometry only.",
        });

        public WindowComponent()
          : base("Window", "Window",
              "Builds windows from placement planes, widths and types, ready for Window Upload or Plan Library Upload",
              "Finch", FinchCategories.Libraries.ToString())
        {
        }

        public static string ValidWindowTypes
        {
            get
            {
                if (_validWindowTypes == null)
                {
                    // Joins the keys as "a, b, c", the same format the door list produces; an
                    // empty dictionary gives an empty string.
                    _validWindowTypes = string.Join(", ", WindowHelper.WindowDefinitions.Keys);
                }

                return _validWindowTypes;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            var unitsText = "";

            // Only millimetres and feet name a unit. Other unit systems leave the descriptions
            // ending in "in", though bare numbers are still converted from the document's actual
            // unit.
            if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Millimeters)
            {
                unitsText = "mm";
            }
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Feet)
            {
                unitsText = "feets and/or inches";
            }

            pManager.AddPlaneParameter(planeName, "P", "Placement plane per window, origin at the window centre in the wall. Drives the matching for the other inputs", GH_ParamAccess.tree);
            // The input is text, not a number: see ParseDimensionText for how values are read.
            pManager.AddTextParameter(windowWidthName, "WW", "Width of the window in " + unitsText, GH_ParamAccess.tree);
            pManager.AddTextParameter(windowTypeName, "WT", "Type of windows " + ValidWindowTypes + " (defaults to " + defaultWindowType + ")", GH_ParamAccess.tree);
            // ParamCount - 1 is the parameter just added, so each Optional flag applies to the
            // input registered on the line before. An unconnected optional input reaches
            // SolveInstance as an empty tree, which BranchOrLast turns into null.
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddTextParameter(sillHeightName, "SH", "Sill height of the window in " + unitsText, GH_ParamAccess.tree);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddTextParameter(windowHeightName, "WH", "Height of the window in " + unitsText, GH_ParamAccess.tree);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Window", "W", "The windows, to feed into Window Upload or Plan Library Upload", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Window Geometry", "WG", "3d preview geometry of the windows; not used by the upload components", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ********* INPUTS *************
            GH_Structure<GH_Plane> planeInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(planeName), out planeInputTree);

            GH_Structure<GH_String> windowWidthInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(windowWidthName), out windowWidthInputTree);

            GH_Structure<GH_String> windowTypeInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(windowTypeName), out windowTypeInputTree);

            GH_Structure<GH_String> sillHeightInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(sillHeightName), out sillHeightInputTree);

            GH_Structure<GH_String> windowHeightInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(windowHeightName), out windowHeightInputTree);

            // ********* OUTPUTS *************
            var outputData = new DataTree<WindowType>();
            var outputGeometry = new DataTree<IGH_GeometricGoo>();

            // Traverse the paths, so that we can keep larger nested data structures
            for (int branchIndex = 0; branchIndex < planeInputTree.Paths.Count; branchIndex++)
            {
                var path = planeInputTree.Paths[branchIndex];
                var planeInputs = planeInputTree.get_Branch(path) as List<GH_Plane>;
                // a width branch at the same position, ie the plane and widths grafted one to {0;1} and the other to {1;1} are still paired
                var windowWidthInputs = BranchOrLast(windowWidthInputTree, path, branchIndex);
                var windowTypeInputs = BranchOrLast(windowTypeInputTree, path, branchIndex);
                var sillHeightInputs = BranchOrLast(sillHeightInputTree, path, branchIndex);
                var windowHeightInputs = BranchOrLast(windowHeightInputTree, path, branchIndex);

                // Width has no default value, so a plane branch whose chosen width branch is
                // empty, or whose width tree has no branches, produces no windows and no message.
                if (windowWidthInputs == null)
                {
                    continue;
                }

                for (int i = 0; i < planeInputs.Count; i++)
                {
                    // no type input at all, or a blank one, means the Finch default
                    string windowType = defaultWindowType;
                    if (windowTypeInputs != null)
                    {
                        // A null item is caught by the ?. check, so an empty slot in the type list
                        // also takes the default.
                        var typeInput = windowTypeInputs[Math.Min(i, windowTypeInputs.Count - 1)];
                        if (!string.IsNullOrWhiteSpace(typeInput?.Value)) windowType = typeInput.Value;
                    }

                    if (!WindowHelper.WindowDefinitions.ContainsKey(windowType))
                    {
                        // Only this window is skipped. The Window branch then holds fewer items
                        // than planes, while the geometry paths still carry the plane index.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unknown Window Type " + windowType + ", valid types are " + ValidWindowTypes);
                        continue;
                    }

                    var windowWidthInputIndex = Math.Min(i, windowWidthInputs.Count - 1);
                    // Reuses the door scale calculation: the parsed window width divided by the
                    // definition width, so 1200 against 600 gives 2. An unparseable width throws
                    // out of the solve.
                    var scale = TransitionComponent.CalculateDoorScale(windowWidthInputs[windowWidthInputIndex], WindowHelper.WindowDefinitions[windowType].Width);

                    // optional dimensions, null falls back to the Finch defaults
                    var sillHeight = ParseOptionalDimension(sillHeightInputs, i);
                    // Each dimension is clamped by index on its own, so one sill height can cover
                    // every window in a branch while the widths vary.
                    var height = ParseOptionalDimension(windowHeightInputs, i);

                    var finchWindow = new Window()
                    {
                        Location = new double[] { planeInputs[i].Value.OriginX, planeInputs[i].Value.OriginY, planeInputs[i].Value.OriginZ },
                        Direction = new double[] { planeInputs[i].Value.XAxis.X, planeInputs[i].Value.XAxis.Y, planeInputs[i].Value.XAxis.Z },
                        DefinitionId = windowType,
                        Scale = scale,
                        SillHeight = sillHeight,
                        Height = height
                    };
                    outputData.Add(new WindowType(new GH_Window(finchWindow)), path);

                    var outputGeo = WindowType.GetWindowGeometry(finchWindow);
                    // Geometry is nested one level below the plane path by plane index, so plane 2
                    // on {0;1} draws to {0;1;2}.
                    var newPath = new GH_Path(path).AppendElement(i);
                    foreach (var geo in outputGeo)
                    {
                        // Only Breps and curves are wrapped; any other geometry returned is
                        // dropped from the preview.
                        if (geo is Brep brep)
                            outputGeometry.Add(new GH_Brep(brep), newPath);
                        else if (geo is Curve curve)
                            outputGeometry.Add(new GH_Curve(curve), newPath);
                    }
                }
            }

            // Finally assign the outputs to the output parameters
            DA.SetDataTree(0, outputData);
            // Indices 0 and 1 follow the order in RegisterOutputParams.
            DA.SetDataTree(1, outputGeometry);
        }

        // the tree drives the matching, so the other inputs may not share its branch paths:
        // same path first, then the branch at the same position, then the last branch.
        // Returns null when the input is absent or the chosen branch is empty.
        private static List<GH_String> BranchOrLast(GH_Structure<GH_String> tree, GH_Path path, int branchIndex)
        {
            // An input with no branches at all, such as an unconnected optional one, returns null
            // straight away.
            if (tree == null || tree.Branches.Count == 0) return null;

            var branch = tree.get_Branch(path) as List<GH_String>;
            // A missing or empty exact path falls back to the branch at the plane branch's
            // position, clamped to the last one: planes on {0;0}..{0;2} with widths on {1;0} and
            // {1;1} use {1;0}, {1;1} and {1;1}.
            if (branch == null || branch.Count == 0)
                branch = tree.Branches[Math.Min(branchIndex, tree.Branches.Count - 1)];

            // The fallback branch can be empty too, so the count is checked again before
            // returning.
            return branch.Count > 0 ? branch : null;
        }

        // null when the branch is missing, the index is clamped so a single value covers the branch,
        // a blank value is an explicit "not set" and falls back to the Finch defaults
        private static double? ParseOptionalDimension(List<GH_String> values, int index)
        {
            if (values == null || values.Count == 0) return null;
            // Clamping repeats the last value: sill heights [900] serve every window, and [900,
            // 1000] give 900, 1000 and 1000 for three windows.
            var value = values[Math.Min(index, values.Count - 1)];
            if (value == null || string.IsNullOrWhiteSpace(value.Value)) return null;
            // Parsed the same way as widths, feet and inch notation included; unparseable text
            // throws rather than falling back to a default.
            return TransitionComponent.ParseDimensionText(value);
        }
    }
}
