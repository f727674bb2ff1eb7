using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Finch;
using Finch.Api;
using Finch.GrasshopperComponents;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;

namespace GrasshopperPlugin.Hierarchy
{
	/// <summary>
	/// Uploads space type assignments per variant, one request per space type, and only when Send
	/// is true.
	/// </summary>
	public class SpaceTypeAssignComponent : GrasshopperAsyncComponent.GH_AsyncComponent
	{
		private static readonly string spaceIdName = "Space Id";
		private static readonly string spaceTypeName = "Space Type";
		private static readonly string finchDataName = FinchDataPackageReciever.finchDataName;
		private static readonly string sendName = "Send";

		public override Guid ComponentGuid
		{
			get { return new Guid("D7A3E5B1-4F2C-49A8-8B6D-1E3F7C9A2D4B"); }
		}

		protected override Bitmap Icon
		{
			get
			{
				return Finch.GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.debug.png");
			}
		}

		protected override string HelpDescription
		{
			get
			{
				return Finch.GrasshopperPlugin.GrasshopperHelper.BuildHelp(new string[]
				{
				    Description,
				    "<b>Matching</b><br/>Strict. Space Id and Space Type are both read at the branch path of the Finch Data branch being processed, with no single-branch fallback, so keep them on the paths the Finch component produces: {0} for the first variant, {1} for the second, and so on. Flatten the Space component's Space Id output into that one branch per variant rather than grafting it.<br/><br/>Within a branch the two lists are paired by index: space i gets space type i. A Space Type list shorter than the Space Id list repeats its last value, so one name covers every space.<br/><br/><b>Space types</b><br/>Names must already exist in the project; list them with the Space Types component. An unknown name is reported in the Rhino command line, not on the component.<br/><br/><b>Sending</b><br/>Send (S) is a trigger, not a setting. Flip it to true to upload once. Only one project may be connected at a time."
				}
				);
			}			
		}

		public SpaceTypeAssignComponent()
		  : base("Space Type Assign", "Assign Space Type", "Assigns a space type to each space of a variant", "Finch",
				 FinchCategories.Hierarchy.ToString())
		{
			BaseWorker = new SpaceTypeAssignWorker(this);
		}

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddTextParameter(spaceIdName, "SID",
				"Space ids from the Space component, as a flat list per variant",
				GH_ParamAccess.tree);
			pManager.AddTextParameter(spaceTypeName, "ST",
				"Space type name per space, paired by index with Space Id; a short list repeats its last value. Names must exist in the project, see the Space Types component",
				GH_ParamAccess.tree);
			pManager.AddGenericParameter(finchDataName, "FD", "Finch Datapackage containing Variant information",
				GH_ParamAccess.tree);
			pManager.AddBooleanParameter(sendName, "S", "Set to true to upload the data", GH_ParamAccess.item);
			// An unconnected Send leaves the worker's send field false, so nothing is uploaded.
			Params.Input[Params.IndexOfInputParam(sendName)].Optional = true;
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
		}

		private class SpaceTypeAssignWorker : GrasshopperAsyncComponent.WorkerInstance
		{
			GH_Structure<GH_String> spaceIdTree, spaceTypeTree;
			GH_Structure<IGH_Goo> finchDataPackages;
			bool send = false;

			public SpaceTypeAssignWorker(GH_Component parent) : base(parent)
			{
			}

