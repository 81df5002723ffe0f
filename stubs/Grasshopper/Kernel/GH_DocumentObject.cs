// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The description every object carries, and the base of everything on the canvas.
using System;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;

namespace Grasshopper.Kernel
{
    public class GH_InstanceDescription
    {
        protected GH_InstanceDescription() { }

        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
        void ExpireSolution(bool recompute);
        GH_Document OnPingDocument();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;

        /// <summary>The document this object was added to (top-level objects only).</summary>
        internal GH_Document m_document;

        /// <summary>The component a parameter belongs to; null for top-level objects.</summary>
        internal GH_DocumentObject m_owner;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        protected GH_DocumentObject(GH_InstanceDescription tag)
            : base(tag.Name, tag.NickName, tag.Description, tag.Category, tag.SubCategory)
        {
        }

        public abstract Guid ComponentGuid { get; }

        public Guid InstanceGuid { get; } = Guid.NewGuid();

        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        public abstract void CreateAttributes();

        /// <summary>Created on first use, as the canvas would when the object is placed.</summary>
        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null)
                    CreateAttributes();
                return m_attributes;
            }
        }

        protected virtual Bitmap Icon => null;

        /// <summary>
        /// Nothing is stored or restored here. Grasshopper's base class writes the object's
        /// instance id and names, and Read reads them back.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;

        public virtual bool Read(GH_IReader reader) => true;

        /// <summary>There is no undo stack here; the record id is returned all the same.</summary>
        public Guid RecordUndoEvent(string name) => Guid.NewGuid();

        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute)
                OnPingDocument()?.NewSolution(false);
        }

        public void ExpirePreview(bool redraw)
        {
            if (redraw)
                Instances.ActiveCanvas?.Invalidate();
        }

        public GH_Document OnPingDocument() => m_document ?? m_owner?.OnPingDocument();

        /// <summary>The top-level object: the owning component of a parameter, or the object itself.</summary>
        internal GH_DocumentObject TopLevelObject => m_owner ?? this;

        public virtual void AddedToDocument(GH_Document document) { }

        public virtual void RemovedFromDocument(GH_Document document) { }

        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        /// <summary>Fills the object's context menu.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalMenuItems(menu);
            return true;
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        /// <summary>
        /// This is a fixed 0.01 here, whatever the units. Grasshopper returns the absolute
        /// tolerance of the active Rhino document.
        /// </summary>
        public static double DocumentTolerance() => 0.01;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) =>
            Menu_AppendItem(menu, text, click, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null)
                item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            // No separator at the top or twice in a row.
            int count = menu.Items.Count;
            if (count == 0 || menu.Items[count - 1] is ToolStripSeparator)
                return null;
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        public static GH_MenuTextBox Menu_AppendTextItem(ToolStrip menu, string text,
            GH_MenuTextBox.KeyDownEventHandler keydown, GH_MenuTextBox.TextChangedEventHandler textchanged, bool lockOnFocus)
        {
            var box = new GH_MenuTextBox(menu, text, lockOnFocus);
            if (keydown != null)
                box.KeyDown += keydown;
            if (textchanged != null)
                box.TextChanged += textchanged;
            return box;
        }
    }
}
