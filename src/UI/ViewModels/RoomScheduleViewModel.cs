/*
 * Plain display row for a room schedule: name, type, quantity, preformatted area text and colour
 * brush.
 */
using System.Windows.Media;

namespace XPlanner.UI.ViewModels;

public class RoomScheduleViewModel
{
    public string RoomName { get; set; }
    public string RoomType { get; set; }
    public int Quantity { get; set; }
    public string Area { get; set; }
    public Brush ColorBrush { get; set; }
}
