/*
 * The Rhino plugin entry point. OnLoad creates UIManager and registers the dockable panel. Alias
 * registration and, on a first run, a welcome dialog are deferred to Rhino's Idle event. Each Idle
 * handler unsubscribes itself first, so it runs once. RegisterAlias and RemoveAlias work on
 * Rhino's command alias list and only log or swallow errors. OnShutdown disposes UIManager before
 * calling the base.
 */
using System;
using Rhino;
using Rhino.PlugIns;
using XPlanner.UI;

namespace XPlanner
{
    /// <summary>XPlanner Rhino plugin entry point.</summary>
    public class XPlannerPlugin : PlugIn
    {
        public static XPlannerPlugin Instance { get; private set; }
        public UIManager UIManager { get; private set; }

        public XPlannerPlugin()
        {
            // Set in the constructor so UIManager.Initialize can pass XPlannerPlugin.Instance to
            // Panels.RegisterPanel during OnLoad.
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                UIManager = new UIManager();
                UIManager.Initialize();

                // Register aliases after Rhino's command system is ready (Idle, not OnLoad).
                // Direct writes to ApplicationSettings.CommandAliasList during OnLoad are
                // not persisted by Rhino/ARM until after the command system initializes.
                RhinoApp.Idle += OnRhinoIdleRegisterAlias;

                // Checked once at load. The dialog is scheduled only when this returns true.
                bool isFirstRun = XPlanner.UI.Dialogs.WelcomeDialog.IsFirstRun();

                if (isFirstRun)
                {
                    RhinoApp.Idle += OnRhinoIdleShowWelcome;
                }

                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                // The stack trace is included because Rhino shows this text in a dialog for
                // ErrorShowDialog.
                errorMessage = $"Failed to load XPlanner: {ex.Message}\n\nStack trace: {ex.StackTrace}";
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        private void OnRhinoIdleRegisterAlias(object sender, EventArgs e)
        {
            // Unsubscribing before doing the work means later Idle events don't register the alias
            // again.
            RhinoApp.Idle -= OnRhinoIdleRegisterAlias;
            RegisterAlias("er", "_EditRoom");
        }

        private void OnRhinoIdleShowWelcome(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnRhinoIdleShowWelcome;

            try
            {
                // The dialog is built and shown on the UI thread, and ShowDialog blocks until it
                // closes.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    var dlg = new XPlanner.UI.Dialogs.WelcomeDialog();
                    // Parent to Rhino's main window so the dialog appears on the correct
                    // monitor in multi-monitor setups instead of defaulting to the primary.
                    IntPtr rhinoWindow = RhinoApp.MainWindowHandle();
                    // A zero handle means no main window was found. The dialog is then shown
                    // without an owner.
                    if (rhinoWindow != IntPtr.Zero)
                    {
                        new System.Windows.Interop.WindowInteropHelper(dlg).Owner = rhinoWindow;
                    }
                    dlg.ShowDialog();
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Welcome dialog error: {ex.Message}");
            }
        }

        /// <summary>Register or update a command alias via Rhino's public ApplicationSettings API.</summary>
        internal static void RegisterAlias(string alias, string macro)
        {
            try
            {
                // An existing alias has its macro replaced. Otherwise a new one is added, so
                // calling this again does not create duplicates.
                if (Rhino.ApplicationSettings.CommandAliasList.IsAlias(alias))
                {
                    Rhino.ApplicationSettings.CommandAliasList.SetMacro(alias, macro);
                }
                else
                {
                    Rhino.ApplicationSettings.CommandAliasList.Add(alias, macro);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Failed to register alias '{alias}': {ex.Message}");
            }
        }

        internal static void RemoveAlias(string alias)
        {
            try
            {
                // Deletes only an alias that exists. Any exception is ignored.
                if (Rhino.ApplicationSettings.CommandAliasList.IsAlias(alias))
                    Rhino.ApplicationSettings.CommandAliasList.Delete(alias);
            }
            catch { }
        }

        protected override void OnShutdown()
        {
            try
            {
                // Any exception during dispose is swallowed, so base.OnShutdown still runs.
                UIManager?.Dispose();
            }
            catch (Exception)
            {
            }
            base.OnShutdown();
        }
    }
}
