using XPlanner.Services;
using System;
using System.Drawing;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace XPlanner.Model;

/// <summary>
/// Data object for a room tag — holds text + style + optimal position.
/// NO Rhino model modification here — pure data.
/// </summary>
public class RoomTag : IDisposable
{
    // ── Data properties ──
    public double ProgramArea { get; set; }
    public double ActualArea { get; set; }
    public RoomTagStyle? Style       { get; set; }
    public string ProgramName { get; set; } = string.Empty;
    public string UnitString  { get; set; } = string.Empty;
    public TextEntity? TextEntity { get; private set; }
    public Point3d OptimalPosition { get; set; } = Point3d.Unset;
    public Color   TextColor       { get; set; } = Color.Black;

    /// <summary>Whether the leader line from actual tag position to optimal position is visible.</summary>
    public bool IsLeaderVisible { get; set; }

    /// <summary>Actual world position of the tag text (origin of the text plane).</summary>
    public Point3d Position
    {
        get
        {
            var tag = TextEntity;
            return tag == null ? Point3d.Unset : tag.Plane.Origin;
        }
        set
        {
            // TextEntity.Plane is a struct copy, so the origin is changed on a local and assigned
            // back. Before UpdateTextEntity creates the entity, this setter does nothing.
            if (TextEntity == null) return;
            var plane = TextEntity.Plane;
            plane.Origin = value;
            TextEntity.Plane = plane;
        }
    }

    /// <summary>Line segment from OptimalPosition to Position (leader line for UI).</summary>
    public Line Leader => new(OptimalPosition, Position);

    // ── Text content ──

    /// <summary>Compose displayed text from style flags and current properties.</summary>
    public string GetDisplayText()
    {
        // With no style, the tag shows only the program name.
        if (Style == null) return ProgramName;

        var parts = new List<string>();
        if (Style.IsNameVisible && !string.IsNullOrEmpty(ProgramName))
            parts.Add(ProgramName);
        if (Style.IsProgramAreaVisible)
            parts.Add(ProgramArea > 0 ? $"[{ProgramArea:0} {UnitString}]" : "[n/a]");
        if (Style.IsActualAreaVisible)
            parts.Add($"{ActualArea:0} {UnitString}");

        // If every part is hidden or empty, this falls back to ProgramName, which may be empty.
        return parts.Count > 0 ? string.Join("\n", parts) : ProgramName;
    }

    /// <summary>Create or update the Rhino TextEntity with current style and position.</summary>
    public void UpdateTextEntity(Plane basePlane)
    {
        var displayText = GetDisplayText();
        // A height of 1.0 is used when there is no style or dimension style.
        var textHeight = Style?.DimStyle?.TextHeight ?? 1.0;

        // The plane is set only on first creation. Later calls update the text and height but
        // never move the tag, so a changed OptimalPosition or basePlane is ignored.
        if (TextEntity == null)
        {
            // First creation
            var orgn = OptimalPosition != Point3d.Unset ? OptimalPosition : basePlane.Origin;
            var textPlane = new Plane(basePlane) { Origin = orgn };
            TextEntity = new TextEntity
            {
                Plane = textPlane,
                PlainText = displayText,
                TextHeight = textHeight
            };
            TextEntity.ClearPropertyOverrides();

            // When there is no dimension style, the entity keeps no parent style, and the text
            // height set above is the only sizing.
            if (Style?.DimStyle != null)
                TextEntity.ParentDimensionStyle = Style.DimStyle;

            TextEntity.Justification = TextJustification.MiddleCenter;
        }
        else
        {
            TextEntity.PlainText = displayText;
            TextEntity.TextHeight = textHeight;
        }
    }

    public void RefreshText()
    {
        if (TextEntity != null)
            TextEntity.PlainText = GetDisplayText();
    }

    private bool _disposed;
    public void Dispose()
    {
        // Safe to call more than once. The entity is disposed only on the first call.
        if (!_disposed) { TextEntity?.Dispose(); _disposed = true; }
    }
}

/// <summary>
/// Controls which parts of the room tag text are visible.
/// </summary>
[Serializable]
public class RoomTagStyle
{
    public DimensionStyle? DimStyle { get; set; }

    public bool IsTagVisible { get; set; } = true;
    /// <summary>Show program name (e.g. "Drawing Room").</summary>
    public bool IsNameVisible { get; set; } = true;
    public bool IsActualAreaVisible { get; set; } = true;
    public bool IsProgramAreaVisible { get; set; }

    /// <summary>User has manually edited tag style via UI (preset changes shouldn't override).</summary>
    public bool IsTagStyleOverwritten { get; set; }
    public TagStylePreset OverriddenPreset { get; set; } = TagStylePreset.NameAndArea;

    public void ApplyPreset(TagStylePreset preset)
    {
        // None hides everything, and every other preset shows the name. Program area appears only
        // with NameAreaAndProgram.
        IsTagVisible = preset != TagStylePreset.None;
        IsNameVisible = preset != TagStylePreset.None;
        IsActualAreaVisible = preset == TagStylePreset.NameAndArea || preset == TagStylePreset.NameAreaAndProgram;
        IsProgramAreaVisible = preset == TagStylePreset.NameAreaAndProgram;
    }

    public static RoomTagStyle FromPreset(TagStylePreset preset, DimensionStyle? docDimStyle)
    {
        var style = new RoomTagStyle { DimStyle = docDimStyle };
        style.ApplyPreset(preset);
        return style;
    }

    public static RoomTagStyle CreateDefault(DimensionStyle? docDimStyle)
    {
        return FromPreset(TagStylePreset.NameAndArea, docDimStyle);
    }
}
