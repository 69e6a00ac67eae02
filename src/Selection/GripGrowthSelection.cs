using System;
using System.Collections.Generic;

using Rhino.DocObjects;
using Rhino.Geometry;

namespace Selectinator.Selection;

/// <summary>
/// A seed set of control points (the selected grips of a grip-edit session) grown along the
/// control-point grid for NURBS surfaces (U / V / UV), along SubD cage loops, along a curve's own
/// control-point order, or by plain distance. Candidates are the grips of every owner involved.
/// </summary>
/// <remarks>
/// All work is in the ctor: per-owner grids, each grip's current location, owner indices,
/// per-point costs and the lattice. Accessors read plain arrays and never touch the doc.
/// </remarks>
public sealed class GripGrowthSelection : GrowthSelection
{
    /// <summary>
    /// Indexed in lockstep with every per-grip array here: _gu, _gv, IsSeed, Pos, Cost, LatI and
    /// LatJ all share the grip index.
    /// </summary>
    private readonly GripObject[] _grips;
    private readonly int          _ownerCount;
    private int[]  _gu;            // per-grip grid column on its owner (int.MinValue: not registered)
    private int[]  _gv;
    private int[]  _ueff;          // per-owner distinct column / row counts (the wrap periods)
    private int[]  _veff;
    private bool[] _closedU;       // per-owner wrap flags
    private bool[] _closedV;
    private readonly bool _forceCreaseGate;  // crease edges gate the lattice

    /// <summary>
    /// All per-grip lists (grips, ownerTag, curveFlag) must have the same length and order, and
    /// ownerTag values index the per-owner lists (ownerSurf, ownerVerts, ownerMesh).
    /// </summary>
    private GripGrowthSelection(GrowthMode mode, List<GripObject> grips, List<int> ownerTag, List<NurbsSurface> ownerSurf, List<SubDVertex[]> ownerVerts, List<Mesh> ownerMesh, List<int> curveFlag, bool forceCreaseGate, int ownerCount)
    {
        Mode        = mode;
        _grips      = grips.ToArray();
        _ownerCount = ownerCount;
        _forceCreaseGate = forceCreaseGate;

        int n = _grips.Length;
        IsSeed = new bool[n];
        Point3d[] pos = new Point3d[n];
        for (int i = 0; i < n; i++)
        {
            pos[i]     = _grips[i].CurrentLocation;
            // Seeds are read once here; the selection state is not re-read later, so grips
            // selected afterwards are not seeds.
            IsSeed[i]  = _grips[i].IsSelected(false) > 0;
        }
        Pos = pos;
        // Must run before any mode branch: the grid, vertex-loop and lattice code all read _gu,
        // _gv, _ueff, _veff and the wrap flags it fills.
        ComputeSurfaceGrid(ownerTag, ownerSurf);
        // Axis modes: distances along the owner's control-point grid.
        if (mode == GrowthMode.U || mode == GrowthMode.V)
        {
            GridPlusMinus(mode, ownerTag, out double[] up, out double[] um);
            DirPlus = up;
            DirMinus = um;
            Cost = ToCost(up, um);
        }
        else if (mode == GrowthMode.UV)
        {
            // Both: Chebyshev distance on the owner's lattice.
            Cost = GridCost(mode, ownerTag);
        }
        else if (IsVertexLoopMode(mode))
        {
            VertexLoopPlusMinus(ownerTag, ownerVerts, mode, out double[] vpl, out double[] vmi);
            Cost = ToCost(vpl, vmi);
            // Plain VertexLoop keeps only the merged cost; the Along and Across variants also
            // expose the two directions.
            if (mode != GrowthMode.VertexLoop)
            {
                DirPlus = vpl;
                DirMinus = vmi;
            }
        }
        else if (mode == GrowthMode.Curve)
        {
            // Control-point order along the curve; closed curves wrap, open ones grow both ways
            // from their seeds.
            CurvePlusMinus(ownerTag, curveFlag, out double[] cp, out double[] cm);
            DirPlus = cp;
            DirMinus = cm;
            Cost = ToCost(cp, cm);
        }
        else if (mode == GrowthMode.Box)
        {
            Cost = ChebyshevCost(pos);
        }
        else
        {
            Cost = EuclideanCost(pos);
        }
        // Runs after Cost is set by whichever mode branch applied.
        FinalizeCosts();

        // A failure here leaves the costs intact; the lattice fields are nulled so nothing reads a
        // half-built lattice.
        try { ComputeGripLattice(ownerTag, ownerVerts, ownerMesh); }
        catch { LatI = null; LatJ = null; MotifCells = null; } // lattice build is best-effort
    }

