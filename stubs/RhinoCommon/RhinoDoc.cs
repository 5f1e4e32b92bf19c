// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: the document, the
// application, and the command alias list. The host's part (a test or the example) creates
// documents with RhinoDoc.Create; there is one thread, and "UI thread" calls run at once.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, Yards = 19 }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc) : base(doc) { }
    }

    public class RhinoDoc
    {
        private RhinoDoc()
        {
            Layers = new LayerTable(this);
            Objects = new ObjectTable(this);
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
#pragma warning disable CS0067 // Raised by Rhino when a file is opened or an object undeleted; no file or undo here.
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
#pragma warning restore CS0067
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        /// <summary>Creates a new document, which becomes the active one (the host's part).</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            // The template file name is ignored: each document starts with the same fixed units,
            // tolerances and one layer, where Rhino's Create reads the named template.
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            NewDocument?.Invoke(doc, new DocumentEventArgs(doc));
            ActiveDocumentChanged?.Invoke(doc, new DocumentEventArgs(doc));
            return doc;
        }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;

        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public ViewTable Views { get; } = new();
        public StringTable Strings { get; } = new();
        public DimStyleTable DimStyles { get; } = new();
        public HatchPatternTable HatchPatterns { get; } = new();
        public GroupTable Groups { get; } = new();

        internal enum ObjectEvent { Add, Delete }

        internal static void Raise(ObjectEvent kind, RhinoObjectEventArgs e) =>
            (kind == ObjectEvent.Add ? AddRhinoObject : DeleteRhinoObject)?.Invoke(e.TheObject.Document, e);
        internal static void Raise(RhinoReplaceObjectEventArgs e) => ReplaceRhinoObject?.Invoke(e.NewRhinoObject.Document, e);
        internal static void Raise(RhinoModifyObjectAttributesEventArgs e) => ModifyObjectAttributes?.Invoke(e.RhinoObject.Document, e);
        internal static void Raise(LayerTableEventArgs e) => LayerTableEvent?.Invoke(e.Document, e);
    }

    public static class RhinoApp
    {
#pragma warning disable CS0067 // Rhino raises Idle when its message loop is idle; there is no message loop here.
        public static event EventHandler Idle;
#pragma warning restore CS0067

        /// <summary>
        /// Writes to the console here, not to Rhino's command-line window.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs the delegate at once: the calling thread is the only "UI thread" here.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);

        /// <summary>
        /// Zero here, where Rhino returns the handle of its main window.
        /// </summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        /// <summary>Runs the command (or alias) that the script's first word names.</summary>
        public static bool RunScript(string script, bool echo)
        {
            // Only the first word is used: the rest of the script, which Rhino would feed to the
            // command as its input, is dropped, and echo is ignored.
            var name = (script ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (name == null) return false;
            var macro = ApplicationSettings.CommandAliasList.GetMacro(name);
            if (macro != null) return RunScript(macro, echo);
            // Leading underscores, dashes and exclamation marks are stripped, and the command
            // always runs with RunMode.Scripted, whatever prefix the name had.
            return Commands.Command.Run(name.TrimStart('_', '-', '!'), RhinoDoc.ActiveDoc);
        }
    }
}

namespace Rhino
{
    /// <summary>The conduits or mouse callbacks that are enabled, in the order they were enabled.</summary>
    internal sealed class EnabledSet<T> where T : class
    {
        private readonly List<T> _items = new();

        public bool Contains(T item) { lock (_items) return _items.Contains(item); }
        public List<T> Snapshot() { lock (_items) return _items.ToList(); }

        public void Set(T item, bool enabled)
        {
            lock (_items)
            {
                _items.Remove(item);
                if (enabled) _items.Add(item);
            }
        }
    }
}

namespace Rhino.ApplicationSettings
{
    /// <summary>Command aliases, kept in memory.</summary>
    public static class CommandAliasList
    {
        private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase);

        public static bool IsAlias(string alias) { lock (Aliases) return Aliases.ContainsKey(alias); }
        public static string GetMacro(string alias) { lock (Aliases) return Aliases.TryGetValue(alias, out var m) ? m : null; }
        public static bool Add(string alias, string macro) { lock (Aliases) return Aliases.TryAdd(alias, macro); }
        public static bool Delete(string alias) { lock (Aliases) return Aliases.Remove(alias); }

        public static bool SetMacro(string alias, string macro)
        {
            lock (Aliases)
            {
                if (!Aliases.ContainsKey(alias)) return false;
                Aliases[alias] = macro;
                return true;
            }
        }
    }
}
