/*
 * Checks each PatternFilter type by the exact grip or face indices it leaves selected after
 * growth. Grids.Grow grows the current selection at a fraction of full reach, 1.0 throughout, and
 * thins it through the filter. GrowthSelection.Apply reapplies on the same seeds with new
 * settings, and Reset returns the document to the seeds. The Line and Surface helpers give 1-D and
 * 2-D grids where each cell's distance from the seed reads straight off its index.
 */
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Selectinator.Selection;
using Xunit;

namespace Selectinator.Tests
{
    public class PatternTests
    {
        /// <summary>
        /// Nth serves as the step for EveryNth, the spacing for Tile and the order for the
        /// fractals; keep is a fraction from 0 to 1.
        /// </summary>
        static PatternFilter Filter(PatternType type, int nth = 1, double keep = 1.0, int offset = 0) =>
            new PatternFilter { Type = type, Nth = nth, KeepFraction = keep, Offset = offset };

        // A straight open curve of n control points, grip 0 selected, grown along its order.
        static (RhinoObject ro, GrowthSelection sel) Line(int n, PatternFilter filter)
        {
            var ro = Grids.Add(NurbsCurve.Create(false, 3, Enumerable.Range(0, n).Select(i => new Point3d(i, 0, 0))));
            Grids.SelectGrips(ro, 0);
            return (ro, Grids.Grow(GrowthMode.Curve, 1.0, true, filter));
        }

        // A 5 x 5 NURBS control grid, grip u * 5 + v, the middle one (12) selected, grown by Box.
        static RhinoObject Surface(PatternFilter filter)
        {
            var pts = Enumerable.Range(0, 25).Select(i => new Point3d(i / 5, i % 5, 0));
            var ro = Grids.Add(NurbsSurface.CreateFromPoints(pts, 5, 5, 3, 3));
            Grids.SelectGrips(ro, 12);
            Grids.Grow(GrowthMode.Box, 1.0, true, filter);
            return ro;
        }

        [Fact]
        public void EveryNthKeepsEveryNthBand()
        {
            var (ro, sel) = Line(10, Filter(PatternType.EveryNth, 3));
            // Nth 3 keeps grips 0, 3, 6 and 9, whose distance from grip 0 is a multiple of 3; Nth
            // 1 keeps all ten.
            Assert.Equal(new[] { 0, 3, 6, 9 }, Grids.SelectedGrips(ro));
            sel.Apply(1.0, true, Filter(PatternType.EveryNth, 1), null);
            Assert.Equal(10, Grids.SelectedGrips(ro).Length);
        }

        [Fact]
        public void RandomReseedsAndOnlyAddsAsKeepRises()
        {
            var (ro, sel) = Line(40, Filter(PatternType.Random, keep: 0.5));
            var first = Grids.SelectedGrips(ro);
            Assert.InRange(first.Length, 5, 35);
            sel.Reseed(1);
            // After Reseed(1) the same keep fraction picks a different set.
            sel.Apply(1.0, true, Filter(PatternType.Random, keep: 0.5), null);
            var second = Grids.SelectedGrips(ro);
            Assert.NotEqual(first, second);
            sel.Apply(1.0, true, Filter(PatternType.Random, keep: 0.8), null);
            var more = Grids.SelectedGrips(ro);
            // Raising keep from 0.5 to 0.8 only adds grips: every grip kept at 0.5 is still kept.
            Assert.Subset(more.ToHashSet(), second.ToHashSet());
            Assert.True(more.Length > second.Length);
        }

        [Fact]
        public void GradientRunsShortenAsGapsGrow()
        {
            var (ro, _) = Line(20, Filter(PatternType.Gradient, keep: 0.5));
            // Kept runs 0-4, 6-9, 12-14 and 18-19 (5, 4, 3 and 2 grips) with gaps of 1, 2 and 3
            // between them, 14 of 20.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 6, 7, 8, 9, 12, 13, 14, 18, 19 }, Grids.SelectedGrips(ro));
        }

