/*
 * Tests tag text for each style preset on one RoomTag, switching its Style and reading
 * GetDisplayText.
 */
using XPlanner.Model;
using Xunit;

namespace XPlanner.Tests
{
    /// <summary>Room tag text per style preset (RoomTag, RoomTagStyle.ApplyPreset).</summary>
    public class RoomTagTests
    {
        [Fact]
        public void TextFollowsTheStylePreset()
        {
            var tag = new RoomTag { ProgramName = "Exam", ProgramArea = 140, ActualArea = 138.4, UnitString = "M²" };
            // Replaces the style from the preset each time, so the checks run on one tag in
            // sequence.
            string Text(TagStylePreset preset)
            {
                tag.Style = RoomTagStyle.FromPreset(preset, null);
                return tag.GetDisplayText();
            }

            Assert.Equal("Exam", Text(TagStylePreset.NameOnly));
            // The actual area 138.4 shows rounded as 138.
            Assert.Equal("Exam\n138 M²", Text(TagStylePreset.NameAndArea));
            Assert.Equal("Exam\n[140 M²]\n138 M²", Text(TagStylePreset.NameAreaAndProgram));
            Text(TagStylePreset.None);
            // The None preset hides the tag; its text is not checked.
            Assert.False(tag.Style.IsTagVisible);

            tag.ProgramArea = 0;
            // A program area of 0 shows as [n/a].
            Assert.Equal("Exam\n[n/a]\n138 M²", Text(TagStylePreset.NameAreaAndProgram));
        }
    }
}
