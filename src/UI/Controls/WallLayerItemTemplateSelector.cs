/*
 * Picks the add-new template for AddNewWallLayerViewModel items and the existing-layer template
 * for ExistingWallLayerViewModel items; any other item falls back to the base selector's choice.
 */
using System.Windows;
using System.Windows.Controls;
using XPlanner.UI.ViewModels;

namespace XPlanner.UI.Controls
{
    public class WallLayerItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate AddNewTemplate { get; set; }
        public DataTemplate ExistingLayerTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is AddNewWallLayerViewModel)
                return AddNewTemplate;
            if (item is ExistingWallLayerViewModel)
                return ExistingLayerTemplate;
            return base.SelectTemplate(item, container);
        }
    }
}
