// Stand-in for RhinoCommon (Rhino 7 SDK): the Rhino document, its events and unit systems. Written from the plug-in's calls; not McNeel's code.
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public enum UnitSystem
    {
        Millimeters,
        Centimeters,
        Decimeters,
        Meters,
        Kilometers,
        Microinches,
        Mils,
        Inches,
        Feet
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs()
        {
        }
    }

    public class RhinoDoc
    {
        private static RhinoDoc activeDoc = new RhinoDoc();
        private UnitSystem modelUnitSystem = UnitSystem.Millimeters;

        /// <summary>
        /// The constructor is public in this stub. RhinoCommon gives RhinoDoc no public constructor
        /// and makes documents through RhinoDoc.Create or RhinoDoc.CreateHeadless.
        /// </summary>
        public RhinoDoc()
        {
            Objects = new ObjectTable(this);
        }

        public static RhinoDoc ActiveDoc
        {
            get => activeDoc;
            set
            {
                activeDoc = value;
                ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs());
            }
        }

        public UnitSystem ModelUnitSystem
        {
            get => modelUnitSystem;
            set
            {
                modelUnitSystem = value;
                DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs());
            }
        }

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public ViewTable Views { get; } = new ViewTable();
        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();
        public EarthAnchorPoint EarthAnchorPoint { get; } = new EarthAnchorPoint();

#pragma warning disable CS0067 // nothing is deleted or undeleted in the stand-in, no new document is opened and no block definition is changed
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
#pragma warning restore CS0067

        internal static void OnAddRhinoObject(RhinoDoc doc, RhinoObject obj)
        {
            AddRhinoObject?.Invoke(doc, new RhinoObjectEventArgs(obj));
        }
    }
}
