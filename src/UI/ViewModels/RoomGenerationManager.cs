/*
 * Starts room generation on the planning engine from the wall layers under the panel's selected
 * monitoring layer. It reads the layer list and the selection from the parent panel view model,
 * keeps direct child layers that pass the wall-layer name check, and passes their layer indices to
 * GenerateRoomsAsync. It does nothing when no monitoring layer is selected or no wall layer
 * matches, and any exception is swallowed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using XPlanner.Core;
using XPlanner.Extensions;
using XPlanner.Services;

namespace XPlanner.UI.ViewModels
{
    /// <summary>
    /// Manages automatic room generation coordination
    /// </summary>
    public class RoomGenerationManager
    {
        private readonly XPDockablePanelViewModel _parentViewModel;
        private readonly PlanningEngine _planningEngine;
        private readonly SettingsManager _settingsManager;

        public RoomGenerationManager(XPDockablePanelViewModel parentViewModel, PlanningEngine planningEngine, SettingsManager settingsManager)
        {
            _parentViewModel = parentViewModel ?? throw new ArgumentNullException(nameof(parentViewModel));
            _planningEngine = planningEngine ?? throw new ArgumentNullException(nameof(planningEngine));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        }

        /// <summary>
        /// Triggers automatic room generation if conditions are met
        /// </summary>
        public async Task TriggerAutoRoomGeneration()
        {
            // Guid.Empty means no monitoring layer has been chosen.
            if (_parentViewModel.SelectedMonitoringLayerId == Guid.Empty)
            {
                return;
            }

            if (_planningEngine == null)
            {
                return;
            }

            try
            {
                // Besides a non-empty id, the selected monitoring layer object must also be
                // resolved before any scan.
                if (_parentViewModel.SelectedMonitoringLayer != null)
                {
                    // Only direct children of the monitoring layer count; wall layers nested
                    // deeper are not collected.
                    var wallLayers = _parentViewModel.AllLayers
                        .Where(l => l.ParentLayerId == _parentViewModel.SelectedMonitoringLayerId && IsWallLayer(l.LayerName))
                        .Select(w => w.LayerIndex)
                        .ToList();

                    if (wallLayers.Count == 0)
                    {
                        return;
                    }

                    // Awaited, so the returned task completes only after generation finishes or
                    // its exception is swallowed below.
                    await _planningEngine.GenerateRoomsAsync(wallLayers);
                }
            }
            catch (Exception)
            {
            }
        }

        private bool IsWallLayer(string layerName)
        {
            return WallLayerName.IsWallLayer(layerName);
        }
    }
}
