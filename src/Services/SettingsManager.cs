/*
 * Keeps one PlanningSettings object for the active document and repoints it whenever Rhino reports
 * a new or opened document, then raises SettingsChanged. The document events are static, so
 * Dispose must run to detach the handlers.
 */
using System;
using Rhino;

namespace XPlanner.Services
{
    /// <summary>
    /// Holds the planning settings of the current document and re-reads them when a document is
    /// created or opened.
    /// </summary>
    public class SettingsManager : IDisposable
    {
        private bool _disposed;

        public RhinoDoc CurrentDoc { get; private set; }
        public PlanningSettings CurrentSettings { get; }

        public event EventHandler<SettingsChangedEventArgs> SettingsChanged;

        public SettingsManager(RhinoDoc doc)
        {
            CurrentDoc = doc;
            CurrentSettings = new PlanningSettings(doc);
            RhinoDoc.NewDocument += OnDocumentChanged;
            RhinoDoc.EndOpenDocument += OnDocumentChanged;
        }

        private void OnDocumentChanged(object sender, DocumentEventArgs e)
        {
            if (e.Document == null) return;
            CurrentDoc = e.Document;
            // ReadFrom replaces only CurrentDoc and DocSettings on the same object. Holders of
            // CurrentSettings see the new document, while monitored layers and the label, wall and
            // bake settings carry over unchanged.
            CurrentSettings.ReadFrom(e.Document);
            SettingsChanged?.Invoke(this, new SettingsChangedEventArgs());
        }

        public void Dispose()
        {
            // This guard makes a second Dispose call harmless.
            if (_disposed) return;
            RhinoDoc.NewDocument -= OnDocumentChanged;
            RhinoDoc.EndOpenDocument -= OnDocumentChanged;
            _disposed = true;
        }
    }

    public class SettingsChangedEventArgs : EventArgs
    {
    }
}
