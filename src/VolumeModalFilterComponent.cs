using System;

using Grasshopper.Kernel;
using GH_IO.Serialization;

using Rhino;
using Rhino.Geometry;

using System.Windows.Forms;

namespace Obsaria
{
    /// <summary>
    /// Mode-switcher base for the volume filter components. The inputs are the same in every
    /// mode; the mode is a plain right-click choice, exposed to the concrete class as
    /// <see cref="ModeName"/>, mirrored into the component's Message and stored as "FilterMode".
    /// </summary>
    public abstract class VolumeModalFilterComponent : VolumeSISOComponent
    {
        /// <summary>
        /// Independent of ModalComponent's state; this class keeps its own copy because it derives
        /// from VolumeSISOComponent.
        /// </summary>
        private readonly string[] _modeNames;
        private int _mode;

        protected VolumeModalFilterComponent(
            string name,
            string nickname,
            string description,
            string subcategory,
            string[] modeNames)
            : base(name, nickname, description, subcategory, ComponentType.ScalarVolume)
        {
            _modeNames = modeNames;
            _mode = 0;

            // The constructor needs a non-empty mode list, or this index fails.
            Message = _modeNames[_mode];
        }

        /// <summary>The selected mode's name.</summary>
        protected string ModeName => _modeNames[_mode];

        // ------------ Mode menu ------------

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendSeparator(menu);

            for (int i = 0; i < _modeNames.Length; i++)
            {
                // Captured per iteration so each menu entry selects its own mode.
                int capturedModeIndex = i;

                Menu_AppendItem(menu, _modeNames[i],
                (s, e) =>
                {
                    SetMode(capturedModeIndex);
                },
                true,
                i == _mode);
            }
        }

        /// <summary>
        /// Selects a mode: records an undo event, stores the mode, mirrors it into the cosmetic
        /// Message, and expires the component's solution.
        /// </summary>
        private void SetMode(int index)
        {
            // Re-picking the current mode, or an index out of range, changes nothing and records
            // no undo.
            if (index == _mode || index < 0 || index >= _modeNames.Length)
            {
                return;
            }

            // Recorded before the change so undo returns to the previous filter mode.
            RecordUndoEvent("Filter mode");

            _mode = index;

            Message = _modeNames[_mode];

            // The solution is expired so the new mode is applied at once.
            ExpireSolution(true);
        }

        // ------------ Durable state (Write) ------------

        public override bool Write(GH_IWriter writer)
        {
            // Saved under a key separate from ModalComponent's, by name, so reordering modes keeps
            // saved choices.
            writer.SetString("FilterMode", _modeNames[_mode]);

            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            string mode = null;

            if (reader.TryGetString("FilterMode", ref mode))
            {
                // An unknown or renamed stored mode gives -1 and falls back to the first mode.
                int index = Array.IndexOf(_modeNames, mode);

                _mode = index >= 0 ? index : 0;
            }
            else
            {
                _mode = 0;
            }

            Message = _modeNames[_mode];

            return base.Read(reader);
        }
    }
}
