// Stand-in for RhinoCommon (Rhino 7 SDK): the document's object, layer, view and block tables. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        public RhinoObject[] FindByObjectType(ObjectType filter) => objects.Where(o => (o.ObjectType & filter) != 0).ToArray();

        // Host-facing.
        public Guid AddText(string text, Plane plane, double height, ObjectAttributes attributes)
        {
            return Add(new TextObject(new TextEntity { Plane = plane, PlainText = text, TextHeight = height }, attributes));
        }

        // Host-facing.
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var definition = doc.InstanceDefinitions[instanceDefinitionIndex];
            return Add(new InstanceObject(definition, new InstanceReferenceGeometry(definition.Id, instanceXform), attributes));
        }

        private Guid Add(RhinoObject obj)
        {
            objects.Add(obj);
            RhinoDoc.OnAddRhinoObject(doc, obj);
            return obj.Id;
        }
    }

    public class LayerTable
    {
        private readonly List<Layer> layers = new List<Layer>();

        public Layer FindIndex(int index) => index >= 0 && index < layers.Count ? layers[index] : null;

        // Host-facing: returns the new layer's index.
        public int Add(Layer layer)
        {
            // No name is checked here. RhinoCommon returns -1 for an invalid name, or for a name a
            // sibling layer already uses.
            if (layer.Id == Guid.Empty)
            {
                layer.Id = Guid.NewGuid();
            }
            var parent = layer.ParentLayerId == Guid.Empty ? null : layers.Find(l => l.Id == layer.ParentLayerId);
            layer.FullPath = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name;
            layers.Add(layer);
            return layers.Count - 1;
        }
    }

    public class ViewTable
    {
        /// <summary>
        /// Does nothing here. In Rhino it redraws the document's views.
        /// </summary>
        public void Redraw()
        {
        }
    }

    public class InstanceDefinitionTable
    {
        private readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        public InstanceDefinition this[int index] => definitions[index];

        // Host-facing: the geometry is stored relative to basePoint; returns the new definition's index.
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            // A name already in use is added again here. RhinoCommon fails with -1 when a
            // definition of that name exists.
            var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
            var copies = geometry.Select(g =>
            {
                var copy = g.Duplicate();
                copy.Transform(toOrigin);
                return copy;
            }).ToList();
            definitions.Add(new InstanceDefinition(this, name, copies, attributes?.ToList() ?? new List<ObjectAttributes>()));
            return definitions.Count - 1;
        }

        internal InstanceDefinition Find(Guid id) => definitions.Find(d => d.Id == id);
    }

    public class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs()
        {
        }
    }
}
