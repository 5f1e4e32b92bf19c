/*
 * Plain data holder for one chart bar that pairs an actual value with a planned value, along with
 * their fractions, display texts and one shared fill brush.
 */
using System.Windows.Media;

namespace XPlanner.UI.ViewModels;

public class BarSegmentViewModel
{
    public string Label { get; set; }
    public double ActualValue { get; set; }
    public double PlannedValue { get; set; }
    public double ActualFraction { get; set; }
    public double PlannedFraction { get; set; }
    public string ActualText { get; set; }
    public string PlannedText { get; set; }
    public Brush Fill { get; set; }
}
