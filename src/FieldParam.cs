/*
 * A Grasshopper persistent parameter for FieldGoo values, where the only constant a user can set
 * is one number. Both ways of setting it wrap that number with FieldGoo.FromConstant: the
 * right-click text box, which is seeded from the single stored constant, and the Rhino
 * command-line prompt. A commit from the text box goes through CommitConstant, which records undo,
 * replaces the persistent data and recomputes. The internalise, extract, manage-collection and
 * prompt-more menu entries are emptied, and plural prompting always cancels.
 */
using System;

using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Input;
using Rhino.UI;

namespace Obsaria
{
    public class FieldParam : ObsariaPersistentParam<FieldGoo>
    {
        public FieldParam() : base(new GH_InstanceDescription("Field", "Field", "A parameter for Field objects.", "Obsaria", "6. Types"))
        {
        }

        public override Guid ComponentGuid => new Guid("3293F874-EF6E-4110-A51E-C611E50F1951");

        protected override System.Drawing.Bitmap FallbackIcon
            => Utilities.GenerateIconFromText("FLD", ComponentType.Field);

        protected override System.Windows.Forms.ToolStripMenuItem Menu_CustomSingleValueItem()
        {
            var item = new System.Windows.Forms.ToolStripMenuItem
            {
                Text = "Set a constant value"
            };

            // Seed with the current constant so the box opens usable rather than blank.
            string current = (PersistentDataCount == 1)
                ? FormatConstant(PersistentData.get_FirstItem(true))
                : string.Empty;

            var box = new GH_MenuTextBox(item.DropDown, current, true);
            box.KeyDown += (sender, e) =>
            {
                switch (e.KeyCode)
                {
                    case System.Windows.Forms.Keys.Return:
                        // The text is read before the menu closes, so the commit works from the
                        // value that was typed.
                        string text = sender.Text;
                        sender.CloseEntireMenuStructure();
                        // Text that does not parse as a number is dropped in CommitConstant, so
                        // the stored constant stays as it was.
                        CommitConstant(text);
                        break;
                    case System.Windows.Forms.Keys.Escape:
                        // Escape closes the menu without committing, so the persistent data is
                        // left unchanged.
                        sender.CloseEntireMenuStructure();
                        break;
                }
            };

            return item;
        }

        protected override GH_GetterResult Prompt_Singular(ref FieldGoo value)
        {
            // n is both the default that GetNumber offers and its output, so pressing Enter with
            // nothing typed accepts 0.0.
            double n = 0.0;
            var result = RhinoGet.GetNumber("Constant field value", true, ref n);
            // Any result other than Success, such as a cancelled prompt, leaves value untouched.
            if (result != Rhino.Commands.Result.Success)
                return GH_GetterResult.cancel;

            value = FieldGoo.FromConstant(n);
            return GH_GetterResult.success;
        }

        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<FieldGoo> values)
        {
            // Setting several constants at once is not offered, so this returns cancel without
            // touching the list.
            return GH_GetterResult.cancel;
        }

        private void CommitConstant(string text)
        {
            // "2.5" becomes 2.5; "abc" fails the conversion and returns before any undo record or
            // recompute.
            if (!Grasshopper.Kernel.GH_Convert.ToDouble(text, out double value, Grasshopper.Kernel.GH_Conversion.Primary))
                return;

            // The undo event is recorded before SetPersistentData, so undo brings back the
            // previous constant.
            RecordUndoEvent("Set Field constant");
            SetPersistentData(FieldGoo.FromConstant(value));
            // Expiring with recompute makes downstream components pick up the new constant at
            // once.
            ExpireSolution(true);
        }

        private static string FormatConstant(FieldGoo goo)
        {
            var value = goo?.ConstantValue;
            // A null goo, or one with no constant, gives an empty box; the "R" round-trip format
            // means reparsing the text gives back the same double.
            return value.HasValue ? value.Value.ToString("R") : string.Empty;
        }

        // A field is a description of a calculation, never geometry; bake / extract-to-parameter
        // has nothing to hand over.
        protected override void Menu_AppendInternaliseData(System.Windows.Forms.ToolStripDropDown menu) { }
        protected override void Menu_AppendExtractParameter(System.Windows.Forms.ToolStripDropDown menu) { }

        // Nothing to choose between: a supplied field evaluates to one constant.
        protected override void Menu_AppendManageCollection(System.Windows.Forms.ToolStripDropDown menu) { }
        protected override void Menu_AppendPromptMore(System.Windows.Forms.ToolStripDropDown menu) { }

        private void OnConstantBoxKeyDown(GH_MenuTextBox sender, System.Windows.Forms.KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.Return:
                    string text = sender.Text;
                    sender.CloseEntireMenuStructure();
                    CommitConstant(text);
                    break;
                case System.Windows.Forms.Keys.Escape:
                    sender.CloseEntireMenuStructure();
                    break;
            }
        }
    }
}
