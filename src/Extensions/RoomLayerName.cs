using System;
using System.Globalization;

namespace XPlanner.Extensions;

/// <summary>
/// Parses room layer names in the format "!-XP-ROOMS-YYYY-MM-DD".
/// </summary>
public static class RoomLayerName
{
    public const string Prefix = "!-XP-ROOMS-";

    /// <summary>
    /// Returns true if the layer name matches the room layer prefix and
    /// extracts the creation date from the suffix.
    /// </summary>
    public static bool TryParse(string layerName, out DateTime creationDate)
    {
        // Every false return leaves creationDate at its default value, including when
        // TryParseExact rejects the suffix.
        creationDate = default;
        if (string.IsNullOrEmpty(layerName)
            || !layerName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // The prefix match ignores case, but the rest must be exactly a ten-character invariant
        // "yyyy-MM-dd" date; any extra trailing text makes parsing fail.
        return DateTime.TryParseExact(
            layerName.Substring(Prefix.Length),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out creationDate);
    }

    /// <summary>
    /// Layer name for rooms created today.
    /// </summary>
    public static string FormatTodaysLayer() => Format(DateTime.Now);

    /// <summary>
    /// Layer name for rooms created on the given date.
    /// </summary>
    public static string Format(DateTime date) => $"{Prefix}{date:yyyy-MM-dd}";

    /// <summary>
    /// This looser check accepts any prefixed name, even when TryParse would reject its date
    /// suffix.
    /// </summary>
    public static bool IsRoomLayer(string layerName) =>
        !string.IsNullOrEmpty(layerName) && layerName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    public static string GetCurrentRoomLayerName() => FormatTodaysLayer();
}
