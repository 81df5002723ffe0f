using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Obsaria
{
    /// <summary>
    /// Creates a strut <see cref="Implicit"/> from polylines — each segment becomes a capsule
    /// (segment + per-segment radius), the collection unioned together. Companion to
    /// <see cref="Implicit_Spheres"/>, which renders points as balls.
    /// </summary>
    public class Implicit_Struts : ImplicitPrimitiveComponent
    {
        public Implicit_Struts()
          : base("Struts", "Struts",
              "Creates an Implicit from polylines rendered as solid capsules (struts). Each polyline segment becomes a capsule and the result is their union. Radii can be uniform, an arc-length taper, per vertex, or per segment.",
              "2. Implicit")
        {
        }


        public override GH_Exposure Exposure => GH_Exposure.secondary;


        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Polylines", "P",
                "Polylines to convert into struts. Each curve must be a polyline (a line is a single-segment polyline); arcs, circles and NURBS curves are rejected — convert them to polylines first.",
                GH_ParamAccess.list);
            int startParamIndex = pManager.AddNumberParameter("Start Radius", "RS",
                "Strut radius — the start radius when End Radius is set (defaults to 1).\n" +
                "Polylines (connected paths): set End Radius to taper Start→End along each path. " +
                "With End empty, this is the radius profile: a flat list of one value is uniform, " +
                "and (for a single polyline) one value per vertex sets each vertex; for several " +
                "polylines, one value per polyline gives per-polyline uniform radii, or supply a " +
                "tree with one branch per polyline (each branch: one value = uniform, two = taper, " +
                "one per vertex).\n" +
                "Line segments (all single-segment inputs): one value is uniform, or one value per " +
                "segment; pair with End Radius to taper each segment.",
                GH_ParamAccess.tree);
            pManager[startParamIndex].Optional = true;
            int endParamIndex = pManager.AddNumberParameter("End Radius", "RE",
                "End radius for tapering. When supplied, each strut tapers from Start Radius to End Radius — arc-length along polylines, linearly along single segments. One value (all), or one per polyline / per segment. Leave empty for no taper.",
                GH_ParamAccess.list);
            pManager[endParamIndex].Optional = true;
            int filletParamIndex = pManager.AddGenericParameter("Fillet Radius", "FR",
                "Optional fillet radius where the members meet, a number or a Field to vary it in space. Members that meet at a right angle get a round fillet of this radius, as on Union. Empty or 0 = hard union.",
                GH_ParamAccess.item);
            pManager[filletParamIndex].Optional = true;
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var rawCurves = new List<Curve>();

            if (!DA.GetDataList(0, rawCurves))
                return;
            if (rawCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No polylines supplied.");
                return;
            }

            var lines = new List<Polyline>(rawCurves.Count);
            foreach (var curve in rawCurves)
            {
                // Null curves are dropped, but any non-polyline curve fails the whole solve rather
                // than being skipped.
                if (curve == null)
                    continue;
                // A one-vertex polyline gives no segment, so it is rejected together with the
                // non-polylines.
                if (!curve.TryGetPolyline(out var polyline) || polyline.Count < 2)
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Error,
                        "Only polylines are accepted. Convert arcs / curves to polylines first (e.g. with a Polyline or Curve-to-Polyline component).");
                    return;
                }
                lines.Add(polyline);
            }
            if (lines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No usable polylines.");
                return;
            }

            if (!DA.GetDataTree(1, out GH_Structure<GH_Number> startTree))
                return;
            var endRadii = new List<double>();
            // The return value is ignored on purpose: End Radius is optional, and an empty list
            // means no taper.
            DA.GetDataList(2, endRadii);

            // Polylines are interpreted as connected paths; each segment becomes a capsule.
            // When no polyline has more than two vertices every line is a single segment and
            // the radii are read as flat lists — one radius per segment.
            bool isSegmentMode = true;
            // A single polyline with three or more vertices switches every input to polyline mode,
            // including any plain two-point lines mixed in.
            foreach (var pl in lines)
                if (pl.Count > 2) { isSegmentMode = false; break; }

            var segments = new List<LineSegment>();
            var segStart = new List<float>();
            var segEnd = new List<float>();
            // Segment mode never fills this list, so groups is passed on as null there.
            var segGroups = new List<uint>(); // per-polyline group id (polyline mode only)
            bool ok = isSegmentMode
                ? BuildSegmentsMode(lines, startTree, endRadii, segments, segStart, segEnd)
                : BuildPolylineMode(lines, startTree, endRadii, segments, segStart, segEnd, segGroups);
            if (!ok)
                return;

            if (segments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No segments produced from the input polylines.");
                return;
            }
            // Segments and fillet flow straight into the Field, together with each segment's
            // polyline group id.
            Field fillet = FilletRadiusInput.Read(DA, 3);
            // Each entry holds the index of its source polyline among the usable lines, so all
            // segments of one path share an id.
            uint[] groups = segGroups.Count > 0 ? segGroups.ToArray() : null;
            if (!ImplicitGeometry.TryFromFieldNativeBounds(
                new Field(segments.ToArray(), segStart.ToArray(), segEnd.ToArray(), fillet, groups), out var geom))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not determine the struts' bounding box.");
                return;
            }
            DA.SetData(0, PreviewGoo(geom));
        }


        // Polylines are connected paths. Each vertex carries its own radius; each segment takes
        // the radii of its two vertices.
        private bool BuildPolylineMode(List<Polyline> polylines, GH_Structure<GH_Number> startTree,
            List<double> endRadii, List<LineSegment> segments, List<float> segStart, List<float> segEnd,
            List<uint> segGroups)
        {
            int count = polylines.Count;
            // Each entry ends up holding exactly one radius per vertex of its polyline; the
            // segment loop below indexes it at k and k + 1.
            var radii = new float[count][];

            if (endRadii.Count > 0)
            {
                // Taper: Start→End along each path, arc-length parameterised. Start Radius must
                // be one value or one per polyline here.
                var startFlat = Flatten(startTree);
                // An empty Start Radius in taper mode falls back to 1.0, the same default used in
                // segment mode.
                if (startFlat.Count == 0) startFlat.Add(1.0);
                if (startFlat.Count != 1 && startFlat.Count != count)
                {
                    Error($"With End Radius set (taper), Start Radius must be one value or one per polyline ({count}); got {startFlat.Count}.");
                    return false;
                }
                if (endRadii.Count != 1 && endRadii.Count != count)
                {
                    Error($"End Radius must be one value or one per polyline ({count}); got {endRadii.Count}.");
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    double r0 = startFlat.Count == 1 ? startFlat[0] : startFlat[i];
                    double r1 = endRadii.Count == 1 ? endRadii[0] : endRadii[i];
                    // Example: a path of lengths 1 and 3 with r0 = 1 and r1 = 5 gives vertex radii
                    // 1, 2 and 5.
                    radii[i] = InterpolateRadii(polylines[i], r0, r1);
                }
            }
            else
            {
                // No End Radius: start is the radius profile. One shared split rule for plain and
                // for tree input — a flat list of values (a forgotten wire is just a tiny tree)
                // must do exactly what the same values supplied as a tree do.
                var branches = NonEmptyBranches(startTree);
                if (branches.Count == 0)
                {
                    // No start radii — unit radius everywhere.
                    for (int i = 0; i < count; i++)
                        radii[i] = Uniform(polylines[i].Count, 1.0);
                }
                else if (branches.Count == 1)
                {
                    var flat = branches[0];
                    // With one polyline, a single flat list may also hold two values, which
                    // PerVertexRadii reads as a start/end taper.
                    if (count == 1)
                    {
                        // One polyline, a flat list of radii: a single value is uniform, and
                        // one value per vertex sets each vertex.
                        if (!PerVertexRadii(polylines[0], flat, out radii[0], out string err))
                        {
                            Error(err);
                            return false;
                        }
                    }
                    else if (flat.Count == 1)
                    {
                        // One value uniform across every polyline.
                        for (int i = 0; i < count; i++)
                            radii[i] = Uniform(polylines[i].Count, flat[0]);
                    }
                    else if (flat.Count == count)
                    {
                        // One value per polyline.
                        for (int i = 0; i < count; i++)
                            radii[i] = Uniform(polylines[i].Count, flat[i]);
                    }
                    else
                    {
                        Error($"For {count} polylines, a flat Start Radius list must hold 1 (uniform) or {count} (one " +
                              $"per polyline) values; use a tree (one branch per polyline) for per-vertex radii, " +
                              $"or set End Radius to taper. Got {flat.Count}.");
                        return false;
                    }
                }
                else
                {
                    // A tree: strict per-polyline mapping, and only the branches that carry
                    // data. Null and empty branches are real (a branch that errored or went
                    // empty) and are dropped instead of failing the whole solve.
                    if (branches.Count != count)
                    {
                        Error($"The Start Radius tree must have one branch per polyline ({count}); got {branches.Count} branches.");
                        return false;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        if (!PerVertexRadii(polylines[i], branches[i], out radii[i], out string err))
                        {
                            Error($"Polyline {i}: {err}");
                            return false;
                        }
                    }
                }
            }

            // Checked after interpolation, so a taper between a positive and a negative end is
            // caught at whichever vertex goes negative.
            foreach (var rs in radii)
                foreach (float r in rs)
                    if (r < 0)
                    {
                        Error("Radii must be non-negative.");
                        return false;
                    }

            for (int i = 0; i < count; i++)
            {
                var pl = polylines[i];
                var rs = radii[i];
                for (int k = 0; k < pl.Count - 1; k++)
                {
                    segments.Add(new LineSegment(
                        ToVector3(pl[k]),
                        ToVector3(pl[k + 1])));
                    segStart.Add(rs[k]);
                    segEnd.Add(rs[k + 1]);
                    segGroups.Add((uint)i);
                }
            }
            return true;
        }


        // Radii for one polyline from its raw list: one value = uniform, two = taper from the
        // polyline's start to its finish (arc-length parameterised), one per vertex is direct.
        // False = the list fits none of those (error says so), so a cross-wire (a 5-value list
        // on a 4-vertex polyline) is reported rather than silently mis-mapped.
        private static bool PerVertexRadii(Polyline pl, List<double> vals,
            out float[] radii, out string error)
        {
            error = null;
            int n = pl.Count;
            // A two-vertex polyline given two values matches the taper branch first; on a straight
            // segment that gives the same radii as per-vertex input.
            if (vals.Count == 1)
                radii = Uniform(n, vals[0]);
            else if (vals.Count == 2)
                radii = InterpolateRadii(pl, vals[0], vals[1]);
            else if (vals.Count == n)
            {
                radii = new float[n];
                for (int k = 0; k < n; k++) radii[k] = (float)vals[k];
            }
            else
            {
                radii = null;
                error = $"a {n}-vertex polyline needs 1 (uniform), 2 (start/end taper), or {n} " +
                        $"(per-vertex) radii, but got {vals.Count}.";
                return false;
            }
            return true;
        }


        // Single segments: every segment has a start and an end radius; with End Radius empty
        // the end repeats the start value.
        private bool BuildSegmentsMode(List<Polyline> lines, GH_Structure<GH_Number> startTree,
            List<double> endRadii, List<LineSegment> segments, List<float> segStart, List<float> segEnd)
        {
            int count = lines.Count;
            var startFlat = Flatten(startTree);
            // An empty or unwired Start Radius means a unit radius on every segment.
            if (startFlat.Count == 0)
                startFlat.Add(1.0);
            if (startFlat.Count != 1 && startFlat.Count != count)
            {
                Error($"Start Radius must be a single value or one per segment ({count}); got {startFlat.Count}.");
                return false;
            }
            if (endRadii.Count != 0 && endRadii.Count != 1 && endRadii.Count != count)
            {
                Error($"End Radius must be empty, a single value, or one per segment ({count}); got {endRadii.Count}.");
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                double r0 = startFlat.Count == 1 ? startFlat[0] : startFlat[i];
                // With End Radius empty the end equals the start, which gives a plain uniform
                // capsule.
                double r1 = endRadii.Count == 0 ? r0 : (endRadii.Count == 1 ? endRadii[0] : endRadii[i]);
                if (r0 < 0 || r1 < 0)
                {
                    Error("Radii must be non-negative.");
                    return false;
                }
                // Segment mode guarantees exactly two vertices, so only indices 0 and 1 are read.
                Point3d s = lines[i][0];
                Point3d e = lines[i][1];
                segments.Add(new LineSegment(ToVector3(s), ToVector3(e)));
                segStart.Add((float)r0);
                segEnd.Add((float)r1);
            }
            return true;
        }


        // Non-empty branches as plain number lists — null and empty branches are real
        // (a branch that errored or went empty) and are skipped.
        private static List<List<double>> NonEmptyBranches(GH_Structure<GH_Number> tree)
        {
            var branches = new List<List<double>>();
            if (tree == null)
                return branches;
            foreach (var branch in tree.Branches)
            {
                if (branch == null || branch.Count == 0)
                    continue;
                var flat = new List<double>(branch.Count);
                foreach (var num in branch)
                    if (num != null)
                        flat.Add(num.Value);
                if (flat.Count > 0)
                    branches.Add(flat);
            }
            return branches;
        }


        // Flatten a (possibly sparse) data tree into a single plain list of doubles. Null
        // branches are skipped — Grasshopper fills missing branch indices with null branches.
        private static List<double> Flatten(GH_Structure<GH_Number> tree)
        {
            var flat = new List<double>();
            if (tree == null)
                return flat;
            // Sparse trees are flattened in branch order, so the values are matched to segments or
            // polylines by position alone.
            foreach (var branch in tree.Branches)
            {
                if (branch == null)
                    continue;
                foreach (var num in branch)
                    if (num != null)
                        flat.Add(num.Value);
            }
            return flat;
        }


        // Arc-length interpolation: each polyline vertex's radius depends on where it lies
        // along the path. Falls back to a uniform start radius when both radii are equal or
        // the polyline has no length.
        private static float[] InterpolateRadii(Polyline pl, double rStart, double rEnd)
        {
            int n = pl.Count;
            var rs = new float[n];
            // Exact equality is enough here, since equal ends give a constant radius without the
            // need to measure any length.
            if (rStart == rEnd)
            {
                for (int i = 0; i < n; i++)
                    rs[i] = (float)rStart;
                return rs;
            }
            double length = pl.Length;
            // A polyline with zero length, where all vertices coincide, would divide by zero
            // below.
            if (length <= 0)
            {
                for (int i = 0; i < n; i++)
                    rs[i] = (float)rStart;
                return rs;
            }
            double accum = 0.0;
            rs[0] = (float)rStart;
            for (int i = 1; i < n; i++)
            {
                accum += pl[i - 1].DistanceTo(pl[i]);
                // t rises from 0 to 1 across the path, so the last vertex gets rEnd up to
                // rounding.
                double t = accum / length;
                rs[i] = (float)(rStart + (rEnd - rStart) * t);
            }
            return rs;
        }


        private static float[] Uniform(int n, double r)
        {
            var rs = new float[n];
            for (int i = 0; i < n; i++)
                rs[i] = (float)r;
            return rs;
        }


        private static Vector3 ToVector3(Point3d p) =>
            new Vector3((float)p.X, (float)p.Y, (float)p.Z);


        private void Error(string message) =>
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);


        public override Guid ComponentGuid =>
            new Guid("A6FC15C7-8DA9-40D6-8FBC-6B7C8D9EAFB5");
    }
}
