/*
 * A Grasshopper component with no inputs that lists every text object in the active Rhino
 * document, writing the display text and plane of each as two parallel lists. The constructor
 * subscribes to Rhino add, delete, undelete and active document events, and the component expires
 * its solution when a text object is involved or the document changes. RemovedFromDocument and a
 * document close unsubscribe those handlers. Any change to the component's enabled state also
 * triggers a new solve.
 */
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Finch.GrasshopperComponents
{
    public class RhinoTextComponent : GH_Component
    {
        public override Guid ComponentGuid => new Guid("475A1E95-8860-4A5A-8A9C-B3AC6E732B46");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.rhino text.png");
        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "Reads the open Rhino document, not Finch. There are no inputs: it reports " +
            "every text object in the document.<br/><br/>" +
            "Plane and Text line up item for item, so item i of each describes the same " +
            "text object.");

        private static readonly string planeName = "Plane";
        private static readonly string textName = "Text";

        public RhinoTextComponent()
          : base("Rhino Text", "Rhino Text", "Every text object in the open Rhino document, with its plane and text", "Finch",
                FinchCategories.Reference.ToString())
        {
            // Each component instance attaches its own handlers to these static Rhino events.
            // RemovedFromDocument detaches the same four.
            RhinoDoc.AddRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.DeleteRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.UndeleteRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.ActiveDocumentChanged += RhinoDoc_ActiveDocumentChanged;
            ObjectChanged += RhinoTextComponent_ObjectChanged;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            RhinoDoc.AddRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.DeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.UndeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.ActiveDocumentChanged -= RhinoDoc_ActiveDocumentChanged;
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close)
            {
                RemovedFromDocument(document);
            }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
             
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // List access gives one item per text object on each output.
            pManager.AddPlaneParameter(planeName, "P", "Plane the text object sits on", GH_ParamAccess.list);
            pManager.AddTextParameter(textName, "T", "Contents of the text object", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reads the document that is active at solve time.
            var objects = RhinoDoc.ActiveDoc.Objects.FindByObjectType(ObjectType.AnnotationText);
            List<string> texts = new List<string>();
            List<Plane> planes = new List<Plane>();
            foreach (var o in objects)
            {
                // Only TextObject items add to the lists, so both lists grow together. For
                // example, three text objects give three planes and three strings, and item 1 of
                // each comes from the second object.
                if (o is TextObject textObject)
                {
                    texts.Add(textObject.DisplayText);
                    // The plane comes from the TextEntity geometry, while the string is the
                    // object's DisplayText.
                    var textEntity = textObject.Geometry as TextEntity;
                    planes.Add(textEntity.Plane);
                }
            }
            DA.SetDataList(Params.IndexOfOutputParam(textName), texts);
            DA.SetDataList(Params.IndexOfOutputParam(planeName), planes);
        }

        private void TriggerReCompute()
        {
            // Passing true asks Grasshopper to run a new solution after expiring this one.
            ExpireSolution(true);
        }

        private void OnRhinoObjectChanged(object sender, RhinoObjectEventArgs e)
        {
            if (e != null && e.TheObject != null)
            {
                // Reacts only to changes involving a text object: adding,
                // deleting or undeleting any other kind of object wouldn't
                // change what this component reports.
                if (e.TheObject is TextObject)
                {
                    TriggerReCompute();
                }
            }
        }

        private void RhinoDoc_ActiveDocumentChanged(object sender, DocumentEventArgs e)
        {
            // The objects come from RhinoDoc.ActiveDoc, so any switch of active document can
            // change the output.
            TriggerReCompute();
        }

        private void RhinoTextComponent_ObjectChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            // The pattern test only filters out a null argument, because e already has this type.
            if (e is GH_ObjectChangedEventArgs a)
                if (a.Type == GH_ObjectEventType.Enabled)
                    TriggerReCompute();
        }
    }
}
