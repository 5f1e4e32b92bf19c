namespace XPlanner.Events
{
    /// <summary>
    /// How rooms or walls changed: built anew, or updated in place.
    /// </summary>
    public enum ChangeType
    {
        /// <summary>
        /// Added is 0 and Modified is 1 by default numbering. Reordering changes stored or compared
        /// integers.
        /// </summary>
        Added,
        Modified
    }

    /// <summary>
    /// A change of a wall curve waiting in the engine's batch.
    /// </summary>
    public enum CurveChangeType
    {
        Added,
        Removed
    }
}
