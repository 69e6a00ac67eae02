using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Selectinator.Selection
{
    /// <summary>
    /// Common core for Selectinator: a growth cost field from the seed, plus the pattern
    /// filter, reseed and selection mechanics shared by every candidate kind. Derived classes
    /// supply the topology (which candidate is a seed, and how to select/deselect a candidate).
    /// </summary>
    public abstract class GrowthSelection
    {
        protected bool[] IsSeed;
        protected double[] Cost;      // distance from the seed
        protected double[] DirPlus;   // directional distances (null when not directional):
        protected double[] DirMinus;  //   positive side / negative side
        int[] _band;          // filter-band index per candidate
        double[] _randVal;    // deterministic random values from the pattern seed
        // Lattice position per candidate, set by constructions that know each candidate's (i,j).
        protected int[] LatI, LatJ;
        protected HashSet<long> MotifCells;
        protected int GrowAxis = 0; // 0 = along i (row), 1 = along j (column)
        protected bool DoubledLattice = false; // subD quad-centre lattice is the vertex lattice ×2
        // Per candidate: the two lattice vertices it straddles; set by the constructions that
        // know them.
        protected int[] EdgeVAI, EdgeVAJ, EdgeVBI, EdgeVBJ;
        protected Vector3d[] CandNormal;   // mesh candidates: vertex normals
        protected Point3d[] Pos;

        // Dot-product threshold of the face-normal crossing test when face normals are supplied.
        protected const double SubdFlatDot = 0.1;

        protected int MotifH = 1;
        protected int MotifW = 1;

        // ---- construction helpers ----
        // Mesh crease keys for the flood fill: the physically unwelded topology edges, as
        // ordered vertex pairs; null when the mesh has none.
        protected static HashSet<(int, int)> MeshCreaseKeys(Mesh mesh)
        {
            var crease = new HashSet<(int, int)>();
            var te = mesh.TopologyEdges;
            for (int e = 0; e < te.Count; e++) if (te.IsEdgeUnwelded(e))
            {
                var ip = te.GetTopologyVertices(e);
                crease.Add(ip.I < ip.J ? (ip.I, ip.J) : (ip.J, ip.I));
            }
            // This returns null rather than an empty set, so callers skip the patch flood when the
            // mesh has no creases.
            if (crease.Count > 0) return crease;
            return null;
        }

        protected static HashSet<(int, int)> SubdCreaseKeys(SubD subd, Mesh cage,
            Dictionary<uint, int> vIndex)
        {
            // Every edge that is not tagged smooth is a crease, keyed by the control mesh's
            // topology vertices of its two ends.
            var crease = new HashSet<(int, int)>();
            var tv = cage.TopologyVertices;
            foreach (var e in subd.Edges)
            {
                // Only non-smooth tags count as creases. Edges whose ends are missing from vIndex
                // are skipped.
                if (e is null || e.Tag == SubDEdgeTag.Smooth || e.Tag == SubDEdgeTag.SmoothX) continue;
                var vf = e.VertexFrom; var vt = e.VertexTo;
                if (vf is not null && vt is not null
                    && vIndex.TryGetValue(vf.Id, out int cs) && vIndex.TryGetValue(vt.Id, out int ct))
                {
                    int a0 = tv.TopologyVertexIndex(cs), a1 = tv.TopologyVertexIndex(ct);
                    crease.Add(a0 < a1 ? (a0, a1) : (a1, a0));
                }
            }

            return crease;
        }

        // Mesh-family lattice package: assign a signed (i, j) lattice position to every
        // topology vertex of valence 4 reachable from a seed, walking breadth-first across the
        // angularly ordered spokes and carrying a quarter-turn rotation per vertex. The result is
        // copied to the candidates of each vertex; candNormal != null also collects
        // per-candidate vertex normals.
        protected static void AssignVertexLattice(Mesh mesh, int[] mvToCand, bool[] isSeed,
            int[] latI, int[] latJ, Vector3d[] candNormal = null,
            HashSet<(int, int)> creaseKeys = null, Vector3d[] faceNormals = null)
        {
            var tv = mesh.TopologyVertices;
            var te = mesh.TopologyEdges;
            // This recomputes the normals on the mesh passed in, so the caller's mesh is modified.
            mesh.Normals.ComputeNormals();
            mesh.FaceNormals.ComputeFaceNormals();
            int nv = tv.Count;
            // An edge may be crossed when it lies in the patch and its two faces are flat
            // enough (normal dot product above flatDot).
            double flatDot = faceNormals != null ? SubdFlatDot : 0.86;
            // topology edge index by vertex pair
            var edgeByPair = new Dictionary<long, int>();
            for (int k = 0; k < te.Count; k++)
            {
                var ip = te.GetTopologyVertices(k);
                long lo0 = Math.Min(ip.I, ip.J), hi0 = Math.Max(ip.I, ip.J);
                // The pair key is lo * 1,000,000 + hi, so it stays unique only while topology
                // vertex indices are below 1,000,000. For example, the pair (3, 7) gives 3000007.
                // CanCross builds the same key.
                edgeByPair[lo0 * 1000000L + hi0] = k;
            }
            // With crease keys, the walk stays inside the patch flooded from the seed faces
            // across non-crease edges.
            bool[] inPatch = null;
            bool CanCross(int a, int bv)
            {
                long lo0 = Math.Min(a, bv), hi0 = Math.Max(a, bv);
                // A vertex pair with no topology edge is treated as crossable.
                if (!edgeByPair.TryGetValue(lo0 * 1000000L + hi0, out int k)) return true;
                var f0 = te.GetConnectedFaces(k);
                if (inPatch != null)
                {
                    bool anyPatch = false;
                    foreach (int ff in f0) if (ff < inPatch.Length && inPatch[ff]) { anyPatch = true; break; }
                    if (!anyPatch) return false; // outside the patch: a hard bound
                }
                // Boundary and non-manifold edges skip the flatness test and are always crossable,
                // apart from the patch bound.
                if (f0.Length != 2) return true;
                Vector3d n1, n2;
                if (faceNormals != null) { n1 = faceNormals[f0[0]]; n2 = faceNormals[f0[1]]; }
                else { var v1f = mesh.FaceNormals[f0[0]]; var v2f = mesh.FaceNormals[f0[1]];
                    n1 = new Vector3d(v1f.X, v1f.Y, v1f.Z); n2 = new Vector3d(v2f.X, v2f.Y, v2f.Z); }
                // The mesh default of 0.86 allows roughly 30° between faces. With supplied face
                // normals, the 0.1 threshold allows nearly right angles.
                return n1.X * n2.X + n1.Y * n2.Y + n1.Z * n2.Z > flatDot;
            }

            int CandOf(int mvRaw)
            { foreach (int m in tv.MeshVertexIndices(mvRaw)) { int c = m < mvToCand.Length ? mvToCand[m] : -1; if (c >= 0) return c; } return -1; }
            Vector3d NormalAt(int mv)
            { var nr = Vector3d.Zero; foreach (int m in tv.MeshVertexIndices(mv)) nr += (Vector3d)mesh.Normals[m];
                if (nr.Length > 1e-9) nr.Unitize(); else nr = Vector3d.ZAxis; return nr; }
            // the four neighbours of a valence-4 vertex, ordered by angle around its normal
            Point3d PosAt(int mv) { var rp = tv[mv]; return new Point3d(rp.X, rp.Y, rp.Z); }
            int[] Ordered(int mv)
            {
                var nbrs = tv.ConnectedTopologyVertices(mv);
                if (nbrs.Length != 4) return null;
                var nrm = NormalAt(mv); var cc = PosAt(mv);
                var ax = Vector3d.CrossProduct(nrm, Vector3d.XAxis);
                // This falls back to the Y axis when the normal is almost parallel to X, where the
                // cross product would be close to zero.
                if (ax.Length < 1e-6) ax = Vector3d.CrossProduct(nrm, Vector3d.YAxis);
                ax.Unitize(); var ay = Vector3d.CrossProduct(nrm, ax);
                var ang = new (double Ang, int V)[4];
                // Angles are measured in the tangent frame (ax, ay). Sorting them ascending orders
                // the spokes counter-clockwise around the normal, so slots s and s + 2 are
                // opposite.
                for (int s = 0; s < 4; s++) { var d = PosAt(nbrs[s]) - cc; ang[s] = (Math.Atan2(d * ay, d * ax), nbrs[s]); }
                Array.Sort(ang, (q, r) => q.Ang.CompareTo(r.Ang));
                return new[] { ang[0].V, ang[1].V, ang[2].V, ang[3].V };
            }

            if (creaseKeys != null)
            {
                int nf = mesh.Faces.Count;
                inPatch = new bool[nf];
                var patchQ = new Queue<int>();
                for (int f = 0; f < nf; f++)
                {
                    var fc = mesh.Faces[f]; int cnt = fc.IsQuad ? 4 : 3;
                    // For a triangle D repeats C, and cnt limits the loop to three corners.
                    int[] tvq = { fc.A, fc.B, fc.C, fc.D };
                    for (int q = 0; q < cnt; q++)
                    {
                        int c = CandOf(tv.TopologyVertexIndex(tvq[q]));
                        if (c >= 0 && isSeed[c]) { inPatch[f] = true; patchQ.Enqueue(f); break; }
                    }
                }
                while (patchQ.Count > 0)
                {
                    int f = patchQ.Dequeue();
                    foreach (int e in mesh.TopologyEdges.GetEdgesForFace(f))
                    {
                        var ip0 = mesh.TopologyEdges.GetTopologyVertices(e);
                        // Crease edges are never crossed, so the patch stays on the seeds' side of
                        // every crease.
                        if (creaseKeys.Contains(ip0.I < ip0.J ? (ip0.I, ip0.J) : (ip0.J, ip0.I))) continue;
                        var fs0 = mesh.TopologyEdges.GetConnectedFaces(e);
                        if (fs0.Length != 2) continue;
                        int nb = fs0[0] == f ? fs0[1] : fs0[0];
                        if (nb < 0 || nb >= nf || inPatch[nb]) continue;
                        inPatch[nb] = true; patchQ.Enqueue(nb);
                    }
                }
            }
            int start = -1;
            for (int mv = 0; mv < nv; mv++)
            { int cc = CandOf(mv); if (cc >= 0 && isSeed[cc] && Ordered(mv) != null) { start = mv; break; } }
            if (start < 0) return;
            var visited = new bool[nv];
            var vI = new int[nv];
            var vJ = new int[nv];
            var rot = new int[nv];
            var queue = new Queue<int>();
            visited[start] = true; queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int mv = queue.Dequeue();
                var ord = Ordered(mv); if (ord == null) continue;
                for (int s = 0; s < 4; s++)
                {
                    int nb = ord[s];
                    // The first visit fixes a vertex's (i, j) and rotation. A later path that
                    // reaches it with a different position is ignored, not reconciled.
                    if (nb < 0 || visited[nb]) continue;
                    var nbOrd = Ordered(nb); if (nbOrd == null) continue;
                    if (!CanCross(mv, nb)) continue;
                    // which of nb's spokes returns to mv
                    int backSlot = -1;
                    for (int q = 0; q < 4; q++) if (nbOrd[q] == mv) { backSlot = q; break; }
                    if (backSlot < 0) continue;
                    // Because + binds tighter than &, this reads (s + rot[mv]) & 3. It turns the
                    // local spoke slot into a lattice direction using mv's quarter-turn rotation.
                    // For example, s = 3 with rot = 2 gives 1.
                    int ea = s + rot[mv] & 3;
                    // This picks nb's rotation so that its back spoke maps to the direction
                    // opposite ea, which is (ea + 2) mod 4. For example, ea = 0 and backSlot = 1
                    // give eb = 1, and 1 + 1 = 2 is the opposite of 0. The extra + 4 keeps the
                    // result non-negative.
                    int eb = (((ea + 2 - backSlot) % 4) + 4) % 4;
                    int ni = vI[mv], nj = vJ[mv];
                    // Directions 0, 1, 2 and 3 step +i, +j, -i and -j. Opposite directions are
                    // always 2 apart, which the back-slot formula relies on.
                    switch (ea) { case 0: ni++; break; case 1: nj++; break; case 2: ni--; break; case 3: nj--; break; }
                    vI[nb] = ni; vJ[nb] = nj; rot[nb] = eb; visited[nb] = true;
                    queue.Enqueue(nb);
                }
            }
            for (int mv = 0; mv < nv; mv++)
            {
                if (!visited[mv]) continue;
                var normal = candNormal != null ? NormalAt(mv) : Vector3d.Zero;
                foreach (int idx in tv.MeshVertexIndices(mv))
                {
                    int c = idx < mvToCand.Length ? mvToCand[idx] : -1;
                    if (c >= 0) { latI[c] = vI[mv]; latJ[c] = vJ[mv]; if (candNormal != null) candNormal[c] = normal; }
                }
            }
        }

        protected void FinalizeLattice()
        {
            if (LatI == null) return;
            // Normalize against the SEED extent: the seeds' bounding box defines the motif and
            // the origin of the lattice.
            int n = LatI.Length;
            int minI = int.MaxValue, minJ = int.MaxValue, maxI = int.MinValue, maxJ = int.MinValue;
            bool any = false;
            for (int k = 0; k < n; k++)
                if (IsSeed[k] && LatI[k] != int.MinValue)
                {
                    any = true;
                    if (LatI[k] < minI) minI = LatI[k]; if (LatJ[k] < minJ) minJ = LatJ[k];
                    if (LatI[k] > maxI) maxI = LatI[k]; if (LatJ[k] > maxJ) maxJ = LatJ[k];
                }
            // If no seed has a lattice position, the lattice is dropped, and the Tile pattern then
            // deselects every candidate.
            if (!any) { LatI = null; LatJ = null; return; }
            MotifH = maxI - minI + 1; MotifW = maxJ - minJ + 1;
            MotifCells = new HashSet<long>();
            for (int k = 0; k < n; k++)
                if (IsSeed[k] && LatI[k] != int.MinValue) MotifCells.Add(Cell(LatI[k] - minI, LatJ[k] - minJ));
            // This shifts every reached candidate so that the seed box starts at (0, 0), which
            // places the motif at the tile origin. Unreached candidates stay int.MinValue.
            for (int k = 0; k < n; k++) if (LatI[k] != int.MinValue) { LatI[k] -= minI; LatJ[k] -= minJ; }
        }

        /// Picks GrowAxis as the lattice axis along which cost varies most (|regression slope|
        /// of cost against each index). Ties go to i.
        protected void ComputeGrowAxisFromCost()
        {
            if (LatI == null || Cost == null) return;
            int n = LatI.Length;
            double sumI = 0, sumJ = 0, sumC = 0, sumII = 0, sumJJ = 0, sumIC = 0, sumJC = 0;
            int count = 0;
            for (int k = 0; k < n; k++)
            {
                if (LatI[k] == int.MinValue) continue;
                // Unreached candidates (infinite cost) are left out, so they do not skew the
                // slope.
                if (double.IsInfinity(Cost[k])) continue;
                double ii = LatI[k], jj = LatJ[k], c = Cost[k];
                sumI += ii; sumJ += jj; sumC += c;
                sumII += ii * ii; sumJJ += jj * jj;
                sumIC += ii * c; sumJC += jj * c;
                count++;
            }
            if (count > 1)
            {
                double cov_iC = sumIC / count - (sumI / count) * (sumC / count);
                double var_i = sumII / count - (sumI / count) * (sumI / count);
                double cov_jC = sumJC / count - (sumJ / count) * (sumC / count);
                double var_j = sumJJ / count - (sumJ / count) * (sumJ / count);
                double iScore = var_i > 1e-9 ? Math.Abs(cov_iC) / var_i : 0.0;
                double jScore = var_j > 1e-9 ? Math.Abs(cov_jC) / var_j : 0.0;
                // Each score is |cov / var|, the slope of cost against that index. For example,
                // cost = 2i gives an i score of 2 and a j score near 0.
                GrowAxis = (iScore >= jScore) ? 0 : 1;
            }
        }

        // ---- shared state ----
        public bool Directional { get { return DirPlus != null; } }
        public double RightMax { get; private set; } = 1.0;
        public double LeftMax { get; private set; } = 1.0;
        public int MaxBand { get; private set; }
        public double MaxCost { get; private set; } = 1.0;
        public int SeedCount { get; private set; }
        public int CandidateCount { get { return Cost?.Length ?? 0; } }
        public GrowthMode Mode { get; protected set; }
        public bool IsStepMode { get { return Mode != GrowthMode.Spherical && Mode != GrowthMode.Box; } }
        public abstract string Describe();
        public bool IsValid { get { return CandidateCount > 0 && SeedCount > 0; } }

        /// <summary>
        /// A cell is packed as di * 100000 + dj, so Cell(2, 3) = 200003. Two distinct cells get
        /// distinct keys only while |dj| stays below 50000.
        /// </summary>
        protected static long Cell(int di, int dj) { return di * 100000L + dj; }

        // Adjacent-cell pairs the curve steps across, with the curve scaled to a w×h box at
        // (i0, j0) and each segment walked along x, then along y.
        private static HashSet<(long, long)> CurveEdgePairs(int i0, int j0, int w, int h, int order, PatternType type)
        {
            var pairs = new HashSet<(long, long)>();
            var pts = type == PatternType.Hilbert ? HilbertPoints(order) : LSystemPoints(order, type);
            if (pts.Count == 0) return pairs;
            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            foreach (var p in pts) { if (p.x < minX) minX = p.x; if (p.x > maxX) maxX = p.x; if (p.y < minY) minY = p.y; if (p.y > maxY) maxY = p.y; }
            int bw = Math.Max(1, maxX - minX), bh = Math.Max(1, maxY - minY);
            int pIx = 0, pIy = 0; bool first = true;
            void AddPair(int x0, int y0, int x1, int y1)
            {
                long a = Cell(x0, y0), b = Cell(x1, y1);
                pairs.Add(a < b ? (a, b) : (b, a));
            }
            foreach (var p in pts)
            {
                // This maps the curve's bounding box onto w cells starting at i0. When w = 1 every
                // point lands on i0. The bw floor of 1 avoids dividing by zero for a curve with no
                // x extent.
                int gx = i0 + (int)Math.Round((double)(p.x - minX) / bw * (w - 1));
                int gy = j0 + (int)Math.Round((double)(p.y - minY) / bh * (h - 1));
                if (!first)
                {
                    int x = pIx, y = pIy;
                    int sx = x < gx ? 1 : -1;
                    // Each segment moves along x first and then along y, so diagonal jumps after
                    // rounding still give adjacent cell pairs.
                    while (x != gx) { AddPair(x, y, x + sx, y); x += sx; }
                    int sy = y < gy ? 1 : -1;
                    while (y != gy) { AddPair(x, y, x, y + sy); y += sy; }
                }
                pIx = gx; pIy = gy; first = false;
            }
            return pairs;
        }

        private static HashSet<long> CurveCells(int i0, int j0, int w, int h, int order, PatternType type, bool manhattan)
        {
            var pts = type == PatternType.Hilbert ? HilbertPoints(order) : LSystemPoints(order, type);
            var cells = new HashSet<long>();
            if (pts.Count == 0) return cells;
            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            foreach (var p in pts)
            {
                if (p.x < minX) minX = p.x; if (p.x > maxX) maxX = p.x;
                if (p.y < minY) minY = p.y; if (p.y > maxY) maxY = p.y;
            }
            int bw = Math.Max(1, maxX - minX), bh = Math.Max(1, maxY - minY);
            int pIx = 0, pIy = 0; bool first = true;
            foreach (var p in pts)
            {
                int gx = i0 + (int)Math.Round((double)(p.x - minX) / bw * (w - 1));
                int gy = j0 + (int)Math.Round((double)(p.y - minY) / bh * (h - 1));
                if (!first)
                {
                    if (manhattan) ManhattanLine(pIx, pIy, gx, gy, cells);
                    else RasterLine(pIx, pIy, gx, gy, cells);
                }
                cells.Add(Cell(gx, gy));
                pIx = gx; pIy = gy; first = false;
            }
            return cells;
        }

        // All visited points of the standard Hilbert curve of side 2^order.
        private static List<(int x, int y)> HilbertPoints(int order)
        {
            // The order is clamped to 1..7, so the curve has at most 128 × 128 = 16384 points.
            order = Math.Max(1, Math.Min(7, order));
            int n = 1 << order;
            var list = new List<(int, int)>(n * n);
            for (int d = 0; d < n * n; d++) { HilbertD2XY(n, d, out int x, out int y); list.Add((x, y)); }
            return list;
        }

        // Visited points of the turtle run of an L-system (Peano / Moore / Dragon).
        private static List<(int x, int y)> LSystemPoints(int order, PatternType type)
        {
            string s = type == PatternType.Moore ? "LFL+F+LFL" : type == PatternType.Dragon ? "FX" : "L";
            // Iteration counts are capped per curve (Peano 4, Dragon 13, Moore 6) because the
            // string grows geometrically with each pass.
            int iters = type == PatternType.Peano ? Math.Min(4, Math.Max(1, order)) : type == PatternType.Dragon ? Math.Min(13, Math.Max(1, order)) : Math.Min(6, Math.Max(1, order));
            for (int k = 0; k < iters; k++)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in s) sb.Append(LRule(type, c));
                s = sb.ToString();
                // This stops expanding once the string passes 3,000,000 characters, even before
                // iters is reached.
                if (s.Length > 3_000_000) break; // safety for high orders
            }
            int[] dxs = { 1, 0, -1, 0 }, dys = { 0, 1, 0, -1 };
            int x = 0, y = 0, d = 0;
            var pts = new List<(int, int)> { (0, 0) };
            foreach (char ch in s)
            {
                // Only F moves the turtle and records a point; L, R, X and Y only steer the
                // substitution.
                if (ch == 'F') { x += dxs[d]; y += dys[d]; pts.Add((x, y)); }
                else if (ch == '+') d = (d + 1) & 3;
                else if (ch == '-') d = (d + 3) & 3;
            }
            return pts;
        }

        // One substitution step pass for a single symbol.
        private static string LRule(PatternType type, char c)
        {
            if (type == PatternType.Moore)
            {
                if (c == 'L') return "-RF+LFL+FR-";
                if (c == 'R') return "+LF-RFR-FL+";
            }
            else if (type == PatternType.Dragon)
            {
                if (c == 'X') return "X+YF+";
                if (c == 'Y') return "-FX-Y";
            }
            else // peano
            {
                if (c == 'L') return "LFRFL-F-RFLFR+F+LFRFL";
                if (c == 'R') return "RFLFR+F+LFRFL-F-RFLFR";
            }
            return c.ToString();
        }

        // Index d along a Hilbert curve of side n to its (x, y) cell.
        private static void HilbertD2XY(int n, int d, out int x, out int y)
        {
            int t = d;
            x = 0; y = 0;
            for (int s = 1; s < n; s *= 2)
            {
                // rx and ry are the quadrant bits of the current level. The swap and reflection
                // rotate the sub-square into that quadrant's orientation.
                int rx = 1 & (t / 2);
                int ry = 1 & (t ^ rx);
                if (ry == 0)
                {
                    if (rx == 1) { x = s - 1 - x; y = s - 1 - y; }
                    int tmp = x; x = y; y = tmp;
                }
                x += s * rx; y += s * ry;
                t /= 4;
            }
        }

        // Integer grid coordinates per candidate: the lattice when known; otherwise the
        // positions projected onto a best-fit plane and scaled to 0..255 on each axis.
        // Unreached candidates (and all of them when there is nothing to fit) stay int.MinValue.
        private void FractalGridCoords(out int[] gi, out int[] gj)
        {
            if (LatI != null)
            { gi = LatI; gj = LatJ; return; }
            int n = Cost.Length;
            gi = new int[n]; gj = new int[n];
            for (int k = 0; k < n; k++) { gi[k] = int.MinValue; gj[k] = int.MinValue; }
            if (Pos == null) return;
            var pts = new List<Point3d>();
            for (int k = 0; k < n; k++) if (!double.IsInfinity(Cost[k])) pts.Add(Pos[k]);
            // A plane fit needs at least 3 reached points. With fewer, every coordinate stays
            // int.MinValue.
            if (pts.Count < 3) return;
            if (Plane.FitPlaneToPoints(pts, out var plane) != PlaneFitResult.Success) plane = Plane.WorldXY;
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            for (int k = 0; k < n; k++)
            {
                if (double.IsInfinity(Cost[k])) continue;
                plane.ClosestParameter(Pos[k], out double u, out double v);
                if (u < minU) minU = u; if (u > maxU) maxU = u;
                if (v < minV) minV = v; if (v > maxV) maxV = v;
            }
            // This floor keeps the division finite when all points project to one u or v value.
            double rw = Math.Max(1e-9, maxU - minU), rh = Math.Max(1e-9, maxV - minV);
            for (int k = 0; k < n; k++)
            {
                if (double.IsInfinity(Cost[k])) continue;
                plane.ClosestParameter(Pos[k], out double u, out double v);
                // Both axes are stretched independently to 0..255, so the grid does not preserve
                // the aspect ratio.
                gi[k] = (int)Math.Round((u - minU) / rw * 255.0);
                gj[k] = (int)Math.Round((v - minV) / rh * 255.0);
            }
        }

        private static void RasterLine(int x0, int y0, int x1, int y1, HashSet<long> cells)
        {
            int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;
            while (true)
            {
                // Bresenham stepping can move diagonally, so consecutive cells may share only a
                // corner.
                cells.Add(Cell(x0, y0));
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; x0 += sx; }
                if (e2 < dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>Manhattan (orthogonal-only) rasterisation: adds the x-leg cells along y0,
        /// then the y-leg cells along x1, giving an axis-aligned staircase between the
        /// endpoints.</summary>
        private static void ManhattanLine(int x0, int y0, int x1, int y1, HashSet<long> cells)
        {
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            while (x0 != x1) { cells.Add(Cell(x0, y0)); x0 += sx; }
            while (y0 != y1) { cells.Add(Cell(x0, y0)); y0 += sy; }
            cells.Add(Cell(x1, y1));
        }

        protected abstract void SetSelected(int index, bool selected);

        /// <summary>Finalize a filled field: zero the seeds' cost, count them, record the
        /// maxima, compute the bands and reseed the pattern.</summary>
        protected void FinalizeCosts()
        {
            SeedCount = 0;
            double max = 0.0;
            for (int i = 0; i < Cost.Length; i++)
            {
                // Seeds are forced to zero before the maximum is taken, so a seed's stored cost
                // can never set MaxCost.
                if (IsSeed[i]) { Cost[i] = 0.0; SeedCount++; }
                double d = Cost[i];
                if (!double.IsInfinity(d) && d > max) max = d;
            }
            // A near-zero maximum (all seeds, or a flat field) is replaced by 1.0, so MaxCost is
            // never zero when it is used as a scale.
            MaxCost = max > 2.3283064365386963e-10 ? max : 1.0;
            if (DirPlus != null) { RightMax = MaxFinite(DirPlus); LeftMax = MaxFinite(DirMinus); }
            ComputeBands();
            Reseed(0);
        }

        private static double MaxFinite(double[] a)
        {
            double m = 0.0;
            if (a != null) foreach (double v in a) if (!double.IsNaN(v) && !double.IsInfinity(v) && v > m) m = v;
            return m > 2.3283064365386963e-10 ? m : 1.0;
        }

        /// <summary>Distance band per candidate for filtering. In step modes the band is the
        /// rounded cost; otherwise each distinct cost value is its own band, in ascending
        /// order.</summary>
        private void ComputeBands()
        {
            int n = Cost.Length;
            _band = new int[n];
            MaxBand = 0;
            if (IsStepMode)
            {
                for (int i = 0; i < n; i++)
                    _band[i] = double.IsInfinity(Cost[i]) ? -1 : (int)Math.Round(Cost[i]);
            }
            else
            {
                var sorted = new SortedSet<double>();
                for (int i = 0; i < n; i++) if (!double.IsInfinity(Cost[i])) sorted.Add(Cost[i]);
                var map = new Dictionary<double, int>();
                int b = 0;
                // A band is the rank of a distinct finite cost, so costs {0, 0.5, 3} become bands
                // 0, 1 and 2.
                foreach (double v in sorted) map[v] = b++;
                for (int i = 0; i < n; i++)
                    _band[i] = double.IsInfinity(Cost[i]) ? -1 : map[Cost[i]];
            }

            for (int i = 0; i < n; i++) if (_band[i] > MaxBand) MaxBand = _band[i];
        }

        // Stores the pattern seed and regenerates the random values from it.
        public void Reseed(int seed)
        {
            _patternSeed = seed;
            var rng = new Random(seed);
            // One value is drawn per candidate, so _randVal must be rebuilt whenever Cost changes
            // length.
            _randVal = new double[Cost.Length];
            for (int b = 0; b < _randVal.Length; b++) _randVal[b] = rng.NextDouble();
        }

        private int _patternSeed;
        /// <summary>Deterministic [0,1) hash of a band and the pattern seed, so rising
        /// keep-fraction thresholds select supersets within one seed.</summary>
        private double BandRand(int band)
        {
            unchecked
            {
                // This mixes band and seed into 24 bits and divides by 2^24, giving a value in [0,
                // 1). The value never depends on KeepFraction, so raising the threshold only adds
                // bands.
                int h = (band * 73856093) ^ ((_patternSeed + 1) * 19349663);
                h = (h ^ (int)((uint)h >> 13)) * (int)0x85EBCA6B;
                h = (h ^ (int)((uint)h >> 16)) & 0xFFFFFF;
                return (uint)h / 16777216.0;
            }
        }

        /// <summary>
        /// Apply the selection at slider position t01 (0..1). Without direction, everything
        /// within t01 of the maximum cost is selected; with direction, above 0.5 the selection
        /// grows along DirPlus and below 0.5 along DirMinus, by the distance from 0.5. The
        /// pattern filter is applied afterwards.
        /// </summary>
        public void Apply(double t01, bool fromCenter, PatternFilter filter, RhinoDoc doc)
        {
            if (Cost == null) return;
            bool directional = Directional && !fromCenter;
            double budget = t01 * MaxCost;
            bool towardEnd = t01 >= 0.5;
            // Each half of the slider covers its side's full range. For example, t01 = 0.75 gives
            // a budget of 0.5 * RightMax along DirPlus, and t01 = 0.25 gives 0.5 * LeftMax along
            // DirMinus.
            double budgetDir = towardEnd ? (t01 - 0.5) * 2.0 * RightMax : (0.5 - t01) * 2.0 * LeftMax;

            // Gradient: bands are kept in runs that shorten while the gaps between them grow;
            // KeepFraction sets the pace.
            bool[] keepBand = null;
            if (filter.Type == PatternType.Gradient && _band != null)
            {
                keepBand = new bool[MaxBand + 1];
                double keepFraction = Math.Min(1.0, Math.Max(0.0, filter.KeepFraction));
                // Runs start long and shrink by 0.3 + 1.2k, while gaps start at 1 and grow by 0.4
                // + 1.5k. For example, with k = 0.5 the kept bands are 0–4 and 6–9, then 12–14
                // after a gap of 3. The runs never fall below 1 band.
                double span = 1.0 + (1.0 - keepFraction) * 8.0;
                double step = 1.0;
                int b = 0;
                while (b <= MaxBand)
                {
                    int run = Math.Max(1, (int)Math.Round(span));
                    for (int r = 0; r < run && b <= MaxBand; r++) keepBand[b++] = true;
                    b += Math.Max(1, (int)Math.Round(step));
                    span = Math.Max(1.0, span - (0.3 + keepFraction * 1.2));
                    step += 0.4 + keepFraction * 1.5;
                }
            }

            // Curve / fractal pre-pass (once; candidates then query the drawn cells or edges),
            // spanning the whole lattice and centred on the seeds.
            bool isCurved = filter.Type == PatternType.Hilbert || filter.Type == PatternType.Peano
                || filter.Type == PatternType.Moore || filter.Type == PatternType.Dragon;
            bool isFractalBlock = filter.Type == PatternType.SierpinskiCarpet
                || filter.Type == PatternType.SierpinskiTriangle || filter.Type == PatternType.Vicsek
                || filter.Type == PatternType.CantorDust;
            HashSet<long> curveCells = null;
            HashSet<(long, long)> curveEdges = null;
            int fcenterI = 0, fcenterJ = 0, fW = 1, fMaxDI = 1, fMaxDJ = 1; // fractal: cell grid + max deviation per axis
            int[] gi = null, gj = null;
            bool latticeMesh = (isCurved || isFractalBlock) && EdgeVAI != null;
            if (isCurved || isFractalBlock)
            {
                int minI = int.MaxValue, minJ = int.MaxValue, maxI = int.MinValue, maxJ = int.MinValue;
                if (latticeMesh)
                {
                    long sI = 0, sJ = 0; int sn = 0;
                    for (int k = 0; k < EdgeVAI.Length; k++)
                        for (int e = 0; e < 2; e++)
                        {
                            int i = e == 0 ? EdgeVAI[k] : EdgeVBI[k], j = e == 0 ? EdgeVAJ[k] : EdgeVBJ[k];
                            if (i == int.MinValue) continue;
                            if (i < minI) minI = i; if (i > maxI) maxI = i;
                            if (j < minJ) minJ = j; if (j > maxJ) maxJ = j;
                            if (IsSeed[k]) { sI += i; sJ += j; sn++; }
                        }
                    if (maxI >= minI)
                    {
                        // Each seed edge adds both of its ends, so the centre is the rounded mean
                        // of the seed endpoints. Without seeds, the box midpoint is used.
                        fcenterI = sn > 0 ? (int)Math.Round((double)sI / sn) : (minI + maxI) / 2;
                        fcenterJ = sn > 0 ? (int)Math.Round((double)sJ / sn) : (minJ + maxJ) / 2;
                        if (isCurved) curveEdges = CurveEdgePairs(minI, minJ, maxI - minI + 1, maxJ - minJ + 1, Math.Max(1, filter.Nth), filter.Type);
                        else
                        {
                            int p = Math.Max(1, filter.Nth);
                            // Side length is 2^p for the triangle (p ≤ 12) and 3^p for the ternary
                            // fractals (p ≤ 8). For example, p = 2 gives 4 or 9.
                            fW = filter.Type == PatternType.SierpinskiTriangle ? 1 << Math.Min(12, p) : (int)Math.Round(Math.Pow(3.0, Math.Min(8, p)));
                            for (int k = 0; k < EdgeVAI.Length; k++)
                            {
                                if (EdgeVAI[k] != int.MinValue) { fMaxDI = Math.Max(fMaxDI, Math.Abs(EdgeVAI[k] - fcenterI)); fMaxDJ = Math.Max(fMaxDJ, Math.Abs(EdgeVAJ[k] - fcenterJ)); }
                                if (EdgeVBI[k] != int.MinValue) { fMaxDI = Math.Max(fMaxDI, Math.Abs(EdgeVBI[k] - fcenterI)); fMaxDJ = Math.Max(fMaxDJ, Math.Abs(EdgeVBJ[k] - fcenterJ)); }
                            }
                        }
                    }
                }
                else
                {
                    FractalGridCoords(out gi, out gj);
                    for (int k = 0; k < gi.Length; k++) if (gi[k] != int.MinValue) { if (gi[k] < minI) minI = gi[k]; if (gi[k] > maxI) maxI = gi[k]; if (gj[k] < minJ) minJ = gj[k]; if (gj[k] > maxJ) maxJ = gj[k]; }
                    if (maxI >= minI)
                    {
                        long sI = 0, sJ = 0; int sn = 0;
                        for (int k = 0; k < gi.Length; k++) if (IsSeed[k] && gi[k] != int.MinValue) { sI += gi[k]; sJ += gj[k]; sn++; }
                        fcenterI = sn > 0 ? (int)Math.Round((double)sI / sn) : (minI + maxI) / 2;
                        fcenterJ = sn > 0 ? (int)Math.Round((double)sJ / sn) : (minJ + maxJ) / 2;
                        if (isCurved) curveCells = CurveCells(minI, minJ, maxI - minI + 1, maxJ - minJ + 1, Math.Max(1, filter.Nth), filter.Type, false);
                        else
                        {
                            int p = Math.Max(1, filter.Nth);
                            fW = filter.Type == PatternType.SierpinskiTriangle ? 1 << Math.Min(12, p) : (int)Math.Round(Math.Pow(3.0, Math.Min(8, p)));
                            for (int k = 0; k < gi.Length; k++) if (gi[k] != int.MinValue) { fMaxDI = Math.Max(fMaxDI, Math.Abs(gi[k] - fcenterI)); fMaxDJ = Math.Max(fMaxDJ, Math.Abs(gj[k] - fcenterJ)); }
                        }
                    }
                }
            }

            for (int i = 0; i < Cost.Length; i++)
            {
                bool sel;
                // Seeds skip the growth test, but the curve, fractal and lattice-edge filters
                // still apply to them.
                if (IsSeed[i]) sel = true;
                else if (directional)
                {
                    double d = towardEnd ? DirPlus[i] : DirMinus[i];
                    sel = !double.IsNaN(d) && d <= budgetDir + 1e-9;
                }
                else sel = Cost[i] <= budget + 1e-9;

                // Lattice edges: curved — kept when the drawn curve steps across the edge;
                // fractal — kept when both end vertices lie in the fractal.
                if (sel && latticeMesh)
                {
                    // An edge with an end that was not placed on the lattice is always dropped.
                    if (EdgeVAI[i] == int.MinValue || EdgeVBI[i] == int.MinValue) sel = false;
                    else if (isCurved)
                    {
                        long ao = Cell(EdgeVAI[i], EdgeVAJ[i]), bo = Cell(EdgeVBI[i], EdgeVBJ[i]);
                        sel = curveEdges != null && curveEdges.Contains(ao < bo ? (ao, bo) : (bo, ao));
                    }
                    else
                        sel = InFractalCell(filter.Type, EdgeVAI[i], EdgeVAJ[i], fcenterI, fcenterJ, fMaxDI, fMaxDJ, fW)
                            && InFractalCell(filter.Type, EdgeVBI[i], EdgeVBJ[i], fcenterI, fcenterJ, fMaxDI, fMaxDJ, fW);
                }
                else if (sel && (!IsSeed[i] || isCurved || isFractalBlock))
                {
                    switch (filter.Type)
                    {
                        // Nth ≤ 1 keeps every reached band.
                        case PatternType.EveryNth: sel = _band[i] >= 0 && (filter.Nth <= 1 || _band[i] % filter.Nth == 0); break;
                        case PatternType.Random: sel = _band[i] >= 0 && BandRand(_band[i]) < filter.KeepFraction; break;
                        case PatternType.Gradient: sel = _band[i] >= 0 && keepBand != null && keepBand[_band[i]]; break;
                        case PatternType.Tile:
                            // Tile pattern follows LatI/LatJ exactly, with Nth = blank
                            // gap and Offset = lane shift (along the axis perpendicular
                            // to GrowAxis, in motif cells).
                            if (LatI == null || MotifCells == null || LatI[i] == int.MinValue) { sel = false; break; }
                            {
                                int nthVal = Math.Max(0, filter.Nth);
                                int offVal = filter.Offset; // lane shift, not clamped
                                if (DoubledLattice) { nthVal *= 2; offVal *= 2; }
                                int tileDimI = MotifH + nthVal, tileDimJ = MotifW + nthVal;
                                if (DoubledLattice)
                                {
                                    // On the doubled lattice the tile sizes are forced even, so
                                    // each tile lines up with the vertex lattice.
                                    if ((tileDimI & 1) != 0) tileDimI += 1;
                                    if ((tileDimJ & 1) != 0) tileDimJ += 1;
                                }
                                int li = LatI[i], lj = LatJ[i];
                                // Floor (not truncation) keeps the lane index consistent for
                                // negative positions, so the lane shift steps cleanly across the
                                // origin.
                                if (GrowAxis == 0) { int perp = (int)Math.Floor((double)li / tileDimI); lj -= offVal * perp; }
                                else { int perp = (int)Math.Floor((double)lj / tileDimJ); li -= offVal * perp; }
                                // This wraps to a non-negative remainder for negative positions.
                                // For example, li = -3 with tileDimI = 4 gives 1.
                                int r1 = ((li % tileDimI) + tileDimI) % tileDimI;
                                int r2 = ((lj % tileDimJ) + tileDimJ) % tileDimJ;
                                sel = MotifCells.Contains(Cell(r1, r2));
                            }
                            break;
                        case PatternType.Hilbert: case PatternType.Peano: case PatternType.Moore: case PatternType.Dragon:
                            // keep only the grid cells the curve visits
                            sel = gi != null && curveCells != null && gi[i] != int.MinValue && curveCells.Contains(Cell(gi[i], gj[i]));
                            break;
                        case PatternType.SierpinskiCarpet: case PatternType.SierpinskiTriangle:
                        case PatternType.Vicsek: case PatternType.CantorDust:
                            // keep only the grid cells that lie in the fractal
                            sel = (gi == null || gi[i] == int.MinValue)
                                ? false
                                : InFractalCell(filter.Type, gi[i], gj[i], fcenterI, fcenterJ, fMaxDI, fMaxDJ, fW);
                            break;
                    }
                }
                SetSelected(i, sel); // explicit for every candidate (including seeds), so
                                     // nothing outside this stroke remains selected
            }
            doc?.Views.Redraw();
        }

        public void Reset(RhinoDoc doc)
        {
            // With t01 = 0, only candidates whose cost is at most 1e-9 stay selected, which
            // includes the seeds.
            Apply(0.0, true, PatternFilter.None, doc);
        }

        public void SelectSeedOnly(RhinoDoc doc)
        {
            if (IsSeed == null) return;
            for (int i = 0; i < IsSeed.Length; i++) SetSelected(i, IsSeed[i]);
            doc?.Views.Redraw();
        }

        // Fractal cell test: the distance from the centre on each axis is scaled so the largest
        // deviation maps to fractalN - 1, and the resulting cell is tested against the fractal.
        static bool InFractalCell(PatternType type, int vi, int vj,
            int seedLatI, int seedLatJ, int maxDI, int maxDJ, int fractalN)
        {
            // The largest deviation maps to the last cell. For example, maxDI = 10, fractalN = 9
            // and a distance of 5 give round(0.5 * 8) = 4. The pattern is mirrored about the
            // centre.
            int fi = (int)Math.Round(Math.Abs(vi - seedLatI) / (double)maxDI * (fractalN - 1));
            int fj = (int)Math.Round(Math.Abs(vj - seedLatJ) / (double)maxDJ * (fractalN - 1));
            return InFractal(type, fi, fj, fractalN);
        }

        // Membership of cell (i, j) in a fractal of side n: Sierpinski triangle by `i & j == 0`,
        // the ternary patterns digit by digit in base 3.
        static bool InFractal(PatternType type, int i, int j, int n)
        {
            if (type == PatternType.SierpinskiTriangle) return (i & j) == 0;
            // This tests one base-3 digit per level, which is log3(n) digits for n = 3^p.
            for (int s = n; s > 1; s /= 3)
            {
                int di = i % 3, dj = j % 3;
                if (type == PatternType.SierpinskiCarpet) { if (di == 1 && dj == 1) return false; }
                else if (type == PatternType.CantorDust) { if (di == 1 || dj == 1) return false; }
                else if (di != 1 && dj != 1) return false;
                i /= 3; j /= 3;
            }
            return true;
        }
    }
}
