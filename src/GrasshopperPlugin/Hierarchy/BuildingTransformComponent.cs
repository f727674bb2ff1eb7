/*
 * Uploads moved or rotated building positions to Finch from Grasshopper. The component takes
 * building ids and transforms as trees, alongside the inputs added by its FinchUploader base. The
 * worker's GetData copies both trees before handing off to the base, and ConvertToVariantData then
 * runs once per branch path. For each Finch data package on that branch, it reads the variant's
 * input groups and buildings. It applies each building's matched transform to its mass mesh and to
 * its input group location and direction, and returns the results as variant data wrappers for
 * upload. The three paths in VariantData are also used to find and refresh the upstream live link
 * component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Finch;
using Finch.Api;
using Finch.GrasshopperComponents;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using FinchMesh = Finch.Api.Geometry.Mesh;

namespace GrasshopperPlugin.Hierarchy
{
	public class BuildingTransformComponent : FinchUploader, IVariantData
	{
		/// <summary>
		/// These names both register the inputs and look them up through IndexOfInputParam in
		/// GetData, so each pair must stay identical.
		/// </summary>
		private static readonly string buildingIdName = "Building Id";
		private static readonly string transformName = "Transform";
		/// <summary>
		/// The private paths read the incoming variant data, and the public ones key the uploaded
		/// data; both pairs hold the same strings.
		/// </summary>
		private static readonly string groupsPath = "inputs/groups";
		private static readonly string buildingMassPath = "inputs/building_mass";
		private static readonly string buildingsPath = "outputs/buildings";

		public static readonly string InputGroupPath = "inputs/groups";
		public static readonly string InputGroupType = "array<input_group>";
		public static readonly string BuildingMassPath = "inputs/building_mass";
		public static readonly string BuildingMassType = "array<mesh>";

		public override Guid ComponentGuid
		{
			// Grasshopper identifies the component in saved definitions by this fixed id, so
			// changing it makes it a different component.
			get { return new Guid("48990C0E-E31F-421A-860F-DC2CCD66DBBA"); }
		}

		protected override Bitmap Icon
		{
			get
			{
				return Finch.GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.building_transform.png");
			}
		}

		public List<string> VariantData
		{
			// A new list is built on each call; these paths are what the live link component is
			// asked for, both when refreshing and when it is located in ConvertToVariantData.
			get { return new List<string> { groupsPath, buildingMassPath, buildingsPath }; }
		}

		protected override string ComponentHelp
		{
			get
			{
				return
					"Strict matching. Building Id and Transform are both read at the branch path of the Finch Data branch being processed, with no single-branch fallback. Feed Building Id straight from the Building component's Id output and keep the Transform tree on the same paths; a Graft or Flatten in between breaks the match.<br/><br/>Only moves and rotations in plan make sense here. The transform is applied to the building mass and to its input group location, which is the input the variant is generated from, so regenerate the variant in Finch afterwards.<br/><br/>If the upstream Finch component shows \"Data outdated!\", refresh it before uploading, or the transform is applied to a stale position.";
			}
		}

		public BuildingTransformComponent()
		  : base("Building Transform", "Transform Building", "Moves and rotates a building by uploading a new position for its mass", "Finch",
				 FinchCategories.Hierarchy.ToString())
		{
			BaseWorker = new BuildingTransformWorker(this);
		}

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddTextParameter(buildingIdName, "ID",
				"Building ids from the Building component. Must keep the same branch paths as Transform",
				GH_ParamAccess.tree);
			pManager.AddTransformParameter(transformName, "T",
				"Move or rotate to apply, one per building, matched to Building Id by branch path",
				GH_ParamAccess.tree);

			base.RegisterInputParams(pManager);
			// Hooking ObjectChanged on the variant input lets a newly wired source be refreshed
			// with this component's paths.
			Params.Input[Params.IndexOfInputParam(variantName)].ObjectChanged += CheckForNewConnection;
		}

		private void CheckForNewConnection(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
		{
			// The top-level document object of the first input is this component, and each refresh
			// gets a fresh, empty set of checked component ids.
			IGH_DocumentObject ghdo = Params.Input[0].Attributes.GetTopLevel.DocObject;

			HashSet<Guid> componentsChecked = new HashSet<Guid>();
			FinchDataPackageReciever.RefreshLiveLinkAsyncComponent(ghdo, componentsChecked, VariantData);

		}

		internal class BuildingTransformWorker : FinchUploaderWorker
		{
			/// <summary>
			/// Both trees are filled by GetData and read per branch path in ConvertToVariantData;
			/// Duplicate creates a worker whose trees start empty.
			/// </summary>
			GH_Structure<GH_String> buildingIds = new GH_Structure<GH_String>();
			GH_Structure<GH_Transform> transforms = new GH_Structure<GH_Transform>();

			public BuildingTransformWorker(GH_Component parent)
				: base(parent)
			{
			}

			public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
			{
				BuildingTransformComponent bt = Parent as BuildingTransformComponent;

				// Ids, transforms and packages are all read at the same exact branch path, and ids
				// and transforms are paired by position within that branch.
				List<GH_String> buildingIdList = buildingIds.get_Branch(branchPath) as List<GH_String>;
				List<GH_Transform> transformList = transforms.get_Branch(branchPath) as List<GH_Transform>;
				List<IGH_Goo> finchDataPackageList = finchDataPackages.get_Branch(branchPath) as List<IGH_Goo>;

				List<VariantDataWrapper> returnValue = new List<VariantDataWrapper>();

				// Throwing before any conversion means nothing from this branch is uploaded while
				// the upstream component shows that exact message.
				FinchComponent livelinkComp = FinchDataPackageReciever.FindLiveLinkAsyncComponent(bt, new HashSet<Guid>(), bt.VariantData);
				if(livelinkComp.Message == "Data outdated!")
				{
					throw new OutdatedDataException("Finch Component needs to be refreshed");
				}

				for(int i = 0; i < finchDataPackageList.Count; i++)
				{
					IGH_Goo goo = finchDataPackageList[i];

					FinchDataPackageType finchDataPackage = goo as FinchDataPackageType;
					if(finchDataPackage != null)
					{
						List<InputGroup> newGroups = new List<InputGroup>();
						List<FinchMesh> newMeshes = new List<FinchMesh>();

						// Each package must hold variant data under the groups, building mass and
						// buildings paths, cast as lists of their types.
						List<InputGroup> groups = finchDataPackage.Value.VariantData[BuildingTransformComponent.groupsPath].Value as List<InputGroup>;
						List<Finch.Api.Geometry.GeometryBase> buildingMasses = finchDataPackage.Value.VariantData[BuildingTransformComponent.buildingMassPath].Value as List<Finch.Api.Geometry.GeometryBase>;
						List<Building> buildings = finchDataPackage.Value.VariantData[BuildingTransformComponent.buildingsPath].Value as List<Building>;

						foreach(Building building in buildings)
						{
							// the transform at the building id's place in its branch; a building not listed keeps its place
							int index = buildingIdList.FindIndex(id => id.Value == building.Id);
							// With ids [A, B] and transforms [T0, T1], building B gives index 1
							// and uses T1, so the transform list needs an item at every matched
							// index.
							GH_Transform transform = index < 0 ? new GH_Transform(Transform.Identity) : transformList[index];
							InputGroup group = groups.Find(ip => ip.Id == building.InputGroupId);
							FinchMesh buildingMass = building.Mesh as FinchMesh;

							// The Finch mesh is converted so Rhino can transform it in place, then
							// converted back below.
							Mesh buildingMassMesh = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(buildingMass, false) as Mesh;
							Point3d groupLocation = RhinoHelper.ConvertFinchPointToRhinoPoint(group.Location);
							Vector3d groupDirection = RhinoHelper.ConvertFinchVectorToRhinoVector(group.Direction);

							buildingMassMesh.Transform(transform.Value);
							groupLocation.Transform(transform.Value);
							// Vector3d.Transform ignores the translation part, so a move leaves
							// the direction unchanged while a rotation turns it.
							groupDirection.Transform(transform.Value);

							// The new group keeps the building's input group id, so it stands for
							// the same group at its new location.
							newGroups.Add(new InputGroup()
							{
								Id = building.InputGroupId,
								Location = GeometryHelper.ToFinchGeometry(groupLocation),
								Direction = GeometryHelper.ToFinchGeometry(groupDirection)
							});

							FinchMesh newBuildingMass = GeometryHelper.ToFinchGeometry(buildingMassMesh);
							// A failed conversion is dropped, so newMeshes can end up shorter than
							// newGroups.
							if(newBuildingMass != null)
								newMeshes.Add(newBuildingMass);
						}

						// The combined wrapper carries both lists keyed by their paths, under the
						// mass-and-group type with path "N/A"; it shares the same newMeshes list
						// as the wrapper below.
						if(newGroups.Count > 0)
						{
							Dictionary<string, VariantData> rowData = new Dictionary<string, VariantData>();
							VariantData groupData = new VariantData()
							{
								Value = newGroups,
								Type = BuildingTransformComponent.InputGroupType
							};
							VariantData massData = new VariantData()
							{
								Value = newMeshes,
								Type = BuildingTransformComponent.BuildingMassType
							};	
							rowData.Add(BuildingTransformComponent.InputGroupPath, groupData);
							rowData.Add(BuildingTransformComponent.BuildingMassPath, massData);

							VariantDataWrapper newData = new VariantDataWrapper()
							{
								VariantData = rowData,
								VariantDataPath = "N/A",
								VariantDataType = uploadBuildingMassAndGroupDataType,
							};

							returnValue.Add(newData);
						}

						if(newMeshes.Count > 0)
						{
							// A second wrapper sends the meshes alone at the building mass path,
							// so a package with buildings normally yields two wrappers.
							VariantDataWrapper newData = new VariantDataWrapper()
							{
								VariantData = newMeshes,
								VariantDataPath = BuildingTransformComponent.BuildingMassPath,
								VariantDataType = BuildingTransformComponent.BuildingMassType
							};

							returnValue.Add(newData);
						}					
					}

				}

				return returnValue;
			}

			public override GrasshopperAsyncComponent.WorkerInstance Duplicate()
			{
				return new BuildingTransformWorker(Parent);
			}

			public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
			{
				BuildingTransformComponent bt = Parent as BuildingTransformComponent;

				// Both trees are read before base.GetData so they are in place when the base
				// collects its own inputs.
				DA.GetDataTree(bt.Params.IndexOfInputParam(buildingIdName), out buildingIds);
				DA.GetDataTree(bt.Params.IndexOfInputParam(transformName), out transforms);

				base.GetData(DA, Params);
			}

			/// <summary>
			/// The worker writes no outputs; its work ends with the variant data it returns.
			/// </summary>
			public override void SetData(IGH_DataAccess DA)
			{

			}
		}
	}
}
