/*
 * Stores the user's room hatch styles as JSON and the selected style id as a plain string, both
 * under the "XPlanner" section of the document's string table. Every call reads or writes that
 * table directly, with nothing cached.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Rhino;
using XPlanner.Model;

namespace XPlanner.Services
{
    /// <summary>
    /// Keeps the user's room hatch styles and the selected style in the document's string table.
    /// </summary>
    public static class RoomHatchStyleService
    {
        private const string Section     = "XPlanner";
        private const string StylesKey   = "RoomHatchStyles";
        private const string SelectedKey = "SelectedRoomHatchStyle";

        public static List<RoomHatchStyle> LoadUserStyles(RhinoDoc doc)
        {
            var json = doc?.Strings.GetValue(Section, StylesKey);
            // A null document or a missing entry gives a new empty list, never null, so callers
            // can add to the result at once.
            if (string.IsNullOrEmpty(json)) return new List<RoomHatchStyle>();
            try
            {
                // Stored JSON "null" deserializes to null, which also becomes an empty list.
                return JsonConvert.DeserializeObject<List<RoomHatchStyle>>(json) ?? new List<RoomHatchStyle>();
            }
            catch (JsonException)
            {
                // Malformed JSON reads as no styles. The next save overwrites it under the same
                // key.
                return new List<RoomHatchStyle>();
            }
        }

        public static void SaveUserStyles(RhinoDoc doc, List<RoomHatchStyle> styles)
        {
            // A null document or list does nothing, but an empty list is still written, as "[]".
            if (doc == null || styles == null) return;
            doc.Strings.SetString(Section, StylesKey, JsonConvert.SerializeObject(styles));
        }

        public static string LoadSelectedStyleId(RhinoDoc doc) => doc?.Strings.GetValue(Section, SelectedKey);

        public static void SaveSelectedStyleId(RhinoDoc doc, string styleId)
        {
            if (doc == null) return;
            doc.Strings.SetString(Section, SelectedKey, styleId);
        }
    }
}
