/*
 * Turns a tree of placement planes, text widths and door type names into Finch Transition objects
 * and 2d preview curves. SolveInstance walks each plane branch and reads the width and type
 * branches at that same path. For each plane it checks the type against
 * DoorHelper.DoorDefinitions, converts the width text with ParseDimensionText and divides it by
 * the definition width to get a scale. ValidDoorTypes builds and caches the type list the first
 * time it is read, which RegisterInputParams does while writing the Type description.
 * ParseDimensionText and CalculateDoorScale are public static, and the window component reuses
 * them for its own dimensions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
    public class TransitionComponent : GH_Component
    {
        /// <summary>
        /// SolveInstance finds each input by these names through Params.IndexOfInputParam, so they
        /// must stay identical to the names used at registration.
        /// </summary>
        public static readonly string doorWidthName = "Door Width";
        public static readonly string planeName = "Plane";
        public static readonly string doorTypeName = "Door Types";

        /// <summary>
        /// Either sign anywhere in the text switches ParseDimensionText from bare-number parsing to
        /// feet and inch parsing.
        /// </summary>
        private static readonly string feetSign = "'";
        private static readonly string inchSign = "\"";


        // this field holds the valid types, the actual types are defined in DoorHelper
        // computed lazily so its not null, the DoorDefinitions are filled with LoadDoorDefinitions which runs
        // after the constructor but possibly before the Door Types input reads them.
        private static string _validDoorTypes = null;

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so changing it
        /// would stop existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2f5f9214-001f-4025-ad80-bba1ac87e4bd");
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.Transition Component.png");
            }
        }

        protected override string HelpDescription => Finch.GrasshopperPlugin.GrasshopperHelper.BuildHelp(new string[] {
            Description,
            "<b>Matching</b><br/>The Plane tree drives this component: for each plane branch, Width and Type are read at the <i>same</i> branch path. Unlike the Window component there is no fallback to the branch at the same position or to the last branch, so grafting the planes without grafting the widths to matching paths leaves them unmatched. Keep all three on one tree structure.<br/><br/><b>Values</b><br/>Width is text. A bare number is read in the unit the input description names, which follows the Rhino document: millimetres on a metric document, feet on an imperial one. Feet and inch notation such as 3' 0\" is accepted too, on either.<br/><br/>A bare number is parsed in the Windows locale, so on a Swedish or German Rhino write 900,5 rather than 900.5. Note this differs from the Wall Width output of the Story component, which is always written with a dot.<br/><br/>Type must be one of the valid Finch door types listed in the Type input description; anything else is an error naming the valid values.<br/><br/>The Transition output is what Plan Library Upload consumes; Door Geometry is 2d preview geometry only.",
        });

        public TransitionComponent()
          : base("Transition", "Transition",
              "Builds doors from placement planes, widths and types, ready for Plan Library Upload",
              "Finch", FinchCategories.Libraries.ToString())
        {
        }

        public static string ValidDoorTypes
        {
            get
            {
                // Built only once: each key is appended with a trailing ", " and the last
                // separator is trimmed off, so keys a and b give "a, b" and an empty dictionary
                // gives an empty string. Types added to DoorDefinitions after the first read are
                // not listed.
                if (_validDoorTypes == null)
                {
                    _validDoorTypes = "";

                    foreach (var doorType in DoorHelper.DoorDefinitions.Keys)
                    {
                        _validDoorTypes += doorType + ", ";
                    }

                    _validDoorTypes = _validDoorTypes.TrimEnd(' ');
                    _validDoorTypes = _validDoorTypes.TrimEnd(',');
                }

                return _validDoorTypes;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            var unitsText = "";

            // The unit name only feeds the Width description and is fixed when the component is
            // created. Any other unit system leaves it blank, while ParseDimensionText still
            // converts bare numbers from whatever unit the document uses.
            if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Millimeters)
            {
                unitsText = "mm";
            }
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Feet)
            {
                unitsText = "feets and/or inches";
            }

            pManager.AddPlaneParameter(planeName, "P", "Placement plane per door, origin at the door centre in the wall. Width and Type are read at these same branch paths", GH_ParamAccess.tree);
            // The input is text, not a number: see ParseDimensionText for how values are read.
            pManager.AddTextParameter(doorWidthName, "DW", "Width of the door in " + unitsText, GH_ParamAccess.tree);
            // Reading ValidDoorTypes here fills its cache, and the unknown-type error in
            // SolveInstance reads that cache directly through the field.
            pManager.AddTextParameter(doorTypeName, "DT", "Type of doors " + ValidDoorTypes, GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Transition", "T", "The doors, to feed into Plan Library Upload", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Door Geometry", "DG", "2d preview curves of the doors; not used by the upload components", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ********* INPUTS *************
            GH_Structure<GH_Plane> planeInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(planeName), out planeInputTree);

            GH_Structure<GH_String> doorWidthInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(doorWidthName), out doorWidthInputTree);

            GH_Structure<GH_String> doorTypeInputTree;
            DA.GetDataTree(Params.IndexOfInputParam(doorTypeName), out doorTypeInputTree);

            // ********* OUTPUTS *************
            var outputData = new DataTree<TransitionType>();
            var outputDataLine = new DataTree<GH_Curve>();

            // Traverse the paths, so that we can keep larger nested data structures
            foreach (var path in planeInputTree.Paths)
            {
                // Only plane paths are iterated, so width or type branches on paths that have no
                // plane are ignored.
                var planeInputs = planeInputTree.get_Branch(path) as List<GH_Plane>;
                var doorWidthInputs = doorWidthInputTree.get_Branch(path) as List<GH_String>;
                var doorTypeInputs = doorTypeInputTree.get_Branch(path) as List<GH_String>;


                // A plane branch with no width or type at its exact path is skipped without any
                // message and produces no doors.
                if (doorTypeInputs == null || doorTypeInputs.Count == 0 || doorWidthInputs == null || doorWidthInputs.Count == 0)
                {
                    continue;
                }

                for (int i = 0; i < planeInputs.Count; i++)
                {
                    // Clamping pairs values by index and repeats the last one: with three planes
                    // and types [a, b], planes 0, 1 and 2 take a, b and b.
                    var doorTypeInputIndex = Math.Min(i, doorTypeInputs.Count - 1);
                    var type = doorTypeInputs[doorTypeInputIndex].Value;
                    // A plane whose Z axis points downward marks the door as flipped; the plane's
                    // X axis becomes the door direction below.
                    var isFlipped = planeInputs[i].Value.ZAxis.Z < 0;

                    if (!DoorHelper.DoorDefinitions.ContainsKey(type))
                    {
                        // Only this door is skipped, so the Transition branch then holds fewer
                        // items than there are planes and its item indices no longer line up with
                        // plane indices.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unknown Door Type " + type + ", valid types are " + _validDoorTypes);
                        continue;
                    }

                    var doorWidthsInputIndex = Math.Min(i, doorWidthInputs.Count - 1);
                    // A width that cannot be parsed throws out of SolveInstance, which ends the
                    // whole solve rather than skipping one door.
                    var scale = CalculateDoorScale(doorWidthInputs[doorWidthsInputIndex], DoorHelper.DoorDefinitions[type].Width);

                    var finchTransition = new Transition()
                    {
                        Location = new double[] { planeInputs[i].Value.OriginX, planeInputs[i].Value.OriginY, planeInputs[i].Value.OriginZ },
                        Direction = new double[] { planeInputs[i].Value.XAxis.X, planeInputs[i].Value.XAxis.Y, planeInputs[i].Value.XAxis.Z },
                        IsFlipped = isFlipped,
                        DefinitionId = type,
                        Scale = scale
                    };
                    // Doors keep the plane's own path, one item per door.
                    outputData.Add(new TransitionType(new GH_Transition(finchTransition)), path);
                    var outputLines = TransitionType.GetTransitionGeometry(finchTransition);
                    // Preview curves go one branch deeper, keyed by plane index, so the third
                    // plane on {0;1} draws to {0;1;2} even when earlier doors were skipped.
                    var newPath = new GH_Path(path).AppendElement(i);
                    foreach (var line in outputLines)
                    {
                        outputDataLine.Add(new GH_Curve(line), newPath);
                    }
                }
            }

            // Finally assign the outputs to the output parameters
            DA.SetDataTree(0, outputData);
            // Output indices 0 and 1 follow the registration order in RegisterOutputParams.
            DA.SetDataTree(1, outputDataLine);
        }

        // Reads a dimension from text, a bare number or feet and inch notation
        public static double ParseDimensionText(GH_String ghString)
        {
            // Text without either sign is read as a bare number in the document's model unit and
            // scaled to millimetres: on a feet document "3" becomes 3 × 304.8 = 914.4, and on a
            // millimetre document "900" stays 900.
            if (ghString.Value != null && !ghString.Value.Contains(feetSign) && !ghString.Value.Contains(inchSign))
            {
                // Assume this is in the units that are set on the input parameter
                var success = double.TryParse(ghString.Value, out double value);
                if (!success)
                {
                    throw new Exception(CantConvertValue(ghString.Value));
                }

                return value * RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Millimeters);
            }

            //Assume this is with foot and inch signs
            var indexFeetSign = ghString.Value.IndexOf(feetSign);
            var indexInchSign = ghString.Value.IndexOf(inchSign);

            // Feet and inches are summed as feet and converted only once, at the end.
            var totalFeet = 0d;

            if (indexFeetSign != -1)
            {
                // Everything before the foot sign is the feet number, for example "3" from 3' 0".
                var feetValue = ghString.Value.Substring(0, indexFeetSign);
                var feetSuccess = double.TryParse(feetValue, out double feet);
                if (!feetSuccess)
                {
                    throw new Exception(CantConvertValue(ghString.Value));
                }
                totalFeet = feet;
            }

            if (indexInchSign != -1)
            {
                // The inch number lies between the two signs. With no foot sign, indexFeetSign is
                // -1, so the start becomes 0 and 6" reads as "6". For 3' 0" the slice is " 0",
                // which TryParse accepts despite its leading space.
                var inchValue = ghString.Value.Substring(indexFeetSign + 1, indexInchSign - indexFeetSign - 1);
                var inchSuccess = double.TryParse(inchValue, out double inches);
                if (!inchSuccess)
                {
                    throw new Exception(CantConvertValue(ghString.Value));
                }
                // Inches are added as twelfths of a foot, so 5' 6" totals 5.5 feet.
                totalFeet += inches / 12;
            }

            // Signed text is read as feet and inches whatever the document unit is, and the feet
            // total is scaled by UnitHandler.feetToMm.
            return totalFeet * UnitHandler.feetToMm;
        }

        // Parsed width, divided by the definition width
        public static double CalculateDoorScale(GH_String ghString, double definitionWidth)
        {
            // Both door and window widths go through here: a parsed width of 1000 against a
            // definition width of 800 gives a scale of 1.25.
            return ParseDimensionText(ghString) / definitionWidth;
        }

        private static string CantConvertValue(string value)
        {
            // The message carries the whole input text, not just the part that failed to parse.
            return "Can't convert " + value + " into a number";
        }

    }
}
