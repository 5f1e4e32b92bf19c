using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace XPlanner.Services
{
    /// <summary>
    /// Dimension style management service
    /// Ensures XPlanner dimension style exists in the document
    /// </summary>
    public static class DimStyleService
    {
        /// <summary>
        /// The current name is looked up first, so it wins when a document holds both styles.
        /// </summary>
        public const string StyleName = "<XP_DIMSTYLE_DEFAULT>";
        /// <summary>
        /// Documents that carry only the legacy style reuse it through EnsureDimStyle; FindDimStyle
        /// looks up StyleName alone.
        /// </summary>
        private const string LegacyStyleName = "<SP_DIMSTYLE_DEFAULT>";

        /// <summary>
        /// Ensures dimension style exists in the document.
        /// If not found, creates it and adds to the document.
        /// </summary>
        public static DimensionStyle EnsureDimStyle(RhinoDoc doc)
        {
            // With no document there is no table to search or add to, so callers still get a
            // usable style that belongs to no document.
            if (doc == null)
            {
                return CreateFallbackStyle(1.0);
            }

            var dimStyles = doc.DimStyles;

            // Check if style already exists
            var existing = dimStyles.FindName(StyleName) ?? dimStyles.FindName(LegacyStyleName);
            // An existing style is returned as is; its settings are not reset to the values below.
            if (existing != null)
            {
                return existing;
            }

            // Create new dimension style
            var dimStyle = new DimensionStyle
            {
                Name = StyleName,
                TextHeight = 1.0,
                TextHorizontalAlignment = TextHorizontalAlignment.Center,
                TextVerticalAlignment = TextVerticalAlignment.Middle,
                DrawForward = true,
                TextOrientation = TextOrientation.InPlane,
                Font = Font.FromQuartetProperties("Arial Narrow", false, false) ?? new Font("Arial Narrow"),
                DimensionScale = 1.0,
                MaskColorSource = DimensionStyle.MaskType.BackgroundColor
            };

            // Add to document
            int index = dimStyles.Add(dimStyle, false);
            // A negative index means the table did not take the style.
            if (index >= 0)
            {
                RhinoApp.WriteLine($"[XPlanner] Created dimension style '{StyleName}' (index {index})");
                // Return the table's entry rather than the local object that was passed to Add.
                return dimStyles[index];
            }
            else
            {
                RhinoApp.WriteLine("[XPlanner] Warning: could not add '<XP_DIMSTYLE_DEFAULT>' to document, using fallback");
                return CreateFallbackStyle(1.0);
            }
        }

        /// <summary>
        /// Finds existing dimension style without creating new one.
        /// </summary>
        public static DimensionStyle FindDimStyle(RhinoDoc doc)
        {
            return doc?.DimStyles.FindName(StyleName);
        }

        /// <summary>
        /// Creates a fallback dimension style (not added to document).
        /// </summary>
        private static DimensionStyle CreateFallbackStyle(double textHeight)
        {
            return new DimensionStyle
            {
                TextHeight = textHeight,
                TextHorizontalAlignment = TextHorizontalAlignment.Center,
                TextVerticalAlignment = TextVerticalAlignment.Middle,
                DrawForward = true,
                TextOrientation = TextOrientation.InPlane,
                Font = Font.FromQuartetProperties("Arial Narrow", false, false) ?? new Font("Arial Narrow"),
                DimensionScale = 1.0
            };
        }
    }
}
