/*
 * Reports the active Rhino document's model unit system, with text factors for converting between
 * document units and millimetres. The constructor subscribes to three static RhinoDoc events and
 * records the current unit system. The shared handler expires the solution only when the unit
 * system differs from the recorded one, so SolveInstance reruns and writes all three outputs.
 * RemovedFromDocument detaches the same handler, and closing the document does the same.
 */
using System;
using System.Drawing;
using System.Globalization;
using Finch.Api;
using Grasshopper.Kernel;
using Rhino;

namespace GrasshopperPlugin.Reference
{
	public class RhinoUnitComponent : GH_Component
	{
		private static readonly string unitsName = "Unit";
		private static readonly string unitToMm = "Unit To Mm";
		private static readonly string unitFromMm = "Mm to Unit";

		public override Guid ComponentGuid
		{
			get { return new Guid("D2C397B5-0659-4579-8ECE-88124BFB802C"); }
		}

		protected override string HelpDescription
		{
			get
			{
				return Finch.GrasshopperPlugin.GrasshopperHelper.BuildHelp(new string[]
				{
					Description,
					"Reads the open Rhino document, not Finch. There are no inputs.<br/><br/>Finch works in millimetres throughout: every width, height and story height in this plugin is in mm regardless of the Rhino unit system. Use the To Mm factor before uploading geometry measured in document units, and From Mm when placing values Finch gives you back.<br/><br/>The factors are text rather than numbers, written with a dot as the decimal separator."
				}
				);
			}			
		}

		public RhinoUnitComponent()
		  : base("Rhino Unit", "Rhino Unit", "The unit system of the open Rhino document, with factors for converting to and from millimetres", "Finch",
					Finch.GrasshopperPlugin.FinchCategories.Reference.ToString())
		{
			// All three events share one handler because it re-reads ActiveDoc itself. The static
			// events keep a reference to this component until the handler is removed in
			// RemovedFromDocument.
			Rhino.RhinoDoc.DocumentPropertiesChanged += RhinoDoc_DocumentPropertiesChanged;
			Rhino.RhinoDoc.NewDocument += RhinoDoc_DocumentPropertiesChanged;
			Rhino.RhinoDoc.ActiveDocumentChanged += RhinoDoc_DocumentPropertiesChanged;

			// Seeding the field means the handler's comparison has a baseline, so an event that
			// leaves units unchanged causes no recompute.
			modelUnitSystem = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
		}

		private UnitSystem modelUnitSystem;

		private void RhinoDoc_DocumentPropertiesChanged(object sender, DocumentEventArgs e)
		{
			// Switching from Millimeters to Meters updates the field and expires the solution;
			// other property changes leave the solution as it is.
			if(modelUnitSystem != Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem)
			{
				modelUnitSystem = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
				ExpireSolution(true);
			}			
		}

		public override void RemovedFromDocument(GH_Document document)
		{
			Rhino.RhinoDoc.DocumentPropertiesChanged -= RhinoDoc_DocumentPropertiesChanged;
			Rhino.RhinoDoc.NewDocument -= RhinoDoc_DocumentPropertiesChanged;
			Rhino.RhinoDoc.ActiveDocumentChanged -= RhinoDoc_DocumentPropertiesChanged;
		}

		public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
		{
			// Closing the document detaches the event handlers the same way removing the component
			// does.
			if (context == GH_DocumentContext.Close)
			{
				RemovedFromDocument(document);
			}
		}

		protected override Bitmap Icon
		{
			get
			{
				return Finch.GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.rhino unit.png");
			}
		}

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{

		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			pManager.AddTextParameter(unitsName, "U", "Name of the document unit system, for example Millimeters or Meters",
				GH_ParamAccess.tree);

			pManager.AddTextParameter(unitToMm, "T", "Multiply document units by this to get millimetres", GH_ParamAccess.tree);

			pManager.AddTextParameter(unitFromMm, "F", "Multiply millimetres by this to get document units", GH_ParamAccess.tree);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			UnitSystem unitSystem = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
			DA.SetData(unitsName, unitSystem);

			// These defaults stay for any unit the switch does not set, including Kilometers,
			// Microinches and Mils, whose cases break without assigning.
			string toMm = "Not supported";
			string fromMm = "Not supported";
			switch(unitSystem)
			{
				case UnitSystem.Millimeters:
					// Millimetres need no conversion, so both factors are the literal "1".
					toMm = "1";
					fromMm = "1";
					break;
				case UnitSystem.Centimeters:
					// Invariant culture keeps a dot as the decimal separator on every locale, so
					// 0.5 stays "0.5" rather than "0,5".
					toMm = UnitHandler.cmToMm.ToString(CultureInfo.InvariantCulture);
					fromMm = UnitHandler.mmToCm.ToString(CultureInfo.InvariantCulture);
					break;
				case UnitSystem.Decimeters:
					toMm = UnitHandler.dmToMm.ToString(CultureInfo.InvariantCulture);
					fromMm = UnitHandler.mmToDm.ToString(CultureInfo.InvariantCulture);
					break;
				case UnitSystem.Meters:
					toMm = UnitHandler.mToMm.ToString(CultureInfo.InvariantCulture);
					fromMm = UnitHandler.mmToM.ToString(CultureInfo.InvariantCulture);
					break;
				case UnitSystem.Inches:
					toMm = UnitHandler.inchesToMm.ToString(CultureInfo.InvariantCulture);
					fromMm = UnitHandler.mmToInches.ToString(CultureInfo.InvariantCulture);
					break;
				case UnitSystem.Feet:
					toMm = UnitHandler.feetToMm.ToString(CultureInfo.InvariantCulture);
					fromMm = UnitHandler.mmToFeet.ToString(CultureInfo.InvariantCulture);
					break;
				case UnitSystem.Kilometers:
					break;
				case UnitSystem.Microinches:
					break;
				case UnitSystem.Mils:
					break;
			}
			// Both factors are written even when they read "Not supported", so downstream
			// components receive text rather than a number.
			DA.SetData(unitToMm, toMm);
			DA.SetData(unitFromMm, fromMm);
		}


	}
}
