// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: commands, plug-ins,
// panels, mouse callbacks and the user's input. What is a device or a modal dialog here
// reports that the user cancelled.
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { CommandEnglishName = name; }
        public string CommandEnglishName { get; }
    }

    /// <summary>A command; each one created is registered with the host, as Rhino does for a plug-in's commands.</summary>
    public abstract class Command
    {
        private static readonly List<Command> Registered = new();

        protected Command() { lock (Registered) Registered.Add(this); }

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Runs the last registered command of that name; false when none or when it does not succeed.</summary>
        internal static bool Run(string englishName, RhinoDoc doc)
        {
            Command command;
            lock (Registered) command = Registered.LastOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
            if (command == null) return false;
            BeginCommand?.Invoke(command, new CommandEventArgs(command.EnglishName));
            var result = command.RunCommand(doc, RunMode.Scripted);
            EndCommand?.Invoke(command, new CommandEventArgs(command.EnglishName));
            return result == Result.Success;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 0, ErrorShowDialog = 1, ErrorNoDialog = 2 }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
    }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 6 }
}

namespace Rhino.Input.Custom
{
    using Rhino.Commands;

    /// <summary>Picking in a viewport needs a user: every get here is cancelled.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        public void SetCommandPrompt(string prompt) { }
        public Result CommandResult() => Result.Cancel;
        public Point3d Point() => Point3d.Unset;
        public void Dispose() { }
    }

    public class GetPoint : GetBaseClass
    {
        public GetResult Get() => GetResult.Cancel;
    }
}

namespace Rhino.UI
{
    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

    /// <summary>Modal dialogs need a user: each one here reports that it was cancelled.</summary>
    public static class Dialogs
    {
        public static bool ShowColorDialog(ref Color color) => false;
    }

    /// <summary>Dockable panels: registered types, opened and closed by their Guid.</summary>
    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Types = new();
        private static readonly Dictionary<Guid, object> Open = new();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            lock (Types) Types[panelType.GUID] = panelType;
        }

        public static void OpenPanel(Guid panelId)
        {
            Type type;
            lock (Types) if (!Types.TryGetValue(panelId, out type)) return;
            lock (Open) if (Open.ContainsKey(panelId)) return;
            var panel = Activator.CreateInstance(type);
            lock (Open) Open[panelId] = panel;
        }

        public static void ClosePanel(Guid panelId)
        {
            object panel;
            lock (Open) if (!Open.Remove(panelId, out panel)) return;
            (panel as IDisposable)?.Dispose();
        }

        public static bool IsPanelVisible(Guid panelId) { lock (Open) return Open.ContainsKey(panelId); }

        /// <summary>The open panel of that type, or null.</summary>
        public static T GetPanel<T>(RhinoDoc doc) where T : class { lock (Open) return Open.Values.OfType<T>().FirstOrDefault(); }
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, Point point, MouseButton button) { View = view; ViewportPoint = point; MouseButton = button; }
        public RhinoView View { get; }
        public Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>Receives the mouse events of every view while enabled.</summary>
    public abstract class MouseCallback
    {
        private static readonly EnabledSet<MouseCallback> Active = new();

        public bool Enabled { get => Active.Contains(this); set => Active.Set(this, value); }

        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnEndMouseUp(MouseCallbackEventArgs e) { }

        // The host's part: the mouse moves, is pressed or released over a view (button held while moving).
        public static bool SendMouseMove(RhinoView view, Point point, MouseButton button) => Send(view, point, button, (c, e) => c.OnMouseMove(e));
        public static bool SendMouseDown(RhinoView view, Point point, MouseButton button) => Send(view, point, button, (c, e) => c.OnMouseDown(e));
        public static bool SendMouseUp(RhinoView view, Point point, MouseButton button) => Send(view, point, button, (c, e) => c.OnEndMouseUp(e));

        /// <summary>Hands the event to each enabled callback; true when one of them cancelled it.</summary>
        private static bool Send(RhinoView view, Point point, MouseButton button, Action<MouseCallback, MouseCallbackEventArgs> handler)
        {
            var e = new MouseCallbackEventArgs(view, point, button);
            foreach (var c in Active.Snapshot()) handler(c, e);
            return e.Cancel;
        }
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>Namespace of Rhino's panel controls; the plug-in imports it but names none of them.</summary>
    internal static class ControlsNamespace { }
}
