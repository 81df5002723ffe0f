using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

using GH_IO.Serialization;

using Rhino;
using Rhino.Geometry;

using System.Drawing;
using System.Windows.Forms;

namespace Obsaria
{
    /// <summary>
    /// Implements the <c>Icon</c> property to ask <see cref="ObsariaIcons.ForType"/>
    /// for the component's icon, falling back to a plain text abbreviation if no icon is assigned.
    /// Also gates solving on the current license.
    /// </summary>
    public abstract class ObsariaComponent : GH_Component
    {
        /// <summary>
        /// Passes the names straight to the Grasshopper base; this class adds only the icon
        /// fallback and the licence gate.
        /// </summary>
        protected ObsariaComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>
        /// The component's icon: the one <see cref="ObsariaIcons.ForType"/> picks for this component,
        /// or <see cref="FallbackIcon"/> when there is none.
        /// </summary>
        protected override Bitmap Icon =>
            ObsariaIcons.ForType(this) ?? FallbackIcon;

        /// <summary>
        /// The plain-text-abbreviation fallback, used only when there's no icon asset to
        /// choose from. A subclass with some other natural fallback overrides this rather than <see cref="Icon"/>.
        /// </summary>
        protected virtual Bitmap FallbackIcon =>
            Utilities.GenerateIconFromText(Abbreviate(NickName), ComponentType.General, 24, "Segoe UI", System.Drawing.Text.TextRenderingHint.ClearTypeGridFit);

        /// <summary>
        /// The fallback icon's text abbreviation: the first three characters of the nickname.
        /// </summary>
        protected static string Abbreviate(string nickname) =>
            string.IsNullOrEmpty(nickname) ? string.Empty :
            (nickname.Length <= 3 ? nickname : nickname.Substring(0, 3));

        /// <summary>
        /// The licensing gate: when the current license is not usable, the outputs are cleared
        /// and the license's blocked message is shown instead of solving.
        /// </summary>
        public override void ComputeData()
        {
            // Checked on every solve, so a licence that becomes unusable blocks the next recompute
            // without reloading the document.
            if (!Licensing.LicenseManager.Current.IsUsable)
            {
                // The phase is set by hand because the base ComputeData, which normally drives it,
                // is skipped.
                Phase = GH_SolutionPhase.Computing;

                ClearRuntimeMessages();

                // Clearing the outputs keeps results from an earlier licensed solve from flowing
                // downstream.
                for (int i = 0; i < Params.Output.Count; i++)
                {
                    Params.Output[i].ClearData();
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Licensing.LicenseManager.Current.BlockedMessage);

                // Marking the component computed stops it looking stuck mid-solve while blocked.
                Phase = GH_SolutionPhase.Computed;

                return;
            }

            base.ComputeData();
        }
    }
}
