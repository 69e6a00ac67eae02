/*
 * Checks the vertex-loop growth modes on a flat quad grid, on SubD control points and on a closed
 * tube. Each grid test seeds one vertex, grows with Grids.Grow, then reapplies with other amounts
 * through GrowthSelection.Apply. The last test calls VertexTopology.MeshVertexLoop directly and
 * reads the step counts it returns for each vertex.
 */
using Rhino.Geometry;
using Selectinator.Selection;
using Xunit;

namespace Selectinator.Tests
{
    // A 5 x 5-vertex grid (4 x 4 faces); vertex (x, y) is index y * 5 + x, the seed is (2, 2) = 12.
    public class VertexLoopTests
    {
        [Fact]
        public void AlongGrowsOneWayOnEachSideOfCentre()
        {
            var ro = Grids.Add(Grids.Mesh(4, 4));
            Grids.Select(ro, ComponentIndexType.MeshVertex, 12);
            var sel = Grids.Grow(GrowthMode.VertexLoopAlong, 1.0, fromCenter: false);
            // At 1.0 one-way, Along runs from 12 to the +x border, two steps.
            Assert.Equal(new[] { 12, 13, 14 }, Grids.Selected(ro));
            sel.Apply(0.25, false, PatternFilter.None, null);
            // At 0.25 it goes one step the other way, to x = 1.
            Assert.Equal(new[] { 11, 12 }, Grids.Selected(ro));
        }

        [Fact]
        public void BothReachesTheSeedsRowAndColumn()
        {
            var ro = Grids.Add(Grids.Mesh(4, 4));
            Grids.Select(ro, ComponentIndexType.MeshVertex, 12);
            var sel = Grids.Grow(GrowthMode.VertexLoop, 0.5);
            // 0.5 reaches the four neighbours one step away along the seed's row and column.
            Assert.Equal(new[] { 7, 11, 12, 13, 17 }, Grids.Selected(ro));
            sel.Apply(1.0, true, PatternFilter.None, null);
            // 1.0 from centre fills the whole row y = 2 and column x = 2.
            Assert.Equal(new[] { 2, 7, 10, 11, 12, 13, 14, 17, 22 }, Grids.Selected(ro));
        }

        [Fact]
        public void SubDControlPointsAcrossFollowTheColumn()
        {
            var ro = Grids.Add(SubD.CreateFromMesh(Grids.Mesh(4, 4)));
            Grids.SelectGrips(ro, 12);
            var sel = Grids.Grow(GrowthMode.VertexLoopAcross, 1.0, fromCenter: false);
            // Across runs the seed's column, adding 17 and 22 on the +y side.
            Assert.Equal(new[] { 12, 17, 22 }, Grids.SelectedGrips(ro));
            sel.Apply(1.0, true, PatternFilter.None, null);
            Assert.Equal(new[] { 2, 7, 12, 17, 22 }, Grids.SelectedGrips(ro));
        }

        [Fact]
        public void LoopsStopAtIrregularVerticesAndOnClosing()
        {
            // A tube of two quad rings, seeded on its middle ring: the loop round the tube stops on
            // reaching the seed again, the one along it at the valence-3 border vertices.
            var m = new Mesh();
            for (int z = 0; z < 3; z++)
                for (int k = 0; k < 4; k++)
                    m.Vertices.Add(System.Math.Cos(k * System.Math.PI / 2), System.Math.Sin(k * System.Math.PI / 2), z);
            for (int z = 0; z < 2; z++)
                for (int k = 0; k < 4; k++)
                    m.Faces.AddFace(z * 4 + k, z * 4 + (k + 1) % 4, (z + 1) * 4 + (k + 1) % 4, (z + 1) * 4 + k);
            // The mask marks vertex 4, ring z = 1 at k = 0, as the seed.
            var (plus, minus) = VertexTopology.MeshVertexLoop(m, new[] { false, false, false, false, true, false, false, false, false, false, false, false }, GrowthMode.VertexLoop, Vector3d.Unset);
            Assert.Null(minus);
            // plus holds steps from the seed for each vertex, NaN where not reached: round the
            // ring 5 and 7 are 1 and 6 is 2, where both ways meet; along the tube 0 and 8 are 1,
            // and the loop goes no further.
            Assert.Equal(new[] { 1, double.NaN, double.NaN, double.NaN, 0, 1, 2, 1, 1, double.NaN, double.NaN, double.NaN }, plus);
        }
    }
}