    /// <summary>Elementwise min of the two directions (NaN entries and a null minus are skipped) - the cost.</summary>
    private static double[] ToCost(double[] plus, double[] minus)
    {
        double[] cost = new double[plus.Length];
        for (int i = 0; i < plus.Length; i++)
        {
            // A grip whose two directions are both NaN, meaning it is off-axis, ends at +infinity
            // and is never reached.
            double v = double.PositiveInfinity;
            if (!double.IsNaN(plus[i]) && plus[i] < v) v = plus[i];
            // A null minus means only the plus direction counts.
            if (minus != null && !double.IsNaN(minus[i]) && minus[i] < v) v = minus[i];
            cost[i] = v;
        }
        return cost;
    }

    /// <summary>True for the NURBS grid modes.</summary>
    public static bool IsGridMode(GrowthMode m) => m == GrowthMode.U || m == GrowthMode.V || m == GrowthMode.UV;
    public static bool IsVertexLoopMode(GrowthMode m) => m == GrowthMode.VertexLoopAlong || m == GrowthMode.VertexLoopAcross || m == GrowthMode.VertexLoop;

    /// <summary>The multi-owner grips factory: every owner in <paramref name="objectsWithGrips"/> that has
    /// a selected grip is gathered. Null when there is nothing to grow, or when an owner does not fit
    /// the mode (no NURBS surface for U/V/UV, no SubD for the loop modes, no curve for Curve).</summary>
    public static GripGrowthSelection TryCreate(IEnumerable<RhinoObject> objectsWithGrips, GrowthMode mode, bool forceCreaseGate = false)
    {
        var grips = new List<GripObject>();
        var tags = new List<int>();
        var surfs = new List<NurbsSurface>();
        var verts = new List<SubDVertex[]>();
        var meshes = new List<Mesh>();
        var flags = new List<int>();
        int owners = 0;
        bool anySeed = false;

        foreach (RhinoObject obj in objectsWithGrips)
        {
            // Owners without grips are skipped before any mode check, so they can never cause a
            // null return.
            GripObject[] gs = obj.GetGrips();
            if (gs == null || gs.Length == 0)
            {
                continue;
            }
            bool hasSel = false;
            foreach (GripObject gp in gs)
            {
                if (gp.IsSelected(false) > 0)
                {
                    hasSel = true;
                    break;
                }
            }
            // Grip-on owners with nothing selected contribute no candidates at all.
            if (!hasSel)
            {
                continue;
            }
            NurbsSurface surface = UnderlyingNurbs(obj);
            SubDVertex[] cage = SubDVerts(obj);
            int cf = CurveFlag(obj);
            // A single unfit owner rejects the whole capture rather than being skipped.
            if (IsGridMode(mode) && surface == null)
            {
                return null;
            }
            if (IsVertexLoopMode(mode) && cage == null)
            {
                return null;
            }
            if (mode == GrowthMode.Curve && cf == 0)
            {
                return null;
            }
            // Owner numbers count only the accepted objects, so they stay dense from 0 and match
            // the positions in verts, surfs and meshes.
            int owner = owners++;
            verts.Add(cage);
            surfs.Add(surface);
            meshes.Add(obj.Geometry as Mesh);   // per owner, possibly null
            // Every grip of the owner becomes a candidate, not only its selected ones.
            foreach (GripObject g in gs)
            {
                grips.Add(g);
                tags.Add(owner);
                flags.Add(cf);
                if (g.IsSelected(false) > 0)
                {
                    anySeed = true;
                }
            }
        }

        if (!anySeed || grips.Count == 0)
        {
            return null;
        }

        var sg = new GripGrowthSelection(mode, grips, tags, surfs, verts, meshes, flags, forceCreaseGate, owners);
        return sg.IsValid ? sg : null;
    }

