using Rhino;
using Rhino.FileIO;
using Rhino.Runtime;
using System;
using System.Globalization;

namespace XPlanner.Extensions;

/// <summary>
/// Parses and formats wall thickness on layer names.
/// </summary>
public static class WallLayerName
{
    /// <summary>
    /// Three forms are recognised, the current one and two legacy prefixes. Format only ever writes
    /// the current form.
    /// </summary>
    private const string NameStart = "<XP_WALL_";
    private const string NameEnd = ">";
    private const string LegacyPrefix = "!-XP-WALL-";
    private const string LegacyNameStart = "<SP_WALL_";

    /// <summary>
    /// The raw text is kept as typed, so a unit stays in the name: "300mm" gives
    /// "&lt;XP_WALL_300mm&gt;".
    /// </summary>
    public static string Format(string rawInput) => NameStart + rawInput?.Trim() + NameEnd;
    /// <summary>
    /// Invariant culture, with at most three decimals: 12.34567 gives "&lt;XP_WALL_12.346&gt;", and
    /// 15 gives "&lt;XP_WALL_15&gt;".
    /// </summary>
    public static string Format(double thickness) => string.Create(CultureInfo.InvariantCulture, $"{NameStart}{thickness:0.###}{NameEnd}");

    /// <summary>
    /// Extracts the thickness data part of a wall layer name.
    /// </summary>
    /// <param name="layerName">
    /// The full layer name including prefix, e.g. "!-XP-WALL-15.5" or "!-XP-WALL-0,5ft".
    /// </param>
    /// <returns>
    /// The raw thickness string (e.g. "15.5" or "0,5ft"). If the layer is not a wall layer,
    /// the layer name itself, or an empty string if it is null.
    /// </returns>
    public static string GetSuffix(string layerName)
    {
        if (!IsWallLayer(layerName)) return layerName ?? string.Empty;

        return ExtractThickness(layerName);
    }
    public static bool TryParse(string layerName, out double thickness)
    {
        thickness = 0;

        if (! IsWallLayer(layerName)) return false;

        var suffix = ExtractThickness(layerName);

        // Units come from RhinoDoc.ActiveDoc, not from any document passed in. With no active
        // document they are None and no conversion occurs.
        var activeDoc = RhinoDoc.ActiveDoc;
        var modelUnits = activeDoc?.ModelUnitSystem ?? UnitSystem.None;
        return ThicknessParser.TryParse(suffix, modelUnits, out thickness);
    }

    public static bool IsWallLayer(string layerName)
    {
        if (string.IsNullOrEmpty(layerName)) return false;

        // Prefixes are matched ignoring case, while the closing ">" is matched exactly. The
        // "!-XP-WALL-" form needs no closing mark.
        if (layerName.StartsWith(NameStart, StringComparison.OrdinalIgnoreCase)
            && layerName.EndsWith(NameEnd))
            return true;
        if (layerName.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
            return true;
        if (layerName.StartsWith(LegacyNameStart, StringComparison.OrdinalIgnoreCase)
            && layerName.EndsWith(NameEnd))
            return true;

        return false;
    }

    private static string ExtractThickness(string layerName)
    {
        if (layerName.StartsWith(NameStart, StringComparison.OrdinalIgnoreCase)
            && layerName.EndsWith(NameEnd)
            && layerName.Length > NameStart.Length + NameEnd.Length)
        {
            return layerName.Substring(NameStart.Length, layerName.Length - NameStart.Length - NameEnd.Length);
        }
        if (layerName.StartsWith(LegacyNameStart, StringComparison.OrdinalIgnoreCase)
            && layerName.EndsWith(NameEnd)
            && layerName.Length > LegacyNameStart.Length + NameEnd.Length)
        {
            return layerName.Substring(LegacyNameStart.Length, layerName.Length - LegacyNameStart.Length - NameEnd.Length);
        }
        if (layerName.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return layerName.Substring(LegacyPrefix.Length);
        }
        return string.Empty;
    }

    public static bool AreValidValues(double thickness)
    {
        // Zero is accepted. Negatives, NaN and infinities are rejected.
        return thickness >= 0 && !double.IsNaN(thickness) && !double.IsInfinity(thickness);
    }
}
