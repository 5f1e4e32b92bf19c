using Rhino;
using Rhino.FileIO;
using Rhino.Runtime;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace XPlanner.Extensions;

/// <summary>
/// Parses a wall thickness string into a value in the model's unit system.
/// </summary>
public static class ThicknessParser
{
    /// <summary>
    /// Only a leading sign and a decimal point are allowed, with no group separators or exponent.
    /// The invariant culture keeps '.' as the decimal mark in every locale, so "0,5" fails.
    /// </summary>
    private static readonly NumberStyles NumStyle =
        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Parses a user-supplied wall thickness string into a value in the model's unit system.
    /// Accepted formats (case-insensitive, whitespace tolerant):
    /// <list type="bullet">
    /// <item>Bare number — interpreted in model units: "12.5"</item>
    /// <item>Unitized number — explicit unit: "300mm", "30cm", "1.5m", "0.5in", "3ft"</item>
    /// <item>Feet and inches — imperial notation: 5'6", 5'-6", 5'6-3/4", etc.</item>
    /// </list>
    /// </summary>
    public static bool TryParse(string input, UnitSystem modelUnits, out double valueInModelUnits)
    {
        valueInModelUnits = 0.0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        input = input.Trim();

        // ===== FEET & INCHES FIRST =====
        // Feet and inches: 5'6", 5'-6", 5' 6", 5'6-3/4", 5' 6-3/4", etc.
        var m = Regex.Match(input, @"^(\d+(?:\.\d+)?|\.\d+)\s*'\s*-?\s*(.+?)\s*""$");
        if (m.Success)
        {
            if (!double.TryParse(m.Groups[1].Value, NumStyle, Inv, out double feet)) return false;
            if (!TryParseInches(m.Groups[2].Value.Trim(), out double inches)) return false;
            // Example: 5'6-3/4" gives 5 × 12 + 6.75 = 66.75 in, which is 1695.45 in a millimetre
            // model.
            var totalInches = feet * 12 + inches;
            valueInModelUnits = ConvertUnits(totalInches, UnitSystem.Inches ,modelUnits);
            return true;
        }

        // Feet only: 5'
        m = Regex.Match(input, @"^(\d+(?:\.\d+)?|\.\d+)\s*'$");
        if (m.Success)
        {
            if (!double.TryParse(m.Groups[1].Value, NumStyle, Inv, out double feet)) return false;
            valueInModelUnits = ConvertUnits(feet, UnitSystem.Feet, modelUnits);
            return true;
        }

        // Inches only: 6", 3/4", 1-2/4", etc.
        m = Regex.Match(input, @"^(.+?)\s*""$");
        if (m.Success)
        {
            if (!TryParseInches(m.Groups[1].Value.Trim(), out double inches)) return false;
            valueInModelUnits = ConvertUnits(inches, UnitSystem.Inches, modelUnits);
            return true;
        }

        // Metric/imperial suffix: mm/cm/m/in/ft
        m = Regex.Match(input, @"^(\d+(?:\.\d+)?|\.\d+)\s*(mm|cm|m|in|ft)$",
                        RegexOptions.IgnoreCase);
        if (m.Success)
        {
            if (!double.TryParse(m.Groups[1].Value, NumStyle, Inv, out double v)) return false;
            var unit = ParseUnitSuffix(m.Groups[2].Value);
            if (unit == UnitSystem.None) return false;
            valueInModelUnits = ConvertUnits(v, unit, modelUnits);
            return true;
        }

        // Bare number — already in model units, no conversion needed.
        if (double.TryParse(input, NumStyle, Inv, out double bare))
        {
            valueInModelUnits = bare;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses inch expressions: 6, 3/4, 1-3/4, 1 3/4, 3/8, etc.
    /// Returns false if the input is not a recognised inch format.
    /// </summary>
    private static bool TryParseInches(string s, out double inches)
    {
        s = s.Trim();

        // Whole number with fraction: 1-3/4, 1 3/4, 1 3/4"
        var m = Regex.Match(s, @"^(\d+(?:\.\d+)?|\.\d+)\s*[-\s]\s*(\d+)\s*/\s*(\d+)$");
        if (m.Success)
        {
            if (!double.TryParse(m.Groups[1].Value, NumStyle, Inv, out double whole)) { inches = 0; return false; }
            if (!double.TryParse(m.Groups[2].Value, NumStyle, Inv, out double num)) { inches = 0; return false; }
            if (!double.TryParse(m.Groups[3].Value, NumStyle, Inv, out double den)) { inches = 0; return false; }
            // A zero denominator is rejected instead of producing infinity.
            if (den == 0) { inches = 0; return false; }
            inches = whole + num / den;
            return true;
        }

        // Pure fraction: 3/4, 1/2, 5/8
        m = Regex.Match(s, @"^(\d+)\s*/\s*(\d+)$");
        if (m.Success)
        {
            if (!double.TryParse(m.Groups[1].Value, NumStyle, Inv, out double num)) { inches = 0; return false; }
            if (!double.TryParse(m.Groups[2].Value, NumStyle, Inv, out double den)) { inches = 0; return false; }
            if (den == 0) { inches = 0; return false; }
            inches = num / den;
            return true;
        }

        // Plain decimal inches or integer: 6, 0.25, 6.5
        return double.TryParse(s, NumStyle, Inv, out inches);
    }

    private static UnitSystem ParseUnitSuffix(string s) => s.ToLowerInvariant().Trim() switch
    {
        "mm" => UnitSystem.Millimeters,
        "cm" => UnitSystem.Centimeters,
        "m" => UnitSystem.Meters,
        "in" => UnitSystem.Inches,
        "ft" => UnitSystem.Feet,
        _ => UnitSystem.None,
    };

    /// <summary>
    /// Unit systems not listed return v unchanged.
    /// </summary>
    private static double ToMillimeters(double v, UnitSystem u) => u switch
    {
        UnitSystem.Millimeters => v,
        UnitSystem.Centimeters => v * 10.0,
        UnitSystem.Meters => v * 1e3,
        UnitSystem.Kilometers => v * 1e6,
        UnitSystem.Inches => v * 25.4,
        UnitSystem.Feet => v * 304.8,
        UnitSystem.Yards => v * 914.4,
        UnitSystem.Miles => v * 1.609344e6,
        _ => v,
    };

    private static double FromMillimeters(double mm, UnitSystem u) => u switch
    {
        UnitSystem.Millimeters => mm,
        UnitSystem.Centimeters => mm / 10.0,
        UnitSystem.Meters => mm / 1e3,
        UnitSystem.Kilometers => mm / 1e6,
        UnitSystem.Inches => mm / 25.4,
        UnitSystem.Feet => mm / 304.8,
        UnitSystem.Yards => mm / 914.4,
        UnitSystem.Miles => mm / 1.609344e6,
        _ => mm,
    };

    private static double ConvertUnits(double value, UnitSystem from, UnitSystem to)
    {
        // If either side is None, no conversion happens. With no active document, "300mm" yields
        // 300.
        if (from == to || to == UnitSystem.None || from == UnitSystem.None)
            return value;
        // Conversion goes through millimetres. Example: 1.5 ft is 457.2 mm, which is 0.4572 m.
        return FromMillimeters(ToMillimeters(value, from), to);
    }
}
