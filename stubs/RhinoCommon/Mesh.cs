// Stand-in for RhinoCommon (Rhino's SDK), written for this project's build and tests: only the members the plug-in uses.
// Polygon meshes (triangles and quads) with their vertex, face, colour, normal and topology-edge lists; all computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>Vertex indices of a face: a triangle repeats C in D.</summary>
    public struct MeshFace : IEquatable<MeshFace>
    {
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }

        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;

        /// <summary>Non-negative indices that are distinct (a triangle's C = D aside).</summary>
        public bool IsValid()
        {
            if (A < 0 || B < 0 || C < 0 || D < 0) return false;
            if (A == B || B == C || A == C) return false;
            return IsTriangle || (D != A && D != B);
        }

        /// <summary>Valid and every index below <paramref name="vertexCount"/>.</summary>
        public bool IsValid(int vertexCount) => IsValid() && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;

        /// <summary>The reversed face (A, C, B) or (A, D, C, B).</summary>
        public MeshFace Flip() => IsTriangle ? new MeshFace(A, C, B) : new MeshFace(A, D, C, B);

        public static bool operator ==(MeshFace a, MeshFace b) => a.A == b.A && a.B == b.B && a.C == b.C && a.D == b.D;
        public static bool operator !=(MeshFace a, MeshFace b) => !(a == b);

        public bool Equals(MeshFace other) => this == other;
        public override bool Equals(object obj) => obj is MeshFace f && this == f;
        public override int GetHashCode() => A ^ (B * 397) ^ (C * 7919) ^ (D * 104729);
        public override string ToString() => IsTriangle ? $"T({A}, {B}, {C})" : $"Q({A}, {B}, {C}, {D})";
    }

    /// <summary>A point on a mesh, found by <see cref="Mesh.ClosestMeshPoint"/>.</summary>
    public class MeshPoint
    {
        internal MeshPoint(Mesh mesh, int faceIndex, Point3d point)
        {
            Mesh = mesh;
            FaceIndex = faceIndex;
            Point = point;
        }

        public Mesh Mesh { get; }
        public int FaceIndex { get; }
        public Point3d Point { get; }
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            VertexColors = new MeshVertexColorList();
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexColorList VertexColors { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }

        /// <summary>Edges of the faces, with vertices at one position counted as one (built on each call).</summary>
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);

        /// <summary>
        /// Vertices and faces present, every face index in range and non-degenerate by index, finite vertices,
        /// and normal, face-normal and colour lists either empty or of full length.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                int vc = Vertices.Count;
                if (vc == 0 || Faces.Count == 0) return false;
                foreach (var f in Faces)
                    if (!f.IsValid(vc)) return false;
                foreach (var p in Vertices)
                    if (!p.IsValid || float.IsInfinity(p.X) || float.IsInfinity(p.Y) || float.IsInfinity(p.Z)) return false;
                if (Normals.Count != 0 && Normals.Count != vc) return false;
                if (FaceNormals.Count != 0 && FaceNormals.Count != Faces.Count) return false;
                if (VertexColors.Count != 0 && VertexColors.Count != vc) return false;
                return true;
            }
        }

        /// <summary>Has faces and no naked edge: every topology edge is shared by two or more faces.</summary>
        public bool IsClosed
        {
            get
            {
                if (Faces.Count == 0) return false;
                var edges = TopologyEdges;
                for (int i = 0; i < edges.Count; i++)
                    if (edges.FaceCount(i) < 2) return false;
                return true;
            }
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            if (Vertices.Count == 0) return BoundingBox.Empty;
            return new BoundingBox(Vertices.Select(p => (Point3d)p));
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        /// <summary>A deep copy: vertices, faces, colours and normals.</summary>
        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Vertices.Items.AddRange(Vertices.Items);
            copy.Faces.Items.AddRange(Faces.Items);
            copy.VertexColors.Items.AddRange(VertexColors.Items);
            copy.Normals.Items.AddRange(Normals.Items);
            copy.FaceNormals.Items.AddRange(FaceNormals.Items);
            return copy;
        }

        /// <summary>Removes degenerate faces, then vertices no face uses.</summary>
        public bool Compact()
        {
            Faces.CullDegenerateFaces();
            Vertices.CullUnused();
            return true;
        }

        /// <summary>Recomputes face normals and vertex normals from the faces.</summary>
        public void RebuildNormals()
        {
            Normals.ComputeNormals();
        }

        /// <summary>Reverses vertex normals, face normals and/or the winding of every face.</summary>
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (vertexNormals)
                for (int i = 0; i < Normals.Count; i++) Normals.Items[i] = -Normals.Items[i];
            if (faceNormals)
                for (int i = 0; i < FaceNormals.Count; i++) FaceNormals.Items[i] = -FaceNormals.Items[i];
            if (faceOrientation)
                for (int i = 0; i < Faces.Count; i++) Faces.Items[i] = Faces.Items[i].Flip();
        }

        /// <summary>
        /// The nearest point on any face (quads as two triangles), by checking every face.
        /// <paramref name="maximumDistance"/> &gt; 0 limits the search; null when nothing is within it or there are no faces.
        /// </summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            int bestFace = -1;
            Point3d bestPoint = Point3d.Unset;
            double bestDistance = double.MaxValue;
            int vc = Vertices.Count;
            for (int fi = 0; fi < Faces.Count; fi++)
            {
                var f = Faces[fi];
                if (f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0 || f.A >= vc || f.B >= vc || f.C >= vc || f.D >= vc) continue;
                Point3d a = Vertices.Point3dAt(f.A), b = Vertices.Point3dAt(f.B), c = Vertices.Point3dAt(f.C);
                Consider(ClosestOnTriangle(testPoint, a, b, c), fi);
                if (f.IsQuad) Consider(ClosestOnTriangle(testPoint, a, c, Vertices.Point3dAt(f.D)), fi);
            }

            void Consider(Point3d q, int fi)
            {
                double d = q.DistanceTo(testPoint);
                if (d < bestDistance) { bestDistance = d; bestPoint = q; bestFace = fi; }
            }

            if (bestFace < 0) return null;
            if (maximumDistance > 0 && bestDistance > maximumDistance) return null;
            return new MeshPoint(this, bestFace, bestPoint);
        }

        /// <summary>
        /// Removes from this mesh the faces at edges shared by more than two faces and returns them as a new
        /// mesh (its vertices re-indexed), or null when there are none.
        /// With <paramref name="selective"/> true, only faces beyond the first two at each such edge go.
        /// </summary>
        public Mesh ExtractNonManifoldEdges(bool selective)
        {
            var edges = TopologyEdges;
            var remove = new HashSet<int>();
            for (int i = 0; i < edges.Count; i++)
            {
                int[] faces = edges.GetConnectedFaces(i);
                if (faces.Length <= 2) continue;
                for (int k = selective ? 2 : 0; k < faces.Length; k++) remove.Add(faces[k]);
            }
            if (remove.Count == 0) return null;

            var extracted = new Mesh();
            var map = new Dictionary<int, int>();
            int Map(int v)
            {
                if (!map.TryGetValue(v, out int n))
                {
                    n = extracted.Vertices.Add(Vertices[v]);
                    map[v] = n;
                }
                return n;
            }
            foreach (int fi in remove.OrderBy(i => i))
            {
                var f = Faces[fi];
                extracted.Faces.AddFace(f.IsTriangle
                    ? new MeshFace(Map(f.A), Map(f.B), Map(f.C))
                    : new MeshFace(Map(f.A), Map(f.B), Map(f.C), Map(f.D)));
            }

            Faces.DeleteFaces(remove);
            return extracted;
        }

        /// <summary>The closest point to <paramref name="p"/> on triangle abc.</summary>
        private static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;

            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;

            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
                return a + ab * (d1 / (d1 - d3));

            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;

            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
                return a + ac * (d2 / (d2 - d6));

            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));

            double denom = va + vb + vc;
            if (denom == 0) return a; // degenerate triangle: all three corners coincide or are collinear
            double v = vb / denom, w = vc / denom;
            return a + ab * v + ac * w;
        }

        /// <summary>The unit normal of face <paramref name="f"/>: (B−A)×(C−A) for a triangle, (C−A)×(D−B) for a quad.</summary>
        internal Vector3f ComputeFaceNormal(MeshFace f)
        {
            Point3d a = Vertices.Point3dAt(f.A), b = Vertices.Point3dAt(f.B), c = Vertices.Point3dAt(f.C);
            Vector3d n = f.IsQuad
                ? Vector3d.CrossProduct(c - a, Vertices.Point3dAt(f.D) - b)
                : Vector3d.CrossProduct(b - a, c - a);
            n.Unitize();
            return new Vector3f((float)n.X, (float)n.Y, (float)n.Z);
        }

        /// <summary>Twice the area of face <paramref name="f"/> as a vector (cross products summed over its triangles).</summary>
        internal Vector3d AreaVector(MeshFace f)
        {
            Point3d a = Vertices.Point3dAt(f.A), b = Vertices.Point3dAt(f.B), c = Vertices.Point3dAt(f.C);
            Vector3d n = Vector3d.CrossProduct(b - a, c - a);
            if (f.IsQuad) n += Vector3d.CrossProduct(c - a, Vertices.Point3dAt(f.D) - a);
            return n;
        }

        /// <summary>Replaces every face's vertex indices through <paramref name="map"/>.</summary>
        internal void RemapFaces(int[] map)
        {
            var faces = Faces.Items;
            for (int i = 0; i < faces.Count; i++)
            {
                var f = faces[i];
                faces[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>The mesh's vertex positions, stored in single precision.</summary>
    public class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly Mesh _mesh;
        internal readonly List<Point3f> Items = new List<Point3f>();

        internal MeshVertexList(Mesh mesh) { _mesh = mesh; }

        public int Count => Items.Count;
        public int Capacity { get => Items.Capacity; set => Items.Capacity = Math.Max(value, Items.Count); }

        public Point3f this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public int Add(Point3f vertex)
        {
            Items.Add(vertex);
            return Items.Count - 1;
        }

        public int Add(Point3d vertex) => Add(new Point3f((float)vertex.X, (float)vertex.Y, (float)vertex.Z));

        public Point3d Point3dAt(int index) => Items[index];

        /// <summary>Removes the vertices no face uses and re-indexes the faces; returns how many went.</summary>
        public int CullUnused()
        {
            var used = new bool[Items.Count];
            foreach (var f in _mesh.Faces.Items)
                foreach (int v in new[] { f.A, f.B, f.C, f.D })
                    if (v >= 0 && v < used.Length) used[v] = true;

            var keep = Enumerable.Range(0, Items.Count).Where(i => used[i]).ToList();
            int removed = Items.Count - keep.Count;
            if (removed == 0) return 0;
            Reorder(keep);
            return removed;
        }

        /// <summary>
        /// Welds vertices at the same position (and with the same normal unless <paramref name="ignoreNormals"/>, the
        /// same colour unless <paramref name="ignoreAdditional"/>) into one, re-indexing the faces.
        /// </summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var normals = _mesh.Normals.Items;
            var colors = _mesh.VertexColors.Items;
            bool hasNormals = normals.Count == Items.Count;
            bool hasColors = colors.Count == Items.Count;

            var first = new Dictionary<(Point3f, Vector3f, int), int>();
            var keep = new List<int>();
            var target = new int[Items.Count];
            for (int i = 0; i < Items.Count; i++)
            {
                var key = (Items[i],
                           !ignoreNormals && hasNormals ? normals[i] : default,
                           !ignoreAdditional && hasColors ? colors[i].ToArgb() : 0);
                if (!first.TryGetValue(key, out int k))
                {
                    k = keep.Count;
                    first[key] = k;
                    keep.Add(i);
                }
                target[i] = k;
            }
            if (keep.Count == Items.Count) return true;

            // Faces point at the first vertex of each welded group.
            Reorder(keep, target);
            return true;
        }

        /// <summary>
        /// Keeps the vertices listed in <paramref name="keep"/> (in that order), with their normals and colours; faces
        /// are re-indexed through <paramref name="map"/> (old index to new), by default the inverse of keep.
        /// </summary>
        private void Reorder(List<int> keep, int[] map = null)
        {
            if (map == null)
            {
                map = new int[Items.Count];
                for (int i = 0; i < map.Length; i++) map[i] = -1;
                for (int k = 0; k < keep.Count; k++) map[keep[k]] = k;
            }

            var normals = _mesh.Normals.Items;
            var colors = _mesh.VertexColors.Items;
            bool hasNormals = normals.Count == Items.Count;
            bool hasColors = colors.Count == Items.Count;

            var newItems = keep.Select(i => Items[i]).ToList();
            if (hasNormals)
            {
                var n = keep.Select(i => normals[i]).ToList();
                normals.Clear(); normals.AddRange(n);
            }
            if (hasColors)
            {
                var c = keep.Select(i => colors[i]).ToList();
                colors.Clear(); colors.AddRange(c);
            }
            Items.Clear();
            Items.AddRange(newItems);
            _mesh.RemapFaces(map);
        }

        public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh _mesh;
        internal readonly List<MeshFace> Items = new List<MeshFace>();

        internal MeshFaceList(Mesh mesh) { _mesh = mesh; }

        public int Count => Items.Count;
        public int Capacity { get => Items.Capacity; set => Items.Capacity = Math.Max(value, Items.Count); }
        public int TriangleCount => Items.Count(f => f.IsTriangle);

        public MeshFace this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public int AddFace(MeshFace face)
        {
            Items.Add(face);
            return Items.Count - 1;
        }

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));

        /// <summary>The average of the face's corners (three for a triangle, four for a quad).</summary>
        public Point3d GetFaceCenter(int faceIndex)
        {
            var f = Items[faceIndex];
            var v = _mesh.Vertices;
            Point3d sum = v.Point3dAt(f.A) + v.Point3dAt(f.B) + v.Point3dAt(f.C);
            return f.IsQuad ? (sum + v.Point3dAt(f.D)) / 4.0 : sum / 3.0;
        }

        /// <summary>Splits every quad into two triangles along its shorter diagonal. True on success (also with no quads).</summary>
        public bool ConvertQuadsToTriangles()
        {
            var v = _mesh.Vertices;
            bool hadFaceNormals = _mesh.FaceNormals.Count == Items.Count;
            var result = new List<MeshFace>(Items.Count);
            foreach (var f in Items)
            {
                if (f.IsTriangle) { result.Add(f); continue; }
                double ac = v.Point3dAt(f.A).DistanceTo(v.Point3dAt(f.C));
                double bd = v.Point3dAt(f.B).DistanceTo(v.Point3dAt(f.D));
                if (ac <= bd)
                {
                    result.Add(new MeshFace(f.A, f.B, f.C));
                    result.Add(new MeshFace(f.A, f.C, f.D));
                }
                else
                {
                    result.Add(new MeshFace(f.A, f.B, f.D));
                    result.Add(new MeshFace(f.B, f.C, f.D));
                }
            }
            Items.Clear();
            Items.AddRange(result);
            if (hadFaceNormals) _mesh.FaceNormals.ComputeFaceNormals();
            else _mesh.FaceNormals.Items.Clear();
            return true;
        }

        /// <summary>
        /// Removes faces with an index out of range or fewer than three distinct corners (by index or by position);
        /// a quad with one repeated corner becomes a triangle.
        /// Returns how many faces were removed or repaired.
        /// </summary>
        public int CullDegenerateFaces()
        {
            var v = _mesh.Vertices;
            int vc = v.Count;
            int changed = 0;
            var result = new List<MeshFace>(Items.Count);
            foreach (var face in Items)
            {
                var f = face;
                int[] idx = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                if (idx.Any(i => i < 0 || i >= vc)) { changed++; continue; }

                // Drop repeated neighbours around the loop (by index or by position).
                var loop = new List<int>();
                foreach (int i in idx)
                    if (loop.Count == 0 || v[loop[loop.Count - 1]] != v[i]) loop.Add(i);
                while (loop.Count > 1 && v[loop[0]] == v[loop[loop.Count - 1]]) loop.RemoveAt(loop.Count - 1);

                if (loop.Count < 3 || loop.Distinct().Count() != loop.Count || loop.Select(i => v[i]).Distinct().Count() != loop.Count)
                {
                    changed++;
                    continue;
                }
                var repaired = loop.Count == 3 ? new MeshFace(loop[0], loop[1], loop[2]) : new MeshFace(loop[0], loop[1], loop[2], loop[3]);
                if (repaired != f) changed++;
                result.Add(repaired);
            }
            if (changed > 0)
            {
                Items.Clear();
                Items.AddRange(result);
                _mesh.FaceNormals.Items.Clear();
            }
            return changed;
        }

        internal void DeleteFaces(ICollection<int> faceIndices)
        {
            var keep = new List<MeshFace>(Items.Count);
            var keepNormals = new List<Vector3f>();
            bool hasNormals = _mesh.FaceNormals.Count == Items.Count;
            for (int i = 0; i < Items.Count; i++)
            {
                if (faceIndices.Contains(i)) continue;
                keep.Add(Items[i]);
                if (hasNormals) keepNormals.Add(_mesh.FaceNormals.Items[i]);
            }
            Items.Clear();
            Items.AddRange(keep);
            _mesh.FaceNormals.Items.Clear();
            _mesh.FaceNormals.Items.AddRange(keepNormals);
        }

        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>One colour per vertex.</summary>
    public class MeshVertexColorList : IEnumerable<System.Drawing.Color>
    {
        internal readonly List<System.Drawing.Color> Items = new List<System.Drawing.Color>();

        internal MeshVertexColorList() { }

        public int Count => Items.Count;
        public System.Drawing.Color this[int index] { get => Items[index]; set => Items[index] = value; }

        public int Add(System.Drawing.Color color)
        {
            Items.Add(color);
            return Items.Count - 1;
        }

        public IEnumerator<System.Drawing.Color> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>One unit normal per vertex.</summary>
    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _mesh;
        internal readonly List<Vector3f> Items = new List<Vector3f>();

        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }

        public int Count => Items.Count;
        public Vector3f this[int index] { get => Items[index]; set => Items[index] = value; }

        /// <summary>Face normals, then each vertex normal as the area-weighted sum of its faces' normals, made unit.</summary>
        public bool ComputeNormals()
        {
            if (!_mesh.FaceNormals.ComputeFaceNormals()) return false;
            var sums = new Vector3d[_mesh.Vertices.Count];
            foreach (var f in _mesh.Faces.Items)
            {
                Vector3d n = _mesh.AreaVector(f);
                sums[f.A] += n; sums[f.B] += n; sums[f.C] += n;
                if (f.IsQuad) sums[f.D] += n;
            }
            Items.Clear();
            foreach (var s in sums)
            {
                var n = s;
                n.Unitize();
                Items.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>One unit normal per face.</summary>
    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _mesh;
        internal readonly List<Vector3f> Items = new List<Vector3f>();

        internal MeshFaceNormalList(Mesh mesh) { _mesh = mesh; }

        public int Count => Items.Count;
        public Vector3f this[int index] { get => Items[index]; set => Items[index] = value; }

        /// <summary>Recomputes every face's normal; false when a face has an index out of range.</summary>
        public bool ComputeFaceNormals()
        {
            int vc = _mesh.Vertices.Count;
            foreach (var f in _mesh.Faces.Items)
                if (f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0 || f.A >= vc || f.B >= vc || f.C >= vc || f.D >= vc) return false;
            Items.Clear();
            foreach (var f in _mesh.Faces.Items) Items.Add(_mesh.ComputeFaceNormal(f));
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>
    /// The mesh's edges with vertices welded by position: each edge joins two distinct positions and lists the
    /// faces that use it. A snapshot taken when the mesh's TopologyEdges is read.
    /// </summary>
    public class MeshTopologyEdgeList
    {
        private readonly List<(Point3d A, Point3d B)> _ends = new List<(Point3d, Point3d)>();
        private readonly List<List<int>> _faces = new List<List<int>>();

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            var verts = mesh.Vertices;
            var topo = new Dictionary<Point3f, int>();
            var topoPoints = new List<Point3d>();
            int TopoIndex(int v)
            {
                if (!topo.TryGetValue(verts[v], out int t))
                {
                    t = topoPoints.Count;
                    topo[verts[v]] = t;
                    topoPoints.Add(verts[v]);
                }
                return t;
            }

            var edgeIndex = new Dictionary<(int, int), int>();
            int vc = verts.Count;
            var faces = mesh.Faces;
            for (int fi = 0; fi < faces.Count; fi++)
            {
                var f = faces[fi];
                int[] idx = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                if (idx.Any(i => i < 0 || i >= vc)) continue;
                for (int k = 0; k < idx.Length; k++)
                {
                    int t0 = TopoIndex(idx[k]), t1 = TopoIndex(idx[(k + 1) % idx.Length]);
                    if (t0 == t1) continue;
                    var key = t0 < t1 ? (t0, t1) : (t1, t0);
                    if (!edgeIndex.TryGetValue(key, out int e))
                    {
                        e = _ends.Count;
                        edgeIndex[key] = e;
                        _ends.Add((topoPoints[key.Item1], topoPoints[key.Item2]));
                        _faces.Add(new List<int>());
                    }
                    if (!_faces[e].Contains(fi)) _faces[e].Add(fi);
                }
            }
        }

        public int Count => _ends.Count;

        /// <summary>The indices of the faces that use edge <paramref name="topologyEdgeIndex"/>.</summary>
        public int[] GetConnectedFaces(int topologyEdgeIndex) => _faces[topologyEdgeIndex].ToArray();

        public Line EdgeLine(int topologyEdgeIndex) => new Line(_ends[topologyEdgeIndex].A, _ends[topologyEdgeIndex].B);

        internal int FaceCount(int topologyEdgeIndex) => _faces[topologyEdgeIndex].Count;
    }
}
