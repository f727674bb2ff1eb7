/*
 * Reads a variant's units, stories and spaces from a data package and writes six parallel output
 * trees, one branch per unit. The trees hold the floor surface, prefixed id, story height, program
 * colour, program name and exclusion flag. Four boolean fields choose which boundary the surface
 * comes from. The right-click menu sets exactly one of them, updates the component label and
 * expires the solution, and Write and Read store them with the document. SolveForPackageAndPath
 * passes the current flags to the static ConvertVariantDataToTree, which builds the trees, and
 * then assigns each tree to its output by name.
 */
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Finch.Api;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Finch.Api.Geometry;
using Rhino;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace Finch.GrasshopperComponents
{
    public class UnitComponent : FinchDataPackageReciever
    {
        private static readonly string surfaceName = "Surface";
        private static readonly string heightName = "Height";
        private static readonly string colorName = "Color";
        private static readonly string programName = "Program";
        private static readonly string excludeName = "Exclude";
        private static readonly string unitIdName = "Unit Id";

        /// <summary>
        /// These are the menu captions and label texts; SetNiaGfaMessage shows one of them as the
        /// component's Message.
        /// </summary>
        private static readonly string gfaText = "GFA";
        private static readonly string niaText = "NIA";
        private static readonly string giaText = "GIA";
        private static readonly string ufaText = "UFA";

        protected override string ComponentHelp => @"One branch per unit, " + unitStructureDescription + ". " +
            @"Unit Id, Height, Color, Program and Exclude hold one item per branch; Surface usually does too, but under UFA a unit can yield several polygons, so do not assume one. The Unit Id output is what Unit Program Assign keys on.<br/><br/>" +
            @"Ids are prefixed with the variant id so a graph driving several variants at once cannot assign one variant's programs to another. Unit Program Assign strips the prefix itself, so pass the Id output through unchanged.<br/><br/>" +
            @"Right-click to choose which boundary the Surface output is drawn from: GFA uses the bounds polygon, NIA the unit polygon, GIA the GIA boundary and UFA the union of the unit's space polygons. The component label shows which is active. This changes the geometry only; there is no area number output here, so measure Surface yourself or use the Key Figures component for variant totals.<br/><br/>" +
            @"If the outputs are empty, generate the variant in Finch first.";

        /// <summary>
        /// GFA, the bounds polygon, is the default boundary. Any menu click leaves exactly one flag
        /// true. If several flags are true, the order gfa, nia, gia, ufa decides, both here and in
        /// ConvertVariantDataToTree.
        /// </summary>
        private bool gfa = true;
        /// <summary>
        /// "Net Internal Area" - whether each unit's surface is drawn from its
        /// unit polygon.
        /// </summary>
        private bool nia = false;
        /// <summary>
        /// "Gross Internal Area" - whether each unit's surface is drawn from its
        /// GIA boundary.
        /// </summary>
        private bool gia = false;
        /// <summary>
        /// "Useful Floor Area" - whether each unit's surface is the union of the
        /// unit's space polygons.
        /// </summary>
        private bool ufa = false;

        /// <summary>
        /// The six trees are filled in step at the same path for each unit, so branch {a;b} of
        /// every output refers to the same unit. Object items let a missing surface or height be
        /// stored as null.
        /// </summary>
        public class UnitDataTrees
        {
            public DataTree<object> Surface = new DataTree<object>();
            public DataTree<object> Height = new DataTree<object>();
            public DataTree<object> ProgramColor = new DataTree<object>();
            public DataTree<object> Program = new DataTree<object>();
            public DataTree<object> Exclude = new DataTree<object>();
            public DataTree<object> UnitId = new DataTree<object>();
        }

        /// <summary>
        /// Key of the unit data in the package; it is also listed in VariantData so that the
        /// package carries it.
        /// </summary>
        private static readonly string connectionPath = "outputs/units";

        public UnitComponent() : base("Unit", "Unit", 
            "The units of a variant, right-click to draw the " + gfaText + ", " + niaText + ", " + giaText + " or " + ufaText+" boundary", 
            "Finch", FinchCategories.Hierarchy.ToString())
        {
            // Sets the label to GFA before any menu choice or file read.
            SetNiaGfaMessage();
        }

        /// <summary>
        /// All three entries are requested because heights need stories and UFA surfaces need
        /// spaces.
        /// </summary>
        public override List<string> VariantData => new List<string>() { connectionPath, StoryComponent.connectionPath, SpaceComponent.connectionPath };
        public override Guid ComponentGuid => new Guid("988FCA26-8BBA-4748-8033-195B2596EAB6");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.unit.png");
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            Menu_AppendPreviewItem(menu);
            Menu_AppendEnableItem(menu);
            Menu_AppendBakeItem(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            Menu_AppendRuntimeMessages(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);

            // The last argument ticks the entry whose flag is set.
            GH_DocumentObject.Menu_AppendItem(menu, gfaText, GfaClicked, true, gfa);
            GH_DocumentObject.Menu_AppendItem(menu, niaText, NiaClicked, true, nia);
            GH_DocumentObject.Menu_AppendItem(menu, giaText, GiaClicked, true, gia);
            GH_DocumentObject.Menu_AppendItem(menu, ufaText, UfaClicked, true, ufa);

            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);

            return true;
        }

        // The four boundary options are mutually exclusive; choosing one clears
        // the rest and redraws.
        private void GfaClicked(object sender, EventArgs e)
        {
            gfa = true;
            nia = false;
            gia = false;
            ufa = false;
            SetNiaGfaMessage();
            this.ExpireSolution(true);
        }

        private void GiaClicked(object sender, EventArgs e)
        {
            gfa = false;
            nia = false;
            gia = true;
            ufa = false;
            SetNiaGfaMessage();
            this.ExpireSolution(true);
        }

        private void UfaClicked(object sender, EventArgs e)
        {
            gfa = false;
            nia = false;
            gia = false;
            ufa = true;
            SetNiaGfaMessage();
            this.ExpireSolution(true);
        }

        // Sets the component label to whichever boundary is active, and redraws
        // the label.
        private void SetNiaGfaMessage()
        {
            // If all four flags are false the chain falls through to UFA. This matches the else
            // branch that picks space polygons in ConvertVariantDataToTree.
            string? message = gfa ? gfaText : nia ? niaText : gia ? giaText : ufaText;
            if (message is null)
            {
                message = "";
            }

            Message = message;
            // Redraws the canvas so the new label shows; ExpireSolution in the click handlers is
            // what recomputes the outputs.
            OnDisplayExpired(true);
        }

        private void NiaClicked(object sender, EventArgs e)
        {
            gfa = false;
            nia = true;
            gia = false;
            ufa = false;
            SetNiaGfaMessage();
            this.ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // These key names must match the ones Read looks up.
            writer.SetBoolean("Gfa", gfa);
            writer.SetBoolean("Nia", nia);
            writer.SetBoolean("Gia", gia);
            writer.SetBoolean("Ufa", ufa);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // TryGetBoolean leaves a flag unchanged when its key is absent, so a document saved
            // without these keys opens with GFA, the field default.
            reader.TryGetBoolean("Gfa", ref gfa);
            reader.TryGetBoolean("Nia", ref nia);
            reader.TryGetBoolean("Gia", ref gia);
            reader.TryGetBoolean("Ufa", ref ufa);
            // Refreshes the label to match the loaded flags.
            SetNiaGfaMessage();
            return base.Read(reader);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SetDataTree looks outputs up by name, so this registration order only sets their
            // order on the component.
            pManager.AddGeometryParameter(surfaceName, "S", "Unit floor surface, one per unit " + unitStructureDescription, GH_ParamAccess.tree);
            pManager.AddTextParameter(unitIdName, "ID", "Finch id of the unit, prefixed with the variant id. Feed to Unit Program Assign " + unitStructureDescription, GH_ParamAccess.tree);
            pManager.AddNumberParameter(heightName, "H", "Height in mm of the story this unit sits on " + unitStructureDescription, GH_ParamAccess.tree);
            pManager.AddColourParameter(colorName, "C", "Display colour of the unit's program " + unitStructureDescription, GH_ParamAccess.tree);
            pManager.AddTextParameter(programName, "P", "Name of the program assigned to the unit, or Undefined " + unitStructureDescription, GH_ParamAccess.tree);
            pManager.AddTextParameter(excludeName, "X", "True when the unit is excluded from the GFA figure " + unitStructureDescription, GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            Project project = finchDataPackage.Project;
            Dictionary<string, VariantData> variantData = finchDataPackage.VariantData;

            // Nothing is output for a package without unit data. The story and space entries are
            // indexed directly, relying on VariantData having requested them.
            if (variantData == null || !variantData.ContainsKey(connectionPath)) return;

            VariantData unitData = variantData[connectionPath];
            VariantData storyData = variantData[StoryComponent.connectionPath];
            VariantData spaceData = variantData[SpaceComponent.connectionPath];

            if (unitData == null) return;

            // The flags are read at solve time, so a menu click followed by ExpireSolution gives
            // surfaces from the new boundary.
            UnitDataTrees dataTrees = ConvertVariantDataToTree(
                finchDataPackage.Variant.Id, unitData, storyData, spaceData, project, path, gfa, nia, gia, ufa);
            DA.SetDataTree(Params.IndexOfOutputParam(surfaceName), dataTrees.Surface);
            DA.SetDataTree(Params.IndexOfOutputParam(heightName), dataTrees.Height);
            DA.SetDataTree(Params.IndexOfOutputParam(colorName), dataTrees.ProgramColor);
            DA.SetDataTree(Params.IndexOfOutputParam(programName), dataTrees.Program);
            DA.SetDataTree(Params.IndexOfOutputParam(excludeName), dataTrees.Exclude);
            DA.SetDataTree(Params.IndexOfOutputParam(unitIdName), dataTrees.UnitId);
        }

        /// <summary>
        /// Converts the variant's unit data into the component's output trees,
        /// one branch per unit.
        ///
        /// Under UFA a unit's surfaces are gathered from the polygons of its
        /// spaces.
        /// </summary>
        public static UnitDataTrees ConvertVariantDataToTree(
            string variantId, VariantData variantData, VariantData storyData, VariantData spaceData, Project project,
            GH_Path dataPath, bool gfa, bool nia, bool gia, bool ufa)
        {
            var dataTree = new UnitDataTrees();

            var stories = storyData.Value as List<Story>;
            // Maps story id to height. Story ids must be unique, because ToDictionary throws on a
            // repeated key.
            var storyHeights = stories!.ToDictionary(story => story.Id, story => story.Height);

            // Groups space polygons by owning unit, and only the UFA branch reads the result.
            // Spaces A and B of unit u1 and C of u2 give u1 mapped to [A, B] and u2 to [C].
            var unitSpaces = new Dictionary<string, List<Polygon>>();
            foreach (Space space in (List<Space>)spaceData.Value!)
            {
                if (!unitSpaces.ContainsKey(space.UnitId)) unitSpaces.Add(space.UnitId, new List<Polygon>());
                unitSpaces[space.UnitId].Add(space.Polygon);
            }

            foreach (Unit unit in (List<Unit>)variantData.Value!)
            {
                // All six trees use this one path for the unit, which keeps their branches
                // aligned.
                GH_Path path = GrasshopperHelper.GetPathFromId(unit.Id, dataPath.Indices);

                // Which boundary each option draws from.
                List<Polygon> polygons = new List<Polygon>();
                if (gfa)
                {
                    polygons.Add(unit.BoundsPolygon);
                }
                else if (nia)
                {
                    polygons.Add(unit.Polygon);
                }
                else if (gia)
                {
                    polygons.Add(unit.GiaBoundary);
                }
                else
                {
                    // A unit with no spaces leaves the list empty and gets a null surface below; a
                    // unit with three spaces gets three surfaces in its branch.
                    if (unitSpaces.ContainsKey(unit.Id))
                        polygons = unitSpaces[unit.Id];
                }

                // A unit whose boundary is absent still takes its slot, with a null
                // surface, so every output keeps one branch per unit.
                if (polygons.Count == 0)
                {
                    dataTree.Surface.Add(null, path);
                }
                else
                {
                    foreach (Polygon polygon in polygons)
                    {
                        // Each polygon becomes its own surface item, so under UFA one branch can
                        // hold several. A null from CreateBrep is stored as it is.
                        Brep? surface = GrasshopperHelper.CreateBrep(polygon, unit.Id);
                        dataTree.Surface.Add(surface, path);
                    }
                }

                // A unit whose story is not found gets a null height rather than being dropped.
                if (storyHeights.ContainsKey(unit.StoryId))
                {
                    dataTree.Height.Add(storyHeights[unit.StoryId], path);
                }
                else
                {
                    dataTree.Height.Add(null, path);
                }

                Program? program = null;
                // A null or empty ProgramID skips the lookup; an id with no match in
                // project.Programs also leaves program null.
                if (unit.ProgramID != null && unit.ProgramID != "")
                {
                    program = project.Programs.Find(x => x.Id == unit.ProgramID);
                }

                if (program != null)
                {
                    // A missing colour or display name falls back to a default here, while a
                    // missing program as a whole takes the values in the else branch.
                    dataTree.ProgramColor.Add(program.Color ?? "#FF0000", path);
                    dataTree.Program.Add(program.DisplayName ?? unit.ProgramID ?? "Unknown", path);

                    // The exclusion value is the program's flag for the active boundary, for
                    // example NiaExclude when NIA is chosen.
                    if (gfa) dataTree.Exclude.Add(program.GfaExclude, path);
                    else if (nia) dataTree.Exclude.Add(program.NiaExclude, path);
                    else if (gia) dataTree.Exclude.Add(program.GiaExclude, path);
                    else if (ufa) dataTree.Exclude.Add(program.UfaExclude, path);
                }
                else
                {
                    dataTree.ProgramColor.Add(Color.White, path);
                    dataTree.Program.Add("Undefined", path);
                    // Units without a program are reported as not excluded.
                    dataTree.Exclude.Add(false, path);
                }

                // Prefixed with the variant id; Unit Program Assign strips the
                // prefix again.
                dataTree.UnitId.Add(variantId + "_" + unit.Id, path);
            }

            return dataTree;
        }
    }
}
