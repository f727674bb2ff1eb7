/*
 * Uploads windows to the plan templates of a variant's stories, grouped by story id into a single
 * payload. GetData stores the Id and Windows trees on the worker before base.GetData runs.
 * ConvertToVariantData is then called per branch path, keeps only story ids carrying that
 * variant's prefix, and pairs each one with the Windows branch at the same path. A Windows tree
 * with exactly one branch is shared by every story; with more branches, a story whose path has no
 * branch is skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Finch.Api;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Finch.GrasshopperPlugin;


namespace Finch.GrasshopperComponents
{
    public class WindowUploadComponent : FinchUploader
    {
        private static readonly string idsName = "Id";
        private static readonly string windowsName = "Windows";
        public override Guid ComponentGuid => new Guid("D7A3F1E2-8C4B-4D6E-A9F5-3B2C7E1D8A4F");
        protected override Bitmap Icon => GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.windows.png");
        protected override string ComponentHelp => "<b>Matching</b><br/>The Id tree drives this component: one pass per Id branch, with Windows read at that <i>same</i> branch path. Feed Id straight from the Story component's Id output.<br/><br/>One relaxation only: a Windows tree with exactly one branch is used for every story, meaning \"this set of windows, on every story\".<br/><br/>With several Windows branches the paths must match exactly. A story with no matching branch is skipped and nothing is uploaded for it. This is deliberate and differs from Balcony Upload, which pads with its last branch: padding here would put one story's windows on every story, which is the mistake this component refuses to make. If a story you expected did not change, check its branch path rather than assuming the upload failed.<br/><br/>Only the first item of each Id branch is read, so flattening the Id output into one branch silently uploads to a single story.<br/><br/>Build the Windows input with the Window component, which takes placement planes and window types.";

        public WindowUploadComponent() : base("Window Upload", "Window Up", "Uploads windows to the plan templates of a variant's stories", "Finch", FinchCategories.Hierarchy.ToString())
        {
            BaseWorker = new WindowUploadWorker(this);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(idsName, "ID", "Story ids from the Story component. Drives the matching: Windows is read at these branch paths", GH_ParamAccess.tree);
            pManager.AddGenericParameter(windowsName, "W", "Windows from the Window component, matched to Id by branch path. A single branch goes on every story; otherwise unmatched stories are skipped", GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
        }


        public class WindowUploadWorker : FinchUploaderWorker
        {
            /// <summary>
            /// GetData sets these, and they are never null afterwards because missing trees are
            /// replaced with empty ones.
            /// </summary>
            private GH_Structure<GH_String> ids;
            private GH_Structure<IGH_Goo> windows;

            public WindowUploadWorker(GH_Component parent) : base(parent)
            {
            }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                var results = new List<VariantDataWrapper>();
                var variantPrefix = GetVariantIdPrefix(branchPath);
                // This map is keyed by story id with the variant prefix removed, and it becomes
                // the payload sent for this variant.
                var windowsByStoryId = new Dictionary<string, List<Window>>();
                int totalWindows = 0;

                foreach (GH_Path path in ids.Paths)
                {
                    // Only item 0 of each Id branch is read.
                    GH_String storyIdGoo = ids.get_DataItem(path, 0);
                    // Ids belonging to other variants are skipped, so each call collects only the
                    // stories under the prefix derived from branchPath.
                    if (storyIdGoo == null || !storyIdGoo.Value.StartsWith(variantPrefix)) continue;

                    string storyId = StripVariantPrefix(variantPrefix, storyIdGoo.Value);
                    // The first branch carrying a given story id wins and later branches with the
                    // same id are ignored. An id that is nothing but the prefix is dropped.
                    if (storyId == "" || windowsByStoryId.ContainsKey(storyId)) continue;

                    var branchWindows = windows.get_Branch(path) as List<IGH_Goo>;
                    // Example: with ids at {0} and {1} and windows only at {0}, path {1} falls
                    // back and both stories get that branch. With windows at {0} and {2}, story
                    // {1} finds no branch and is skipped.
                    if (branchWindows == null && windows.Branches.Count == 1) branchWindows = windows.Branches[0];
                    if (branchWindows == null) continue;

                    var stripped = new List<Window>();
                    foreach (var item in branchWindows)
                    {
                        // Items that are not WindowType are ignored. Each window is copied into a
                        // new Window carrying only these six fields, so nothing else on the source
                        // window is sent.
                        if (item is WindowType window)
                        {
                            var realWindow = window.Value.Window;
                            stripped.Add(new Window
                            {
                                DefinitionId = realWindow.DefinitionId,
                                Location = realWindow.Location,
                                Direction = realWindow.Direction,
                                Scale = realWindow.Scale,
                                SillHeight = realWindow.SillHeight,
                                Height = realWindow.Height
                            });
                        }
                    }
                    // A story whose branch holds no usable windows is left out of the payload
                    // instead of being given an empty list.
                    if (stripped.Count == 0) continue;

                    windowsByStoryId[storyId] = stripped;
                    totalWindows += stripped.Count;
                }

                // All stories go out in one wrapper whose Weight is the total window count; for
                // example, stories with 3 and 2 windows give Weight 5. With no stories the method
                // returns an empty list.
                if (windowsByStoryId.Count > 0)
                {
                    results.Add(new VariantDataWrapper
                    {
                        VariantData = new WindowUploadPayload { WindowsByStoryId = windowsByStoryId },
                        VariantDataPath = "N/A",
                        VariantDataType = uploadWindowsDataType,
                        Weight = totalWindows
                    });
                }
                return results;
            }

            public override WorkerInstance Duplicate() => new WindowUploadWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                GH_Structure<GH_String> idsTree;
                DA.GetDataTree(Params.IndexOfInputParam(WindowUploadComponent.idsName), out idsTree);
                GH_Structure<IGH_Goo> windowsTree;
                DA.GetDataTree(Params.IndexOfInputParam(WindowUploadComponent.windowsName), out windowsTree);

                // Missing trees become empty structures so ConvertToVariantData can iterate them
                // without null checks.
                ids = idsTree ?? new GH_Structure<GH_String>();
                windows = windowsTree ?? new GH_Structure<IGH_Goo>();

                // The base inputs are read after this component's own two trees.
                base.GetData(DA, Params);
            }
        }
    }
}
