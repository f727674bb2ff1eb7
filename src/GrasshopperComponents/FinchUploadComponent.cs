/*
 * Abstract base for upload components. It registers the Finch Data tree input ahead of whatever
 * inputs the base class adds, reports the base class's send trigger under the name "Send", shares
 * one help text among all uploaders and declares no outputs. Subclasses supply the actual upload
 * behaviour through the base class.
 */
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GrasshopperAsyncComponent;
using Rhino.Runtime;

using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperComponents;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel.Types;
using System.Drawing;

namespace Finch.GrasshopperComponents
{
    public abstract class FinchUploader : FinchSendAsyncComponent
	{
		/// <summary>
		/// Reuses the receiver's input name, so the FD input is labelled identically on components
		/// that read Finch data and components that upload it.
		/// </summary>
		public static readonly string variantName = FinchDataPackageReciever.finchDataName;
		public static readonly string sendName = "Send";

		protected static readonly string UploadHelp =
			$"<b>Sending</b><br/>Send (S) is a trigger, not a setting. Flip it to true to upload once; nothing leaves Grasshopper until you do. Errors from an upload are reported on the following solve, once Send has gone back to false, so a message appearing \"late\" is expected. Only one project may be connected at a time.<br/><br/>" +
			$"<b>Branch matching</b><br/>The Finch Data (FD) tree drives the upload: one pass per FD branch, and every other input is looked up at that same branch path. Trees coming straight out of the Finch components already carry the right paths, so the usual cause of trouble is a Graft, Flatten or Merge in between. Each component relaxes this differently, see above.<br/><br/>" +
			$"<b>Uploading replaces</b><br/>An upload overwrites what is on the target rather than adding to it, so what you send replaces what was there, including work done in the Finch web app. An <i>empty</i> input is a different matter: most of these components treat it as a mistake rather than as an instruction to clear, and skip the target or report an error instead. The note above says which this one does.";

		/// <summary>
		/// The name under which the base class's send trigger appears.
		/// </summary>
		public override string SendName => sendName;

		public bool uploadingData = false;

		/// <summary>
		/// Supplies the shared upload help text to the base class, which takes it through this
		/// override.
		/// </summary>
		protected override string SharedHelp => UploadHelp;

		public FinchUploader(string name, string nickname, string description, string category, string subCategory)
			: base(name, nickname, description, category, subCategory) 
		{
		}

		protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.debug.png");

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			// Added before the base call, so Finch Data comes first in the input list, ahead of
			// every input the base registers.
			pManager.AddGenericParameter(variantName, "FD", "Finch Datapackage containing Variant information", GH_ParamAccess.tree);

			base.RegisterInputParams(pManager); // Required to ensure the send param is registered
		}

		/// <summary>
		/// Upload components deliberately register no outputs.
		/// </summary>
		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{

		}
	}
}
