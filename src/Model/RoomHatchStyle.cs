using System;

namespace XPlanner.Model
{
    /// <summary>
    /// Represents a hatch pattern configuration for room area visualization.
    /// </summary>
    [Serializable]
    public class RoomHatchStyle
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int HatchPatternIndex { get; set; }

        /// <summary>Opacity percentage 0-100 (100 = opaque solid, 0 = invisible).</summary>
        public int Opacity { get; set; } = 50;

        /// <summary>
        /// Hatch pattern scale. Stored as a simple multiplier: 1.0 = 100%, 0.5 = 50%.
        /// Displayed as percentage in UI (Rhino uses this value directly via Hatch.Create patternScale param).
        /// </summary>
        public double PatternScale { get; set; } = 1.0;

        /// <summary>
        /// Hatch rotation in radians.
        /// </summary>
        public double PatternRotation { get; set; } = 0.0;

        public bool IsUserDefined { get; set; }

        // Built-in presets
        public static RoomHatchStyle Default => Solid50;

        public static RoomHatchStyle Solid50 => new RoomHatchStyle
        {
            Id = RoomHatchStyle.Solid50Id,
            Name = "Solid, 50%",
            HatchPatternIndex = 0,
            Opacity = 50
        };

        public static RoomHatchStyle Solid100 => new RoomHatchStyle
        {
            Id = RoomHatchStyle.Solid100Id,
            Name = "Solid, 100%",
            HatchPatternIndex = 0,
            Opacity = 100
        };

        public static RoomHatchStyle Solid30 => new RoomHatchStyle
        {
            Id = RoomHatchStyle.Solid30Id,
            Name = "Solid, 30%",
            HatchPatternIndex = 0,
            Opacity = 30
        };

        // Built-in preset IDs
        public const string Solid50Id = "__solid_50";
        public const string Solid100Id = "__solid_100";
        public const string Solid30Id = "__solid_30";

        public static RoomHatchStyle[] BuiltInPresets => _builtInPresets;

        public RoomHatchStyle Clone()
        {
            return new RoomHatchStyle
            {
                Id = Id,
                Name = Name,
                HatchPatternIndex = HatchPatternIndex,
                Opacity = Opacity,
                PatternScale = PatternScale,
                PatternRotation = PatternRotation,
                IsUserDefined = IsUserDefined
            };
        }

        private static readonly RoomHatchStyle[] _builtInPresets = new[]
        {
            Solid50, Solid100, Solid30
        };
    }
}
