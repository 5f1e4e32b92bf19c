namespace XPlanner.UI.Dialogs
{
    /// <summary>
    /// Tag style picked in the room editor: the global preset, or one of the presets for the room.
    /// </summary>
    public enum TagStyleDialogChoice
    {
        /// <summary>
        /// Because it is first, default(TagStyleDialogChoice) means use the global preset.
        /// </summary>
        UseGlobal,
        None,
        NameOnly,
        NameAndArea,
        NameAreaAndProgram
    }
}
