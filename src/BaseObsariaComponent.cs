/*
 * Base classes for the Obsaria components, all placed in the "Obsaria" category.
 * BaseObsariaComponent splits parameter registration into a base step and an extra step. Each
 * family seals the base step to fix its own parameters, so subclasses add theirs only through the
 * Extra hooks, after the family parameters. The field families take a list of fields, one field,
 * or two fields, and output one field. FieldModalComponent adds a named mode that is picked from
 * the menu and saved by name. ImplicitComponent adds a preview minimum feature size, edited from
 * the menu and saved, which the implicit families pass into their preview goo.
 */
using Grasshopper.Kernel;
using Rhino.Render.ChangeQueue;
using GH_IO.Serialization;
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;
using System.Linq;

namespace Obsaria
{
    public abstract class BaseObsariaComponent : ObsariaComponent
    {
        /// <summary>
        /// Both constructors overwrite this default. The value is handed to the icon generator
        /// together with _iconString.
        /// </summary>
        protected readonly ComponentType _componentType = ComponentType.General;

        protected readonly string _iconString = "NUL";

        public BaseObsariaComponent(string name, string nickname, string description, string subcategory, ComponentType componentType, string iconString) : base(name, nickname, description, "Obsaria", subcategory)
        {
            _componentType = componentType;
            _iconString = iconString;
        }

        /// <summary>
        /// With no icon text given, the text is produced by Abbreviate from the nickname.
        /// </summary>
        public BaseObsariaComponent(string name, string nickname, string description, string subcategory, ComponentType componentType) : base(name, nickname, description, "Obsaria", subcategory)
        {
            _componentType = componentType;
            _iconString = Abbreviate(nickname);
        }

        /// <summary>
        /// Base parameters are registered first, so they occupy the lowest indices, with any extra
        /// parameters after them. TryReadFields, for example, relies on the field list being input
        /// 0.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            RegisterBaseInputParams(pManager);
            RegisterExtraInputParams(pManager);
        }

        protected virtual void RegisterBaseInputParams(GH_InputParamManager pManager) { }

