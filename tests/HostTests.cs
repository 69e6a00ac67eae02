/*
 * Checks the plug-in as the host sees it: loading registers the panel with an SVG icon, and the
 * Selectinator command toggles that panel, printing one line for each change. An opened panel
 * enables its growth controls while a sub-object selection is present, and shows a prompt instead
 * when there is none.
 */
using System.Linq;
using System.Text;
using Rhino.Geometry;
using Rhino.UI;
using Selectinator.UI;
using Xunit;

namespace Selectinator.Tests
{
    public class HostTests
    {
        [Fact]
        public void LoadingRegistersThePanelWithItsIcon()
        {
            TestHost.Load();
            Assert.StartsWith("<svg", Encoding.UTF8.GetString(Panels.GetPanelIcon(typeof(SelectinatorPanel))));
        }

        [Fact]
        public void TheCommandOpensAndClosesThePanel()
        {
            TestHost.Load();
            // Closing first puts the panel in a known state, so the first run of the command has
            // to open it.
            Panels.ClosePanel(typeof(SelectinatorPanel));
            Assert.Equal("Selectinator panel opened.", TestHost.Run());
            Assert.True(Panels.IsPanelVisible(typeof(SelectinatorPanel)));
            Assert.Equal("Selectinator panel closed.", TestHost.Run());
            Assert.False(Panels.IsPanelVisible(typeof(SelectinatorPanel)));
        }

        [Fact]
        public void ThePanelArmsOnTheSelection()
        {
            var ro = Grids.Add(Grids.Mesh(6, 6));
            Grids.Select(ro, ComponentIndexType.MeshFace, 14, 15);
            var panel = TestHost.Open();
            // Faces 14 and 15 on the 6 x 6 grid are the two seeds counted here.
            Assert.Equal("Growing from 2 of 36 faces", panel.Status());
            Assert.Equal(new[] { "Spherical", "Box", "────────────────────", "Face Loop (Along)", "Face Loop (Across)", "Face Loop (Both)" },
                panel.Modes().Items.Select(i => i.Text));
            Assert.True(panel.Button("+").Enabled && panel.Button("–").Enabled && panel.Button("Reset").Enabled && panel.Amount().Enabled);

            // Reopened after a second mesh is added, the panel shows its prompt instead of a count
            // and disables every growth control.
            Grids.Add(Grids.Mesh(6, 6));
            panel = TestHost.Open();
            Assert.Equal("Select control points or mesh/SubD sub-objects.", panel.Status());
            Assert.False(panel.Button("+").Enabled || panel.Button("–").Enabled || panel.Button("Reset").Enabled || panel.Amount().Enabled);
        }
    }
}
