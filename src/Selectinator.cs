/*
 * Defines a Rhino command that toggles a dockable panel, and the plug-in that registers that
 * panel. The plug-in's OnLoad registers SelectinatorPanel with its embedded SVG icon. That
 * registration must run before the command can open the panel. The command then checks whether the
 * panel is visible and flips its state.
 */
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Selectinator.UI;

#pragma warning disable CA1416

namespace Selectinator
{
    public class SelectinatorCommand : Command
    {
        public SelectinatorCommand()
        {
            Instance = this;
        }

        public static SelectinatorCommand Instance { get; private set; }
        public override string EnglishName => "Selectinator";

        /// <summary>
        /// Acts as a toggle: the panel is closed if visible and opened otherwise, and the result is
        /// Success either way.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panelType = typeof(SelectinatorPanel);
            if (Panels.IsPanelVisible(panelType))
            {
                Panels.ClosePanel(panelType);
                RhinoApp.WriteLine("Selectinator panel closed.");
            }
            else
            {
                Panels.OpenPanel(panelType);
                RhinoApp.WriteLine("Selectinator panel opened.");
            }
            return Result.Success;
        }
    }

    public sealed class SelectinatorPlugin : PlugIn
    {
        public SelectinatorPlugin()
        {
            Instance = this;
        }

        public static SelectinatorPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // The icon string must match the manifest name of the SVG embedded in this assembly.
            Panels.RegisterPanel(
                     this,
                     typeof(SelectinatorPanel),
                     "Selectinator",
                     GetType().Assembly,
                     "Selectinator.EmbeddedResources.Selectinator_logo.svg",
                     PanelType.System);

            return LoadReturnCode.Success;
        }
    }
}
