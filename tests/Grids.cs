using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Selectinator.Selection;
using Xunit;

// The host's state (active document, selection events, panels) is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selectinator.Tests
{
    /// <summary>Test input: flat quad grids at unit spacing in the XY plane, in a new document.</summary>
    static class Grids
    {
        /// <summary>nx x ny quad faces, counter-clockwise; vertex (x, y) is index y * (nx + 1) + x, face (x, y) is y * nx + x.</summary>
        public static Mesh Mesh(int nx, int ny)
        {
            var m = new Mesh();
            for (int y = 0; y <= ny; y++)
                for (int x = 0; x <= nx; x++) m.Vertices.Add(x, y, 0);
            for (int y = 0; y < ny; y++)
                for (int x = 0; x < nx; x++)
                {
                    int a = y * (nx + 1) + x;
                    m.Faces.AddFace(a, a + 1, a + nx + 2, a + nx + 1);
                }
            return m;
        }

        /// <summary>The topology edge between mesh vertices a and b.</summary>
        public static int Edge(Mesh m, int a, int b)
        {
            var te = m.TopologyEdges;
            int ta = m.TopologyVertices.TopologyVertexIndex(a), tb = m.TopologyVertices.TopologyVertexIndex(b);
            for (int e = 0; e < te.Count; e++)
            {
                var ends = te.GetTopologyVertices(e);
                if ((ends.I == ta && ends.J == tb) || (ends.I == tb && ends.J == ta)) return e;
            }
            return -1;
        }

        /// <summary>A new active document holding the geometry, and its object.</summary>
        public static RhinoObject Add(GeometryBase geometry)
        {
            var doc = RhinoDoc.Create(null);
            return doc.Objects.FindId(doc.Objects.Add(geometry));
        }

        public static void Select(RhinoObject ro, ComponentIndexType type, params int[] indices)
        {
            foreach (int i in indices) ro.SelectSubObject(new ComponentIndex(type, i), true, true, true);
        }

        public static void SelectGrips(RhinoObject ro, params int[] indices)
        {
            ro.GripsOn = true;
            var grips = ro.GetGrips();
            foreach (int i in indices) grips[i].Select(true);
        }

        public static int[] Selected(RhinoObject ro) =>
            ro.GetSelectedSubObjects().Select(c => c.Index).OrderBy(i => i).ToArray();

        public static int[] SelectedGrips(RhinoObject ro) =>
            ro.GetGrips().Where(g => g.IsSelected(false) > 0).Select(g => g.Index).OrderBy(i => i).ToArray();

        /// <summary>Captures the active document's selection for the mode and applies it, as the panel does.</summary>
        public static GrowthSelection Grow(GrowthMode mode, double t01, bool fromCenter = true, PatternFilter? filter = null, bool crease = false)
        {
            var doc = RhinoDoc.ActiveDoc;
            var sel = SelectionCapture.Capture(doc, mode, crease);
            Assert.NotNull(sel);
            sel.Apply(t01, fromCenter, filter ?? PatternFilter.None, doc);
            return sel;
        }
    }
}
