/*
 * Drives the panel through its controls and checks the document selection that results. Every test
 * starts from Faces, which opens a new panel on two seed faces. Each test then changes the mode
 * list, pattern list, stepper or check boxes and reads back the selected face or grip indices and
 * the status line. Selections made outside the panel are followed by TestHost.Idle so the panel's
 * polling sees them. Some tests end by putting a control back, such as the mode or the collapsed
 * message.
 */
using System.Linq;
using Eto.Forms;
using EtoPlatform;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.DocObjects;
using Rhino.Geometry;
using Selectinator.UI;
using Xunit;

namespace Selectinator.Tests
{
    public class PanelTests
    {
        // A 6 x 6-face mesh with faces (2, 2) and (3, 2) selected, and the panel opened on it.
        static (RhinoObject ro, SelectinatorPanel panel) Faces()
        {
            var ro = Grids.Add(Grids.Mesh(6, 6));
            Grids.Select(ro, ComponentIndexType.MeshFace, 14, 15);
            return (ro, TestHost.Open());
        }

        /// <summary>
        /// True only for a visible label with exactly this text, so it tells which caption a mode
        /// or pattern is showing.
        /// </summary>
        static bool Shown(SelectinatorPanel panel, string label) => panel.Children.OfType<Label>().Any(l => l.Text == label && l.Visible);

        [Fact]
        public void StepButtonsAmountAndResetMoveTheSelection()
        {
            var (ro, panel) = Faces();
            panel.Modes().Pick("Face Loop (Both)");
            panel.Button("+").PerformClick();
            // One Face Loop (Both) step grows the seeds' row by a face each way (13, 16) and adds
            // the faces beside the seeds in rows 1 and 3 (8, 9 and 20, 21).
            Assert.Equal(new[] { 8, 9, 13, 14, 15, 16, 20, 21 }, Grids.Selected(ro));
            panel.Button("–").PerformClick();
            Assert.Equal(new[] { 14, 15 }, Grids.Selected(ro));
            panel.Amount().Value = 2;
            // Amount 2 reaches all of row 2 (six faces) plus columns 2 and 3 in rows 0, 1, 3 and 4
            // (eight more), 14 in all.
            Assert.Equal(14, Grids.Selected(ro).Length);
            panel.Button("Reset").PerformClick();
            Assert.Equal(new[] { 14, 15 }, Grids.Selected(ro));
            panel.Modes().Pick("Spherical");
            panel.Amount().Value = 1;
            // On this square grid one Spherical step selects the same eight faces as one Face Loop
            // (Both) step.
            Assert.Equal(new[] { 8, 9, 13, 14, 15, 16, 20, 21 }, Grids.Selected(ro));
        }

        [Fact]
        public void GrowModeRecapturesSnapsBackFromSeparatorsAndIsRememberedPerKind()
        {
            var (ro, panel) = Faces();
            var modes = panel.Modes();
            panel.Amount().Value = 1;
            // Changing the mode recaptures: the growth from amount 1 is dropped, the status still
            // counts the two seeds and only 14 and 15 stay selected.
            modes.Pick("Face Loop (Along)");
            Assert.Equal("Growing from 2 of 36 faces", panel.Status());
            Assert.Equal(new[] { 14, 15 }, Grids.Selected(ro));
            Assert.True(panel.Box("From center").Enabled);
            // Index 2 is the separator line; choosing it snaps the list back to the mode it was
            // on.
            modes.SelectedIndex = 2;
            Assert.Equal("Face Loop (Along)", modes.SelectedValue.ToString());

            var edges = Grids.Add(Grids.Mesh(2, 2));
            Grids.Select(edges, ComponentIndexType.MeshTopologyEdge, 0);
            TestHost.Idle();
            // An edge selection gets its own mode, Spherical here, while the face mode picked
            // above is kept and returns once faces are selected again.
            Assert.Equal("Spherical", panel.Modes().SelectedValue.ToString());
            var faces = Grids.Add(Grids.Mesh(2, 2));
            Grids.Select(faces, ComponentIndexType.MeshFace, 0);
            TestHost.Idle();
            Assert.Equal("Face Loop (Along)", panel.Modes().SelectedValue.ToString());
            // Picks Spherical again so the face mode remembered above is not left as Face Loop
            // (Along).
            panel.Modes().Pick("Spherical");
        }

