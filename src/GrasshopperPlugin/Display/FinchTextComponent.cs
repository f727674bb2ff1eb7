/*
 * Draws preview-only text at points in the Rhino viewport from four tree inputs. SolveInstance
 * copies the Location, Text, Size and Color trees into fields. AfterSolveInstance then rebuilds
 * the clipping box from the locations. DrawViewportMeshes reads those same fields on every redraw,
 * matches each location branch with its text, size and colour, and draws each string on a plane
 * facing the camera. A right-click flag, saved through Write and Read, changes how the size is
 * turned into a drawn height, and a disabled flag turns drawing into a no-op.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace GrasshopperPlugin.Display
{
    public class TextComponent : GH_Component
    {
        /// <summary>
        /// These names are used both to register the inputs and to look up their indices in
        /// SolveInstance, so one change keeps both uses in step.
        /// </summary>
        private static readonly string locationName = "Location";
        private static readonly string textName = "Text";
        private static readonly string sizeName = "Size";
        private static readonly string colorName = "Color";
        /// <summary>
        /// These defaults are used only when the Size or Color input holds no data at all.
        /// </summary>
        private static readonly double defaultFontSize = 20;
        private static readonly Color defaultFontColor = Color.Black;

        public override Guid ComponentGuid => new Guid("0291F5C2-AB1F-4717-BEEC-6BDF29C96C81");
        protected override System.Drawing.Bitmap Icon =>
            GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.finch_text.png");

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "Preview only: the text is drawn in the viewport and is not baked or exported. " +
            "It always faces the screen, so it stays readable from any camera angle.<br/><br/>" +
            "Location and Text are paired by branch path. A Text tree with exactly one branch is used " +
            "for every location branch. Size and Color are optional and fall back to the defaults shown " +
            "in their descriptions when left empty.<br/><br/>" +
            "Right-click to toggle \"Scale with viewport\", which decides whether the text keeps a " +
            "fixed size on screen or scales as you zoom."
        );

        /// <summary>
        /// These hold the last solved input trees for the drawing pass, which runs on viewport
        /// redraws rather than during the solve.
        /// </summary>
        private GH_Structure<GH_Point> _locations = new GH_Structure<GH_Point>();
        private GH_Structure<GH_String> _texts = new GH_Structure<GH_String>();
        private GH_Structure<GH_Number> _sizes = new GH_Structure<GH_Number>();
        private GH_Structure<GH_Colour> _colors = new GH_Structure<GH_Colour>();
        /// <summary>
        /// When true, DrawViewportMeshes returns at once; FinchTextComponent_ObjectChanged sets it.
        /// </summary>
        private bool disabled = false;
        /// <summary>
        /// Saved under the key "Scale With Viewport". When true, each text height is divided by the
        /// viewport's world-to-screen scale at its point.
        /// </summary>
        private bool scaleWithViewport = false;

        public TextComponent()
          : base("Text", "Text",
              "Draws screen-oriented text in the Rhino viewport at the given points",
              "Finch", FinchCategories.Display.ToString())
        { }

        public override bool AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            Menu_AppendPreviewItem(menu);
            Menu_AppendEnableItem(menu);
            Menu_AppendBakeItem(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendRuntimeMessages(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            // The last argument shows a check mark that reflects the current flag, and a click
            // runs FixedSizeClicked.
            GH_DocumentObject.Menu_AppendItem(menu, "Scale with viewport", FixedSizeClicked, true, scaleWithViewport);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        /// <summary>
        /// The size is applied only at draw time, so flipping the flag and redrawing the active
        /// document's views shows the change without a new solution.
        /// </summary>
        private void FixedSizeClicked(System.Object sender, System.EventArgs e)
        {
            scaleWithViewport = !scaleWithViewport;
            RhinoDoc.ActiveDoc?.Views?.Redraw();
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("Scale With Viewport", scaleWithViewport);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // TryGetBoolean leaves the field unchanged (false by default) when the file has no
            // such key.
            reader.TryGetBoolean("Scale With Viewport", ref scaleWithViewport);
            return base.Read(reader);
        }

        /// <summary>
        /// On a circular-reference event, copies the component's locked state into disabled, so a
        /// locked component stops drawing. Null event args are ignored.
        /// </summary>
        private void FinchTextComponent_ObjectChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            if (e != null)
            {
                if (e.Type == GH_ObjectEventType.CircularReference)
                {
                    disabled = this.Locked;
                }
            }
        }

        /// <summary>
        /// All four inputs use tree access, so SolveInstance runs once per solution with whole
        /// trees rather than once per item.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter(locationName, "L", "Points to draw the text at", GH_ParamAccess.tree);
            pManager.AddTextParameter(textName, "T", "Text to draw at each point", GH_ParamAccess.tree);
            pManager.AddNumberParameter(sizeName, "S", "Text height, default 20", GH_ParamAccess.tree);
            pManager.AddColourParameter(colorName, "C", "Text colour, default black", GH_ParamAccess.tree);
            // Indices 2 and 3 are Size and Color. Leaving them empty gives empty trees, which the
            // drawing code treats as a request for the defaults.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetDataTree(Params.IndexOfInputParam(locationName), out _locations);
            DA.GetDataTree(Params.IndexOfInputParam(textName), out _texts);
            DA.GetDataTree(Params.IndexOfInputParam(sizeName), out _sizes);
            DA.GetDataTree(Params.IndexOfInputParam(colorName), out _colors);
        }

        /// <summary>
        /// Starts from Empty each solution so points from an earlier solution don't stay in the
        /// box.
        /// </summary>
        protected override void AfterSolveInstance()
        {
            _boundingBox = BoundingBox.Empty;
            // Expand the bounding box to include all the points
            foreach (var path in _locations.Paths)
            {
                var branch = _locations.Branches[_locations.Paths.IndexOf(path)];
                foreach (var point in branch)
                {
                    _boundingBox.Union(point.Boundingbox);
                }
            }

            // Ensure we call the base method to finish the solution process
            base.AfterSolveInstance();
        }

        private BoundingBox _boundingBox;

        /// <summary>
        /// Gives the viewport the extent of this preview, built from the location points only.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                return _boundingBox;
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (disabled) return;

            // Location branches drive the drawing; the other trees are matched to each location
            // branch by an identical path.
            for (int pathIndex = 0; pathIndex < _locations.Paths.Count; pathIndex++)
            {
                var path = _locations.Paths[pathIndex];
                var currLocationBranch = _locations.Branches[pathIndex];
                List<GH_String> currTextBranch = null;
                // When no path matches, a Text tree with exactly one branch supplies that branch,
                // so one list of labels serves every location branch. Sizes and colours have no
                // such fallback.
                if (_texts.Paths.Contains(path))
                {
                    var textBranchIndex = _texts.Paths.IndexOf(path);
                    currTextBranch = _texts.Branches[textBranchIndex];
                }
                else if (_texts.Branches.Count == 1)
                {
                    currTextBranch = _texts.Branches[0];
                }
                List<GH_Number> currSizesBranch = null;
                if (_sizes.Paths.Contains(path))
                {
                    var sizeBranchIndex = _sizes.Paths.IndexOf(path);
                    currSizesBranch = _sizes.Branches[sizeBranchIndex];
                }
                List<GH_Colour> currColorBranch = null;
                if (_colors.Paths.Contains(path))
                {
                    var colorBranchIndex = _colors.Paths.IndexOf(path);
                    currColorBranch = _colors.Branches[colorBranchIndex];
                }

                for (int i = 0; i < currLocationBranch.Count; i++)
                {
                    // Moving the camera frame's origin onto the point gives a plane that faces the
                    // screen, so the text stays readable from any view.
                    args.Viewport.GetCameraFrame(out var plane);
                    plane.Origin = currLocationBranch[i].Value;
                    args.Viewport.GetWorldToScreenScale(currLocationBranch[i].Value, out var scale);
                    // With no matching branch, the last item of the whole Text tree is used. If
                    // the branch is shorter than the point index, its last item repeats. For
                    // example, 2 texts against 4 points: points 0 and 1 get their own text, and
                    // points 2 and 3 both get the second.
                    var text = currTextBranch == null ? _texts.Last().Value
                                : currTextBranch.Count <= i ? currTextBranch.Last().Value
                                : currTextBranch[i].Value;
                    // Colour and size first check for an entirely empty tree and use the default.
                    // Otherwise they follow the text rules, so a tree with data but no matching
                    // path uses its final item.
                    System.Drawing.Color color = _colors.Paths.Count == 0 ? defaultFontColor
                                : currColorBranch == null ? _colors.Last().Value
                                : currColorBranch.Count <= i ? currColorBranch.Last().Value
                                : currColorBranch[i].Value;
                    var size = _sizes.Paths.Count == 0 ? defaultFontSize
                                : currSizesBranch == null ? _sizes.Last().Value
                                : currSizesBranch.Count <= i ? currSizesBranch.Last().Value
                                : currSizesBranch[i].Value;
                    // With the flag set, the height is divided by the pixels-per-unit scale. For
                    // example, size 20 at scale 4 draws 5 world units, which still spans 20
                    // pixels, so the on-screen height holds across zoom.
                    var newSize = size;
                    if (scaleWithViewport)
                    {
                        // we want the text to always be screen height
                        newSize = size / scale;
                    }
                    // Horizontal centring with bottom alignment places the text centred on the
                    // point and rising from it. The text is drawn in Arial, neither bold nor
                    // italic.
                    args.Display.Draw3dText(text, color, plane, newSize, "Arial", false, false, TextHorizontalAlignment.Center, TextVerticalAlignment.Bottom);

                }
            }
        }
    }
}