			public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
			{
				// Send is a trigger: nothing runs unless it is true on this solve.
				if(!send) return;

				SpaceTypeAssignComponent assignComponent = Parent as SpaceTypeAssignComponent;
				// Cleared so the component tracks only the actions of this upload.
				assignComponent.ActionIdStatus.Clear();

				var branches = finchDataPackages.Paths.ToList();

				try
				{
					foreach(var branch in branches)
					{
						List<IGH_Goo> finchDataPackageList = finchDataPackages.get_Branch(branch) as List<IGH_Goo>;
						// Only the first package of each branch is used, one variant per branch.
						FinchDataPackageType finchDataPackage = finchDataPackageList.First() as FinchDataPackageType;
						if(finchDataPackage == null)
							continue;

						List<GH_String> spaceIds = spaceIdTree.get_Branch(branch) as List<GH_String>;
						List<GH_String> spaceTypes = spaceTypeTree.get_Branch(branch) as List<GH_String>;

						// ToLookup comes first because ToDictionary throws on duplicate keys;
						// names differing only by case keep the first. Both sides are lowercased,
						// so matching ignores case.
						Dictionary<string, SpaceType> name2Type = finchDataPackage.Value.Project.SpaceTypes
							.ToLookup(st => st.DisplayName.ToLower())
							.ToDictionary(kvp => kvp.Key, kvp => kvp.First());

						// Ids carrying "<variant id>_" lose that prefix: with variant "v1",
						// "v1_s7" becomes "s7".
						string variantPrefix = finchDataPackage.Value.Variant.Id + "_";

						// group spaces by the space type they get
						Dictionary<string, List<string>> typeToSpaces = new Dictionary<string, List<string>>();

						for(int i = 0; i < spaceIds.Count; i++)
						{
							string spaceId = spaceIds[i].Value;
							if(variantPrefix != "" && spaceId.StartsWith(variantPrefix))
								spaceId = spaceId.Substring(variantPrefix.Length);

							// A shorter type list repeats its last entry: 3 ids with ["Office"]
							// all get Office. An empty type list makes Last throw, which ends up
							// in the catch below.
							string typeName = i < spaceTypes.Count
								? spaceTypes[i].Value.ToLower()
								: spaceTypes.Last().Value.ToLower();

							if(!name2Type.ContainsKey(typeName))
							{
								GrasshopperHelper.WriteError("Space Type " + spaceTypes[Math.Min(i, spaceTypes.Count - 1)].Value + " does not exist for this project");
								// Returns before Done and before later branches; branches already
								// uploaded stay uploaded.
								return;
							}

							string spaceTypeId = name2Type[typeName].Id;

							if(!typeToSpaces.ContainsKey(spaceTypeId))
								typeToSpaces.Add(spaceTypeId, new List<string>());
							// Grouping by type means one request per space type instead of one per
							// space.
							typeToSpaces[spaceTypeId].Add(spaceId);
						}

						int done = 0;
						foreach(string spaceTypeId in typeToSpaces.Keys)
						{
							SetSpaceTypePayload payload = new SetSpaceTypePayload()
							{
								SpaceTypeId = spaceTypeId,
								SpaceIds = typeToSpaces[spaceTypeId]
							};

							var task = SyncHelper.AssignSpaceType(finchDataPackage.Value.Variant.Id, payload, RhinoHelper.PluginConfig);
							task.Wait();
							// Each returned action id is tracked with the number of spaces it
							// covers.
							assignComponent.RegisterActionId(task.Result, typeToSpaces[spaceTypeId].Count);
							GrasshopperHelper.Debug("Uploaded SpaceIds for SpaceTypeId " + spaceTypeId);

							done++;
							// Progress restarts at zero for each branch.
							ReportProgress(Id, (double)done / typeToSpaces.Count);
						}
					}
				}
				catch(Exception e)
				{
					// Any failure ends all remaining branches. It is shown on the component,
					// written to the command line and captured.
					assignComponent.AddError(e.ToString(), GH_RuntimeMessageLevel.Error);
					GrasshopperHelper.WriteError($"Space Type Assign Error: {e}");
					Logging.CaptureException(e);
				}

				Done("AssignSpaceType");
			}

			public override GrasshopperAsyncComponent.WorkerInstance Duplicate()
			{
				return new SpaceTypeAssignWorker(Parent);
			}

			public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
			{
				DA.GetDataTree(Params.IndexOfInputParam(spaceIdName), out spaceIdTree);
				DA.GetDataTree(Params.IndexOfInputParam(spaceTypeName), out spaceTypeTree);
				DA.GetDataTree(Params.IndexOfInputParam(finchDataName), out finchDataPackages);
				DA.GetData(sendName, ref send);
			}

			public override void SetData(IGH_DataAccess DA)
			{
			}
		}
	}
}
