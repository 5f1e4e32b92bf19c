namespace XPlanner.Model;

/// <summary>
/// Which parts of a room tag are shown. Stored by its number in the document and in room data.
/// </summary>
public enum TagStylePreset
{
    /// <summary>
    /// Stored by number, so members keep this order; add new ones only at the end.
    /// </summary>
    None,
    NameOnly,
    NameAndArea,
    NameAreaAndProgram
}
