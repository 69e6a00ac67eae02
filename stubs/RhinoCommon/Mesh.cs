// Stand-in for RhinoCommon's Mesh and its lists (Rhino.Geometry, Rhino.Geometry.Collections).
// Normals and topology are computed for real from the vertices and faces: topology vertices merge
// mesh vertices at one location, topology edges are the distinct topology-vertex pairs of the face
// sides, listed per face in corner order (A-B, B-C, C-D, D-A).
using System;
using System.Collections.Generic;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Backs a test mesh with plain lists. The vertex, face and normal list objects all write
    /// through to the owning Mesh's VertexList and FaceList. Each Add clears the cached Topology,
    /// so the next TopologyVertices or TopologyEdges call rebuilds it from scratch. Topology
    /// numbering follows first appearance: topology vertex t is the t-th distinct location in
    /// vertex order, and edges are numbered as faces 0, 1, ... first reach them, each keeping the
    /// direction of that first side. Vertex and face normals are filled in only by ComputeNormals
    /// and ComputeFaceNormals, and adding vertices or faces afterwards does not refresh them.
    /// </summary>
    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
    }

    public struct IndexPair
    {
        public int I, J;
        public IndexPair(int i, int j) { I = i; J = j; }
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3f> VertexList = new();
        internal readonly List<MeshFace> FaceList = new();
        internal Topology Topo;

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshTopologyVertexList TopologyVertices => new MeshTopologyVertexList(GetTopology());
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(GetTopology());

        internal Topology GetTopology() => Topo ??= new Topology(this);
        internal Point3d Vertex(int i) => new Point3d(VertexList[i]);

        /// <summary>Unit normal of a face: the cross product of its diagonals (of its sides for a triangle).</summary>
        internal Vector3d FaceNormal(int f)
        {
            var fc = FaceList[f];
            Vector3d n = fc.IsQuad
                ? Vector3d.CrossProduct(Vertex(fc.C) - Vertex(fc.A), Vertex(fc.D) - Vertex(fc.B))
                : Vector3d.CrossProduct(Vertex(fc.B) - Vertex(fc.A), Vertex(fc.C) - Vertex(fc.A));
            n.Unitize();
            return n;
        }
    }

    internal sealed class Topology
    {
        public readonly int[] VertexToTopo;
        public readonly List<int[]> TopoToVertices = new();
        public readonly List<IndexPair> Edges = new();
        public readonly List<List<int>> EdgeFaces = new();
        public readonly List<int[]> FaceEdges = new();
        public readonly List<List<int>> VertexEdges = new();
        public readonly Mesh Mesh;

        public Topology(Mesh mesh)
        {
            Mesh = mesh;
            int nv = mesh.VertexList.Count;
            VertexToTopo = new int[nv];
            var byLocation = new Dictionary<Point3f, int>();
            var groups = new List<List<int>>();
            for (int v = 0; v < nv; v++)
            {
                if (!byLocation.TryGetValue(mesh.VertexList[v], out int t))
                {
                    t = groups.Count;
                    byLocation[mesh.VertexList[v]] = t;
                    groups.Add(new List<int>());
                    VertexEdges.Add(new List<int>());
                }
                groups[t].Add(v);
                VertexToTopo[v] = t;
            }
            foreach (var g in groups) TopoToVertices.Add(g.ToArray());
            var edgeByPair = new Dictionary<(int, int), int>();
            for (int f = 0; f < mesh.FaceList.Count; f++)
            {
                int[] corners = mesh.FaceList[f].Corners;
                var fe = new int[corners.Length];
                for (int k = 0; k < corners.Length; k++)
                {
                    int a = VertexToTopo[corners[k]], b = VertexToTopo[corners[(k + 1) % corners.Length]];
                    var key = a < b ? (a, b) : (b, a);
                    if (!edgeByPair.TryGetValue(key, out int e))
                    {
                        e = Edges.Count;
                        edgeByPair[key] = e;
                        Edges.Add(new IndexPair(a, b));
                        EdgeFaces.Add(new List<int>());
                        VertexEdges[a].Add(e);
                        VertexEdges[b].Add(e);
                    }
                    if (!EdgeFaces[e].Contains(f)) EdgeFaces[e].Add(f);
                    fe[k] = e;
                }
                FaceEdges.Add(fe);
            }
        }

        public Point3f Location(int topologyVertex) => Mesh.VertexList[TopoToVertices[topologyVertex][0]];
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        readonly Mesh _mesh;
        internal MeshVertexList(Mesh mesh) { _mesh = mesh; }
        public int Count => _mesh.VertexList.Count;
        public Point3f this[int index] => _mesh.VertexList[index];

        public int Add(double x, double y, double z)
        {
            _mesh.VertexList.Add(new Point3f((float)x, (float)y, (float)z));
            _mesh.Topo = null;
            return _mesh.VertexList.Count - 1;
        }
    }

    public class MeshFaceList
    {
        readonly Mesh _mesh;
        internal MeshFaceList(Mesh mesh) { _mesh = mesh; }
        public int Count => _mesh.FaceList.Count;
        public MeshFace this[int index] => _mesh.FaceList[index];
        public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);

        public int AddFace(int a, int b, int c, int d)
        {
            _mesh.FaceList.Add(new MeshFace(a, b, c, d));
            _mesh.Topo = null;
            return _mesh.FaceList.Count - 1;
        }

        public Point3d GetFaceCenter(int faceIndex)
        {
            int[] corners = _mesh.FaceList[faceIndex].Corners;
            double x = 0, y = 0, z = 0;
            foreach (int c in corners) { var p = _mesh.VertexList[c]; x += p.X; y += p.Y; z += p.Z; }
            return new Point3d(x / corners.Length, y / corners.Length, z / corners.Length);
        }
    }

    /// <summary>Unit face normals, as computed by the last ComputeFaceNormals.</summary>
    public class MeshFaceNormalList
    {
        readonly Mesh _mesh;
        readonly List<Vector3f> _normals = new();
        internal MeshFaceNormalList(Mesh mesh) { _mesh = mesh; }
        public Vector3f this[int index] => _normals[index];

        public bool ComputeFaceNormals()
        {
            _normals.Clear();
            for (int f = 0; f < _mesh.FaceList.Count; f++)
            {
                var n = _mesh.FaceNormal(f);
                _normals.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }

    /// <summary>Unit vertex normals: the mean of the normals of the faces that use each vertex.</summary>
    public class MeshVertexNormalList
    {
        readonly Mesh _mesh;
        readonly List<Vector3f> _normals = new();
        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }
        public Vector3f this[int index] => _normals[index];

        public bool ComputeNormals()
        {
            var sum = new Vector3d[_mesh.VertexList.Count];
            for (int f = 0; f < _mesh.FaceList.Count; f++)
            {
                var n = _mesh.FaceNormal(f);
                foreach (int c in _mesh.FaceList[f].Corners) sum[c] += n;
            }
            _normals.Clear();
            foreach (var s in sum)
            {
                var n = s;
                n.Unitize();
                _normals.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }

    public class MeshTopologyVertexList
    {
        readonly Topology _t;
        internal MeshTopologyVertexList(Topology t) { _t = t; }
        public int Count => _t.TopoToVertices.Count;
        public Point3f this[int index] => _t.Location(index);
        public int TopologyVertexIndex(int vertexIndex) => _t.VertexToTopo[vertexIndex];
        public int[] MeshVertexIndices(int topologyVertexIndex) => (int[])_t.TopoToVertices[topologyVertexIndex].Clone();
        public int[] ConnectedEdges(int topologyVertexIndex) => _t.VertexEdges[topologyVertexIndex].ToArray();

        public int[] ConnectedTopologyVertices(int topologyVertexIndex)
        {
            var list = new List<int>();
            foreach (int e in _t.VertexEdges[topologyVertexIndex])
                list.Add(_t.Edges[e].I == topologyVertexIndex ? _t.Edges[e].J : _t.Edges[e].I);
            return list.ToArray();
        }
    }

    public class MeshTopologyEdgeList
    {
        readonly Topology _t;
        internal MeshTopologyEdgeList(Topology t) { _t = t; }
        public int Count => _t.Edges.Count;
        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => _t.Edges[topologyEdgeIndex];
        public int[] GetConnectedFaces(int topologyEdgeIndex) => _t.EdgeFaces[topologyEdgeIndex].ToArray();
        public int[] GetEdgesForFace(int faceIndex) => (int[])_t.FaceEdges[faceIndex].Clone();

        public Line EdgeLine(int topologyEdgeIndex)
        {
            var e = _t.Edges[topologyEdgeIndex];
            return new Line(new Point3d(_t.Location(e.I)), new Point3d(_t.Location(e.J)));
        }

        /// <summary>True where the faces on the edge do not use the same mesh vertices at its ends.</summary>
        public bool IsEdgeUnwelded(int topologyEdgeIndex)
        {
            var e = _t.Edges[topologyEdgeIndex];
            (int, int)? first = null;
            foreach (int f in _t.EdgeFaces[topologyEdgeIndex])
            {
                int vi = -1, vj = -1;
                foreach (int c in _t.Mesh.FaceList[f].Corners)
                {
                    if (_t.VertexToTopo[c] == e.I) vi = c;
                    if (_t.VertexToTopo[c] == e.J) vj = c;
                }
                if (first == null) first = (vi, vj);
                else if (first.Value != (vi, vj)) return true;
            }
            return false;
        }
    }
}
