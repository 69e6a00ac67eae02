// Stand-in for Rhino's side of a plug-in (Rhino, Rhino.Commands, Rhino.PlugIns, Rhino.UI,
// Rhino.ApplicationSettings). Rhino is not rebuilt: this plays the host's part and no more. It
// loads a plug-in assembly (creates its PlugIn and Command classes, calls OnLoad), runs a command
// by its English name, raises Idle, registers, opens and closes Eto panels, and keeps settings in
// memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Rhino.Commands;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>What the host does when it has nothing else to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Runs the command with this English name, as typing it would.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var command = Command.Find(script.Trim());
            if (command == null)
            {
                WriteLine($"Unknown command: {script}");
                return false;
            }
            return command.Run(RhinoDoc.ActiveDoc) == Result.Success;
        }
    }

    public class PersistentSettings
    {
        readonly Dictionary<string, bool> _bools = new();
        public bool GetBool(string key, bool defaultValue) => _bools.TryGetValue(key, out bool v) ? v : defaultValue;
        public void SetBool(string key, bool value) => _bools[key] = value;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        static readonly List<Command> Registered = new();

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static void Register(Command command) => Registered.Add(command);
        internal static Command Find(string name) => Registered.FindLast(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public PersistentSettings Settings { get; } = new PersistentSettings();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Loads a plug-in assembly as the host does: creates its PlugIn, then its commands,
        /// then calls OnLoad. False, with the message written out, when it does not load.</summary>
        public static bool LoadPlugIn(Assembly assembly)
        {
            Type plugInType = Array.Find(assembly.GetTypes(), t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (plugInType == null) return false;
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            foreach (Type t in assembly.GetTypes())
                if (typeof(Command).IsAssignableFrom(t) && !t.IsAbstract) Command.Register((Command)Activator.CreateInstance(t));
            string message = "";
            LoadReturnCode code;
            try { code = plugIn.OnLoad(ref message); }
            catch (Exception e) { code = LoadReturnCode.ErrorNoDialog; message = e.Message; }
            if (code != LoadReturnCode.Success) RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name}: {message}");
            return code == LoadReturnCode.Success;
        }
    }
}

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    public static class Panels
    {
        static readonly Dictionary<Type, byte[]> Icons = new();
        static readonly Dictionary<Type, Eto.Forms.Control> Open = new();

        /// <summary>Keeps the panel type and reads its icon from the assembly's resources; a missing
        /// icon is an error.</summary>
        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelKind)
        {
            using Stream stream = iconAssembly.GetManifestResourceStream(iconResourceId)
                ?? throw new InvalidOperationException($"Panel icon '{iconResourceId}' not found in {iconAssembly.GetName().Name}.");
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            Icons[panelType] = bytes.ToArray();
        }

        /// <summary>The icon a registered panel was given, or null for an unregistered one.</summary>
        public static byte[] GetPanelIcon(Type panelType) => Icons.TryGetValue(panelType, out var icon) ? icon : null;

        public static bool IsPanelVisible(Type panelType) => Open.ContainsKey(panelType);

        /// <summary>The open panel of this type, or null.</summary>
        public static T GetPanel<T>() where T : class => Open.TryGetValue(typeof(T), out var panel) ? panel as T : null;

        /// <summary>Creates the registered panel and attaches it, which loads it.</summary>
        public static void OpenPanel(Type panelType)
        {
            if (!Icons.ContainsKey(panelType)) throw new InvalidOperationException($"Panel {panelType.Name} is not registered.");
            if (Open.ContainsKey(panelType)) return;
            var panel = (Eto.Forms.Control)Activator.CreateInstance(panelType);
            Open[panelType] = panel;
            panel.AttachNative();
        }

        /// <summary>Detaches the open panel, which unloads it.</summary>
        public static void ClosePanel(Type panelType)
        {
            if (!Open.Remove(panelType, out var panel)) return;
            panel.DetachNative();
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class SelectionFilterSettings
    {
        public static bool SubObjectSelect { get; set; }
    }
}
