using System;

using Grasshopper.Kernel;
using GH_IO.Serialization;

using Rhino;
using Rhino.Geometry;

using System.Windows.Forms;

namespace Obsaria
{
    /// <summary>
    /// A component with several named modes. The right-click menu offers the mode names, the
    /// selected one is shown as the component's Message, and the selected mode is stored under
    /// "ModalMode" when the component is written.
    /// </summary>
    public abstract class ModalComponent : ObsariaComponent
    {
        /// <summary>
        /// Indexed by mode number; the stored mode is written and read back by name, so renaming an
        /// entry makes saved documents fall back to the first mode.
        /// </summary>
        private readonly string[] _modeNames;
        /// <summary>
        /// Always a valid index into _modeNames: SetMode range-checks it and Read falls back to
        /// zero.
        /// </summary>
        private int _mode;

        /// <param name="modeNames">The mode names, indexed by mode; the first is the default and must be
        ///     non-empty (it seeds the mode Message).</param>
        protected ModalComponent(string name, string nickname, string description, string category, string subCategory, string[] modeNames)
            : base(name, nickname, description, category, subCategory)
        {
            _modeNames = modeNames;
            _mode = 0;

            // Initialize the cosmetic mode Message.
            Message = _modeNames[_mode];
        }

        // ------------ Mode helpers ------------

        /// <summary>The selected mode's name.</summary>
        protected string ModeName => _modeNames[_mode];

        // ------------ Mode menu ------------

        /// <summary>
        /// Appends the mode options to the component's right-click menu, after the base menu items.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendSeparator(menu);

            for (int i = 0; i < _modeNames.Length; i++)
            {
                // Copied per iteration so each menu handler keeps its own index rather than the
                // loop variable's final value.
                int capturedModeIndex = i;

                Menu_AppendItem(
                    menu,
                    _modeNames[i],
                    (s, e) =>
                    {
                        SetMode(capturedModeIndex);
                    },
                    true,
                    i == _mode);
            }
        }

        // ------------ Mode state ------------

        /// <summary>
        /// Selects a mode: records an undo event, stores the mode, mirrors it into the cosmetic Message,
        /// and expires the component's solution.
        /// </summary>
        private void SetMode(int index)
        {
            // Re-picking the current mode does nothing, so no redundant undo record or recompute
            // is made.
            if (index == _mode || index < 0 || index >= _modeNames.Length)
            {
                return;
            }

            // Recorded before the mode changes so undo restores the previous mode.
            RecordUndoEvent("Mode");

            _mode = index;

            // Mirror the mode into the Message.
            Message = _modeNames[_mode];

            // Expiring with a recompute makes the new mode take effect without waiting for an
            // input change.
            ExpireSolution(true);
        }

        // ------------ Durable state (Write) ------------

        public override bool Write(GH_IWriter writer)
        {
            // Stored by name rather than index, so reordering the mode list doesn't change what a
            // saved document selects.
            writer.SetString("ModalMode", _modeNames[_mode]);

            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // An unknown or missing stored mode falls back to the default mode.
            string mode = null;

            if (reader.TryGetString("ModalMode", ref mode))
            {
                // Name match is exact and case-sensitive; a renamed mode gives -1 here.
                int index = Array.IndexOf(_modeNames, mode);

                _mode = index >= 0 ? index : 0;
            }
            else
            {
                _mode = 0;
            }

            // Mirror the mode into the Message.
            Message = _modeNames[_mode];

            // Mode state is restored before the base reads the rest of the component.
            return base.Read(reader);
        }
    }
}
