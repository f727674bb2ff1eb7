/*
 * A Grasshopper component with no inputs. On each solve it reads every block instance in the
 * active Rhino document and fills five trees with one branch per instance: its plane, definition
 * name and layer, plus every piece of geometry inside the definition with that piece's layer.
 * Nested blocks are flattened by the recursive GetGeometry, which applies each nested level's
 * instance transform. The constructor subscribes to Rhino object, document and instance definition
 * events that expire the solution, and RemovedFromDocument or a document close unsubscribes them.
 * A right-click setting, saved with the file, chooses between bare layer names and full layer
 * paths.
 */
using Finch.GrasshopperPlugin;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using System.Collections.Generic;
using Rhino.DocObjects.Tables;

namespace Finch.GrasshopperComponents
{
    public class RhinoBlockComponent : GH_Component
    {
        /// <summary>
        /// The fixed GUID identifies this component in saved definitions, so changing it stops
        /// existing files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7071EC52-4374-456E-A64D-CEC4D5AC2A27");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.rhino block.png");
        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "Reads the open Rhino document, not Finch. There are no inputs: it reports " +
            "every block instance in the document.<br/><br/>" +
            "One branch per block instance. The outputs are aligned by <i>branch</i>, not " +
            "by item: Plane, Name and Block Layer hold exactly one item per branch, while " +
            "Geometry and Geometry Layer hold one item per object inside the block " +
            "definition, so a block drawn with four curves gives one plane and four " +
            "geometries in the same branch.<br/><br/>" +
            "Right-click to toggle \"Show Full Layer Path\", which switches the layer " +
            "outputs between the bare layer name and the full Parent::Child path.");

        /// <summary>
        /// Follows Locked whenever the enabled state changes. While it is true, Rhino events do not
        /// trigger a recompute.
        /// </summary>
        private bool disabled;

        /// <summary>
        /// These names both register the outputs and look up their indices in SolveInstance, which
        /// keeps the two in step.
        /// </summary>
        private static readonly string planeName = "Plane";
        private static readonly string nameName = "Name";
        private static readonly string blockLayerName = "Block Layer";
        private static readonly string geometryName = "Geometry";
        private static readonly string geometryLayerName = "Geometry Layer";

