/*
 * Checks, on small grids, which components each growth mode selects at a given fraction t01 of its
 * reach. With fromCenter off, 1.0 and 0.0 grow to opposite sides of the seed. With fromCenter on,
 * growth spreads outward on every side at once. Reset between captures makes the next capture
 * start again from the original seed instead of the grown set.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Selectinator.Selection;
using Xunit;

namespace Selectinator.Tests
{
    public class GrowthModeTests
    {
        /// <summary>
        /// Reapplies a selection that was already captured at a new fraction, without capturing
        /// again, and with no pattern filter.
        /// </summary>
        static void Apply(GrowthSelection sel, double t01, bool fromCenter = true) => sel.Apply(t01, fromCenter, PatternFilter.None, RhinoDoc.ActiveDoc);

        [Fact]
        public void NurbsGripsGrowAlongTheGrid()
        {
            // 5 x 4 control points; grip u * 4 + v; the seed is (2, 1) = 9.
            var pts = Enumerable.Range(0, 20).Select(i => new Point3d(i / 4, i % 4, 0));
            var ro = Grids.Add(Brep.CreateFromSurface(NurbsSurface.CreateFromPoints(pts, 5, 4, 3, 3)));
            Grids.SelectGrips(ro, 9);
            var u = Grids.Grow(GrowthMode.U, 1.0, fromCenter: false);
            // Seed 9 is (2, 1). Full growth one way runs along +U through (3, 1) = 13 to (4, 1) =
            // 17, the last column.
            Assert.Equal(new[] { 9, 13, 17 }, Grids.SelectedGrips(ro));
            // At 0.25 only the first step toward -U, (1, 1) = 5, is added. At 0.0 the growth
            // reaches (0, 1) = 1 at the edge of the grid.
            Apply(u, 0.25, false);
            Assert.Equal(new[] { 5, 9 }, Grids.SelectedGrips(ro));
            Apply(u, 0.0, false);
            Assert.Equal(new[] { 1, 5, 9 }, Grids.SelectedGrips(ro));
            // The UV result below is centred on grip 9 again. At 0.5 from the centre it takes one
            // step each way in U and V, giving u 1 to 3 and v 0 to 2.
            u.Reset(RhinoDoc.ActiveDoc);
            Grids.Grow(GrowthMode.UV, 0.5);
            Assert.Equal(new[] { 4, 5, 6, 8, 9, 10, 12, 13, 14 }, Grids.SelectedGrips(ro));
        }

        [Fact]
        public void NurbsGripsWrapAcrossTheSeamOfASurfaceClosedInU()
        {
            // A cylinder: 6 columns round it plus a seventh on the first; grip u * 3 + v; seed (1, 1) = 4.
            var pts = Enumerable.Range(0, 21).Select(i => new Point3d(Math.Cos(i / 3 * Math.PI / 3), Math.Sin(i / 3 * Math.PI / 3), i % 3));
            // i / 3 is the column and i % 3 the height. Column 6 lies at angle 2 pi, on top of
            // column 0, so the surface is closed in U only.
            var srf = NurbsSurface.CreateFromPoints(pts, 7, 3, 3, 2);
            Assert.True(srf.IsClosed(0));
            Assert.False(srf.IsClosed(1));
            var ro = Grids.Add(srf);
            Grids.SelectGrips(ro, 4);
            var sel = Grids.Grow(GrowthMode.U, 2.0 / 3.0);
            // Counting across the seam, no column is more than three steps from column 1 (column 4
            // is exactly three), so MaxCost is 3 and 2 / 3 of it is two steps.
            Assert.Equal(3, sel.MaxCost);
            // Two steps reach columns 0, 2 and 3 directly, and column 5 by crossing the seam.
            // Column 6, the copy of column 0, is selected as grip 19. Column 4 (grip 13) is three
            // steps away and stays out.
            Assert.Equal(new[] { 1, 4, 7, 10, 16, 19 }, Grids.SelectedGrips(ro));
        }

        [Fact]
        public void CurveGripsStepInOrderOrGrowByDistance()
        {
            var open = Grids.Add(NurbsCurve.Create(false, 3, Enumerable.Range(0, 6).Select(i => new Point3d(i, 0, 0))));
            Grids.SelectGrips(open, 2);
            Grids.Grow(GrowthMode.Curve, 0.5);
            // On six points along X, half the reach from grip 2 adds one neighbour on each side.
            Assert.Equal(new[] { 1, 2, 3 }, Grids.SelectedGrips(open));

            var ring = Grids.Add(NurbsCurve.Create(true, 3, Enumerable.Range(0, 6).Select(i => new Point3d(Math.Cos(i), Math.Sin(i), 0))));
            Grids.SelectGrips(ring, 0);
            var sel = Grids.Grow(GrowthMode.Curve, 1.0 / 3.0);
            // The periodic ring wraps, so a third of the reach from grip 0 takes grips 1 and 5,
            // one on either side of it.
            Assert.Equal(new[] { 0, 1, 5 }, Grids.SelectedGrips(ring));
            Apply(sel, 1.0, false);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, Grids.SelectedGrips(ring));

            // A hook: grip 3 is next to the seed in space but last in order.
            var hook = Grids.Add(NurbsCurve.Create(false, 3, new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 1, 0), new Point3d(0, 1, 0) }));
            Grids.SelectGrips(hook, 0);
            // From the seed at the origin, grip 3 is 1 away, grip 1 is 4 away and grip 2 is
            // sqrt(17) away, the farthest. Multiplying t01 by sqrt(17) gives the radius: 1.5 here
            // and 4 below.
            sel = Grids.Grow(GrowthMode.Spherical, 1.5 / Math.Sqrt(17));
            Assert.Equal(new[] { 0, 3 }, Grids.SelectedGrips(hook));
            Apply(sel, 4.0 / Math.Sqrt(17));
            Assert.Equal(new[] { 0, 1, 3 }, Grids.SelectedGrips(hook));
            Grids.Grow(GrowthMode.Box, 1.0);
            Assert.Equal(new[] { 0, 1, 2, 3 }, Grids.SelectedGrips(hook));
        }

        [Fact]
        public void MeshGripsGrowByDistanceOrLargestAxisGap()
        {
            var ro = Grids.Add(Grids.Mesh(4, 4));
            Grids.SelectGrips(ro, 12);
            // The seed, grip 12, is the centre (2, 2) of the 5 x 5 vertices, and each corner is
            // sqrt(8) away. This fraction is therefore a radius of 1, which takes the four direct
            // neighbours.
            var sel = Grids.Grow(GrowthMode.Spherical, 1.0 / Math.Sqrt(8));
            Assert.Equal(new[] { 7, 11, 12, 13, 17 }, Grids.SelectedGrips(ro));
            sel.Reset(RhinoDoc.ActiveDoc);
            // The largest axis gap from the centre to any grip is 2, so 0.5 allows a gap of 1 on
            // each axis. That gives the 3 x 3 block round grip 12.
            Grids.Grow(GrowthMode.Box, 0.5);
            Assert.Equal(new[] { 6, 7, 8, 11, 12, 13, 16, 17, 18 }, Grids.SelectedGrips(ro));
        }

        [Fact]
        public void MeshEdgeLoopsAndRingsGrowEachWay()
        {
            var m = Grids.Mesh(4, 4);
            var ro = Grids.Add(m);
            int E(int a, int b) => Grids.Edge(m, a, b);
            // The horizontal row of edges at y = 2; the seed E(11, 12) is its second edge.
            int[] row = { E(10, 11), E(11, 12), E(12, 13), E(13, 14) };
            Grids.Select(ro, ComponentIndexType.MeshTopologyEdge, E(11, 12));
            var loop = Grids.Grow(GrowthMode.EdgeLoop, 1.0, fromCenter: false);
            var plus = Grids.Selected(ro);
            Apply(loop, 0.0, false);
            var minus = Grids.Selected(ro);
            // The two results grow to opposite ends, so together they cover the row and they share
            // only the seed.
            Assert.Equal(row.OrderBy(i => i), plus.Union(minus).OrderBy(i => i));
            Assert.Equal(new[] { E(11, 12) }, plus.Intersect(minus));

            // Along the border the loop turns the corners and runs round the whole boundary.
            ro = Grids.Add(m);
            Grids.Select(ro, ComponentIndexType.MeshTopologyEdge, E(0, 1));
            Grids.Grow(GrowthMode.EdgeLoop, 1.0);
            // A 4 x 4 grid has 16 border edges, and E(0, 5) on the left side shows that the loop
            // turned the corner at vertex 0.
            Assert.Equal(16, Grids.Selected(ro).Length);
            Assert.Contains(E(0, 5), Grids.Selected(ro));

            ro = Grids.Add(m);
            // The vertical edges between rows y = 1 and y = 2: the ring crosses parallel edges
            // rather than following them.
            int[] ring = { E(5, 10), E(6, 11), E(7, 12), E(8, 13), E(9, 14) };
            Grids.Select(ro, ComponentIndexType.MeshTopologyEdge, E(7, 12));
            var rings = Grids.Grow(GrowthMode.EdgeRing, 1.0, fromCenter: false);
            plus = Grids.Selected(ro);
            Apply(rings, 0.0, false);
            minus = Grids.Selected(ro);
            Assert.Equal(ring.OrderBy(i => i), plus.Union(minus).OrderBy(i => i));
            Assert.Equal(new[] { E(7, 12) }, plus.Intersect(minus));
        }

        [Fact]
        public void MeshFaceLoopsWalkStripsAndBoxFillsTheLattice()
        {
            // Face (x, y) is y * 4 + x; the seed is (1, 1) = 5, whose edge slots 0 / 2 are its bottom / top.
            var ro = Grids.Add(Grids.Mesh(4, 4));
            Grids.Select(ro, ComponentIndexType.MeshFace, 5);
            var along = Grids.Grow(GrowthMode.FaceLoopAlong, 1.0, fromCenter: false);
            // Face 5 grows through slot 0 toward face 1 at 1.0, and through slot 2 toward faces 9
            // and 13 at 0.0.
            Assert.Equal(new[] { 1, 5 }, Grids.Selected(ro));
            Apply(along, 0.0, false);
            Assert.Equal(new[] { 5, 9, 13 }, Grids.Selected(ro));
            along.Reset(RhinoDoc.ActiveDoc);
            var across = Grids.Grow(GrowthMode.FaceLoopAcross, 1.0);
            // Across uses the two side slots, giving the whole row y = 1.
            Assert.Equal(new[] { 4, 5, 6, 7 }, Grids.Selected(ro));
            across.Reset(RhinoDoc.ActiveDoc);
            var both = Grids.Grow(GrowthMode.FaceLoop, 1.0);
            // FaceLoop joins both strips into a cross through face 5.
            Assert.Equal(new[] { 1, 4, 5, 6, 7, 9, 13 }, Grids.Selected(ro));
            both.Reset(RhinoDoc.ActiveDoc);
            // The face lattice crosses only sides whose ends have valence 4, so corner face 0 is off it.
            Grids.Grow(GrowthMode.Box, 0.5);
            // Without face 0, this is the 3 x 3 block of faces round face 5.
            Assert.Equal(new[] { 1, 2, 4, 5, 6, 8, 9, 10 }, Grids.Selected(ro));
        }

        [Fact]
        public void SubDEdgesAndFacesFollowTheCage()
        {
            // SubD element Ids are the cage's mesh indices + 1.
            var m = Grids.Mesh(4, 4);
            var ro = Grids.Add(SubD.CreateFromMesh(m));
            Grids.Select(ro, ComponentIndexType.SubdFace, 6);
            Grids.Grow(GrowthMode.FaceLoop, 1.0);
            // Face Id 6 is mesh face 5, so the cross matches the mesh face-loop result shifted by
            // one.
            Assert.Equal(new[] { 2, 5, 6, 7, 8, 10, 14 }, Grids.Selected(ro));

            ro = Grids.Add(SubD.CreateFromMesh(m));
            int E(int a, int b) => Grids.Edge(m, a, b) + 1;
            Grids.Select(ro, ComponentIndexType.SubdEdge, E(7, 12));
            Grids.Grow(GrowthMode.EdgeRing, 1.0);
            Assert.Equal(new[] { E(5, 10), E(6, 11), E(7, 12), E(8, 13), E(9, 14) }.OrderBy(i => i), Grids.Selected(ro));

            ro = Grids.Add(SubD.CreateFromMesh(m));
            Grids.Select(ro, ComponentIndexType.SubdEdge, E(7, 12));
            Grids.Grow(GrowthMode.EdgeLoop, 1.0);
            // The loop follows the vertical line x = 2 through mesh vertices 2, 7, 12, 17 and 22,
            // from border to border.
            Assert.Equal(new[] { E(2, 7), E(7, 12), E(12, 17), E(17, 22) }.OrderBy(i => i), Grids.Selected(ro));
        }

        [Fact]
        public void VerticesGrowByDistanceOrLattice()
        {
            var ro = Grids.Add(Grids.Mesh(4, 4));
            Grids.Select(ro, ComponentIndexType.MeshVertex, 12);
            Grids.Grow(GrowthMode.Spherical, 1.0 / Math.Sqrt(8));
            Assert.Equal(new[] { 7, 11, 12, 13, 17 }, Grids.Selected(ro));

            // The vertex lattice spans the valence-4 vertices; SubD vertex Ids are mesh indices + 1.
            ro = Grids.Add(SubD.CreateFromMesh(Grids.Mesh(6, 6)));
            Grids.Select(ro, ComponentIndexType.SubdVertex, 25);
            Grids.Grow(GrowthMode.Box, 0.5);
            // Id 25 is vertex 24, the centre (3, 3) of the 7 x 7 grid. The 3 x 3 block round it is
            // Ids 17 to 19, 24 to 26 and 31 to 33.
            Assert.Equal(new[] { 17, 18, 19, 24, 25, 26, 31, 32, 33 }, Grids.Selected(ro));
        }
    }
}
