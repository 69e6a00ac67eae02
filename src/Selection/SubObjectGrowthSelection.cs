/*
 * Grows a selection of mesh or SubD sub-objects (vertices, edges or faces) outward from the
 * selected ones by giving every candidate component of the same type a growth cost. TryCreate
 * gathers the selected components and flattens every candidate of that type into parallel arrays,
 * grouped into one Block per object. The constructor then fills lattice coordinates, then costs,
 * then finalises them, in that order: Box cost reads the lattice coordinates, and the topological
 * modes read the seed flags and positions. Costs come from straight-line distance (Spherical),
 * Chebyshev distance on a quad-grid lattice (Box), or walks along edge loops, edge rings, face
 * strips and vertex loops, with separate plus and minus arrays for two-sided modes. SubD geometry
 * reuses the mesh rules on a mesh built from its control cage, and SetSelected writes each
 * decision back to the owning object.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Selectinator.Selection
{
    public sealed class SubObjectGrowthSelection : GrowthSelection
    {
        /// <summary>
        /// Owner object of each candidate, indexed by the same candidate index as _components,
        /// IsSeed, Pos and Cost; SetSelected reads both arrays at one index.
        /// </summary>
        private readonly RhinoObject[] _owners;
        /// <summary>
        /// Component index of each candidate; for SubD types its Index holds the component Id cast
        /// to int, as Enumerate builds it, not a position in a list.
        /// </summary>
        private readonly ComponentIndex[] _components;
        /// <summary>
        /// The one component type shared by every candidate, fixed in TryCreate from the first
        /// selected component.
        /// </summary>
        private readonly ComponentIndexType _type;
        /// <summary>
        /// When true, crease edges stop the lattice grids (face, edge and vertex); when false only
        /// the shape and flatness rules limit them.
        /// </summary>
        private readonly bool _forceCreaseGate;

        /// <summary>
        /// The lists arrive parallel by candidate index. IsSeed and Pos must be set before anything
        /// else: ComputeLatticeCoords sizes its arrays from IsSeed.Length, and SeedPlaneNormal and
        /// the cost methods read Pos and IsSeed.
        /// </summary>
        private SubObjectGrowthSelection(GrowthMode mode, ComponentIndexType type, List<RhinoObject> owners, List<ComponentIndex> comps, List<Point3d> positions, List<bool> seed, List<Block> blocks, bool forceCreaseGate)
        {
            Mode = mode;
            _type = type;
            _forceCreaseGate = forceCreaseGate;
            _owners = owners.ToArray();
            _components = comps.ToArray();
            IsSeed = seed.ToArray();
            Pos = positions.ToArray();

            // lattice coords: every mesh and SubD vertex, edge and face type
            if (type == ComponentIndexType.MeshVertex || type == ComponentIndexType.MeshTopologyVertex ||
                type == ComponentIndexType.MeshTopologyEdge || type == ComponentIndexType.MeshFace ||
                type == ComponentIndexType.SubdVertex || type == ComponentIndexType.SubdEdge ||
                type == ComponentIndexType.SubdFace)
                // fault-isolate: a lattice failure must never abort selection construction.
                try { ComputeLatticeCoords(blocks); }
                catch { LatI = null; LatJ = null; MotifCells = null; }
            // Lattice coordinates are computed before Cost because BoxCost reads LatI and LatJ; if
            // the lattice step threw, they are null here and every non-seed Box cost becomes
            // positive infinity.
            Cost = mode switch
            {
                GrowthMode.Spherical => EuclideanCost(positions),
                GrowthMode.Box => BoxCost(positions),
                _ => TopologicalCost(mode, blocks),
            };
            // FinalizeCosts runs before the grow axis so the axis is derived from the final Cost
            // array.
            FinalizeCosts();
            // The grow axis needs lattice coordinates, so it is skipped when they were never built
            // or were cleared; any exception it raises is swallowed and the selection stays
            // usable.
            if (LatI != null)
                try { ComputeGrowAxisFromCost(); }
                catch { /* axis bookkeeping is best-effort */ }
        }

        /// <summary>
        /// Returns null when no selected object has a sub-object selection, the mode does not fit
        /// the component type, no candidates of that type exist, or the built selection reports
        /// itself invalid.
        /// </summary>
        public static SubObjectGrowthSelection TryCreate(IEnumerable<RhinoObject> selectedObjects, GrowthMode mode, bool forceCreaseGate = false)
        {
            ComponentIndexType type = ComponentIndexType.InvalidType;
            var owners = new List<RhinoObject>();
            foreach (var ro in selectedObjects)
            {
                var comps = ro.GetSelectedSubObjects();
                if (comps == null || comps.Length == 0) continue;
                owners.Add(ro);
                // Only the first component of the first object that has any decides the type. For
                // example, faces selected on one mesh and edges on another give a face selection,
                // and the selected edges are not seeds.
                if (type == ComponentIndexType.InvalidType) type = comps[0].ComponentIndexType;
            }
            // An object stays in owners even when its selected components are of another type; it
            // still contributes candidates of the chosen type, just with no seeds.
            if (type == ComponentIndexType.InvalidType || owners.Count == 0) return null;
            // Rejected before any enumeration so an unsuitable mode costs no geometry walk.
            if (!ModeAppliesTo(mode, type)) return null;
            var candOwners = new List<RhinoObject>(); var candComps = new List<ComponentIndex>();
            var positions = new List<Point3d>();
            var seed = new List<bool>(); var blocks = new List<Block>();
            foreach (var ro in owners)
            {
                // Seeds are matched by component index within one object; for SubD this is the
                // component Id, which is also what Enumerate passes to add, so the two agree.
                var seedKeys = new HashSet<int>();
                var sel = ro.GetSelectedSubObjects();
                for (int i = 0; i < sel.Length; i++)
                    if (sel[i].ComponentIndexType == type) seedKeys.Add(sel[i].Index);
                Enumerate(ro, type, candOwners, candComps, positions, seed, seedKeys, blocks);
            }
            // No positions when every owner holds geometry that is neither a mesh nor a SubD, or
            // geometry that does not match the chosen type, such as SubD component types on a
            // mesh.
            if (positions.Count == 0) return null;
            var selection = new SubObjectGrowthSelection(mode, type, candOwners, candComps, positions, seed, blocks, forceCreaseGate);
            return selection.IsValid ? selection : null;
        }

        /// <summary>
        /// Spherical and Box accept any type; the loop and ring modes need the matching element
        /// kind (edges, faces or vertices), and any other mode is refused.
        /// </summary>
        private static bool ModeAppliesTo(GrowthMode mode, ComponentIndexType t)
        {
            bool subE = t == ComponentIndexType.MeshTopologyEdge || t == ComponentIndexType.SubdEdge;
            bool subF = t == ComponentIndexType.MeshFace || t == ComponentIndexType.SubdFace;
            bool subV = t == ComponentIndexType.MeshVertex || t == ComponentIndexType.MeshTopologyVertex || t == ComponentIndexType.SubdVertex;
            return mode switch
            {
                GrowthMode.Spherical => true, GrowthMode.Box => true,
                GrowthMode.EdgeLoop or GrowthMode.EdgeRing => subE,
                GrowthMode.FaceLoopAlong or GrowthMode.FaceLoopAcross or GrowthMode.FaceLoop => subF,
                // Vertex Along/Across/Loop share one band rule: any mesh or SubD vertex component type
                GrowthMode.VertexLoopAlong or GrowthMode.VertexLoopAcross or GrowthMode.VertexLoop => subV,
                _ => false,
            };
        }

        // One block per RhinoObject geometry, so lattice and walk bookkeeping stays per-object.
        private static void Enumerate(RhinoObject ro, ComponentIndexType type, List<RhinoObject> owners, List<ComponentIndex> comps,
            List<Point3d> positions, List<bool> seed, HashSet<int> seedKeys, List<Block> blocks)
        {
            // Appends one candidate to all four lists together so they always stay the same
            // length; the seed flag is whether this index was among the object's selected
            // components.
            void add(int index, Point3d pos) { owners.Add(ro); comps.Add(new ComponentIndex(type, index)); positions.Add(pos); seed.Add(seedKeys.Contains(index)); }
            // Start is the global index of the block's first candidate; throughout the class local
            // index l inside a block maps to global index Start + l.
            var b = new Block { Ro = ro, Geo = ro.Geometry, Start = comps.Count };
            if (b.Geo is Mesh mesh)
            {
                // Positions are the vertex location, the topology edge midpoint or the face
                // center; a type that does not match the mesh adds nothing, leaving the block
                // empty.
                switch (type)
                {
                    case ComponentIndexType.MeshVertex: for (int i = 0; i < mesh.Vertices.Count; i++) add(i, new Point3d(mesh.Vertices[i])); break;
                    case ComponentIndexType.MeshTopologyVertex: for (int i = 0; i < mesh.TopologyVertices.Count; i++) add(i, new Point3d(mesh.TopologyVertices[i])); break;
                    case ComponentIndexType.MeshTopologyEdge: for (int i = 0; i < mesh.TopologyEdges.Count; i++) { var l = mesh.TopologyEdges.EdgeLine(i); add(i, l.PointAt(0.5)); } break;
                    case ComponentIndexType.MeshFace: for (int i = 0; i < mesh.Faces.Count; i++) add(i, mesh.Faces.GetFaceCenter(i)); break;
                }
            }
            else if (b.Geo is SubD subd)
            {
                // IdToLocal maps a SubD component Id to its local index; it is written before add,
                // so comps.Count - b.Start is the slot the next add fills. For example, with Start
                // 10 and two components already added, the next component gets local index 2.
                b.IdToLocal = new Dictionary<uint, int>();
                if (type == ComponentIndexType.SubdVertex)
                {
                    var vs = new List<SubDVertex>();
                    // Deleted vertices are skipped, so SubdVerts holds exactly the enumerated
                    // candidates in order: SubdVerts[i] is candidate Start + i. The edge and face
                    // branches below keep the same rule.
                    for (SubDVertex v = subd.Vertices.First; v != null; v = v.Next)
                    { if (v.IsDeleted) continue; b.IdToLocal[v.Id] = comps.Count - b.Start; vs.Add(v); add((int)v.Id, v.ControlNetPoint); }
                    b.SubdVerts = vs.ToArray();
                }
                else if (type == ComponentIndexType.SubdEdge)
                {
                    var es = new List<SubDEdge>();
                    foreach (var e in subd.Edges) { if (e.IsDeleted) continue; b.IdToLocal[e.Id] = comps.Count - b.Start; es.Add(e); add((int)e.Id, e.ControlNetLine.PointAt(0.5)); }
                    b.SubdEdges = es.ToArray();
                }
                else if (type == ComponentIndexType.SubdFace)
                {
                    var fs = new List<SubDFace>();
                    foreach (var f in subd.Faces) { if (f.IsDeleted) continue; b.IdToLocal[f.Id] = comps.Count - b.Start; fs.Add(f); add((int)f.Id, f.ControlNetCenterPoint); }
                    b.SubdFaces = fs.ToArray();
                }
            }
            // Geometry that is neither a mesh nor a SubD still gets a block, with Count 0, so the
            // walks over blocks visit nothing for it.
            b.Count = comps.Count - b.Start;
            blocks.Add(b);
        }

        /// <summary>
        /// Each seed costs 0 and every other candidate costs the distance to its nearest seed,
        /// found by scanning all seeds, so the work is candidates times seeds. Seed positions are
        /// global, so growth crosses objects.
        /// </summary>
        private double[] EuclideanCost(List<Point3d> pos)
        {
            int n = pos.Count; var seeds = SeedIndices();
            var cost = new double[n];
            for (int i = 0; i < n; i++)
            {
                if (IsSeed[i]) { cost[i] = 0; continue; }
                double best = double.PositiveInfinity;
                foreach (int s in seeds) { double d = pos[i].DistanceTo(pos[s]); if (d < best) best = d; }
                cost[i] = best;
            }
            return cost;
        }

        // --- topological cost dispatch ---
        private double[] TopologicalCost(GrowthMode mode, List<Block> blocks)
        {
            // Face and vertex modes fill direction arrays block by block; edge modes first build a
            // global neighbour list and then walk it from each seed.
            int n = IsSeed.Length;
            bool faces = mode == GrowthMode.FaceLoop || mode == GrowthMode.FaceLoopAlong || mode == GrowthMode.FaceLoopAcross;
            bool verts = mode == GrowthMode.VertexLoop || mode == GrowthMode.VertexLoopAlong || mode == GrowthMode.VertexLoopAcross;
            if (faces || verts)
            {
                // The single modes (FaceLoop, VertexLoop) write every direction into plus and
                // leave minus null, so ToCost ignores minus and DirPlus/DirMinus are left unset.
                bool single = mode == GrowthMode.FaceLoop || mode == GrowthMode.VertexLoop;
                var plus = Filled(n); var minus = single ? null : Filled(n);
                // The seed-plane normal is computed once for all blocks, so every object uses the
                // same sense of plus and minus.
                var planeNormal = SeedPlaneNormal();
                foreach (var b in blocks)
                    if (faces) FaceLoopWalk(b, mode, plus, minus, planeNormal);
                    else VertexLoopBlock(b, mode, plus, minus, planeNormal);
                if (!single) { DirPlus = plus; DirMinus = minus; }
                return ToCost(plus, minus);
            }
            // edge modes: one walk per direction from each seed
            var adj = new List<int>[n]; for (int i = 0; i < n; i++) adj[i] = new List<int>();
            foreach (var b in blocks)
            {
                if (b.Geo is Mesh m)
                {
                    if (mode == GrowthMode.EdgeLoop) MeshEdgeLoopAdj(m, b.Start, adj);
                    else if (mode == GrowthMode.EdgeRing) MeshEdgeRingAdj(m, b.Start, adj);
                }
                else if (b.Geo is SubD)
                {
                    if (mode == GrowthMode.EdgeLoop) SubdEdgeLoopAdj(b, adj);
                    else if (mode == GrowthMode.EdgeRing) SubdEdgeRingAdj(b, adj);
                }
            }
            // If neighbour 1 lies further along the normal than neighbour 0, the two slots are
            // swapped. For example, with step dots of -0.2 for slot 0 and 0.5 for slot 1 they
            // swap, so cplus grows toward the normal side for every seed alike.
            if (mode == GrowthMode.EdgeRing) // slot 0 = the neighbour lying further along the seed-plane normal
            {
                var pn = SeedPlaneNormal();
                // With fewer than three seeds, or a failed plane fit, the normal is unset and each
                // seed keeps the slot order the adjacency builder produced.
                if (pn.IsValid)
                    for (int i = 0; i < n; i++)
                        if (IsSeed[i] && adj[i].Count >= 2 &&
                            ((Pos[adj[i][1]] - Pos[i]) * pn) > ((Pos[adj[i][0]] - Pos[i]) * pn))
                        { (adj[i][0], adj[i][1]) = (adj[i][1], adj[i][0]); }
            }
            var cplus = Filled(n); var cminus = Filled(n);
            // Each seed starts at most two walks. A seed with only one neighbour, such as a ring
            // edge at a border, only fills cplus. Walks from different seeds share the arrays and
            // keep the smaller step count.
            for (int s = 0; s < n; s++)
            {
                if (!IsSeed[s]) continue;
                if (adj[s].Count >= 1) EdgeWalk(adj, s, adj[s][0], cplus);
                if (adj[s].Count >= 2) EdgeWalk(adj, s, adj[s][1], cminus);
            }
            DirPlus = cplus; DirMinus = cminus;
            return ToCost(cplus, cminus);
        }

        /// <summary>
        /// Step counts start at 1 for the first neighbour and grow by one per edge. For example,
        /// seed s with adj[s][0] = a, where a continues to c, gives a = 1 and c = 2 in arr.
        /// </summary>
        private static void EdgeWalk(List<int>[] adj, int seed, int first, double[] arr)
        {
            int prev = seed, cur = first; int st = 1;
            var seenWalk = new HashSet<int> { seed };
            // A dead end (next == -1) or a return to an edge already on this walk ends it, so a
            // closed loop stops as soon as it wraps back onto itself.
            while (cur >= 0 && seenWalk.Add(cur))
            {
                // NaN marks a candidate not yet reached in this direction; otherwise the smaller
                // count from another seed's walk is kept.
                if (double.IsNaN(arr[cur]) || st < arr[cur]) arr[cur] = st;
                int next = -1;
                // Takes the first neighbour other than the edge just left; for an edge with one
                // neighbour per side this continues straight on, and it is the only choice point
                // in the walk.
                foreach (int nb in adj[cur]) if (nb != prev) { next = nb; break; }
                prev = cur; cur = next; st++;
            }
        }

        /// <summary>
        /// Each edge links to the opposite side of every quad it bounds, so an interior edge
        /// between two quads gets two ring neighbours and a border edge gets one.
        /// </summary>
        private static void MeshEdgeRingAdj(Mesh m, int start, List<int>[] adj)
        {
            var topo = m.TopologyEdges;
            for (int i = 0; i < topo.Count; i++)
            {
                var faces = topo.GetConnectedFaces(i);
                foreach (var f in faces)
                {
                    var fe = topo.GetEdgesForFace(f);
                    // Only quads have an opposite side; triangles and larger faces add no link, so
                    // a ring ends at them.
                    if (fe.Length != 4) continue;
                    int p = Array.IndexOf(fe, i);
                    if (p < 0) continue;
                    // Relies on the quad's four edges being listed in order around the face, so
                    // slot p + 2 (mod 4) is the side opposite slot p; for example the edge at slot
                    // 3 pairs with slot 1.
                    int opposite = fe[(p + 2) % 4];
                    adj[start + i].Add(start + opposite);
                }
            }
        }

        // Edge loop: a border edge continues into the single other border edge at each end; an interior
        // edge continues only through a valence-4 vertex, into the one edge sharing no face with it.
        internal static void MeshEdgeLoopAdj(Mesh m, int start, List<int>[] adj)
        {
            var e = m.TopologyEdges; var tv = m.TopologyVertices;
            // Links are added once per endpoint, so an edge gets up to two loop neighbours, one at
            // each end.
            for (int i = 0; i < e.Count; i++)
            {
                var facesOfEdge = new HashSet<int>(e.GetConnectedFaces(i));
                // A border edge touches exactly one face.
                bool curBorder = facesOfEdge.Count == 1;
                var endpoints = e.GetTopologyVertices(i);
                foreach (var tvIdx in new[] { endpoints.I, endpoints.J })
                {
                    var vEdges = tv.ConnectedEdges(tvIdx); // edges ending at this TOPOLOGY vertex
                    if (curBorder)
                    {
                        // For a border edge, the loop continues only when exactly one other border
                        // edge meets this endpoint; none (an isolated border) or several (a corner
                        // shared by more borders) ends the loop there.
                        int other = -1; int borderHits = 0;
                        foreach (int ve in vEdges)
                        {
                            if (ve == i) continue;
                            if (e.GetConnectedFaces(ve).Length == 1) { other = ve; borderHits++; }
                        }
                        if (borderHits == 1) adj[start + i].Add(start + other);
                        continue;
                    }
                    else
                    {
                        // Interior loops pass only through endpoints with exactly four edges; at
                        // valence 3 or 5 there is no single straight continuation, so the loop
                        // stops.
                        if (vEdges.Length != 4) continue;
                    }
                    // At a valence-4 vertex the two side edges each share a face with edge i and
                    // the opposite edge shares none, so exactly one hit is expected; any other
                    // count adds no link.
                    int next = -1; int hits = 0;
                    foreach (int ne in vEdges)
                    {
                        if (ne == i) continue;
                        bool shares = false;
                        foreach (int nf in e.GetConnectedFaces(ne)) if (facesOfEdge.Contains(nf)) { shares = true; break; }
                        if (!shares) { next = ne; hits++; }
                    }
                    if (hits == 1) adj[start + i].Add(start + next);
                }
            }
        }

        private double[] Filled(int n)
        {
            // Seeds start at 0 and all other candidates at NaN, meaning not yet reached in this
            // direction.
            var a = new double[n];
            for (int i = 0; i < n; i++) a[i] = IsSeed[i] ? 0 : double.NaN;
            return a;
        }

        /// <summary>
        /// Merges plus and minus into one cost, taking the smaller reached value. For example, plus
        /// NaN and minus 3 give 3, plus 2 and minus 5 give 2, and both NaN give positive infinity
        /// (unreachable).
        /// </summary>
        private static double[] ToCost(double[] plus, double[] minus)
        {
            var cost = new double[plus.Length];
            for (int i = 0; i < plus.Length; i++)
            {
                double c = double.PositiveInfinity;
                if (!double.IsNaN(plus[i]) && plus[i] < c) c = plus[i];
                if (minus != null && !double.IsNaN(minus[i]) && minus[i] < c) c = minus[i];
                cost[i] = c;
            }
            return cost;
        }

        // Face modes: from each seed face, walk quad strips across opposite edges. Single direction walks
        // every edge of the seed; Along/Across walk one pair of opposite edges, one per direction.
        private void FaceLoopWalk(Block b, GrowthMode mode, double[] plus, double[] minus, Vector3d planeNormal)
        {
            // Each seed face in the block starts its own strip walks; l is the local face index, g
            // its global candidate index.
            for (int l = 0; l < b.Count; l++)
            {
                int g = b.Start + l;
                if (!IsSeed[g]) continue;
                // A seed that is not a quad gets no walk, since WalkStrip only continues from
                // four-sided faces.
                int ne = FaceEdgeCount(b, l);
                if (minus == null) // single direction: walk the whole strip in EVERY edge direction
                {
                    // With minus null, every edge slot of the seed walks into the same plus array,
                    // so a quad grows along both of its strips at once.
                    for (int e = 0; e < ne; e++) WalkStrip(b, l, e, plus);
                    continue;
                }
                // Along = edges 0/2, Across = edges 1/3; the plus side is the one whose step points
                // further along the seed-plane normal.
                int exPlus = mode == GrowthMode.FaceLoopAlong ? 0 : 1;
                // The minus side uses the opposite edge slot: Along pairs slots 0 and 2, Across
                // pairs slots 1 and 3.
                int exMinus = exPlus + 2;
                // The slots swap when the minus neighbour's step points further along the normal.
                // A missing neighbour scores negative infinity, so a seed with a neighbour on only
                // one side ends up walking that side as plus.
                if (planeNormal.IsValid &&
                    StripStepDot(b, l, g, exMinus, planeNormal) > StripStepDot(b, l, g, exPlus, planeNormal))
                { int t = exPlus; exPlus = exMinus; exMinus = t; }
                // Guards the slot against faces with fewer edges, such as a triangular seed with
                // no slot 3.
                if (exPlus < ne) WalkStrip(b, l, exPlus, plus);
                if (exMinus < ne) WalkStrip(b, l, exMinus, minus);
            }
        }

        // Dot of the step vector from a seed face to its neighbour across the given edge slot with the
        // seed-plane normal. Compared, not absolutely signed.
        private double StripStepDot(Block b, int local, int g, int slot, Vector3d normal)
        {
            // A slot the face lacks, or an edge with no quad across it, scores negative infinity
            // so it loses every comparison.
            if (FaceEdgeCount(b, local) <= slot) return double.NegativeInfinity;
            if (!NextFaceAcross(b, local, slot, out int nLocal, out _) || nLocal < 0)
                return double.NegativeInfinity;
            var step = Pos[b.Start + nLocal] - Pos[g];
            // Only the order of the two values matters; for example, step dots of 0.1 and -0.4
            // pick the first slot as plus whatever their magnitudes.
            return step * normal;
        }

        private void WalkStrip(Block b, int startFaceLocal, int exitPos, double[] arr)
        {
            // depth counts the faces crossed from the seed; the seed itself keeps its 0 from
            // Filled.
            int f = startFaceLocal, depth = 0;
            var seenWalk = new HashSet<int> { f };
            // Each step enters the quad across exitPos and leaves through the side opposite its
            // entry, so the walk runs straight along one strip of quads.
            while (FaceEdgeCount(b, f) == 4 && NextFaceAcross(b, f, exitPos, out int nLocal, out int nextExit))
            {
                // The walk stops at a border, at a face that is not a quad, or, on the next line,
                // when it returns to a face already on this walk, such as a closed ring of quads
                // wrapping around to the seed.
                if (nLocal < 0 || FaceEdgeCount(b, nLocal) != 4) break;
                if (!seenWalk.Add(nLocal)) break;
                depth++;
                int gi = b.Start + nLocal;
                // Keeps the smallest depth over every walk that reaches the face. For example,
                // faces two strips away along one walk and one away along another end with 1.
                if (double.IsNaN(arr[gi]) || depth < arr[gi]) arr[gi] = depth;
                f = nLocal; exitPos = nextExit;
            }
        }

        /// <summary>
        /// For meshes the local face index is the mesh face index, because Enumerate adds faces in
        /// index order; for SubD it indexes SubdFaces. Any other geometry counts as 0 edges, which
        /// stops every walk.
        /// </summary>
        private static int FaceEdgeCount(Block b, int localFace)
        {
            if (b.Geo is Mesh m) return m.TopologyEdges.GetEdgesForFace(localFace).Length;
            if (b.SubdFaces != null) return b.SubdFaces[localFace].EdgeCount;
            return 0;
        }

        // The quad across the given exit edge, and the exit position opposite the entry edge in that quad.
        private static bool NextFaceAcross(Block b, int localFace, int exitPos, out int nextLocal, out int nextExitPos)
        {
            // Outputs start at -1 so every failed branch leaves them marked as not found.
            nextLocal = -1; nextExitPos = -1;
            if (b.Geo is Mesh m)
            {
                var topo = m.TopologyEdges;
                var fEdges = topo.GetEdgesForFace(localFace);
                if (exitPos >= fEdges.Length) return false;
                // The edge being crossed; the face on its other side is the first connected face
                // that is not the current one, so a border edge gives none and fails the step.
                int bEdge = fEdges[exitPos];
                int opp = -1;
                foreach (int cf in topo.GetConnectedFaces(bEdge)) if (cf != localFace) { opp = cf; break; }
                if (opp < 0) return false;
                var oppEdges = topo.GetEdgesForFace(opp);
                if (oppEdges.Length != 4) return false;
                int oidx = Array.IndexOf(oppEdges, bEdge);
                if (oidx < 0) return false;
                // The next exit is the slot opposite the shared edge in the new quad. For example,
                // entering through slot 1 gives exit (1 + 2) % 4 = 3.
                nextLocal = opp; nextExitPos = (oidx + 2) % 4; return true;
            }
            if (b.SubdFaces != null)
            {
                var f = b.SubdFaces[localFace];
                if (exitPos >= f.EdgeCount) return false;
                var e = f.EdgeAt(exitPos); if (e == null) return false;
                SubDFace other = null;
                // SubD faces are matched by Id to find the face on the other side of the edge.
                for (int i = 0; i < e.FaceCount; i++) { var ff = e.FaceAt(i); if (ff != null && ff.Id != f.Id) { other = ff; break; } }
                if (other == null || other.EdgeCount != 4) return false;
                // The neighbour must be a candidate of this block to have a local index; a deleted
                // face, skipped by Enumerate, fails here.
                if (!b.IdToLocal.TryGetValue(other.Id, out int o)) return false;
                int oe = -1;
                for (int i = 0; i < other.EdgeCount; i++) if (other.EdgeAt(i)?.Id == e.Id) { oe = i; break; }
                if (oe < 0) return false;
                nextLocal = o; nextExitPos = (oe + 2) % 4; return true;
            }
            return false;
        }

        private Vector3d SeedPlaneNormal()
        {
            // Collects every seed position across all blocks, so the normal describes the whole
            // seed set, not one object.
            var pts = new List<Point3d>();
            for (int i = 0; i < IsSeed.Length; i++) if (IsSeed[i]) pts.Add(Pos[i]);
            // Needs at least three seeds and a successful fit; otherwise Unset is returned, which
            // callers test with IsValid. The normal's sign comes from the fit, and it sets which
            // side counts as plus.
            if (pts.Count >= 3 && Plane.FitPlaneToPoints(pts, out var pl) == PlaneFitResult.Success) return pl.Normal;
            return Vector3d.Unset;
        }

        // Vertex modes: the per-vertex loop costs come from VertexTopology and are merged into the
        // global arrays (keeping the smaller value).
        private void VertexLoopBlock(Block b, GrowthMode mode, double[] plus, double[] minus, Vector3d planeNormal)
        {
            // Ignores NaN loop values and a null target array, and otherwise keeps the smaller of
            // the existing and new cost, as the edge and strip walks do.
            void MergeInto(double[] arr, int gi, double v) { if (arr == null || double.IsNaN(v)) return; if (double.IsNaN(arr[gi]) || v < arr[gi]) arr[gi] = v; }
            if (b.Geo is Mesh mesh)
            {
                var tv = mesh.TopologyVertices;
                // For MeshVertex candidates the local index is a mesh vertex index, which is
                // folded onto its topology vertex; for MeshTopologyVertex the local index already
                // is one.
                bool perVertex = _type == ComponentIndexType.MeshVertex;
                var isSeedTri = new bool[tv.Count];
                for (int l = 0; l < b.Count; l++) if (IsSeed[b.Start + l])
                    { int ti = perVertex ? tv.TopologyVertexIndex(l) : l; isSeedTri[ti] = true; }
                // The loop arrays are indexed by topology vertex; a null loopMinus is tolerated
                // below.
                var (loopPlus, loopMinus) = VertexTopology.MeshVertexLoop(mesh, isSeedTri, mode, planeNormal);
                for (int l = 0; l < b.Count; l++)
                {
                    // Each candidate reads its topology vertex's costs, so coincident mesh
                    // vertices receive identical values.
                    int ti = perVertex ? tv.TopologyVertexIndex(l) : l;
                    int gi = b.Start + l;
                    MergeInto(plus, gi, loopPlus[ti]); if (minus != null && loopMinus != null) MergeInto(minus, gi, loopMinus[ti]);
                }
                return;
            }
            if (b.SubdVerts != null)
            {
                // SubD candidates follow SubdVerts order, so local index i is both the seed flag
                // position and the loop array position.
                int n = b.SubdVerts.Length;
                var isSeedL = new bool[n];
                for (int i = 0; i < n; i++) isSeedL[i] = IsSeed[b.Start + i];
                var (loopPlus, loopMinus) = VertexTopology.SubDVertexLoop(b.SubdVerts, isSeedL, mode, planeNormal);
                for (int i = 0; i < n; i++)
                {
                    int gi = b.Start + i;
                    MergeInto(plus, gi, loopPlus[i]);
                    if (minus != null && loopMinus != null) MergeInto(minus, gi, loopMinus[i]);
                }
            }
        }

        // SubD edge ring: the mesh ring rule run on the control cage.
        private static void SubdEdgeRingAdj(Block b, List<int>[] adj) => SubdEdgeAdjViaControlMesh(b, adj, true);

        // SubD runs the mesh topology algorithm on the control cage (quads and triangles), then maps the
        // cage edges back to the block's SubD edges by their endpoint pair.
        private static void SubdEdgeAdjViaControlMesh(Block b, List<int>[] adj, bool ring)
        {
            // Builds a mesh from the SubD control cage so the mesh loop and ring rules can run on
            // it. Results are mapped back to local SubD edges, and cage edges with no matching
            // SubD edge are dropped.
            if (!(b.Geo is SubD subd)) return;
            var cage = new Mesh();
            var vmap = new Dictionary<uint, int>();
            for (SubDVertex v = subd.Vertices.First; v != null; v = v.Next)
            {
                // vmap gives the cage vertex index of each SubD vertex Id.
                vmap[v.Id] = cage.Vertices.Count;
                var p = v.ControlNetPoint;
                cage.Vertices.Add(p.X, p.Y, p.Z);
            }
            foreach (var f in subd.Faces)
            {
                int n = f.EdgeCount;
                // Only quads and triangles become cage faces, so edges bordering only larger faces
                // have fewer cage faces around them and different ring and loop links.
                if (n == 4) cage.Faces.AddFace(vmap[f.VertexAt(0).Id], vmap[f.VertexAt(1).Id], vmap[f.VertexAt(2).Id], vmap[f.VertexAt(3).Id]);
                else if (n == 3) cage.Faces.AddFace(vmap[f.VertexAt(0).Id], vmap[f.VertexAt(1).Id], vmap[f.VertexAt(2).Id]);
            }
            var te = cage.TopologyEdges; var tv = cage.TopologyVertices;
            // Cage edges are keyed by their sorted topology endpoint pair packed into one long, as
            // smaller * 1000000 + larger; for example endpoints 7 and 3 give 3000007.
            var cageEdgeByVerts = new Dictionary<long, int>(); // endpoint pair → cage edge
            for (int ci = 0; ci < te.Count; ci++)
            {
                var end = te.GetTopologyVertices(ci);
                long a = Math.Min(end.I, end.J), c = Math.Max(end.I, end.J);
                cageEdgeByVerts[a * 1000000L + c] = ci;
            }
            var map = new int[te.Count]; for (int i = 0; i < te.Count; i++) map[i] = -1;
            for (int le = 0; le < b.SubdEdges.Length; le++)
            {
                var e = b.SubdEdges[le];
                if (e.VertexFrom == null || e.VertexTo == null) continue;
                if (!vmap.TryGetValue(e.VertexFrom.Id, out int vf) || !vmap.TryGetValue(e.VertexTo.Id, out int vt)) continue;
                // Topology vertex indices are used because the cage edges are keyed by them;
                // looking up raw cage vertex indices would miss whenever the mesh merges
                // coincident cage vertices into one topology vertex.
                int tf = tv.TopologyVertexIndex(vf), tt = tv.TopologyVertexIndex(vt);
                long a1 = Math.Min(tf, tt), c1 = Math.Max(tf, tt);
                // map takes a cage edge to a local SubD edge index; cage edges that match no
                // candidate edge stay -1.
                if (cageEdgeByVerts.TryGetValue(a1 * 1000000L + c1, out int cEdge)) map[cEdge] = le;
            }
            var cageAdj = new List<int>[te.Count];
            for (int i = 0; i < te.Count; i++) cageAdj[i] = new List<int>();
            // Start 0 keeps cageAdj in cage edge indices, ready for translation through map.
            if (ring) MeshEdgeRingAdj(cage, 0, cageAdj); else MeshEdgeLoopAdj(cage, 0, cageAdj);
            for (int i = 0; i < te.Count; i++)
            {
                int from = map[i]; if (from < 0) continue;
                // Links are translated to global candidate indices; a link whose other end has no
                // SubD edge is dropped.
                foreach (int nb in cageAdj[i]) { int to = map[nb]; if (to >= 0) adj[b.Start + from].Add(b.Start + to); }
            }
        }

        // SubD edge loop: the mesh loop rule run on the control cage.
        private static void SubdEdgeLoopAdj(Block b, List<int>[] adj) => SubdEdgeAdjViaControlMesh(b, adj, false);

        // --- lattice coords ---
        // Vertex types use the vertex lattice, edge types a doubled lattice (edge midpoints plus endpoint
        // coords), face types the face grid.
        private void ComputeLatticeCoords(List<Block> blocks)
        {
            int n = IsSeed.Length;
            // int.MinValue in LatI/LatJ marks a candidate with no lattice coordinate; BoxCost
            // skips such candidates.
            LatI = new int[n]; LatJ = new int[n];
            CandNormal = new Vector3d[n]; // per-candidate normal
            for (int i = 0; i < n; i++) { LatI[i] = int.MinValue; LatJ[i] = int.MinValue; }
            bool vertexTopo = _type == ComponentIndexType.MeshVertex ||
                              _type == ComponentIndexType.MeshTopologyVertex ||
                              _type == ComponentIndexType.SubdVertex;
            bool edgeTopo = _type == ComponentIndexType.MeshTopologyEdge ||
                            _type == ComponentIndexType.SubdEdge;
            // Edge types use doubled coordinates, so one cell step between faces is 2 units in
            // LatI/LatJ and an edge side sits at an odd offset.
            DoubledLattice = edgeTopo;
            if (edgeTopo)
            {
                // Edge types also store the vertex-lattice coordinates of both endpoints of each
                // edge, with the same int.MinValue sentinel.
                EdgeVAI = new int[n]; EdgeVAJ = new int[n]; EdgeVBI = new int[n]; EdgeVBJ = new int[n];
                for (int i = 0; i < n; i++) EdgeVAI[i] = EdgeVAJ[i] = EdgeVBI[i] = EdgeVBJ[i] = int.MinValue;
            }
            foreach (var b in blocks)
            {
                if (edgeTopo) { AssignEdgeLatticeForBlock(b); continue; }
                if (vertexTopo) { AssignVertexLatticeForBlock(b); continue; }
                // Face types: blocks whose grid mesh has no faces are skipped and keep the
                // sentinel.
                if (!BuildFaceGridMesh(b, out var gm, out var m2l, out var creaseKeys, out var limitN)) continue;
                AssignLattice(b, gm, m2l, creaseKeys, limitN);
            }
            FinalizeLattice();
        }

        // Vertex lattice: meshes map each mesh vertex to its candidate (per vertex or per topology
        // vertex); SubD builds a quad cage of its vertices with limit-surface face normals.
        private void AssignVertexLatticeForBlock(Block b)
        {
            // Meshes: ltv maps each mesh vertex to its global candidate index, or -1 when it falls
            // outside the block.
            if (b.Geo is Mesh mesh)
            {
                var tv = mesh.TopologyVertices;
                var ltv = new int[mesh.Vertices.Count];
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    if (_type == ComponentIndexType.MeshVertex)
                        ltv[i] = i < b.Count ? b.Start + i : -1;
                    else if (_type == ComponentIndexType.MeshTopologyVertex)
                    {
                        int t = tv.TopologyVertexIndex(i);
                        ltv[i] = t < b.Count ? b.Start + t : -1;
                    }
                    else ltv[i] = -1;
                }
                // Crease keys are only built when the gate is on; null lets the vertex lattice
                // cross creases.
                var ck = _forceCreaseGate ? MeshCreaseKeys(mesh) : null; // Crease gate is opt-in
                AssignVertexLattice(mesh, ltv, IsSeed, LatI, LatJ, CandNormal, ck, null);
                return;
            }
            if (b.Geo is SubD subd && b.SubdVerts != null)
            {
                // SubD: a quad-only cage whose vertex i is SubdVerts[i], so cage vertex i maps
                // straight to candidate Start + i.
                var cage = new Mesh();
                var vmap = new Dictionary<uint, int>();
                for (int i = 0; i < b.SubdVerts.Length; i++)
                {
                    var v = b.SubdVerts[i];
                    vmap[v.Id] = cage.Vertices.Count;
                    var p = v.ControlNetPoint;
                    cage.Vertices.Add(p.X, p.Y, p.Z);
                }
                // limitN is filled in the same branch that adds the cage face, so limitN[k] always
                // belongs to cage face k.
                var limitN = new List<Vector3d>();
                foreach (var f in subd.Faces)
                {
                    if (f.EdgeCount == 4 &&
                        vmap.TryGetValue(f.VertexAt(0).Id, out int v0) && vmap.TryGetValue(f.VertexAt(1).Id, out int v1) &&
                        vmap.TryGetValue(f.VertexAt(2).Id, out int v2) && vmap.TryGetValue(f.VertexAt(3).Id, out int v3))
                    {
                        cage.Faces.AddFace(v0, v1, v2, v3);
                        limitN.Add(f.SurfaceCenterNormal);
                    }
                }
                var ltv = new int[cage.Vertices.Count];
                for (int i = 0; i < ltv.Length; i++) ltv[i] = b.Start + i;
                var ck = _forceCreaseGate ? SubdCreaseKeys(subd, cage, vmap) : null;
                AssignVertexLattice(cage, ltv, IsSeed, LatI, LatJ, CandNormal, ck, limitN.ToArray());
            }
        }

        // Edge lattice: each edge gets the doubled coordinate of its side on the face grid grown from a
        // seed edge's face, plus the vertex-lattice coords of both endpoints.
        private void AssignEdgeLatticeForBlock(Block b)
        {
            if (b.Geo is Mesh mesh)
            {
                var te = mesh.TopologyEdges;
                // Face normals must be current before they are read below to build each edge's
                // normal.
                mesh.FaceNormals.ComputeFaceNormals();
                // The grid is grown from the first face of the first seed edge that has one; only
                // one grid is built per block.
                int seedFace = -1;
                for (int l = 0; l < b.Count && l < te.Count; l++)
                {
                    if (!IsSeed[b.Start + l]) continue;
                    var cf = te.GetConnectedFaces(l);
                    if (cf.Length != 0) { seedFace = cf[0]; break; }
                }
                // No seed edge in this block touches a face, so its edges keep the sentinel and
                // get no coordinates.
                if (seedFace < 0) return;
                var ck = _forceCreaseGate ? MeshCreaseKeys(mesh) : null;
                var fI = new int[mesh.Faces.Count];
                var fJ = new int[mesh.Faces.Count];
                var rot = new int[mesh.Faces.Count];
                for (int f = 0; f < fI.Length; f++) fI[f] = int.MinValue;
                AssignFaceGrid(mesh, seedFace, fI, fJ, rot, ck, null);
                // Each edge takes the lowest-index grid face among its faces. Both sides give the
                // same doubled coordinate: face (0,0) sees a shared side at rotated slot 0 as
                // (1,0), and its neighbour at (1,0) sees it at rotated slot 2 as 2*1 - 1 = 1, so
                // the choice only makes the result deterministic.
                for (int l = 0; l < b.Count && l < te.Count; l++)
                {
                    var faces = te.GetConnectedFaces(l);
                    int face = -1;
                    foreach (int f in faces)
                        if (fI[f] != int.MinValue && (face < 0 || f < face)) face = f;
                    if (face < 0 || !FaceSideCoord(mesh, face, l, fI, fJ, rot, out int ci, out int cj)) continue;
                    LatI[b.Start + l] = ci;
                    LatJ[b.Start + l] = cj;
                    // The edge normal is the unitised sum of the normals of its grid faces; an
                    // edge with no grid face never reaches this point, and a near-zero sum stays
                    // unnormalised.
                    var nrm = Vector3d.Zero;
                    foreach (int f in faces)
                        if (fI[f] != int.MinValue) { var fn = mesh.FaceNormals[f]; nrm += new Vector3d(fn.X, fn.Y, fn.Z); }
                    if (nrm.Length > 1e-9) nrm.Unitize();
                    CandNormal[b.Start + l] = nrm;
                }
                // Endpoints get their own vertex lattice, seeded by the endpoints of every seed
                // edge, so the endpoints of a seed edge start the vertex grid.
                var tv = mesh.TopologyVertices;
                int nv = tv.Count;
                var vI = new int[nv]; var vJ = new int[nv];
                for (int i = 0; i < nv; i++) { vI[i] = int.MinValue; vJ[i] = int.MinValue; }
                var vSeed = new bool[nv];
                for (int l = 0; l < b.Count && l < te.Count; l++)
                {
                    if (!IsSeed[b.Start + l]) continue;
                    var ends = te.GetTopologyVertices(l);
                    vSeed[ends.I] = true; vSeed[ends.J] = true;
                }
                var ltv = new int[mesh.Vertices.Count];
                // ltv maps mesh vertex to topology vertex, so vI/vJ come back indexed by topology
                // vertex, matching GetTopologyVertices below.
                for (int i = 0; i < ltv.Length; i++) ltv[i] = tv.TopologyVertexIndex(i);
                // No normal array is passed, so CandNormal keeps the edge normals set above.
                AssignVertexLattice(mesh, ltv, vSeed, vI, vJ, null, ck, null);
                for (int l = 0; l < b.Count && l < te.Count; l++)
                {
                    var ends = te.GetTopologyVertices(l);
                    EdgeVAI[b.Start + l] = vI[ends.I];
                    EdgeVAJ[b.Start + l] = vJ[ends.I];
                    EdgeVBI[b.Start + l] = vI[ends.J];
                    EdgeVBJ[b.Start + l] = vJ[ends.J];
                }
                return;
            }
            if (b.Geo is SubD subd && b.SubdEdges != null)
            {
                var vmap = new Dictionary<uint, int>();
                var cage = new Mesh();
                for (SubDVertex v = subd.Vertices.First; v != null; v = v.Next)
                {
                    // Deleted vertices are left out of the cage, so any face using one fails the
                    // vmap lookups below and is not added.
                    if (v.IsDeleted) continue;
                    vmap[v.Id] = cage.Vertices.Count;
                    var p = v.ControlNetPoint;
                    cage.Vertices.Add(p.X, p.Y, p.Z);
                }
                var faceMap = new Dictionary<uint, int>();
                var normals = new List<Vector3d>();
                foreach (var f in subd.Faces)
                {
                    if (f.EdgeCount == 4 &&
                        vmap.TryGetValue(f.VertexAt(0).Id, out int v0) && vmap.TryGetValue(f.VertexAt(1).Id, out int v1) &&
                        vmap.TryGetValue(f.VertexAt(2).Id, out int v2) && vmap.TryGetValue(f.VertexAt(3).Id, out int v3))
                    {
                        // faceMap maps a SubD face Id to its cage face index, and normals stays
                        // aligned with cage face order.
                        faceMap[f.Id] = cage.Faces.Count;
                        cage.Faces.AddFace(v0, v1, v2, v3);
                        normals.Add(f.SurfaceCenterNormal);
                    }
                }
                // Cage face normals are needed for the edge normals below; the limit normals in
                // limitN are used for the flatness test.
                cage.FaceNormals.ComputeFaceNormals();
                var limitN = normals.ToArray();
                // Creases are always collected here but reach the grids only when the gate is on.
                var allCreases = SubdCreaseKeys(subd, cage, vmap);
                int seedFace = -1;
                // The seed face is the first cage face of the first seed edge that has one; later
                // seeds only matter if this grid reaches them.
                for (int l = 0; l < b.SubdEdges.Length && seedFace < 0; l++)
                {
                    if (!IsSeed[b.Start + l]) continue;
                    var e = b.SubdEdges[l];
                    for (int k = 0; k < e.FaceCount; k++)
                    {
                        var f = e.FaceAt(k);
                        if (f != null && faceMap.TryGetValue(f.Id, out int cf)) { seedFace = cf; break; }
                    }
                }
                if (seedFace < 0) return;
                var te = cage.TopologyEdges; var tv = cage.TopologyVertices;
                var ck = _forceCreaseGate ? allCreases : null;
                var fI = new int[cage.Faces.Count];
                var fJ = new int[cage.Faces.Count];
                var rot = new int[cage.Faces.Count];
                for (int f = 0; f < fI.Length; f++) fI[f] = int.MinValue;
                AssignFaceGrid(cage, seedFace, fI, fJ, rot, ck, limitN);
                for (int l = 0; l < b.SubdEdges.Length; l++)
                {
                    var e = b.SubdEdges[l];
                    // fa and fb are the edge's first and second faces that made it into the cage;
                    // -1 when absent.
                    int fa = -1, fb = -1;
                    for (int k = 0; k < e.FaceCount; k++)
                    {
                        var f = e.FaceAt(k);
                        if (f != null && faceMap.TryGetValue(f.Id, out int cf))
                        {
                            if (fa < 0) fa = cf; else fb = cf;
                        }
                    }
                    int face = -1;
                    if (fa >= 0 && fI[fa] != int.MinValue) face = fa;
                    // Same rule as for meshes: the lower-index grid face wins, which gives the
                    // same coordinate as the other side.
                    if (fb >= 0 && fI[fb] != int.MinValue && (face < 0 || fb < face)) face = fb;
                    if (face < 0 || e.VertexFrom == null || e.VertexTo == null ||
                        !vmap.TryGetValue(e.VertexFrom.Id, out int vf) || !vmap.TryGetValue(e.VertexTo.Id, out int vt)) continue;
                    // The matching cage edge is found among the chosen face's edges by its
                    // unordered pair of topology endpoints.
                    int ta = tv.TopologyVertexIndex(vf), tb = tv.TopologyVertexIndex(vt);
                    int cageEdge = -1;
                    foreach (int ce in te.GetEdgesForFace(face))
                    {
                        var ends = te.GetTopologyVertices(ce);
                        if ((ends.I == ta && ends.J == tb) || (ends.I == tb && ends.J == ta)) { cageEdge = ce; break; }
                    }
                    if (cageEdge < 0 || !FaceSideCoord(cage, face, cageEdge, fI, fJ, rot, out int ci, out int cj)) continue;
                    LatI[b.Start + l] = ci;
                    LatJ[b.Start + l] = cj;
                    var nrm = Vector3d.Zero;
                    if (fa >= 0 && fI[fa] != int.MinValue) { var fn = cage.FaceNormals[fa]; nrm += new Vector3d(fn.X, fn.Y, fn.Z); }
                    if (fb >= 0 && fI[fb] != int.MinValue) { var fn = cage.FaceNormals[fb]; nrm += new Vector3d(fn.X, fn.Y, fn.Z); }
                    if (nrm.Length > 1e-9) nrm.Unitize();
                    CandNormal[b.Start + l] = nrm;
                }
                int nv = tv.Count;
                var vI = new int[nv]; var vJ = new int[nv];
                for (int i = 0; i < nv; i++) { vI[i] = int.MinValue; vJ[i] = int.MinValue; }
                var vSeed = new bool[nv];
                // Vertex seeds are the topology vertices at both ends of every seed edge that has
                // both endpoints in the cage.
                for (int l = 0; l < b.SubdEdges.Length; l++)
                {
                    if (!IsSeed[b.Start + l]) continue;
                    var e = b.SubdEdges[l];
                    if (e.VertexFrom == null || e.VertexTo == null) continue;
                    if (vmap.TryGetValue(e.VertexFrom.Id, out int vf)) vSeed[tv.TopologyVertexIndex(vf)] = true;
                    if (vmap.TryGetValue(e.VertexTo.Id, out int vt)) vSeed[tv.TopologyVertexIndex(vt)] = true;
                }
                var ltv = new int[cage.Vertices.Count];
                for (int i = 0; i < ltv.Length; i++) ltv[i] = tv.TopologyVertexIndex(i);
                // The limit normals are passed with the cage so the vertex lattice can use them;
                // CandNormal is not touched.
                AssignVertexLattice(cage, ltv, vSeed, vI, vJ, null, ck, limitN);
                for (int l = 0; l < b.SubdEdges.Length; l++)
                {
                    var e = b.SubdEdges[l];
                    if (e.VertexFrom == null || e.VertexTo == null ||
                        !vmap.TryGetValue(e.VertexFrom.Id, out int vf) || !vmap.TryGetValue(e.VertexTo.Id, out int vt)) continue;
                    int ta = tv.TopologyVertexIndex(vf), tb = tv.TopologyVertexIndex(vt);
                    EdgeVAI[b.Start + l] = vI[ta];
                    EdgeVAJ[b.Start + l] = vJ[ta];
                    EdgeVBI[b.Start + l] = vI[tb];
                    EdgeVBJ[b.Start + l] = vJ[tb];
                }
            }
        }

        // Face grid: BFS over quads from the seed face, crossing only manifold edges whose two endpoints
        // have valence 4, that are not creases, and whose two faces are nearly coplanar. Each step across
        // a quad edge moves one cell in I or J; rot tracks each face's edge orientation.
        private static void AssignFaceGrid(Mesh mesh, int seedFace, int[] fI, int[] fJ, int[] rotOut = null, HashSet<(int, int)> creaseKeys = null, Vector3d[] faceNormals = null)
        {
            // Fills fI/fJ (and rotOut) only for faces the search reaches; every other entry keeps
            // whatever the caller put there, here int.MinValue.
            var te = mesh.TopologyEdges; var tv = mesh.TopologyVertices;
            mesh.FaceNormals.ComputeFaceNormals();
            int nF = mesh.Faces.Count;
            int[] I = new int[nF], J = new int[nF], rot = new int[nF];
            bool[] visited = new bool[nF];
            // faceNormals provided => SubD limit normals with the SubD guard; otherwise mesh face normals.
            double flatDot = faceNormals != null ? SubdFlatDot : 0.86;
            bool CanCross(int edge)
            {
                var facesOf = te.GetConnectedFaces(edge);
                // Only edges shared by exactly two faces can be crossed, which excludes border and
                // non-manifold edges.
                if (facesOf.Length != 2) return false;
                var ev = te.GetTopologyVertices(edge);
                if (tv.ConnectedEdges(ev.I).Length != 4 || tv.ConnectedEdges(ev.J).Length != 4) return false; // every vertex on the edge is topological valence 4
                // Crease keys are ordered topology vertex pairs, smaller first, so the lookup is
                // independent of edge direction.
                if (creaseKeys != null) { var ck = ev.I < ev.J ? (ev.I, ev.J) : (ev.J, ev.I); if (creaseKeys.Contains(ck)) return false; }
                Vector3d n1, n2;
                if (faceNormals != null) { n1 = faceNormals[facesOf[0]]; n2 = faceNormals[facesOf[1]]; }
                else { var a = mesh.FaceNormals[facesOf[0]]; var b = mesh.FaceNormals[facesOf[1]];
                       n1 = new Vector3d(a.X, a.Y, a.Z); n2 = new Vector3d(b.X, b.Y, b.Z); }
                // Face normals are compared by dot product; for example, faces meeting at a right
                // angle give 0 and are not crossed.
                return n1.X * n2.X + n1.Y * n2.Y + n1.Z * n2.Z > flatDot; // coplanar family
            }
            // Returns with no coordinates when the seed face is not a quad.
            if (seedFace < 0 || te.GetEdgesForFace(seedFace).Length != 4) return; // cell coords need manifold quads
            var queue = new Queue<int>();
            visited[seedFace] = true; I[seedFace] = 0; J[seedFace] = 0; rot[seedFace] = 0; queue.Enqueue(seedFace);
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                var fEdges = te.GetEdgesForFace(f);
                if (fEdges.Length != 4) continue;
                for (int p = 0; p < 4; p++)
                {
                    int edge = fEdges[p];
                    if (!CanCross(edge)) continue;
                    int other = -1;
                    foreach (int cf in te.GetConnectedFaces(edge)) if (cf != f) { other = cf; break; }
                    if (other < 0 || visited[other]) continue;
                    var oEdges = te.GetEdgesForFace(other);
                    if (oEdges.Length != 4) continue;
                    int q = Array.IndexOf(oEdges, edge);
                    if (q < 0) continue;
                    // pp is the grid direction of local slot p after the face's rotation: 0 is +I,
                    // 1 is +J, 2 is -I, 3 is -J.
                    int pp = (p + rot[f]) & 3;
                    // The neighbour's rotation is chosen so its slot q points back along pp + 2.
                    // For example, pp = 0 and q = 3 give -1, wrapped to 3, and (3 + 3) & 3 = 2 is
                    // -I. The double modulo is needed because C# % keeps a negative sign.
                    int oRot = ((pp + 2 - q) % 4 + 4) % 4;
                    int ni = I[f], nj = J[f];
                    // One step across an edge moves one cell; the breadth-first order means each
                    // face keeps the coordinate of the first path that reaches it.
                    if (pp == 0) ni += 1; else if (pp == 1) nj += 1; else if (pp == 2) ni -= 1; else nj -= 1;
                    I[other] = ni; J[other] = nj; rot[other] = oRot;
                    visited[other] = true; queue.Enqueue(other);
                }
            }
            for (int g = 0; g < nF; g++) if (visited[g]) { fI[g] = I[g]; fJ[g] = J[g]; if (rotOut != null) rotOut[g] = rot[g]; }
        }

        // Doubled lattice coordinate of one side of a grid face: 2 * face cell ± 1 along the side's direction.
        private static bool FaceSideCoord(
            Mesh mesh, int face, int edge, int[] fI, int[] fJ, int[] rotF, out int ci, out int cj)
        {
            // Outputs start at the sentinel so any failed check leaves the edge without
            // coordinates.
            ci = cj = int.MinValue;
            if (face < 0 || fI[face] == int.MinValue) return false;
            int[] fEdges = mesh.TopologyEdges.GetEdgesForFace(face);
            if (fEdges.Length != 4) return false;
            int slot = Array.IndexOf(fEdges, edge);
            if (slot < 0) return false;
            // pr is the grid direction of this side; the face's rotation is applied exactly as in
            // the grid search.
            int pr = (slot + rotF[face]) & 3;
            int di = 0, dj = 0;
            if (pr == 0) di = 1; else if (pr == 1) dj = 1; else if (pr == 2) di = -1; else dj = -1;
            // Doubled coordinate: twice the face cell plus the side's offset. For example, face
            // (2,-1) with rotation 1 and side slot 0 gives pr = 1, so the result is (4, -1).
            ci = 2 * fI[face] + di;
            cj = 2 * fJ[face] + dj;
            return true;
        }
        private double[] BoxCost(List<Point3d> pos)
        {
            // Box = Chebyshev distance on the lattice: max(|i - i0|, |j - j0|) to the nearest seed with
            // lattice coords; candidates without lattice coords stay unreachable.
            int n = IsSeed.Length; var cost = new double[n];
            // Only seed indices are kept, so each candidate scans just the seeds.
            var seedIdxList = new List<int>();
            for (int i = 0; i < n; i++) if (IsSeed[i]) seedIdxList.Add(i);
            for (int i = 0; i < n; i++)
            {
                if (IsSeed[i]) { cost[i] = 0; continue; }
                double best = double.PositiveInfinity;
                // With no lattice (lattice failed or never built) or no coordinate for this
                // candidate, the cost stays positive infinity.
                if (LatI != null && LatI[i] != int.MinValue)
                {
                    foreach (int s in seedIdxList)
                    {
                        if (LatI[s] == int.MinValue) continue;
                        // For example, seed (0,0) and candidate (3,-2) give max(3, 2) = 3. On the
                        // doubled edge lattice the same count covers half as many cells.
                        double d = Math.Max(Math.Abs(LatI[i] - LatI[s]), Math.Abs(LatJ[i] - LatJ[s]));
                        if (d < best) best = d;
                    }
                }
                cost[i] = best;
            }
            return cost;
        }

        // The quad grid mesh for a face block: the mesh itself, or the SubD control cage of its quad faces
        // with limit-surface face normals.
        private static bool BuildFaceGridMesh(Block b, out Mesh mesh, out int[] meshFaceToLocal, out HashSet<(int, int)> creaseKeys, out Vector3d[] faceLimitNormals)
        {
            // All outputs start null so the false return leaves nothing half-filled.
            mesh = null;
            meshFaceToLocal = null;
            creaseKeys = null;
            faceLimitNormals = null;
            if (b.Geo is Mesh m)
            {
                mesh = m;
                meshFaceToLocal = new int[m.Faces.Count];
                // For meshes the face index is the local candidate index; faces past the block's
                // count map to -1.
                for (int f = 0; f < m.Faces.Count; f++) meshFaceToLocal[f] = f < b.Count ? f : -1;
                // Mesh crease keys are always collected; AssignLattice applies them only under the
                // crease gate.
                creaseKeys = MeshCreaseKeys(m);
                return m.Faces.Count > 0;
            }
            if (b.Geo is SubD subd && b.SubdFaces != null)
            {
                var cage = new Mesh();
                var vmap = new Dictionary<uint, int>();
                for (SubDVertex v = subd.Vertices.First; v != null; v = v.Next)
                {
                    vmap[v.Id] = cage.Vertices.Count;
                    var p = v.ControlNetPoint;
                    cage.Vertices.Add(p.X, p.Y, p.Z);
                }
                var toLocal = new List<int>();
                var normals = new List<Vector3d>();
                for (int l = 0; l < b.SubdFaces.Length; l++)
                {
                    var f = b.SubdFaces[l];
                    // Non-quad SubD faces are left out of the cage, so those candidates get no
                    // face coordinate.
                    if (f == null || f.EdgeCount != 4) continue;
                    cage.Faces.AddFace(vmap[f.VertexAt(0).Id], vmap[f.VertexAt(1).Id], vmap[f.VertexAt(2).Id], vmap[f.VertexAt(3).Id]);
                    // toLocal[k] is the local SubD face index of cage face k, and normals[k] its
                    // limit normal, both in cage face order.
                    toLocal.Add(l);
                    normals.Add(f.SurfaceCenterNormal);
                }
                mesh = cage;
                meshFaceToLocal = toLocal.ToArray();
                faceLimitNormals = normals.ToArray();
                creaseKeys = SubdCreaseKeys(subd, cage, vmap);
                // A SubD without quads gives an empty cage and false, so its block is skipped.
                return cage.Faces.Count > 0;
            }
            return false;
        }

        // Face lattice: grid BFS from the first seed face; creases only block when the crease gate is on.
        private void AssignLattice(Block b, Mesh mesh, int[] meshFaceToLocal, HashSet<(int, int)> creaseKeys, Vector3d[] faceNormals)
        {
            // Grows the face grid for one block straight into LatI/LatJ by way of meshFaceToLocal,
            // with the same crossing and rotation rules as AssignFaceGrid.
            var te = mesh.TopologyEdges; var tv = mesh.TopologyVertices;
            mesh.FaceNormals.ComputeFaceNormals();
            int nF = mesh.Faces.Count;
            int[] I = new int[nF], J = new int[nF], rot = new int[nF];
            bool[] visited = new bool[nF];
            double flatDot = faceNormals != null ? SubdFlatDot : 0.86;
            // The crease keys always arrive here but block crossing only when the gate is on.
            var activeCreases = _forceCreaseGate ? creaseKeys : null;
            bool CanCross(int edge)
            {
                var facesOf = te.GetConnectedFaces(edge);
                if (facesOf.Length != 2) return false;
                var ev = te.GetTopologyVertices(edge);
                if (tv.ConnectedEdges(ev.I).Length != 4 || tv.ConnectedEdges(ev.J).Length != 4) return false;
                if (activeCreases != null) { var ck = ev.I < ev.J ? (ev.I, ev.J) : (ev.J, ev.I); if (activeCreases.Contains(ck)) return false; }
                Vector3d n1, n2;
                if (faceNormals != null) { n1 = faceNormals[facesOf[0]]; n2 = faceNormals[facesOf[1]]; }
                else { var a = mesh.FaceNormals[facesOf[0]]; var c = mesh.FaceNormals[facesOf[1]];
                       n1 = new Vector3d(a.X, a.Y, a.Z); n2 = new Vector3d(c.X, c.Y, c.Z); }
                return n1.X * n2.X + n1.Y * n2.Y + n1.Z * n2.Z > flatDot;
            }
            int seedFace = -1;
            // The seed face is the lowest grid face index whose candidate is a seed; other seed
            // faces get coordinates only if this grid reaches them.
            for (int f = 0; f < nF; f++)
            {
                int l = meshFaceToLocal[f];
                if (l >= 0 && IsSeed[b.Start + l]) { seedFace = f; break; }
            }
            // A non-quad seed leaves the block without coordinates.
            if (seedFace < 0 || te.GetEdgesForFace(seedFace).Length != 4) return;
            var queue = new Queue<int>();
            visited[seedFace] = true; I[seedFace] = 0; J[seedFace] = 0; rot[seedFace] = 0; queue.Enqueue(seedFace);
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                var fEdges = te.GetEdgesForFace(f);
                if (fEdges.Length != 4) continue;
                for (int p = 0; p < 4; p++)
                {
                    int edge = fEdges[p];
                    if (!CanCross(edge)) continue;
                    int other = -1;
                    foreach (int cf in te.GetConnectedFaces(edge)) if (cf != f) { other = cf; break; }
                    if (other < 0 || visited[other]) continue;
                    var oEdges = te.GetEdgesForFace(other);
                    if (oEdges.Length != 4) continue;
                    int q = Array.IndexOf(oEdges, edge);
                    if (q < 0) continue;
                    int pp = (p + rot[f]) & 3;
                    int oRot = ((pp + 2 - q) % 4 + 4) % 4;
                    int ni = I[f], nj = J[f];
                    if (pp == 0) ni += 1; else if (pp == 1) nj += 1; else if (pp == 2) ni -= 1; else nj -= 1;
                    I[other] = ni; J[other] = nj; rot[other] = oRot;
                    visited[other] = true; queue.Enqueue(other);
                }
            }
            for (int f = 0; f < nF; f++)
            {
                if (!visited[f]) continue;
                int l = meshFaceToLocal[f];
                if (l < 0) continue;
                int gi = b.Start + l;
                LatI[gi] = I[f];
                LatJ[gi] = J[f];
                // CandNormal comes from mesh.FaceNormals, so for SubD it is the cage's own face
                // normal, not the limit normal used for crossing.
                if (CandNormal != null)
                {
                    var fn = mesh.FaceNormals[f];
                    CandNormal[gi] = new Vector3d(fn.X, fn.Y, fn.Z);
                }
            }
        }

        private int[] SeedIndices()
        {
            var list = new List<int>();
            // Seed indices are in ascending candidate order.
            for (int i = 0; i < IsSeed.Length; i++) if (IsSeed[i]) list.Add(i);
            return list.ToArray();
        }

        protected override void SetSelected(int index, bool selected)
        {
            // index is a global candidate index; the same index picks the owner and the component
            // to select or deselect.
            _owners[index].SelectSubObject(_components[index], selected, true, true);
        }

        public override string Describe()
        {
            string kind;
            switch (_type)
            {
                case ComponentIndexType.MeshVertex:
                case ComponentIndexType.MeshTopologyVertex:
                case ComponentIndexType.SubdVertex:
                    kind = "vertices"; break;
                case ComponentIndexType.MeshTopologyEdge:
                case ComponentIndexType.SubdEdge:
                    kind = "edges"; break;
                case ComponentIndexType.MeshFace:
                case ComponentIndexType.SubdFace:
                    kind = "faces"; break;
                default:
                    kind = "sub-objects"; break;
            }
            // For example, 3 seeds among 120 candidate faces give "3 of 120 faces".
            return $"{SeedCount} of {CandidateCount} {kind}";
        }

        /// <summary>
        /// One object's span of candidates: global indices Start to Start + Count - 1. The SubD
        /// arrays and IdToLocal are set only for SubD geometry, and only the array for the chosen
        /// type is filled.
        /// </summary>
        private sealed class Block
        {
            public RhinoObject Ro;
            public GeometryBase Geo;
            public int Start;
            public int Count;
            public SubDEdge[] SubdEdges;
            public SubDFace[] SubdFaces;
            public SubDVertex[] SubdVerts;
            public Dictionary<uint, int> IdToLocal;
        }
    }
}
