/*
 * Keeps the monitored-layer list in the current settings in step with the panel's monitoring layer
 * selection. UpdateMonitoringLayerInSettings replaces that list with the indices of wall layers
 * directly under the selected monitoring layer, or empties it when the layer is not found. The
 * work is wrapped in the parent's updating-settings flag, so calls made while the flag is set
 * return at once; the flag is cleared in finally. Failures are written to the Rhino command line.
 */
using System;
using System.Linq;
using XPlanner.Extensions;
using XPlanner.Services;

namespace XPlanner.UI.ViewModels
{
    /// <summary>
    /// Handles settings-related logic for the XPlanner panel
    /// </summary>
    public class SettingsViewModel
    {
        private readonly XPDockablePanelViewModel _parentViewModel;
        private readonly SettingsManager _settingsManager;

        public SettingsViewModel(XPDockablePanelViewModel parentViewModel, SettingsManager settingsManager)
        {
            _parentViewModel = parentViewModel ?? throw new ArgumentNullException(nameof(parentViewModel));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        }

        /// <summary>
        /// Reads the current settings from the manager
        /// </summary>
        public void UpdateSettingsFromManager()
        {
            try
            {
                _ = _settingsManager.CurrentSettings;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Updates monitoring layer in current settings
        /// </summary>
        public void UpdateMonitoringLayerInSettings()
        {
            // Returns immediately while the parent's flag is set. This method sets the flag itself
            // for the whole duration of the update.
            if (_parentViewModel.IsUpdatingSettings) return;

            try
            {
                _parentViewModel.SetUpdatingSettings(true);
                var settings = _settingsManager.CurrentSettings;
                
                // The ?. operator treats a null AllLayers as a missing monitoring layer, which
                // leads to the clearing branch.
                var monitoringLayer = _parentViewModel.AllLayers?.FirstOrDefault(l => l.LayerId == _parentViewModel.SelectedMonitoringLayerId);
                if (monitoringLayer != null)
                {
                    var wallLayers = _parentViewModel.AllLayers
                        .Where(l => l.ParentLayerId == _parentViewModel.SelectedMonitoringLayerId && IsWallLayer(l.LayerName))
                        .Select(l => l.LayerIndex)
                        .ToList();

                    // Clear followed by AddRange refills the existing list object in place instead
                    // of assigning a new one.
                    settings.MonitoredLayers.Clear();
                    settings.MonitoredLayers.AddRange(wallLayers);
                }
                else
                {
                    // An id that matches no layer, including Guid.Empty, leaves the list empty.
                    settings.MonitoredLayers.Clear();
                }

            }
            catch (Exception ex)
            {
                // The error is logged with its message and not rethrown, so the caller continues
                // as normal.
                Rhino.RhinoApp.WriteLine($"[XPlanner] Updating monitored layers failed: {ex.Message}");
            }
            finally
            {
                // Runs after both success and failure, so the flag is never left set.
                _parentViewModel.SetUpdatingSettings(false);
            }
        }

        private bool IsWallLayer(string layerName)
        {
            return WallLayerName.IsWallLayer(layerName);
        }
    }
}