    private static NurbsSurface UnderlyingNurbs(RhinoObject ro)
    {
        GeometryBase geo = ro.Geometry;
        Surface srf = null;
        // Only single-face breps qualify, because a polysurface has no single control grid.
        if (geo is Brep bp && bp.Faces.Count == 1)
        {
            srf = bp.Faces[0].UnderlyingSurface();
        }
        else if (geo is Surface s)
        {
            srf = s;
        }
        // A surface that is already NURBS is used as is; any other surface is converted. If the
        // geometry is neither a surface nor a single-face brep, the result is null.
        return srf as NurbsSurface ?? srf?.ToNurbsSurface();
    }

    /// <summary>
    /// (i, j) grid coordinates per owner lattice: each grip maps to the control point coincident with
    /// its current location. Unmatched grips stay unregistered; their U/V candidacy is void.
    /// </summary>
    private void ComputeSurfaceGrid(List<int> ownerTag, List<NurbsSurface> ownerSurf)
    {
        int n = _grips.Length;
        _gu = new int[n];
        _gv = new int[n];
        for (int i = 0; i < n; i++)
        {
            _gu[i] = int.MinValue;
            _gv[i] = int.MinValue;
        }

        int ownerCount = ownerSurf.Count;
        _ueff = new int[ownerCount];
        _veff = new int[ownerCount];
        _closedU = new bool[ownerCount];
        _closedV = new bool[ownerCount];
        for (int o = 0; o < ownerCount; o++)
        {
            NurbsSurface srf = ownerSurf[o];
            if (srf == null)
            {
                _ueff[o] = -1;
                _veff[o] = -1;
                continue;
            }

            int cu = srf.Points.CountU, cv = srf.Points.CountV;
            // Index 0 is the U direction and index 1 is V.
            _closedU[o] = srf.IsClosed(0);
            _closedV[o] = srf.IsClosed(1);
            var locToGrid = new Dictionary<(long, long, long), (int, int)>();
            for (int u = 0; u < cu; u++)
            {
                for (int v = 0; v < cv; v++)
                {
                    (long, long, long) key = LocKey(srf.Points.GetControlPoint(u, v).Location);
                    // The first (u, v) wins for coincident control points, such as duplicated seam
                    // or pole points. Every grip at that location then maps to the same grid cell.
                    if (!locToGrid.ContainsKey(key))
                    {
                        locToGrid[key] = (u, v);
                    }
                }
            }
            int maxI = 0, maxJ = 0;
            for (int gi = 0; gi < n; gi++)
            {
                // A grip that was moved off its control point no longer matches and stays
                // unregistered.
                if (ownerTag[gi] == o && locToGrid.TryGetValue(LocKey(_grips[gi].CurrentLocation), out (int u, int v) uv))
                {
                    _gu[gi] = uv.u;
                    _gv[gi] = uv.v;
                    maxI = Math.Max(maxI, uv.u);
                    maxJ = Math.Max(maxJ, uv.v);
                }
            }
            // The period is derived from the matched grips only. For example, if matched columns
            // run 0..7, the period is 8 even when CountU is larger.
            _ueff[o] = maxI + 1;  // highest matched index + 1: the wrap period
            _veff[o] = maxJ + 1;
        }
    }

