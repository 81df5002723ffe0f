// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The standard parameters that GH_Component's Add*Parameter methods create. Their ids are the
// stand-in's own. There is no interactive prompt here, so the prompts cancel.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{

    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base(new GH_InstanceDescription("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("ad48e421-5128-5a13-85e2-764e208e4914");

        /// <summary>
        /// Returning cancel means the user is never asked for a value here. In Grasshopper itself,
        /// Prompt_Singular and Prompt_Plural ask the user to pick or enter values in Rhino.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_Number value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Number> values) => GH_GetterResult.cancel;
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base(new GH_InstanceDescription("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("868063ef-511d-5db6-9d9e-10b06b3d1b4f");

        protected override GH_GetterResult Prompt_Singular(ref GH_Integer value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Integer> values) => GH_GetterResult.cancel;
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base(new GH_InstanceDescription("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("b65e245f-2a90-5c38-ac01-97a31588483d");

        protected override GH_GetterResult Prompt_Singular(ref GH_Boolean value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Boolean> values) => GH_GetterResult.cancel;
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base(new GH_InstanceDescription("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("d1f35d39-9936-55af-9070-83786cb2f2ad");

        protected override GH_GetterResult Prompt_Singular(ref GH_String value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_String> values) => GH_GetterResult.cancel;
    }

    public class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base(new GH_InstanceDescription("Domain", "Dom", "Contains a collection of numeric domains", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("c7691b18-4c45-5580-8613-cadd61aeac07");

        protected override GH_GetterResult Prompt_Singular(ref GH_Interval value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Interval> values) => GH_GetterResult.cancel;
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base(new GH_InstanceDescription("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("afcb3717-efab-5f9f-8adb-03826cffb1f2");

        protected override GH_GetterResult Prompt_Singular(ref GH_Point value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Point> values) => GH_GetterResult.cancel;
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base(new GH_InstanceDescription("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("ff789158-6cd8-5773-b528-bc022f03443b");

        protected override GH_GetterResult Prompt_Singular(ref GH_Vector value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Vector> values) => GH_GetterResult.cancel;
    }

    public class Param_Line : GH_PersistentParam<GH_Line>
    {
        public Param_Line() : base(new GH_InstanceDescription("Line", "Ln", "Contains a collection of line segments", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("5c1cda31-5923-5811-9f1a-4ee267b9acfc");

        protected override GH_GetterResult Prompt_Singular(ref GH_Line value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Line> values) => GH_GetterResult.cancel;
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base(new GH_InstanceDescription("Plane", "Pln", "Contains a collection of three-dimensional planes", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("39705482-48b8-58c1-b0a4-57df81b8cf93");

        protected override GH_GetterResult Prompt_Singular(ref GH_Plane value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Plane> values) => GH_GetterResult.cancel;
    }

    public class Param_Box : GH_PersistentParam<GH_Box>
    {
        public Param_Box() : base(new GH_InstanceDescription("Box", "Box", "Contains a collection of boxes", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("8dfb442a-db00-54de-9122-2fd6061c1d2d");

        protected override GH_GetterResult Prompt_Singular(ref GH_Box value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Box> values) => GH_GetterResult.cancel;
    }

    public class Param_Rectangle : GH_PersistentParam<GH_Rectangle>
    {
        public Param_Rectangle() : base(new GH_InstanceDescription("Rectangle", "Rec", "Contains a collection of rectangles", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("781ceec9-02d8-5afc-b482-a0410394ab81");

        protected override GH_GetterResult Prompt_Singular(ref GH_Rectangle value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Rectangle> values) => GH_GetterResult.cancel;
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base(new GH_InstanceDescription("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("acb62609-3d93-539b-adfc-b59f88de2da3");

        protected override GH_GetterResult Prompt_Singular(ref GH_Curve value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Curve> values) => GH_GetterResult.cancel;
    }

    public class Param_Surface : GH_PersistentParam<GH_Surface>
    {
        public Param_Surface() : base(new GH_InstanceDescription("Surface", "Srf", "Contains a collection of generic surfaces", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("12bc41ee-1d68-585e-bd40-4a266022e920");

        protected override GH_GetterResult Prompt_Singular(ref GH_Surface value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Surface> values) => GH_GetterResult.cancel;
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>
    {
        public Param_Mesh() : base(new GH_InstanceDescription("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry")) { }

        public override Guid ComponentGuid => new Guid("b1d077ea-0c13-55e7-8ed3-ab597fabcad8");

        protected override GH_GetterResult Prompt_Singular(ref GH_Mesh value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Mesh> values) => GH_GetterResult.cancel;
    }

    public class Param_Transform : GH_PersistentParam<GH_Transform>
    {
        public Param_Transform() : base(new GH_InstanceDescription("Transform", "X", "Contains a collection of transformations", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("6a38dbf9-44aa-5850-a242-acce35861fe4");

        protected override GH_GetterResult Prompt_Singular(ref GH_Transform value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Transform> values) => GH_GetterResult.cancel;
    }

    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base(new GH_InstanceDescription("Data", "Data", "Contains a collection of generic data", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("f9be4496-9a70-598d-9191-582779ec96e3");

        protected override GH_GetterResult Prompt_Singular(ref IGH_Goo value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<IGH_Goo> values) => GH_GetterResult.cancel;
    }
}