        public RhinoBlockComponent()
          : base("Rhino Block", "Rhino Block", "Every block instance in the open Rhino document, with its plane, name, layer and geometry", "Finch",
                FinchCategories.Reference.ToString())
        {
            // Each component instance attaches its own handlers to these static Rhino events.
            // RemovedFromDocument must detach the same set.
            RhinoDoc.AddRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.DeleteRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.UndeleteRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.ActiveDocumentChanged += RhinoDoc_ActiveDocumentChanged;
            RhinoDoc.InstanceDefinitionTableEvent += RhinoDoc_InstanceDefinitionTableEvent;
            // Listens for enable and disable changes so that the disabled field can be updated.
            ObjectChanged += RhinoBlockComponent_ObjectChanged;
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter(planeName, "P", "Insertion plane of the block instance", GH_ParamAccess.tree);
            pManager.AddTextParameter(nameName, "N", "Name of the block definition", GH_ParamAccess.tree);
            pManager.AddTextParameter(blockLayerName, "BL", "Layer the block instance sits on", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(geometryName, "G", "Geometry inside the block definition", GH_ParamAccess.tree);
            pManager.AddTextParameter(geometryLayerName, "GL", "Layer each piece of the block geometry sits on", GH_ParamAccess.tree);
        }

        /// <summary>
        /// False means bare layer names. The value is saved and loaded under the key
        /// "ShowFullLayerPath".
        /// </summary>
        bool showFullLayerPath = false;

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("ShowFullLayerPath", showFullLayerPath);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            reader.TryGetBoolean("ShowFullLayerPath", ref showFullLayerPath);
            return base.Read(reader);
        }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            Menu_AppendPreviewItem(menu);
            Menu_AppendEnableItem(menu);
            Menu_AppendBakeItem(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendRuntimeMessages(menu);
            Menu_AppendSeparator(menu);
            // Both items share one handler and form a pair, so exactly one of them shows as
            // checked.
            Menu_AppendItem(menu, "Show Full Layer Path", ShowFullLayerPathClick, true, showFullLayerPath);
            Menu_AppendItem(menu, "Show Layer Name Only", ShowFullLayerPathClick, true, !showFullLayerPath);
            Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        private void ShowFullLayerPathClick(object sender, EventArgs e)
        {
            // Clicking the item that is already checked does nothing. Clicking the other one flips
            // the flag and solves again.
            if (((ToolStripMenuItem)sender).Checked)
            {
                return;
            }
            showFullLayerPath = !showFullLayerPath;
            ExpireSolution(true);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Uses the active Rhino document, whichever document that is when the solve runs.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var objects = doc.Objects.FindByObjectType(ObjectType.InstanceReference);
            var planesTree = new DataTree<Plane>();
            var namesTree = new DataTree<string>();
            var blockLayersTree = new DataTree<string>();
            var geometriesTree = new DataTree<GeometryBase>();
            var geometryLayersTree = new DataTree<string>();

            // Only objects that pass the InstanceObject test advance the index, so branch paths
            // run 0, 1, 2 and so on without gaps.
            int index = 0;
            // Each instance plane starts from the document's earth anchor plane and is moved by
            // the instance transform. If that plane were world XY at the origin, an instance moved
            // by (10, 0, 0) would give a plane at (10, 0, 0).
            var basePlane = doc.EarthAnchorPoint.GetEarthAnchorPlane(out Vector3d anchorNorth);
            foreach (var o in objects)
            {
                if (o is InstanceObject instanceObject)
                {
                    var branch = new GH_Path(index);
                    var instanceGeometry = o.Geometry as InstanceReferenceGeometry;
                    // Plane is a struct, so this copy is transformed while basePlane stays
                    // untouched for the next instance.
                    var modelgeometryPlane = basePlane;
                    modelgeometryPlane.Transform(instanceGeometry.Xform);
                    planesTree.Add(modelgeometryPlane, branch);
                    namesTree.Add(instanceObject.InstanceDefinition.Name, branch);
                    blockLayersTree.Add(GetLayerName(doc, o.Attributes.LayerIndex), branch);
                    // Definition objects sit in definition space, and each one is moved by this
                    // instance's transform before it is added to the branch.
                    var definitionObjects = instanceObject.InstanceDefinition.GetObjects();
                    foreach (var definitionObject in definitionObjects)
                    {
                        if (definitionObject is InstanceObject subInstanceObject)
                        {
                            // The nested result already carries the transforms of the deeper
                            // levels. This instance's transform is applied on top, and geometry i
                            // stays paired with layer name i.
                            var tuple = GetGeometry(doc, subInstanceObject);
                            var geos = tuple.geometries;
                            var names = tuple.layerNames;
                            for (int i = 0; i < geos.Count; i++)
                            {
                                var geo = geos[i];
                                geo.Transform(instanceObject.InstanceXform);
                                geometriesTree.Add(geo, branch);
                                geometryLayersTree.Add(names[i], branch);
                            }
                        }
                        else
                        {
                            var g = definitionObject.Geometry;
                            g.Transform(instanceGeometry.Xform);
                            geometriesTree.Add(g, branch);
                            geometryLayersTree.Add(GetLayerName(doc, definitionObject.Attributes.LayerIndex), branch);
                        }
                    }
                    index++;
                }
            }
            // Each tree goes to the output index found by its registered name.
            DA.SetDataTree(Params.IndexOfOutputParam(planeName), planesTree);
            DA.SetDataTree(Params.IndexOfOutputParam(nameName), namesTree);
            DA.SetDataTree(Params.IndexOfOutputParam(blockLayerName), blockLayersTree);
            DA.SetDataTree(Params.IndexOfOutputParam(geometryName), geometriesTree);
            DA.SetDataTree(Params.IndexOfOutputParam(geometryLayerName), geometryLayersTree);
        }

        // Layer names are read from the document on every solve; only the full-path
        // switch is component state, and toggling it expires the solution.
        private string GetLayerName(RhinoDoc doc, int layerIndex)
        {
            // If no layer is found at the index, the ?. gives a null entry instead of throwing.
            var layer = doc.Layers.FindIndex(layerIndex);
            return showFullLayerPath ? layer?.FullPath : layer?.Name;
        }

        /// <summary>
        /// Returns two parallel lists of equal length, where layer name i belongs to geometry i. At
        /// each level, the geometry is moved by that level's instance transform. A piece two levels
        /// deep therefore gets the inner transform, then the middle one, and the caller adds the
        /// outermost one.
        /// </summary>
        private (List<GeometryBase> geometries, List<string> layerNames) GetGeometry(RhinoDoc doc, InstanceObject instanceObject)
        {
            var geometries = new List<GeometryBase>();
            var layerNames = new List<string>();
            var objects = instanceObject.InstanceDefinition.GetObjects();
            foreach (var o in objects)
            {
                if (o is InstanceObject subInstanceObject)
                {
                    var tuple = GetGeometry(doc, subInstanceObject);
                    var geos = tuple.geometries;
                    var names = tuple.layerNames;
                    // The child results already include the deeper transforms, and this line
                    // applies the current level's transform.
                    geos.ForEach(g => g.Transform(instanceObject.InstanceXform));
                    geometries.AddRange(geos);
                    layerNames.AddRange(names);
                }
                else
                {
                    var g = o.Geometry;
                    g.Transform(instanceObject.InstanceXform);
                    geometries.Add(g);
                    layerNames.Add(GetLayerName(doc, o.Attributes.LayerIndex));
                }
            }
            return (geometries, layerNames);
        }

        private void TriggerReCompute()
        {
            if (disabled) return;
            // When the component is not in a Grasshopper document, OnPingDocument gives null and
            // nothing is expired.
            var doc = OnPingDocument();
            if (doc != null)
            {
                ExpireSolution(true);
                LogHelper.Debug($"BlockPipelineComponent: TriggerReCompute {doc?.SolutionDepth}");
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Detaches the static Rhino handlers attached in the constructor, so a removed
            // component no longer reacts to Rhino changes.
            RhinoDoc.AddRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.DeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.UndeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.ActiveDocumentChanged -= RhinoDoc_ActiveDocumentChanged;
            RhinoDoc.InstanceDefinitionTableEvent -= RhinoDoc_InstanceDefinitionTableEvent;
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Closing the document runs the same detachment as removal.
            if (context == GH_DocumentContext.Close)
            {
                RemovedFromDocument(document);
            }
        }

        private void OnRhinoObjectChanged(object sender, RhinoObjectEventArgs e)
        {
            if (e != null && e.TheObject != null)
            {
                // Reacts only to changes involving an instance object.
                if (e.TheObject is InstanceObject)
                {
                    TriggerReCompute();
                }
            }
        }

        private void RhinoDoc_ActiveDocumentChanged(object sender, DocumentEventArgs e)
        {
            TriggerReCompute();
        }

        private void RhinoDoc_InstanceDefinitionTableEvent(object sender, InstanceDefinitionTableEventArgs e)
        {
            // Every change to the instance definition table triggers a recompute. A definition
            // edit can change block geometry without adding or deleting any instance object.
            TriggerReCompute();
        }

        private void RhinoBlockComponent_ObjectChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            if (e is GH_ObjectChangedEventArgs a)
            {
                // Locked is Grasshopper's disabled flag, so disabled mirrors it after each enable
                // or disable.
                if (a.Type == GH_ObjectEventType.Enabled)
                    disabled = Locked;
            }
        }
    }
}
