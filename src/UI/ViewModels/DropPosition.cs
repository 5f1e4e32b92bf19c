namespace XPlanner.UI.ViewModels
{
    /// <summary>
    /// Where dragged program nodes land relative to the target node.
    /// </summary>
    public enum DropPosition
    {
        Before,
        After,
        /// <summary>
        /// Drop as the last child of the target; MoveNodes also expands the target.
        /// </summary>
        Inside
    }
}
