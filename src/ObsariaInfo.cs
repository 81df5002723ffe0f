/*
 * Describes the plugin assembly to Grasshopper: its display name, icon, description, identity and
 * author fields. The version string is read at runtime from the compiled assembly's metadata
 * rather than written out here.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Obsaria
{
    public class ObsariaInfo : GH_AssemblyInfo
    {
        public override string Name => "Obsaria";

        public override Bitmap Icon => ObsariaIcons.Get("Obsaria-Icon-24");

        public override string Description => "Implicit and voxel-based modelling for Rhino Grasshopper.";

        public override Guid Id => new Guid("2368e5b4-810a-433d-9d0a-027a8419d728");

        public override string AuthorName => "Example Design Studio";

        public override string AuthorContact => "https://www.plugin-studio.example";

        public override string AssemblyVersion => this.GetType().Assembly.GetName().Version.ToString();
    }
}
