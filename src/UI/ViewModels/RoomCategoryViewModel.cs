/*
 * A named group of room view models, expanded by default and starting with an empty room
 * collection.
 */
using System.Collections.ObjectModel;

namespace XPlanner.UI.ViewModels;

public class RoomCategoryViewModel
{
    public string CategoryName { get; set; }
    public bool IsExpanded { get; set; } = true;
    public ObservableCollection<RoomViewModel> Rooms { get; set; } = new();
}
