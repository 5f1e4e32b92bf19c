/*
 * Plain data holder for one department row: room count, placed and programmed area texts, a bar
 * fraction and a fill brush.
 */
using System.Windows.Media;

namespace XPlanner.UI.ViewModels;

public class DeptBreakdownViewModel
{
    public string Department { get; set; }
    public int RoomCount { get; set; }
    public string PlacedAreaText { get; set; }
    public string ProgrammedAreaText { get; set; }
    public double BarFraction { get; set; }
    public Brush Fill { get; set; }
}