        [Fact]
        public void TileRepeatsTheMotifWithSpacingAndOffset()
        {
            // 7 x 7 faces, face (x, y) = y * 7 + x, seed (3, 3); lattice i runs toward -y, j toward +x.
            var ro = Grids.Add(Grids.Mesh(7, 7));
            Grids.Select(ro, ComponentIndexType.MeshFace, 24);
            var sel = Grids.Grow(GrowthMode.Spherical, 1.0, true, Filter(PatternType.Tile, 1));
            // Spacing 1 keeps every second face both ways from the seed, x and y in 1, 3, 5.
            Assert.Equal(new[] { 8, 10, 12, 22, 24, 26, 36, 38, 40 }, Grids.Selected(ro));
            sel.Apply(1.0, true, Filter(PatternType.Tile, 1, offset: 1), null);
            // Offset 1 shifts rows y = 1 and 5 by one face, to x = 0, 2, 4, 6, while the seed's
            // row stays put.
            Assert.Equal(new[] { 7, 9, 11, 13, 22, 24, 26, 35, 37, 39, 41 }, Grids.Selected(ro));
        }

        [Fact]
        public void CurveFractalKeepsTheCellsTheCurveVisits()
        {
            // Hilbert order 1 spans the grid as a U: columns u = 0 and u = 4, and row v = 4.
            var ro = Surface(Filter(PatternType.Hilbert, 1));
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 9, 14, 19, 20, 21, 22, 23, 24 }, Grids.SelectedGrips(ro));
        }

        [Fact]
        public void BlockFractalKeepsTheCellsInsideIt()
        {
            // The order-1 carpet scaled over the grid leaves out the seed's four diagonal neighbours.
            var ro = Surface(Filter(PatternType.SierpinskiCarpet, 1));
            Assert.Equal(Enumerable.Range(0, 25).Except(new[] { 6, 8, 16, 18 }), Grids.SelectedGrips(ro));
        }

        [Fact]
        public void CreaseGatingStopsTheTileLattice()
        {
            // 7 x 7 SubD faces with a crease down x = 3; the seed face (1, 3) has Id 23.
            var subd = SubD.CreateFromMesh(Grids.Mesh(7, 7));
            // Tags every edge with both ends on x = 3, a crease running from border to border.
            foreach (var e in subd.Edges)
                if (e.VertexFrom.ControlNetPoint.X == 3 && e.VertexTo.ControlNetPoint.X == 3) e.Tag = SubDEdgeTag.Crease;
            var ro = Grids.Add(subd);
            Grids.Select(ro, ComponentIndexType.SubdFace, 23);
            var tile = Filter(PatternType.Tile, 0);
            var open = Grids.Grow(GrowthMode.Spherical, 1.0, true, tile);
            // Without gating the lattice spreads over 45 of the 49 faces, on both sides of the
            // crease.
            Assert.Equal(45, Grids.Selected(ro).Length);
            open.Reset(RhinoDoc.ActiveDoc);
            Grids.Grow(GrowthMode.Spherical, 1.0, true, tile, crease: true);
            // SubD face Ids here are one more than the mesh face index, so (id - 1) % 7 is x;
            // every kept face lies left of the crease.
            Assert.All(Grids.Selected(ro), id => Assert.True((id - 1) % 7 < 3));
            Assert.Equal(19, Grids.Selected(ro).Length);

            // A mesh whose faces right of x = 3 use their own vertices there: the edges are unwelded.
            var m = Grids.Mesh(7, 7);
            var seam = new int[8];
            // The seam vertices are added to m itself, so copying all of m's vertices into split
            // keeps old and new indices alike.
            for (int y = 0; y <= 7; y++) seam[y] = m.Vertices.Add(3, y, 0);
            var split = new Mesh();
            for (int v = 0; v < m.Vertices.Count; v++) split.Vertices.Add(m.Vertices[v].X, m.Vertices[v].Y, m.Vertices[v].Z);
            for (int f = 0; f < m.Faces.Count; f++)
            {
                var fc = m.Faces[f];
                // Vertex v of the 8 x 8 grid is (v % 8, v / 8); faces with x >= 3 take the seam
                // copy of each corner on x = 3, so they share no vertex with the faces to their
                // left.
                int S(int v) => f % 7 >= 3 && v % 8 == 3 && v < 64 ? seam[v / 8] : v;
                split.Faces.AddFace(S(fc.A), S(fc.B), S(fc.C), S(fc.D));
            }
            ro = Grids.Add(split);
            Grids.Select(ro, ComponentIndexType.MeshFace, 22);
            // Seed 22 is face (1, 3); the unwelded seam stops growth as the SubD crease did,
            // leaving the same 19 faces.
            Grids.Grow(GrowthMode.Spherical, 1.0, true, tile, crease: true);
            Assert.All(Grids.Selected(ro), f => Assert.True(f % 7 < 3));
            Assert.Equal(19, Grids.Selected(ro).Length);
        }
    }
}