    /// <summary>Location quantization for grip↔CV joining (1e-6 model-units).</summary>
    private static (long, long, long) LocKey(Point3d p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));

    /// <summary>Distance between two lattice coordinates, wrapping on closed axes so a cyclic owner
    /// really is a ring (seam neighbors adjacent) instead of an open plane. Open axes: the plain |a-b|.</summary>
    private static int AxisDist(int a, int b, int period, bool closed)
    {
        int d = Math.Abs(a - b);
        // For example, with a=1, b=7, period 8 and the axis closed, d=6 becomes min(6, 2)=2.
        return closed && period > 0 ? Math.Min(d, period - d) : d;
    }

    /// <summary>Curve kind: 0 = not a curve, 1 = open curve (no wrap), 2 = closed/periodic curve.</summary>
    private static int CurveFlag(RhinoObject ro)
    {
        if (!(ro.Geometry is Curve crv))
        {
            return 0;
        }
        // Periodic curves count as closed even when IsClosed alone would not report it.
        return crv.IsClosed || crv.IsPeriodic ? 2 : 1;
    }
    /// <summary>The SubD's live (non-deleted) vertices, or null for a non-SubD object.</summary>
    private static SubDVertex[] SubDVerts(RhinoObject ro)
    {
        if (!(ro.Geometry is SubD sub))
        {
            return null;
        }

        var list = new List<SubDVertex>();
        for (SubDVertex v = sub.Vertices.First; v != null; v = v.Next)
        {
            if (!v.IsDeleted)
            {
                list.Add(v);
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Brute force over every seed, O(candidates × seeds). A seed's cost is 0 even when other seeds
    /// sit nearby.
    /// </summary>
    private double[] EuclideanCost(Point3d[] pos)
    {
        int n = pos.Length;
        int[] seedIdx = SeedIndices();
        var cost = new double[n];
        for (int i = 0; i < n; i++)
        {
            if (IsSeed[i])
            {
                cost[i] = 0;
            }
            else
            {
                double best = double.PositiveInfinity;
                foreach (int s in seedIdx)
                {
                    double d = pos[i].DistanceTo(pos[s]);
                    if (d < best)
                    {
                        best = d;
                    }
                }

                cost[i] = best;
            }
        }

        return cost;
    }

    private double[] ChebyshevCost(Point3d[] pos)
    {
        int n = pos.Length;
        int[] seedIdx = SeedIndices();
        var cost = new double[n];
        for (int i = 0; i < n; i++)
        {
            if (IsSeed[i])
            {
                cost[i] = 0;
            }
            else
            {
                double best = double.PositiveInfinity;
                foreach (int s in seedIdx)
                {
                    // Box mode: the largest per-axis gap, so the cost contours are axis-aligned
                    // cubes.
                    double d = Math.Max(Math.Max(Math.Abs(pos[i].X - pos[s].X), Math.Abs(pos[i].Y - pos[s].Y)), Math.Abs(pos[i].Z - pos[s].Z));
                    if (d < best)
                    {
                        best = d;
                    }
                }

                cost[i] = best;
            }
        }

        return cost;
    }

    /// <summary>
    /// Grid distance between each candidate and its nearest seed on the same owner lattice.
    /// U walks the grips of one control-point row (same grip V), V one column (same grip U),
    /// UV takes the larger of the two axis distances (Chebyshev).
    /// </summary>
    private double[] GridCost(GrowthMode mode, List<int> ownerTag)
    {
        int n = _grips.Length;
        int[] seedIdx = SeedIndices();
        var cost = new double[n];
        for (int i = 0; i < n; i++)
        {
            if (IsSeed[i])
            {
                cost[i] = 0;
            }
            else if (_gu[i] == int.MinValue)
            {
                cost[i] = double.PositiveInfinity;  // unregistered grip: no grid position
            }
            else
            {
                int own = ownerTag[i];
                double best = double.PositiveInfinity;
                foreach (int s in seedIdx)
                {
                    // Seeds on other owners or unregistered seeds never contribute, so growth
                    // never crosses between objects.
                    if (ownerTag[s] != own || _gu[s] == int.MinValue)
                    {
                        continue;
                    }
                    // Closed axes wrap, so growth continues across the seam.
                    int du = AxisDist(_gu[i], _gu[s], _ueff[own], _closedU[own]);
                    int dv = AxisDist(_gv[i], _gv[s], _veff[own], _closedV[own]);
                    double d;
                    if (mode == GrowthMode.U)
                    {
                        // For example, a seed at (2,5) and a candidate at (6,5) give du=4; a
                        // candidate at (6,4) is unreachable in U mode.
                        d = _gv[i] == _gv[s] ? du : double.PositiveInfinity;
                    }
                    else if (mode == GrowthMode.V)
                    {
                        d = _gu[i] == _gu[s] ? dv : double.PositiveInfinity;
                    }
                    else
                    {
                        d = Math.Max(du, dv);  // UV: same owner's lattice, either axis
                    }

                    if (d < best)
                    {
                        best = d;
                    }
                }

                cost[i] = best;
            }
        }

        return cost;
    }
    /// <summary>Elementwise min merge into <paramref name="arr"/> (the running ± directions).</summary>
    private static void MergeMin(double[] arr, int i, double v)
    {
        // A NaN input never overwrites a value. A NaN slot is replaced by the first real value.
        if (double.IsNaN(v))
        {
            return;
        }

        if (double.IsNaN(arr[i]) || v < arr[i])
        {
            arr[i] = v;
        }
    }

    /// <summary>
    /// Lattice coordinates for the grips: registered NURBS grips take their grid position; when none
    /// is registered, mesh owners and then SubD control cages are laid out as vertex lattices.
    /// </summary>
    private void ComputeGripLattice(List<int> ownerTag, List<SubDVertex[]> ownerVerts, List<Mesh> ownerMesh)
    {
        int n = _grips.Length;
        LatI = new int[n];
        LatJ = new int[n];
        for (int i = 0; i < n; i++)
        {
            LatI[i] = int.MinValue;
            LatJ[i] = int.MinValue;
        }

        // The NURBS grid takes priority. The mesh and SubD layouts below run only if no grip
        // registered on any owner.
        bool any = false;
        for (int i = 0; i < n; i++)
        {
            if (_gu[i] != int.MinValue)
            {
                LatI[i] = _gu[i];
                LatJ[i] = _gv[i];
                any = true;
            }
        }

        if (!any && ownerMesh != null)
        {
            // Mesh owners: a grip's index is its mesh vertex index.
            for (int m = 0; m < ownerMesh.Count; m++)
            {
                Mesh om = ownerMesh[m];
                if (om == null)
                {
                    continue;
                }
                var grid = new int[om.Vertices.Count];
                for (int k = 0; k < grid.Length; k++) grid[k] = -1;
                for (int i = 0; i < n; i++)
                {
                    // Grips whose index falls outside the vertex range keep the -1 mapping,
                    // meaning no grip.
                    if (ownerTag[i] == m && _grips[i].Index >= 0 && _grips[i].Index < grid.Length)
                        grid[_grips[i].Index] = i;
                }
                HashSet<(int, int)> keys = _forceCreaseGate ? MeshCreaseKeys(om) : null;
                AssignVertexLattice(om, grid, IsSeed, LatI, LatJ, null, keys, null);
            }
        }

        if (!any && ownerVerts != null)
        {
            // This assumes each owner's grips are contiguous and in SubD vertex order, which
            // TryCreate's per-owner append provides. Cage vertex k then maps to grip start+k.
            var startIdx = new Dictionary<int, int>();  // first grip index of each owner = block offset
            for (int i = 0; i < n; i++)
            {
                if (!startIdx.ContainsKey(ownerTag[i]))
                {
                    startIdx[ownerTag[i]] = i;
                }
            }

            for (int o = 0; o < ownerVerts.Count; o++)
            {
                SubDVertex[] vs = ownerVerts[o];
                if (vs == null || vs.Length == 0 || !startIdx.TryGetValue(o, out int start))
                {
                    continue;
                }

                var sm = new Mesh();
                var vIdx = new Dictionary<uint, int>();
                for (int i = 0; i < vs.Length; i++)
                {
                    SubDVertex v = vs[i];
                    vIdx[v.Id] = sm.Vertices.Count;
                    Point3d cv = v.ControlNetPoint;
                    sm.Vertices.Add(cv.X, cv.Y, cv.Z);
                }
                var faces = new Dictionary<uint, SubDFace>();
                foreach (SubDVertex v in vs)
                {
                    foreach (SubDEdge e in v.Edges)
                    {
                        for (int fi = 0; fi < e.FaceCount; fi++)
                        {
                            SubDFace f = e.FaceAt(fi);
                            // Only quads enter the helper mesh, so triangles and n-gons leave gaps
                            // in the lattice.
                            if (f != null && f.EdgeCount == 4 && !faces.ContainsKey(f.Id))
                            {
                                faces[f.Id] = f;
                            }
                        }
                    }
                }
                var normals = new List<Vector3d>();
                foreach (SubDFace f in faces.Values)
                {
                    if (vIdx.TryGetValue(f.VertexAt(0).Id, out int a)
                        && vIdx.TryGetValue(f.VertexAt(1).Id, out int b)
                        && vIdx.TryGetValue(f.VertexAt(2).Id, out int c)
                        && vIdx.TryGetValue(f.VertexAt(3).Id, out int d))
                    {
                        sm.Faces.AddFace(a, b, c, d);
                        // Normals are kept parallel to the faces actually added, so both lists
                        // stay in the same order.
                        normals.Add(f.SurfaceCenterNormal);
                    }
                }

                // Every edge not tagged Smooth or SmoothX joins the crease set.
                HashSet<(int, int)> crease = null;
                if (_forceCreaseGate)
                {
                    Rhino.Geometry.Collections.MeshTopologyVertexList top = sm.TopologyVertices;
                    crease = new HashSet<(int, int)>();
                    foreach (SubDVertex v in vs)
                    {
                        foreach (SubDEdge e in v.Edges)
                        {
                            if (e != null && e.Tag != SubDEdgeTag.Smooth && e.Tag != SubDEdgeTag.SmoothX && e.VertexFrom != null && e.VertexTo != null
                                && vIdx.TryGetValue(e.VertexFrom.Id, out int iFrom) && vIdx.TryGetValue(e.VertexTo.Id, out int iTo))
                            {
                                // Keys use topology vertex indices and are stored as (low, high) so
                                // either edge direction finds the same key.
                                int qa = top.TopologyVertexIndex(iFrom);
                                int qb = top.TopologyVertexIndex(iTo);
                                crease.Add(qa < qb ? (qa, qb) : (qb, qa));
                            }
                        }
                    }
                }

                var grid = new int[sm.Vertices.Count];
                for (int k = 0; k < grid.Length; k++)
                {
                    grid[k] = start + k;
                }

                AssignVertexLattice(sm, grid, IsSeed, LatI, LatJ, null, crease, normals.ToArray());
            }
        }

        // Runs even when no lattice coordinates were assigned.
        FinalizeLattice();
        ComputeGrowAxisFromCost();
    }

    /// <summary>Plus/minus = forward/back along the owner lattice's u (U) / v (V), wrapping on closed
    /// owners; NaN outside the axis.</summary>
    private void GridPlusMinus(GrowthMode mode, List<int> ownerTag, out double[] plus, out double[] minus)
    {
        int n = _grips.Length;
        int[] seedIdx = SeedIndices();
        plus = new double[n];
        minus = new double[n];
        for (int i = 0; i < n; i++)
        {
            if (IsSeed[i])
            {
                plus[i] = 0;
                minus[i] = 0;
                continue;
            }

            plus[i] = double.NaN;
            minus[i] = double.NaN;
            if (_gu[i] == int.MinValue)
            {
                continue;
            }

            int own = ownerTag[i];
            bool useU = mode == GrowthMode.U;
            int period = useU ? _ueff[own] : _veff[own];
            bool closed = useU ? _closedU[own] : _closedV[own];
            foreach (int s in seedIdx)
            {
                if (ownerTag[s] != own || _gu[s] == int.MinValue)
                {
                    continue;
                }

                // Candidate is on the seed's row (U) / column (V)?
                if (useU ? _gv[i] != _gv[s] : _gu[i] != _gu[s])
                {
                    continue;
                }

                // Each candidate keeps its nearest seed in each direction independently.
                int d = useU ? _gu[i] - _gu[s] : _gv[i] - _gv[s];// > 0: plus
                if (closed && period > 0)
                {
                    // The double modulo keeps the result in [0, period). For example, d=-3 with
                    // period 8 gives dPlus 5 and dMinus 3.
                    int dPlus = ((d % period) + period) % period;
                    int dMinus = ((-d % period) + period) % period;
                    MergeMin(plus, i, dPlus);
                    MergeMin(minus, i, dMinus);
                }
                else
                {
                    // On an open axis a candidate gets only the side it lies on. A candidate at
                    // d=0 on the seed's line gets 0 both ways.
                    if (d >= 0)
                    {
                        MergeMin(plus, i, d);
                    }

                    if (d <= 0)
                    {
                        MergeMin(minus, i, -d);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plus/minus for the SubD loop modes: per owner, the seeds are mapped onto the cage's vertices
    /// and <see cref="VertexTopology.SubDVertexLoop"/> supplies the distances, merged per grip.
    /// </summary>
    private void VertexLoopPlusMinus(List<int> ownerTag, List<SubDVertex[]> ownerVerts, GrowthMode mode, out double[] plus, out double[] minus)
    {
        int n = _grips.Length;
        plus = new double[n];
        minus = new double[n];
        for (int i = 0; i < n; i++)
        {
            plus[i] = IsSeed[i] ? 0 : double.NaN;
            minus[i] = IsSeed[i] ? 0 : double.NaN;
        }

        // Drag direction = the seeds' best-fit-plane normal (unset for fewer than 3 seeds or a failed fit).
        Vector3d drag = Vector3d.Unset;
        var pts = new List<Point3d>();
        for (int i = 0; i < n; i++)
        {
            if (IsSeed[i])
            {
                pts.Add(_grips[i].CurrentLocation);
            }
        }

        // With fewer than 3 seeds, or when the fit fails, drag stays Unset and the SubD loop
        // receives no direction.
        if (pts.Count >= 3 && Plane.FitPlaneToPoints(pts, out Plane fit) == PlaneFitResult.Success)
        {
            drag = fit.Normal;
        }

        for (int o = 0; o < ownerVerts.Count; o++)
        {
            SubDVertex[] vs = ownerVerts[o];
            if (vs == null || vs.Length == 0)
            {
                continue;
            }

            var seed = new bool[vs.Length];
            for (int i = 0; i < n; i++)
            {
                if (ownerTag[i] != o)
                {
                    continue;
                }

                // This assumes a grip's Index equals its position in the live-vertex array. Grips
                // out of range are ignored.
                int idx = _grips[i].Index;
                if (idx >= 0 && idx < vs.Length)
                {
                    seed[idx] = IsSeed[i];
                }
            }

            (double[] pl, double[] mi) = VertexTopology.SubDVertexLoop(vs, seed, mode, drag);
            for (int i = 0; i < n; i++)
            {
                if (ownerTag[i] != o)
                {
                    continue;
                }

                int idx = _grips[i].Index;
                if (idx < 0 || idx >= pl.Length)
                {
                    continue;
                }

                MergeMin(plus, i, pl[idx]);
                // The loop may return no minus array; the minus entries then stay NaN except at
                // the seeds.
                if (mi != null)
                {
                    MergeMin(minus, i, mi[idx]);
                }
            }
        }
    }
    /// <summary>
    /// Plus/minus for control-point curve growth: along the owner's control-point order (grip index).
    /// Closed-flagged owners wrap the cycle (grip count on that object); open curves grow both ways
    /// from their seeds; grips of non-curve owners (flag 0) are skipped.
    /// </summary>
    private void CurvePlusMinus(List<int> ownerTag, List<int> curveFlag, out double[] plus, out double[] minus)
    {
        int n = _grips.Length;
        int[] seedIdx = SeedIndices();
        plus = new double[n];
        minus = new double[n];
        for (int i = 0; i < n; i++)
        {
            plus[i] = IsSeed[i] ? 0 : double.NaN;
            minus[i] = IsSeed[i] ? 0 : double.NaN;
        }

        var maxK = new Dictionary<int, int>();
        for (int i = 0; i < n; i++)
        {
            // The highest grip index per curve owner is taken as the cycle length minus one.
            if (curveFlag[i] != 0 && (!maxK.TryGetValue(ownerTag[i], out int m) || _grips[i].Index > m))
            {
                maxK[ownerTag[i]] = _grips[i].Index;
            }
        }

        for (int i = 0; i < n; i++)
        {
            if (IsSeed[i] || curveFlag[i] == 0)
            {
                continue;
            }

            bool closed = curveFlag[i] == 2;
            int own = ownerTag[i];
            // For example, grip indices 0..9 give a cycle of 10. Then gi=1 and gs=8 give plus 3
            // and minus 7.
            int cycle = (maxK.TryGetValue(own, out int mk) ? mk : 0) + 1;  // grip count on this object
            int gi = _grips[i].Index;
            foreach (int s in seedIdx)
            {
                if (ownerTag[s] != own)
                {
                    continue;
                }

                int gs = _grips[s].Index;
                if (closed && cycle > 0)
                {
                    int dPlus = ((gi - gs) % cycle + cycle) % cycle;
                    int dMinus = ((gs - gi) % cycle + cycle) % cycle;
                    MergeMin(plus, i, dPlus);
                    MergeMin(minus, i, dMinus);
                }
                else
                {
                    int d = gi - gs;
                    if (d >= 0)
                    {
                        MergeMin(plus, i, d);
                    }

                    if (d <= 0)
                    {
                        MergeMin(minus, i, -d);
                    }
                }
            }
        }
    }

    private int[] SeedIndices()
    {
        var list = new List<int>();
        for (int i = 0; i < IsSeed.Length; i++)
        {
            if (IsSeed[i])
            {
                list.Add(i);
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// This changes the document's selection state directly.
    /// </summary>
    protected override void SetSelected(int index, bool selected) => _grips[index].Select(selected);

    public override string Describe()
    {
        string noun = _ownerCount == 1 ? "object" : "objects";
        // Example output: "3 of 40 control points (2 objects)".
        return $"{SeedCount} of {CandidateCount} control points ({_ownerCount} {noun})";
    }
}
