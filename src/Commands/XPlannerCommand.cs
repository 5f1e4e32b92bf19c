/*
 * Toggles the plugin's dockable panel: the panel id comes from the GuidAttribute on
 * XPDockablePanel, then the panel is closed if visible and opened otherwise. A missing plugin
 * instance or any exception returns Failure without printing anything.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using XPlanner.UI;
using XPlanner.UI.Controls;

namespace XPlanner.Commands
{
    public class XPlannerCommand : Command
    {
        public XPlannerCommand()
        {
            Instance = this;
        }

        public static XPlannerCommand Instance { get; private set; }

        public override string EnglishName => "XPlanner";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                if (XPlannerPlugin.Instance == null)
                {
                    return Result.Failure;
                }

                // If XPDockablePanel lacks a GuidAttribute, attr is null and reading attr.Value
                // throws, which the catch turns into Failure.
                var attr = (GuidAttribute)Attribute.GetCustomAttribute(
                    typeof(XPDockablePanel), typeof(GuidAttribute));
                var panelId = new Guid(attr.Value);

                if (Panels.IsPanelVisible(panelId))
                {
                    Panels.ClosePanel(panelId);
                }
                else
                {
                    Panels.OpenPanel(panelId);
                }

                return Result.Success;
            }
            catch (Exception)
            {
                return Result.Failure;
            }
        }
    }
}