        [Fact]
        public void FromCenterSwitchesBetweenOneWayAndBothWays()
        {
            var (ro, panel) = Faces();
            Assert.False(panel.Box("From center").Enabled);
            panel.Modes().Pick("Face Loop (Along)");
            // With From center off the slider is centred and the caption says the sign picks the
            // direction.
            var slider = panel.Find<CenterSlider>(s => true);
            Assert.True(slider.Centered);
            Assert.True(Shown(panel, "Steps (± direction)"));
            // Amount -1 adds the row on the +y side, faces 20 and 21 at y = 3.
            panel.Amount().Value = -1;
            Assert.Equal(new[] { 14, 15, 20, 21 }, Grids.Selected(ro));
            // Two steps down (y = 1, 0) and three up: each click is one step of the side it moves on.
            panel.Button("+").PerformClick();
            panel.Button("+").PerformClick();
            // Two clicks take the amount from -1 through 0 to 1, so the growth moves to the other
            // side, row y = 1 (8, 9).
            Assert.Equal(new[] { 8, 9, 14, 15 }, Grids.Selected(ro));
            Assert.Equal(1, panel.Amount().Value);

            panel.Box("From center").Checked = true;
            // Checking From center makes the slider one-sided: its minimum becomes 0 and the
            // caption drops the ± note.
            Assert.False(slider.Centered);
            Assert.True(Shown(panel, "Steps"));
            Assert.Equal(0, panel.Amount().MinValue);
            panel.Amount().Value = 1;
            // Amount 1 now grows both ways at once, rows 1 and 3 together.
            Assert.Equal(new[] { 8, 9, 14, 15, 20, 21 }, Grids.Selected(ro));
            panel.Modes().Pick("Spherical");
        }

        [Fact]
        public void PatternsShowTheirControlsAndApplyAtOnce()
        {
            var (ro, panel) = Faces();
            var patterns = panel.Patterns();
            patterns.Pick("Every Nth");
            Assert.True(Shown(panel, "Keep every"));
            patterns.Pick("Tile");
            Assert.True(Shown(panel, "Spacing") && Shown(panel, "Offset"));
            patterns.Pick("Hilbert");
            Assert.True(Shown(panel, "Order") && !Shown(panel, "Spacing"));
            int hilbert = patterns.SelectedIndex;
            // Choosing the separator item leaves the pattern list on Hilbert.
            patterns.SelectedIndex = patterns.Items.ToList().FindIndex(i => i.Text.StartsWith("──"));
            Assert.Equal(hilbert, patterns.SelectedIndex);

            // On a curve: Gradient's falloff, and Random's keep % with a Reseed that rearranges it.
            var curve = Grids.Add(NurbsCurve.Create(false, 3, Enumerable.Range(0, 40).Select(i => new Point3d(i, 0, 0))));
            Grids.SelectGrips(curve, 0);
            TestHost.Idle();
            // Grips on a curve switch the mode list to Curve.
            Assert.Equal("Curve", panel.Modes().SelectedValue.ToString());
            // An amount of 39 matches the 39 control points after grip 0.
            panel.Amount().Value = 39;
            patterns.Pick("Gradient");
            Assert.True(Shown(panel, "Falloff %"));
            patterns.Pick("Random");
            Assert.True(Shown(panel, "Keep %") && panel.Button("Reseed").Visible);
            var first = Grids.SelectedGrips(curve);
            // A random keep gives no exact count, so 5 to 35 of 40 only rules out a near-empty or
            // near-full result.
            Assert.InRange(first.Length, 5, 35);
            panel.Button("Reseed").PerformClick();
            Assert.NotEqual(first, Grids.SelectedGrips(curve));
        }

