/*
 * Checks three things about SelectionCapture. Detect must name the kind of sub-object or grip that
 * is selected. Spherical growth must reach every face at full extent and shrink back to the seeds
 * at zero. Only the distance modes may report IsStepMode false. Each Grids.Add opens a fresh
 * active document, so each Detect sees only the selection made just before it.
 */
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Selectinator.Selection;
using Xunit;

namespace Selectinator.Tests
{
    public class CaptureTests
    {
        [Fact]
        public void DetectNamesTheKindOfSelection()
        {
            var faces = Grids.Add(Grids.Mesh(2, 2));
            Grids.Select(faces, ComponentIndexType.MeshFace, 0);
            Assert.Equal(SelectionKind.Faces, SelectionCapture.Detect(RhinoDoc.ActiveDoc));

            // Integer division puts point i at (i / 3, i % 3) on a 3 x 3 grid; point 4, for
            // example, is (1, 1). Each Create call below enumerates the query again.
            var pts = Enumerable.Range(0, 9).Select(i => new Point3d(i / 3, i % 3, 0));
            Grids.SelectGrips(Grids.Add(Brep.CreateFromSurface(NurbsSurface.CreateFromPoints(pts, 3, 3, 2, 2))), 4);
            Assert.Equal(SelectionKind.NurbsControlPoints, SelectionCapture.Detect(RhinoDoc.ActiveDoc));

            Grids.SelectGrips(Grids.Add(NurbsCurve.Create(false, 3, pts)), 1);
            Assert.Equal(SelectionKind.CurveControlPoints, SelectionCapture.Detect(RhinoDoc.ActiveDoc));

            Grids.SelectGrips(Grids.Add(SubD.CreateFromMesh(Grids.Mesh(2, 2))), 1);
            Assert.Equal(SelectionKind.SubDControlPoints, SelectionCapture.Detect(RhinoDoc.ActiveDoc));

            // Grips on a plain mesh must come out as the generic ControlPoints kind, not as NURBS,
            // curve or SubD grips.
            Grids.SelectGrips(Grids.Add(Grids.Mesh(2, 2)), 1);
            Assert.Equal(SelectionKind.ControlPoints, SelectionCapture.Detect(RhinoDoc.ActiveDoc));

            // An empty new document has nothing selected, which Detect must report as None.
            RhinoDoc.Create(null);
            Assert.Equal(SelectionKind.None, SelectionCapture.Detect(RhinoDoc.ActiveDoc));
        }

        [Fact]
        public void SphericalGrowthSpansSeedsToEverything()
        {
            var ro = Grids.Add(Grids.Mesh(6, 6));
            Grids.Select(ro, ComponentIndexType.MeshFace, 14, 15);
            var sel = Grids.Grow(GrowthMode.Spherical, 1.0);
            // A 6 x 6 grid has 36 faces, so full growth from faces 14 and 15 selects the whole
            // mesh.
            Assert.Equal(36, Grids.Selected(ro).Length);
            // Reapplying the same capture at zero from the centre must leave exactly the two seed
            // faces.
            sel.Apply(0.0, true, PatternFilter.None, RhinoDoc.ActiveDoc);
            Assert.Equal(new[] { 14, 15 }, Grids.Selected(ro));
        }

        [Fact]
        public void OnlyDistanceModesAreRadiusModes()
        {
            var ro = Grids.Add(Grids.Mesh(6, 6));
            Grids.Select(ro, ComponentIndexType.MeshFace, 14, 15);
            Assert.False(SelectionCapture.Capture(RhinoDoc.ActiveDoc, GrowthMode.Spherical).IsStepMode);
            Assert.False(SelectionCapture.Capture(RhinoDoc.ActiveDoc, GrowthMode.Box).IsStepMode);
            Assert.True(SelectionCapture.Capture(RhinoDoc.ActiveDoc, GrowthMode.FaceLoop).IsStepMode);
        }
    }
}
