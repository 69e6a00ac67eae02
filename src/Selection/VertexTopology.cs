using System;
using System.Collections.Generic;

using Rhino.Geometry;

namespace Selectinator.Selection;

/// <summary>
/// Vertex loop distances: from each seed vertex, walks run out along its spokes and on through the
/// vertices of each spoke's edge loop, counting 1, 2, 3, ... Seeds hold 0 and vertices no walk
/// reached NaN; a vertex reached by several walks keeps the smallest count.
/// </summary>
public static class VertexTopology
{
    /// <summary>
    /// Distances per topology vertex. VertexLoop walks every spoke into plus (minus is null); Along
    /// walks spoke slots 0 / 2 and Across 1 / 3 of the seed's angularly ordered spokes, the first
    /// into plus and the second into minus, swapped when the minus step points further along a valid
    /// plane normal.
    /// </summary>
    public static (double[] plus, double[] minus) MeshVertexLoop(Mesh mesh, bool[] seedPerTopologyVertex, GrowthMode mode, Vector3d planeNormal)
    {
        var tv = mesh.TopologyVertices;
        var te = mesh.TopologyEdges;
        int nv = tv.Count;
        double[] plus = Filled(nv, seedPerTopologyVertex);
        double[] minus = mode == GrowthMode.VertexLoop ? null : Filled(nv, seedPerTopologyVertex);

        // The edge loop rule is the one the Edge Loop mode follows.
        var adj = new List<int>[te.Count];
        for (int e = 0; e < adj.Length; e++)
        {
            adj[e] = new List<int>();
        }
        SubObjectGrowthSelection.MeshEdgeLoopAdj(mesh, 0, adj);
        mesh.Normals.ComputeNormals();

        Point3d PosAt(int v) => new Point3d(tv[v]);
        int Other(int edge, int v)
        {
            var ends = te.GetTopologyVertices(edge);
            return ends.I == v ? ends.J : ends.I;
        }

        void Walk(int seed, int edge, double[] arr)
        {
            var seen = new HashSet<int> { seed };
            int cur = Other(edge, seed);
            // The walk stops where the loop stops, or on coming back to a vertex it already
            // visited, so a closed loop stops at its seed.
            for (int step = 1; seen.Add(cur); step++)
            {
                if (double.IsNaN(arr[cur]) || step < arr[cur])
                {
                    arr[cur] = step;
                }

                // The continuation is the loop neighbour of the edge that meets it at cur.
                int next = -1;
                foreach (int n in adj[edge])
                {
                    var ends = te.GetTopologyVertices(n);
                    if (ends.I == cur || ends.J == cur)
                    {
                        next = n;
                        break;
                    }
                }
                if (next < 0)
                {
                    break;
                }
                edge = next;
                cur = Other(edge, cur);
            }
        }

        for (int s = 0; s < nv; s++)
        {
            if (!seedPerTopologyVertex[s])
            {
                continue;
            }

            int[] spokes = tv.ConnectedEdges(s);
            if (minus == null)
            {
                foreach (int e in spokes)
                {
                    Walk(s, e, plus);
                }
                continue;
            }

            // Spokes in angular order around the vertex normal, in the tangent frame the vertex
            // lattice uses, so slots s and s + 2 are opposite on a valence-4 vertex.
            var nrm = Vector3d.Zero;
            foreach (int m in tv.MeshVertexIndices(s))
            {
                nrm += (Vector3d)mesh.Normals[m];
            }
            if (nrm.Length > 1e-9) nrm.Unitize(); else nrm = Vector3d.ZAxis;
            var ax = Vector3d.CrossProduct(nrm, Vector3d.XAxis);
            if (ax.Length < 1e-6) ax = Vector3d.CrossProduct(nrm, Vector3d.YAxis);
            ax.Unitize();
            var ay = Vector3d.CrossProduct(nrm, ax);
            var angles = new double[spokes.Length];
            for (int k = 0; k < spokes.Length; k++)
            {
                var d = PosAt(Other(spokes[k], s)) - PosAt(s);
                angles[k] = Math.Atan2(d * ay, d * ax);
            }
            Array.Sort(angles, spokes);

            int slotPlus = mode == GrowthMode.VertexLoopAlong ? 0 : 1;
            int slotMinus = slotPlus + 2;
            // A slot the seed lacks scores negative infinity, so it never wins the swap.
            double StepDot(int slot) => slot < spokes.Length ? (PosAt(Other(spokes[slot], s)) - PosAt(s)) * planeNormal : double.NegativeInfinity;
            if (planeNormal.IsValid && StepDot(slotMinus) > StepDot(slotPlus))
            {
                (slotPlus, slotMinus) = (slotMinus, slotPlus);
            }
            if (slotPlus < spokes.Length)
            {
                Walk(s, spokes[slotPlus], plus);
            }
            if (slotMinus < spokes.Length)
            {
                Walk(s, spokes[slotMinus], minus);
            }
        }
        return (plus, minus);
    }

    /// <summary>
    /// The same rule on the control cage of the given SubD vertices (their triangle and quad faces),
    /// indexed by position in <paramref name="liveVertices"/>.
    /// </summary>
    public static (double[] plus, double[] minus) SubDVertexLoop(SubDVertex[] liveVertices, bool[] seedPerPosition, GrowthMode mode, Vector3d drag)
    {
        var cage = new Mesh();
        var vIdx = new Dictionary<uint, int>();
        foreach (SubDVertex v in liveVertices)
        {
            vIdx[v.Id] = cage.Vertices.Count;
            Point3d p = v.ControlNetPoint;
            _ = cage.Vertices.Add(p.X, p.Y, p.Z);
        }

        var faces = new HashSet<uint>();
        foreach (SubDVertex v in liveVertices)
        {
            foreach (SubDEdge e in v.Edges)
            {
                for (int fi = 0; fi < e.FaceCount; fi++)
                {
                    SubDFace f = e.FaceAt(fi);
                    if (f == null || (f.EdgeCount != 3 && f.EdgeCount != 4) || !faces.Add(f.Id))
                    {
                        continue;
                    }
                    var c = new int[f.EdgeCount];
                    bool all = true;
                    for (int k = 0; k < c.Length; k++)
                    {
                        all &= vIdx.TryGetValue(f.VertexAt(k).Id, out c[k]);
                    }
                    if (all)
                    {
                        _ = c.Length == 4 ? cage.Faces.AddFace(c[0], c[1], c[2], c[3]) : cage.Faces.AddFace(c[0], c[1], c[2]);
                    }
                }
            }
        }

        var tv = cage.TopologyVertices;
        var seeds = new bool[tv.Count];
        for (int i = 0; i < liveVertices.Length; i++)
        {
            seeds[tv.TopologyVertexIndex(i)] |= seedPerPosition[i];
        }
        (double[] tp, double[] tm) = MeshVertexLoop(cage, seeds, mode, drag);

        var plus = new double[liveVertices.Length];
        double[] minus = tm == null ? null : new double[liveVertices.Length];
        for (int i = 0; i < liveVertices.Length; i++)
        {
            int t = tv.TopologyVertexIndex(i);
            plus[i] = tp[t];
            if (minus != null)
            {
                minus[i] = tm[t];
            }
        }
        return (plus, minus);
    }

    private static double[] Filled(int n, bool[] seed)
    {
        var a = new double[n];
        for (int i = 0; i < n; i++)
        {
            a[i] = seed[i] ? 0 : double.NaN;
        }
        return a;
    }
}
