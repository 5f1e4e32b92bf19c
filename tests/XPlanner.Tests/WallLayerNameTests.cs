/*
 * Tests reading a wall thickness from text and from layer names. ThicknessParser converts metric,
 * feet-inch and fractional text to the given unit system and rejects the rest. WallLayerName
 * formats and parses layer names; the last test checks that an unreadable name falls back to the
 * default thickness.
 */
using System.Globalization;
using Rhino;
using XPlanner.Extensions;
using Xunit;
using static XPlanner.Tests.Plan;

namespace XPlanner.Tests
{
    /// <summary>Wall thickness read from layer names (WallLayerName, ThicknessParser).</summary>
    public class WallLayerNameTests
    {
        /// <summary>
        /// Worked cases: 5'6" is 5.5 ft; 5' 6-1/2" is 60 + 6.5 = 66.5 in; a bare number is taken as
        /// model units.
        /// </summary>
        [Theory]
        [InlineData("300mm", UnitSystem.Meters, 0.3)]
        [InlineData("5'6\"", UnitSystem.Feet, 5.5)]
        [InlineData("5' - 6-1/2\"", UnitSystem.Inches, 66.5)]
        [InlineData("2'", UnitSystem.Inches, 24)]
        [InlineData("3/4\"", UnitSystem.Inches, 0.75)]
        [InlineData("12.5", UnitSystem.Meters, 12.5)]
        public void ThicknessIsConvertedToModelUnits(string text, UnitSystem units, double expected)
        {
            Assert.True(ThicknessParser.TryParse(text, units, out double value));
            Assert.Equal(expected, value, 9);
        }

        /// <summary>
        /// Empty text, a word, a zero denominator and a non-numeric inch part.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("thick")]
        [InlineData("1/0\"")]
        [InlineData("5'x\"")]
        public void TextThatIsNoThicknessIsRejected(string text)
        {
            Assert.False(ThicknessParser.TryParse(text, UnitSystem.Meters, out _));
        }

        [Fact]
        public void WallLayersAreKnownByTheirNames()
        {
            // Units are set on a new document because WallLayerName's calls take no document or
            // unit argument.
            RhinoDoc.Create(null).ModelUnitSystem = UnitSystem.Meters;
            Assert.Equal("<XP_WALL_200mm>", WallLayerName.Format("200mm"));
            Assert.True(WallLayerName.TryParse("<XP_WALL_200mm>", out double current) && current == 0.2);
            // The "!-XP-WALL-" form is also read, here as 0.3.
            Assert.True(WallLayerName.TryParse("!-XP-WALL-0.3", out double legacy) && legacy == 0.3);
            Assert.False(WallLayerName.IsWallLayer("Walls"));
            Assert.False(WallLayerName.TryParse("<XP_WALL_>", out _));
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // comma decimal separator
            // Format and TryParse must round-trip 0.25 under a comma decimal separator; finally
            // restores the culture for other tests.
            try { Assert.True(WallLayerName.TryParse(WallLayerName.Format(0.25), out double fraction) && fraction == 0.25); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public async Task WallThicknessComesFromItsLayerOrTheDefault()
        {
            using var plan = new Plan();
            var named = plan.Add(plan.WallLayer("200mm"), Pt(0, 0), Pt(4, 0));
            var unnamed = plan.Add(plan.WallLayer("thick"), Pt(0, 5), Pt(4, 5));

            await plan.Generate();

            Assert.Equal(0.2, plan.Engine.Walls.Single(w => w.SourceCurveId == named).Properties.Thickness, 9);
            // "thick" is no thickness, so the wall takes the default.
            Assert.Equal(plan.Settings.CurrentSettings.WallSettings.DefaultThickness,
                plan.Engine.Walls.Single(w => w.SourceCurveId == unnamed).Properties.Thickness);
        }
    }
}
