// Stand-in for RhinoCommon's SubD (Rhino.Geometry): the control cage only, made from a mesh of
// triangles and quads. Vertices, edges and faces keep their connectivity with uint Ids from 1;
// boundary edges are tagged Crease and the rest Smooth. The limit surface is not evaluated: a
// face's SurfaceCenterNormal is its control face's unit normal.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public enum SubDEdgeTag { Unset, Smooth, Crease, SmoothX }

    public class SubD : GeometryBase
    {
        readonly List<SubDVertex> _vertices = new();
        readonly List<SubDEdge> _edges = new();
        readonly List<SubDFace> _faces = new();

        public SubDVertexList Vertices => new SubDVertexList(_vertices.Count > 0 ? _vertices[0] : null);
        public IEnumerable<SubDEdge> Edges => _edges;
        public IEnumerable<SubDFace> Faces => _faces;

        /// <summary>A SubD whose control cage is the mesh: one vertex per topology vertex, one edge
        /// per topology edge, one face per mesh face with its corners in order.</summary>
        public static SubD CreateFromMesh(Mesh mesh)
        {
            var subd = new SubD();
            var tv = mesh.TopologyVertices;
            var te = mesh.TopologyEdges;
            for (int t = 0; t < tv.Count; t++)
            {
                var v = new SubDVertex { Id = (uint)t + 1, ControlNetPoint = new Point3d(tv[t]) };
                if (t > 0) subd._vertices[t - 1].Next = v;
                subd._vertices.Add(v);
            }
            for (int e = 0; e < te.Count; e++)
            {
                var ends = te.GetTopologyVertices(e);
                var edge = new SubDEdge { Id = (uint)e + 1, VertexFrom = subd._vertices[ends.I], VertexTo = subd._vertices[ends.J] };
                edge.Tag = te.GetConnectedFaces(e).Length == 1 ? SubDEdgeTag.Crease : SubDEdgeTag.Smooth;
                edge.VertexFrom.EdgeList.Add(edge);
                edge.VertexTo.EdgeList.Add(edge);
                subd._edges.Add(edge);
            }
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var face = new SubDFace { Id = (uint)f + 1 };
                foreach (int c in mesh.Faces[f].Corners) face.VertexList.Add(subd._vertices[tv.TopologyVertexIndex(c)]);
                foreach (int e in te.GetEdgesForFace(f))
                {
                    face.EdgeList.Add(subd._edges[e]);
                    subd._edges[e].FaceList.Add(face);
                }
                face.SurfaceCenterNormal = mesh.FaceNormal(f);
                subd._faces.Add(face);
            }
            return subd;
        }
    }

    public class SubDVertexList
    {
        internal SubDVertexList(SubDVertex first) { First = first; }
        public SubDVertex First { get; }
    }

    public class SubDVertex
    {
        internal readonly List<SubDEdge> EdgeList = new();
        public uint Id { get; internal set; }
        public bool IsDeleted => false;
        public SubDVertex Next { get; internal set; }
        public Point3d ControlNetPoint { get; internal set; }
        public IEnumerable<SubDEdge> Edges => EdgeList;
    }

    public class SubDEdge
    {
        internal readonly List<SubDFace> FaceList = new();
        public uint Id { get; internal set; }
        public bool IsDeleted => false;
        public SubDEdgeTag Tag { get; set; }
        public SubDVertex VertexFrom { get; internal set; }
        public SubDVertex VertexTo { get; internal set; }
        public int FaceCount => FaceList.Count;
        public SubDFace FaceAt(int index) => FaceList[index];
        public Line ControlNetLine => new Line(VertexFrom.ControlNetPoint, VertexTo.ControlNetPoint);
    }

    public class SubDFace
    {
        internal readonly List<SubDVertex> VertexList = new();
        internal readonly List<SubDEdge> EdgeList = new();
        public uint Id { get; internal set; }
        public bool IsDeleted => false;
        public int EdgeCount => EdgeList.Count;
        public SubDEdge EdgeAt(int index) => EdgeList[index];
        public SubDVertex VertexAt(int index) => VertexList[index];
        public Vector3d SurfaceCenterNormal { get; internal set; }

        public Point3d ControlNetCenterPoint
        {
            get
            {
                double x = 0, y = 0, z = 0;
                foreach (var v in VertexList) { x += v.ControlNetPoint.X; y += v.ControlNetPoint.Y; z += v.ControlNetPoint.Z; }
                return new Point3d(x / VertexList.Count, y / VertexList.Count, z / VertexList.Count);
            }
        }
    }
}
