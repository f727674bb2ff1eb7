/*
 * Abstract base for Grasshopper components that read Finch data packages from a single tree input.
 * SolveInstance fetches the whole input tree and clears every output. It then passes each
 * FinchDataPackageType item on each branch, together with that branch's path, to the subclass's
 * SolveForPackageAndPath, and finally expires the previews of geometry outputs. Separately,
 * whenever the input changes, it walks upstream through wired parameters and components to the
 * first Finch component it finds and asks it to refresh the variant keys the subclass lists in
 * VariantData. The finchDataPackages field is set in GetInputParams and read in SolveInstance, so
 * overrides of GetInputParams must still fill it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

using Finch.GrasshopperTypes;

using Rhino.Collections;
using Grasshopper.Kernel.Attributes;
using static Finch.GrasshopperPlugin.GrasshopperHelper;
using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperComponents;
using static Rhino.Render.TextureGraphInfo;
using System.Drawing;


namespace Finch.GrasshopperComponents
{
    public abstract class FinchDataPackageReciever : GH_Component, global::GrasshopperPlugin.IVariantData
    {
        /// <summary>
        /// These names are shared with other components; FinchUploader reuses finchDataName so the
        /// FD input carries the same label on receiving and uploading components.
        /// </summary>
        public static readonly string finchDataName = "Finch Data";
        public static readonly string unitStructureDescription = "({X;Building;Story;Unit})";
        public static readonly string storyStructureDescription = "({X;Building;Story})";

        public static readonly string finchDataNickname = "FD";
        public static readonly string finchDataDescription = "Finch Datapackage";

        /// <summary>
        /// Inside these interpolated strings {{ and }} produce literal braces, so the help shows
        /// path patterns such as {0} and {X;Building;Story;Unit} rather than interpolated values.
        /// </summary>
        protected static readonly string DataFlowHelp =
            $"<b>Finch Data</b><br/>The Finch Data (FD) input comes from the <b>Finch</b> component, which emits one branch per variant: {{0}}, {{1}}, and so on. That variant index is the leading {{X}} in every path below.<br/><br/>" +
            $"<b>Branch structure</b><br/>Components that report per building, story or unit build their output paths from the Finch ids rather than from the order of anything you plug in: an id like b0-s2-u5 becomes {{0;2;5}} under its variant branch, giving {unitStructureDescription} for unit-level data and {storyStructureDescription} for story-level. Two such components fed from the same variant line up branch for branch on their own, so you do not need to graft or match them by hand.<br/><br/>" +
            $"Not every component branches that way, and not every component keeps its outputs aligned item for item. The note above says what this one produces; trust it over this general description.<br/><br/>" +
            $"<b>Downloading</b><br/>The Finch component only downloads the data the components wired downstream of it ask for. If an output is empty, check that this component is actually connected to a Finch component, and that the variant has been generated in Finch.";

        /// <summary>
        /// Subclasses override this to add their own note; when it stays null, BuildHelp receives
        /// null between the description and the shared data-flow text.
        /// </summary>
        protected virtual string ComponentHelp => null;

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(new string[] { Description, ComponentHelp, DataFlowHelp });

        public FinchDataPackageReciever(string name, string nickname, string description, string category, string subCategory) : base(name, nickname, description, category, subCategory)
        {

        }

        /// <summary>
        /// The variant data keys this component needs; they are passed to the upstream Finch
        /// component's RefreshData when a connection is detected.
        /// </summary>
        public abstract List<string> VariantData { get; }

        protected override Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.debug.png");
            }
        }

        private Grasshopper.Kernel.Data.GH_Structure<IGH_Goo> finchDataPackages;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(finchDataName, finchDataNickname, finchDataDescription, GH_ParamAccess.tree);

            // add an ObjectChanged handler to check for new connections (https://discourse.mcneel.com/t/how-to-detect-the-addition-of-a-new-input-connection/81307/3)
            Params.Input[Params.IndexOfInputParam(finchDataName)].ObjectChanged += CheckForNewConnection;
        }

        /// <summary>
        /// Virtual so that a subclass with extra inputs can read them here; an override still has
        /// to fill finchDataPackages, or SolveInstance does nothing.
        /// </summary>
        internal virtual void GetInputParams(IGH_DataAccess DA)
        {
            DA.GetDataTree(finchDataName, out finchDataPackages);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GetInputParams(DA);

            // A null input tree leaves the outputs untouched: they are neither cleared nor set.
            if (finchDataPackages != null)
            {
                // All outputs are cleared once before the loop, so data from the previous solve
                // does not remain alongside the new results.
                ClearOutputParamData();
                foreach (var path in finchDataPackages.Paths)
                {
                    // OfType drops any item on the branch that is not a FinchDataPackageType, so
                    // unrelated data wired into FD is ignored without an error.
                    foreach (FinchDataPackageType fdType in finchDataPackages[path].OfType<FinchDataPackageType>())
                    {
                        var finchDataPackage = fdType.Value;

                        SolveForPackageAndPath(DA, finchDataPackage, path);
                    }
                }

                ExpirePreviewGeometryOutputParams();
            }
        }

        private void ExpirePreviewGeometryOutputParams()
        {
            foreach (IGH_Param param in Params.Output)
            {
                // Only output parameters that implement IGH_PreviewObject have their preview
                // expired.
                if (param is IGH_PreviewObject)
                {
                    param.ExpirePreview(true);
                }
            }
        }

        private void ClearOutputParamData()
        {
            foreach (IGH_Param paramOut in Params.Output)
            {
                paramOut.ClearData();
            }
        }

        internal abstract void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path);

        /// <summary>
        /// Whenever a new connection is added to the component's FinchDataPackage input it will start the remote data download
        /// </summary>
        private void CheckForNewConnection(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            // The top-level object of this component's first input is the component itself, so the
            // upstream search starts from all of its inputs.
            var docObj = Params.Input[0].Attributes.GetTopLevel.DocObject;

            // A fresh set for each search; it records every parameter or component already visited
            // so that shared upstream objects and cycles are not walked twice.
            var visitedComponents = new HashSet<Guid>();
            RefreshLiveLinkAsyncComponent(docObj, visitedComponents, VariantData);
        }


        /// <summary>
        /// Find all connected Finch components and submits a request for the remote data
        /// </summary>
        public static void RefreshLiveLinkAsyncComponent(IGH_DocumentObject docObject, HashSet<Guid> visitedComponents, List<string> variantData)
        {
            // If no Finch component is found upstream, the null-conditional call makes this do
            // nothing.
            FinchComponent foundLinkComponent = FindLiveLinkAsyncComponent(docObject, visitedComponents, variantData);
            foundLinkComponent?.RefreshData(variantData);
        }

        /// <summary>
        /// Find all connected Finch components, recursing through the input param
        /// </summary>
        public static FinchComponent FindLiveLinkAsyncComponent(IGH_DocumentObject docObject, HashSet<Guid> visitedComponents, List<string> variantData)
        {
            // Returns null for a missing object, for anything that is neither a parameter nor a
            // component, and for anything visited earlier in this search; the last check is what
            // ends the recursion on cycles.
            if (docObject == null || !(docObject is IGH_Param || docObject is GH_Component) || visitedComponents.Contains(docObject.InstanceGuid)) return null;

            visitedComponents.Add(docObject.InstanceGuid);

            LogHelper.Debug(docObject.Name, "[Finch] ");

            // The search is depth-first through inputs and sources in their listed order, and the
            // first Finch component reached wins, even if more than one lies upstream.
            if (docObject is GH_Component component)
            {
                foreach (var param in component.Params.Input)
                {
                    if (param.SourceCount == 0) continue;

                    foreach (var source in param.Sources)
                    {
                        // A source that is an output parameter of some component resolves here to
                        // that component, which is how a Finch component's outputs are recognised.
                        var topLevelSourceDocObject = source.Attributes.GetTopLevel.DocObject;

                        if (topLevelSourceDocObject is FinchComponent finchComponent)
                        {
                            return finchComponent;
                        }

                        var link = FindLiveLinkAsyncComponent(topLevelSourceDocObject, visitedComponents, variantData);
                        if (link != null) return link;
                    }

                }
            }
            else if (docObject is IGH_Param param)
            {
                // A stand-alone parameter has no inputs of its own, so its sources are followed in
                // the same way as a component's input sources.
                foreach (var source in param.Sources)
                {
                    var topLevelSourceDocObject = source.Attributes.GetTopLevel.DocObject;

                    if (topLevelSourceDocObject is FinchComponent finchComponent) return finchComponent;

                    var link = FindLiveLinkAsyncComponent(topLevelSourceDocObject, visitedComponents, variantData);
                    if (link != null) return link;
                }
            }

            return null;
        }
    }
}