        [Fact]
        public void CreaseGatingShowsForTileAndRecapturesFromTheSeeds()
        {
            var (ro, panel) = Faces();
            var gate = panel.Box("Crease gating");
            Assert.False(gate.Visible);
            panel.Patterns().Pick("Tile");
            Assert.True(gate.Visible);
            panel.Amount().Value = 2;
            gate.Checked = true;
            // Checking the gate recaptures: the amount-2 growth is dropped and the status counts
            // the two seeds again.
            Assert.Equal("Growing from 2 of 36 faces", panel.Status());
            panel.Button("Reset").PerformClick();
            Assert.Equal(new[] { 14, 15 }, Grids.Selected(ro));
            panel.Patterns().Pick("None");
            Assert.False(gate.Visible);

            var pts = Enumerable.Range(0, 9).Select(i => new Point3d(i / 3, i % 3, 0));
            // Grip 4 is the middle of the 3 x 3 control grid.
            Grids.SelectGrips(Grids.Add(NurbsSurface.CreateFromPoints(pts, 3, 3, 2, 2)), 4);
            TestHost.Idle();
            panel.Patterns().Pick("Tile");
            // On surface control points the box stays hidden even under Tile.
            Assert.False(gate.Visible);
        }

        [Fact]
        public void SubObjectSelectionBoxFollowsTheFilterSetting()
        {
            var (_, panel) = Faces();
            var box = panel.Box("Sub-object selection");
            box.Checked = !SelectionFilterSettings.SubObjectSelect;
            // Setting the box writes SubObjectSelect straight through.
            Assert.Equal(box.Checked, SelectionFilterSettings.SubObjectSelect);
            SelectionFilterSettings.SubObjectSelect = !SelectionFilterSettings.SubObjectSelect;
            TestHost.Idle();
            // A change made to the setting elsewhere reaches the box on the next Idle.
            Assert.Equal(box.Checked, SelectionFilterSettings.SubObjectSelect);
        }

        [Fact]
        public void StatusMessageCollapsesAndStaysCollapsed()
        {
            var (_, panel) = Faces();
            var status = panel.Children.OfType<Label>().First();
            StubPlatform.Press(status);
            Assert.False(status.Visible);
            Assert.True(SelectinatorPlugin.Instance.Settings.GetBool("StatusCollapsed", false));
            // Reopening reads the stored flag, so the new panel starts collapsed with the ═ bar in
            // place of the message.
            panel = TestHost.Open();
            status = panel.Children.OfType<Label>().First();
            Assert.False(status.Visible);
            var bar = panel.Find<Label>(l => l.Text.StartsWith("═"));
            Assert.True(bar.Visible);
            StubPlatform.Press(bar);
            Assert.True(status.Visible && !bar.Visible);
            // The drawable with this tooltip collapses the message again.
            StubPlatform.Press(panel.Find<Drawable>(d => d.ToolTip == "Click to hide / show the message."));
            Assert.True(bar.Visible);
            // Expands it once more, undoing the collapse stored above.
            StubPlatform.Press(bar);
        }

        [Fact]
        public void NewSelectionsReArmOnIdleButOwnGrowthDoesNot()
        {
            var (ro, panel) = Faces();
            panel.Amount().Value = 1;
            TestHost.Idle();
            // Still 2 of 36: the faces the panel selected itself are not taken as a new selection,
            // so Idle keeps the seeds.
            Assert.Equal("Growing from 2 of 36 faces", panel.Status());
            panel.Button("Reset").PerformClick();
            Grids.Select(ro, ComponentIndexType.MeshFace, 0);
            TestHost.Idle();
            // Face 0, selected after Reset, joins the seeds on the next Idle, making 3 of 36.
            Assert.Equal("Growing from 3 of 36 faces", panel.Status());
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            TestHost.Idle();
            Assert.Equal("Select control points or mesh/SubD sub-objects.", panel.Status());

            var grips = RhinoDoc.ActiveDoc.Objects.FindId(RhinoDoc.ActiveDoc.Objects.Add(Grids.Mesh(2, 2)));
            Grids.SelectGrips(grips, 4);
            TestHost.Idle();
            // A 2 x 2-face mesh has nine vertices; grip 4, the middle one, is counted as a control
            // point of one object.
            Assert.Equal("Growing from 1 of 9 control points (1 object)", panel.Status());
        }
    }
}