        protected virtual void RegisterExtraInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            RegisterBaseOutputParams(pManager);
            RegisterExtraOutputParams(pManager);
        }

        protected virtual void RegisterBaseOutputParams(GH_OutputParamManager pManager) { }

        protected virtual void RegisterExtraOutputParams(GH_OutputParamManager pManager) { }

        /// <summary>
        /// Builds the icon from the icon text and component type whenever no other icon is
        /// supplied.
        /// </summary>
        protected override Bitmap FallbackIcon => Utilities.GenerateIconFromText(_iconString, _componentType);
    }

    /// <summary>
    /// Adds no behaviour. It only forwards both constructor forms to BaseObsariaComponent.
    /// </summary>
    public abstract class FieldComponent : BaseObsariaComponent
    {
        public FieldComponent(string name, string nickname, string description, string subcategory, ComponentType componentType) : base(name, nickname, description, subcategory, componentType) { }

        public FieldComponent(string name, string nickname, string description, string subcategory, ComponentType componentType, string iconString) : base(name, nickname, description, subcategory, componentType, iconString) { }
    }

    /// <summary>
    /// Takes a list of fields at input 0 and gives one field as output 0. The registration
    /// overrides are sealed so subclasses cannot change or reorder these parameters.
    /// </summary>
    public abstract class FieldLISOComponent : FieldComponent
    {
        public FieldLISOComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Field) { }

        protected sealed override void RegisterBaseInputParams(GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            pManager.AddParameter(new FieldParam(), "Input", "F", "The input fields.", GH_ParamAccess.list);
        }
        protected sealed override void RegisterBaseOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new FieldParam(), "Output", "F", "The output field.", GH_ParamAccess.item);
        }
        /// <summary>
        /// Sealing the base-then-extra order here keeps subclasses from bypassing the fixed field
        /// parameters.
        /// </summary>
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);
        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager) => base.RegisterOutputParams(pManager);

        /// <summary>
        /// Null entries are dropped with a warning, so the list can be shorter than the input. For
        /// example, three inputs with one null give two fields and return true. The method returns
        /// false, leaving fields null, when the input cannot be read. It also returns false, with
        /// an empty list and a warning, when every entry is null.
        /// </summary>
        protected bool TryReadFields(IGH_DataAccess DA, out List<Field> fields)
        {
            fields = null;

            var goos = new List<FieldGoo>();
            if (!DA.GetDataList(0, goos)) { return false; }

            fields = new List<Field>(goos.Count);
            foreach (var goo in goos)
            {
                if (goo?.Value == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One of the fields is null.");
                    continue;
                }
                fields.Add(goo.Value);
            }

            if (fields.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No fields supplied.");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Adds a user-chosen mode from a fixed list of names, shown as the component Message and
    /// offered as checkable menu items. The constructor reads modeNames[0], so the array must not
    /// be empty.
    /// </summary>
    public abstract class FieldModalComponent : FieldSISOComponent
    {
        private readonly string[] _modeNames;

        /// <summary>
        /// An index into _modeNames, kept in range by SetMode and Read.
        /// </summary>
        private int _mode;

        protected FieldModalComponent(string name, string nickname, string description, string subcategory, string[] modeNames) : base(name, nickname, description, subcategory)
        {
            _modeNames = modeNames;
            _mode = 0;
            Message = _modeNames[_mode];
        }

        protected string ModeName => _modeNames[_mode];

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            for (int i = 0; i < _modeNames.Length; i++)
            {
                // Copies the loop counter so each menu handler keeps its own index. A lambda
                // capturing i directly would see the counter's final value.
                int captured = i;
                Menu_AppendItem(menu, _modeNames[i],
                    (s, e) => SetMode(captured), true, captured == _mode);
            }
        }

        /// <summary>
        /// Ignores a repeat of the current mode and any out-of-range index. The undo record is
        /// taken before _mode changes so undo restores the old mode. OnModeChanged runs before the
        /// solution is expired, so a subclass can adjust itself before the recompute.
        /// </summary>
        private void SetMode(int index)
        {
            if (index == _mode || index < 0 || index >= _modeNames.Length) { return; }

            RecordUndoEvent("Mode");
            _mode = index;
            Message = _modeNames[_mode];
            OnModeChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Hook for subclasses to react to a user mode change. It runs after _mode and Message are
        /// updated.
        /// </summary>
        protected virtual void OnModeChanged() { }

        /// <summary>
        /// Stores the mode by name rather than index, so reordering the names keeps saved files
        /// valid.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("FieldModalMode", _modeNames[_mode]);
            return base.Write(writer);
        }

        /// <summary>
        /// A missing key, or a name no longer in the list, falls back to the first mode. Message is
        /// refreshed in every case, so the component label matches the loaded mode.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            string mode = null;
            if (reader.TryGetString("FieldModalMode", ref mode))
            {
                int idx = Array.IndexOf(_modeNames, mode);
                _mode = idx >= 0 ? idx : 0;
            }
            else { _mode = 0; }
            Message = _modeNames[_mode];
            return base.Read(reader);
        }
    }

    /// <summary>
    /// Takes one field item at input 0 and gives one field as output 0. Registration is sealed, so
    /// subclasses only append extras.
    /// </summary>
    public abstract class FieldSISOComponent : FieldComponent
    {
        public FieldSISOComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Field) { }

        protected sealed override void RegisterBaseInputParams(GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            pManager.AddParameter(new FieldParam(), "Input", "F", "The input field.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterBaseOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new FieldParam(), "Output", "F", "The output field.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);
        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager) => base.RegisterOutputParams(pManager);
    }

    /// <summary>
    /// Takes two field items, at inputs 0 and 1, and gives one field output. Subclass extras follow
    /// from input 2.
    /// </summary>
    public abstract class FieldTISOComponent : FieldComponent
    {
        public FieldTISOComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Field) { }

        protected sealed override void RegisterBaseInputParams(GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            pManager.AddParameter(new FieldParam(), "Field 1", "F1", "The first field.", GH_ParamAccess.item);
            pManager.AddParameter(new FieldParam(), "Field 2", "F2", "The second field.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterBaseOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new FieldParam(), "Output", "F", "The output field.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);
        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager) => base.RegisterOutputParams(pManager);
    }

    /// <summary>
    /// Holds the minimum feature size used for preview meshing, edited through a menu text box and
    /// saved with the document. A value of zero or below, such as the default of -1, means
    /// automatic.
    /// </summary>
    public abstract class ImplicitComponent : BaseObsariaComponent
    {
        private const string PreviewFeatureSizeKey = "PreviewMeshMinFeatureSize";
        protected const double AutomaticFeatureSize = -1;
        protected double _previewMeshMinFeatureSize = AutomaticFeatureSize;
        public ImplicitComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Implicit) { }
        public ImplicitComponent(string name, string nickname, string description, string subcategory, ComponentType componentType, string iconString) : base(name, nickname, description, subcategory, componentType, iconString) { }
        public ImplicitComponent(string name, string nickname, string description, string subcategory, ComponentType componentType) : base(name, nickname, description, subcategory, componentType) { }

        /// <summary>
        /// Wraps geometry for output together with the current preview feature size.
        /// </summary>
        protected ImplicitGeometryGoo PreviewGoo(ImplicitGeometry geometry) => new(geometry, _previewMeshMinFeatureSize);
        protected ImplicitGeometry2DGoo PreviewGoo(ImplicitGeometry2D geometry) => new(geometry, _previewMeshMinFeatureSize);
        /// <summary>
        /// The source volume is passed only when the size is automatic. For example, a size of 0.5
        /// passes null, while -1 passes sourceVolume.
        /// </summary>
        protected ImplicitGeometryGoo PreviewGoo(ImplicitGeometry geometry, Volume sourceVolume) => new(geometry, _previewMeshMinFeatureSize,
            _previewMeshMinFeatureSize > 0 ? null : sourceVolume);

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // The text box shows the size to three decimals, or "Automatic" when it is zero or
            // below. The value is parsed on key presses and validated on each text change.
            Menu_AppendTextItem(menu, _previewMeshMinFeatureSize > 0 ? $"{_previewMeshMinFeatureSize:F3}" : "Automatic", Menu_KeyDown, Menu_SingleDoubleValueChanged, false);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble(PreviewFeatureSizeKey, _previewMeshMinFeatureSize);
            return base.Write(writer);
        }

        /// <summary>
        /// When the key is absent, the current value is kept, which defaults to automatic.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            double featureSize = AutomaticFeatureSize;
            if (reader.TryGetDouble(PreviewFeatureSizeKey, ref featureSize))
            {
                _previewMeshMinFeatureSize = featureSize;
            }
            return base.Read(reader);
        }

        /// <summary>
        /// Only colours the text box. Red marks text that is not a positive number, while empty
        /// text stays in the normal colour. Nothing is applied until Return is pressed.
        /// </summary>
        private void Menu_SingleDoubleValueChanged(Grasshopper.GUI.GH_MenuTextBox sender, string text)
        {
            if (text.Length == 0)
            {
                sender.TextBoxItem.ForeColor = SystemColors.WindowText;
                return;
            }

            if (GH_Convert.ToDouble(text, out double single, GH_Conversion.Secondary) && single > 0)
            {
                sender.TextBoxItem.ForeColor = SystemColors.WindowText;
                return;
            }

            sender.TextBoxItem.ForeColor = Color.Red;
        }

        /// <summary>
        /// Return applies any parsed number, including zero or a negative number, which the menu
        /// label and PreviewGoo then treat as automatic. It expires the preview and the solution so
        /// the new size takes effect. Unparsable text leaves the value unchanged, and Escape closes
        /// the whole menu.
        /// </summary>
        private void Menu_KeyDown(Grasshopper.GUI.GH_MenuTextBox sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Return:
                    string text = sender.Text;
                    e.Handled = true;

                    if (GH_Convert.ToDouble(text, out double single, GH_Conversion.Secondary))
                    {
                        _previewMeshMinFeatureSize = single;
                        ExpirePreview(true);
                        ExpireSolution(true);
                        return;
                    }

                    break;

                case Keys.Escape:
                    sender.CloseEntireMenuStructure();
                    break;

                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Takes a list of implicits at input 0 and gives one implicit output. Registration is sealed
    /// so subclasses can only append extras.
    /// </summary>
    public abstract class ImplicitLISOComponent : ImplicitComponent
    {
        public ImplicitLISOComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Implicit) { }

        protected sealed override void RegisterBaseInputParams(GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicits", "I", "The input implicits.", GH_ParamAccess.list);
        }
        protected sealed override void RegisterBaseOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The output implicit.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);
        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager) => base.RegisterOutputParams(pManager);
    }

    /// <summary>
    /// Registers no base inputs, so every input comes from RegisterExtraInputParams. The single
    /// output is a 2D or 3D implicit parameter, chosen from IsImplicit2D when the outputs are
    /// registered.
    /// </summary>
    public abstract class ImplicitPrimitiveComponent : ImplicitComponent
    {
        public ImplicitPrimitiveComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Implicit) { }
        public ImplicitPrimitiveComponent(string name, string nickname, string description, string subcategory, ComponentType componentType) : base(name, nickname, description, subcategory, componentType) { }
        /// <summary>
        /// Overriding this to return true changes the output parameter to the 2D implicit type.
        /// </summary>
        protected virtual bool IsImplicit2D => false;

        protected sealed override void RegisterBaseInputParams(GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
        }
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);

        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager) => base.RegisterOutputParams(pManager);
        protected sealed override void RegisterBaseOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            if (IsImplicit2D)
            {
                pManager.AddParameter(new ImplicitGeometry2DParam(), "Implicit 2D", "I", "The output 2D implicit.", GH_ParamAccess.item);
            }
            else
            {
                pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The output implicit.", GH_ParamAccess.item);
            }
        }
    }

    /// <summary>
    /// Takes one implicit item at input 0 and gives one implicit output. Subclass extras follow
    /// from input 1.
    /// </summary>
    public abstract class ImplicitSISOComponent : ImplicitComponent
    {
        public ImplicitSISOComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Implicit) { }

        protected sealed override void RegisterBaseInputParams(GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The input implicit.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterBaseOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The output implicit.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);
        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager) => base.RegisterOutputParams(pManager);
    }

    /// <summary>
    /// Takes two implicit items, at inputs 0 and 1, and gives one implicit output. Subclass extras
    /// follow from input 2.
    /// </summary>
    public abstract class ImplicitTISOComponent : ImplicitComponent
    {
        public ImplicitTISOComponent(string name, string nickname, string description, string subcategory) : base(name, nickname, description, subcategory, ComponentType.Implicit) { }

        protected sealed override void RegisterBaseInputParams(GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            pManager.AddParameter(new ImplicitGeometryParam(), "I1", "I1", "The first implicit.", GH_ParamAccess.item);
            pManager.AddParameter(new ImplicitGeometryParam(), "I2", "I2", "The second implicit.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterBaseOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new ImplicitGeometryParam(), "Implicit", "I", "The output implicit.", GH_ParamAccess.item);
        }
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager) => base.RegisterInputParams(pManager);
        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager) => base.RegisterOutputParams(pManager);
    }
}
