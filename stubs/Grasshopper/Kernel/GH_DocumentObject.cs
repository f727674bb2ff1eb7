// Stand-in for the Grasshopper SDK (Rhino 7): document objects (what components and parameters share), runtime messages,
// object events and the context-menu helpers. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    public enum GH_RuntimeMessageLevel
    {
        Remark,
        Warning,
        Error
    }

    // Sources: a wire was connected; Enabled: Locked changed. CircularReference is named by the plug-in and never raised.
    public enum GH_ObjectEventType
    {
        Sources,
        Enabled,
        CircularReference
    }

    public class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(GH_ObjectEventType type)
        {
            Type = type;
        }

        public GH_ObjectEventType Type { get; }
    }

    public interface IGH_Attributes
    {
        IGH_Attributes GetTopLevel { get; }

        IGH_DocumentObject DocObject { get; }
    }

    public interface IGH_DocumentObject
    {
        delegate void ObjectChangedEventHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e);

        event ObjectChangedEventHandler ObjectChanged;

        Guid ComponentGuid { get; }

        Guid InstanceGuid { get; }

        string Name { get; }

        string NickName { get; }

        IGH_Attributes Attributes { get; }

        void ExpirePreview(bool redraw);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new List<(GH_RuntimeMessageLevel, string)>();
        private volatile bool locked;

        internal GH_Document Document;
        internal volatile bool Expired = true;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Attributes = new Grasshopper.Kernel.Attributes.GH_ObjectAttributes(this, null);
        }

        public event IGH_DocumentObject.ObjectChangedEventHandler ObjectChanged;

        public abstract Guid ComponentGuid { get; }

        public Guid InstanceGuid { get; } = Guid.NewGuid();

        public string Name { get; set; }

        public string NickName { get; set; }

        public string Description { get; set; }

        public IGH_Attributes Attributes { get; internal set; }

        protected virtual Bitmap Icon => null;

        protected virtual string HelpDescription => Description;

        // Setting it raises ObjectChanged (Enabled) and solves again; a locked object gives no data.
        public bool Locked
        {
            get => locked;
            set
            {
                if (locked == value)
                {
                    return;
                }
                locked = value;
                OnObjectChanged(GH_ObjectEventType.Enabled);
                ExpireSolution(true);
            }
        }

        internal GH_DocumentObject TopLevel => Attributes.GetTopLevel.DocObject as GH_DocumentObject ?? this;

        internal virtual IEnumerable<IGH_Param> InputParams => Enumerable.Empty<IGH_Param>();

        internal virtual IEnumerable<IGH_Param> OutputParams => Enumerable.Empty<IGH_Param>();

        public GH_Document OnPingDocument()
        {
            return TopLevel.Document;
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (messages)
            {
                messages.Add((level, text));
            }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (messages)
            {
                return messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
            }
        }

        internal void ClearRuntimeMessages()
        {
            lock (messages)
            {
                messages.Clear();
            }
        }

        // Expires this object and everything downstream; recompute asks the document for a new solution.
        // Off the document's thread or during a solution the request waits for GH_Document.WaitForSolution.
        public void ExpireSolution(bool recompute)
        {
            var doc = OnPingDocument();
            if (doc == null)
            {
                Expire();
            }
            else
            {
                doc.Expire(TopLevel, recompute);
            }
        }

        internal void Expire()
        {
            Expired = true;
            foreach (var p in OutputParams)
            {
                p.ClearData();
            }
            foreach (var recipient in OutputParams.SelectMany(p => p.Recipients).ToList())
            {
                var target = ((GH_DocumentObject)recipient).TopLevel;
                if (!target.Expired)
                {
                    target.Expire();
                }
            }
        }

        internal abstract void Solve();

        /// <summary>
        /// The body is empty here, so nothing happens to any preview, unlike Grasshopper, where the
        /// call drops the object's cached preview and redraws the viewports when redraw is true.
        /// </summary>
        public virtual void ExpirePreview(bool redraw)
        {
        }

        public virtual void OnDisplayExpired(bool redraw)
        {
        }

        protected void OnObjectChanged(GH_ObjectEventType type)
        {
            ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(type));
        }

        public virtual void RemovedFromDocument(GH_Document document)
        {
        }

        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
        }

        /// <summary>
        /// Writes nothing and reports success, and Read below reads nothing, unlike Grasshopper,
        /// where the base class stores and restores the object's names and instance id.
        /// </summary>
        public virtual bool Write(GH_IWriter writer)
        {
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            return true;
        }

        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            return false;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null)
            {
                item.Click += click;
            }
            menu.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStripDropDown menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        /// <summary>
        /// Adds a disabled item that only shows the nickname, unlike Grasshopper, where this item
        /// is a text box for renaming the object.
        /// </summary>
        protected void Menu_AppendObjectNameEx(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, NickName, null, false, false);
        }

        /// <summary>
        /// The item is always checked and has no click handler, so it toggles nothing, unlike
        /// Grasshopper, where it switches the object's preview on and off.
        /// </summary>
        protected void Menu_AppendPreviewItem(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Preview", null, true, true);
        }

        protected void Menu_AppendEnableItem(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Enabled", (s, e) => Locked = !Locked, true, !Locked);
        }

        /// <summary>
        /// Disabled and without a handler, so nothing can be baked, unlike Grasshopper, where this
        /// item bakes the object's geometry into Rhino.
        /// </summary>
        protected void Menu_AppendBakeItem(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Bake...", null, false, false);
        }

        protected void Menu_AppendRuntimeMessages(ToolStripDropDown menu)
        {
            lock (messages)
            {
                foreach (var m in messages)
                {
                    Menu_AppendItem(menu, m.Level + ": " + m.Text, null, true, false);
                }
            }
        }

        /// <summary>
        /// Clicking it does nothing here, unlike Grasshopper, where it opens the object's help.
        /// </summary>
        protected void Menu_AppendObjectHelp(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Help...", null, true, false);
        }
    }
}
