/*
 * Stores a tree of program nodes (named groups, leaf net areas, colors, quantities and remarks) as
 * one JSON string in the Rhino document's string table and reads it back. Load tries the current
 * section first and the older section second. It parses the text as the current tree format, then
 * as the old department, sub-department and room-type format, which it converts to the tree. If
 * neither works it returns a built-in default library. Save writes only under the current section,
 * and the short JSON keys on the nested classes define the stored format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;
using Rhino;

namespace XPlanner.Services
{
    public static class ProgramLibraryService
    {
        /// <summary>
        /// Section and Key together name the document string entry; Save writes only here, while
        /// Load reads the LegacySection entry only when this one is absent.
        /// </summary>
        private const string Section      = "XPlanner";
        private const string LegacySection = "SmartPlanner"; // fallback for old data
        private const string Key          = "ProgramLibrary";

        /// <summary>
        /// Always returns a list: a null document, a missing or empty string, and text that neither
        /// format can parse all yield a fresh default library.
        /// </summary>
        public static List<ProgramNodeData> Load(RhinoDoc doc)
        {
            if (doc != null)
            {
                // The older section is read only when the current one returns null, so once Save
                // has written the current section the older entry is no longer consulted.
                string json = doc.Strings.GetValue(Section, Key)
                           ?? doc.Strings.GetValue(LegacySection, Key);
                if (!string.IsNullOrEmpty(json))
                {
                    // Try new format
                    try
                    {
                        // MissingMemberHandling.Error makes any JSON key unknown to
                        // ProgramNodeData throw; legacy text carries the sub-department key "s",
                        // so it fails here and reaches the migration attempt instead of loading as
                        // nodes with no children.
                        var data = JsonConvert.DeserializeObject<List<ProgramNodeData>>(json, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
                        // An empty array parses but is not accepted; since the legacy attempt also
                        // yields nothing for it, a saved empty list loads as the default library.
                        if (data != null && data.Count > 0) return data;
                    }
                    catch { }

                    // Try old depts+subdepts+roomtypes format and migrate
                    try
                    {
                        // Parsed without the strict setting, so keys unknown to the legacy classes
                        // are ignored here.
                        var old = JsonConvert.DeserializeObject<List<LegacyDeptData>>(json);
                        if (old != null && old.Count > 0)
                            return MigrateFromLegacy(old);
                    }
                    catch { }
                }
            }
            return BuildDefaultLibrary();
        }

        /// <summary>
        /// Does nothing for a null document or list; an empty list is written as "[]", which Load
        /// treats as no data.
        /// </summary>
        public static void Save(RhinoDoc doc, List<ProgramNodeData> nodes)
        {
            if (doc == null || nodes == null) return;
            // Default settings write every property under its short key, including the generated
            // Id, so ids persist across save and load.
            var json = JsonConvert.SerializeObject(nodes);
            doc.Strings.SetString(Section, Key, json);
        }

        // -----------------------------------------------------------------
        // Migration from old 3-level hierarchy to flat tree
        // -----------------------------------------------------------------

        private static List<ProgramNodeData> MigrateFromLegacy(List<LegacyDeptData> old)
        {
            // Each department becomes a top-level node, each sub-department a child and each room
            // type a leaf with name, net area and color; all other fields take ProgramNodeData
            // defaults, so every migrated node gets a new Id, quantity 1 and gross factor 1.4.
            var result = new List<ProgramNodeData>();
            foreach (var dept in old)
            {
                // Group nodes keep NetArea 0; only leaves receive an area.
                var node = new ProgramNodeData { Name = dept.Name };
                // A sub-department or room-type list that the JSON sets to null is treated as
                // empty.
                foreach (var sub in dept.SubDepts ?? new List<LegacySubDeptData>())
                {
                    var subNode = new ProgramNodeData { Name = sub.Name };
                    foreach (var rt in sub.RoomTypes ?? new List<LegacyRoomTypeData>())
                    {
                        subNode.Children.Add(new ProgramNodeData
                        {
                            Name      = rt.Name,
                            NetArea   = rt.NetArea,
                            ColorArgb = rt.ColorArgb,
                        });
                    }
                    // Inherit color from first child
                    if (subNode.Children.Count > 0)
                        subNode.ColorArgb = subNode.Children[0].ColorArgb;
                    node.Children.Add(subNode);
                }
                // Inherit color from first child of first subnode
                if (node.Children.Count > 0)
                    node.ColorArgb = node.Children[0].ColorArgb;
                // Example: if the first room type of the first sub-department has color X, that
                // department ends with X at all three levels; a sub-department with no room types
                // keeps the SteelBlue default, and a department whose first sub-department is
                // empty inherits that default.
                result.Add(node);
            }
            return result;
        }

        // -----------------------------------------------------------------
        // Default library
        // -----------------------------------------------------------------

        private static List<ProgramNodeData> BuildDefaultLibrary()
        {
            // Builds three top-level groups, each holding subgroups of leaf room types; groups get
            // area 0, leaves their listed net area, and each subgroup's color is repeated on its
            // leaves. Each call creates new objects, so every call yields new Ids.
            var result = new List<ProgramNodeData>();

            // -----------------------------------------------------------------
            // 01_InpatientBed
            // -----------------------------------------------------------------
            result.Add(Node("Inpatient", Color.SteelBlue, 0, new[]
            {
                Node("Inpatient Bed", Color.SteelBlue, 0, new[]
                {
                    Node("Patient Room",     Color.SteelBlue, 250),
                    Node("Patient Bathroom", Color.SteelBlue, 60),
                    Node("Isolation Room",   Color.SteelBlue, 280),
                }),
                Node("Clinical Support", Color.MediumPurple, 0, new[]
                {
                    Node("Medication",  Color.MediumPurple, 120),
                    Node("Nourishment", Color.MediumPurple, 80),
                    Node("Equipment",   Color.MediumPurple, 150),
                    Node("Storage",     Color.MediumPurple, 100),
                    Node("Clean",       Color.MediumPurple, 80),
                    Node("Soiled",      Color.MediumPurple, 80),
                }),
                Node("Clinical/Work Area", Color.SeaGreen, 0, new[]
                {
                    Node("Charting",   Color.SeaGreen, 120),
                    Node("Team Room",  Color.SeaGreen, 200),
                }),
                Node("Staff Support", Color.Goldenrod, 0, new[]
                {
                    Node("Staff Lounge", Color.Goldenrod, 300),
                    Node("Staff Locker", Color.Goldenrod, 150),
                }),
            }));

            // -----------------------------------------------------------------
            // 02_OutpatientExam
            // -----------------------------------------------------------------
            result.Add(Node("Clinical Exam", Color.CornflowerBlue, 0, new[]
            {
                Node("Patient Care/Exam", Color.CornflowerBlue, 0, new[]
                {
                    Node("Exam",                 Color.CornflowerBlue, 140),
                    Node("Consult",              Color.CornflowerBlue, 120),
                    Node("Vitals/Scale",         Color.CornflowerBlue, 60),
                    Node("Care Provider Station",Color.CornflowerBlue, 80),
                    Node("Patient Toilet",       Color.CornflowerBlue, 50),
                }),
                Node("Public Space", Color.Coral, 0, new[]
                {
                    Node("Check-In/Check-Out", Color.Coral, 120),
                    Node("Waiting",            Color.Coral, 400),
                    Node("Wheelchair Storage", Color.Coral, 60),
                }),
            }));

            // -----------------------------------------------------------------
            // 03_outpatient_surgery
            // -----------------------------------------------------------------
            result.Add(Node("Surgery", Color.DarkSlateBlue, 0, new[]
            {
                Node("Operating Room", Color.DarkSlateBlue, 0, new[]
                {
                    Node("Operating Room", Color.DarkSlateBlue, 800),
                    Node("Scrub Area",     Color.DarkSlateBlue, 60),
                    Node("Sterile Core",   Color.DarkSlateBlue, 300),
                }),
                Node("Prep/Recovery", Color.IndianRed, 0, new[]
                {
                    Node("Prep/Recovery Bay", Color.IndianRed, 120),
                    Node("Charting Station",  Color.IndianRed, 60),
                }),
                Node("Staff Areas", Color.Goldenrod, 0, new[]
                {
                    Node("Staff Lounge",     Color.Goldenrod, 300),
                    Node("Staff Lockers(M)", Color.Goldenrod, 150),
                    Node("Staff Lockers(F)", Color.Goldenrod, 150),
                }),
            }));

            return result;
        }

        /// <summary>
        /// Copies the children array into a new list, or gives an empty list when none is passed,
        /// and stores the color as its ARGB integer.
        /// </summary>
        private static ProgramNodeData Node(string name, Color color, double area,
            ProgramNodeData[] children = null) => new ProgramNodeData
            {
                Name      = name,
                NetArea   = area,
                ColorArgb = color.ToArgb(),
                Children  = children != null
                    ? new List<ProgramNodeData>(children)
                    : new List<ProgramNodeData>(),
            };

        // -----------------------------------------------------------------
        // JSON-serializable tree node
        // NetArea is a leaf attribute.
        // -----------------------------------------------------------------

        public class ProgramNodeData
        {
            /// <summary>
            /// These one- and two-letter keys are the stored format; renaming one makes existing
            /// data lose that value, and under Load's strict setting an unrecognized key rejects
            /// the whole string.
            /// </summary>
            [JsonProperty("n")] public string Name      { get; set; }
            [JsonProperty("a")] public double NetArea   { get; set; }
            /// <summary>
            /// A new GUID in "N" format is generated on every construction; a stored "id" replaces
            /// it during deserialization, so ids survive a load and save.
            /// </summary>
            [JsonProperty("id")]
            public string          Id        { get; set; } = Guid.NewGuid().ToString("N");
            [JsonProperty("c")] public int    ColorArgb { get; set; } = Color.SteelBlue.ToArgb();
            [JsonProperty("q")] public int    Quantity  { get; set; } = 1;
            /// <summary>
            /// Defaults apply to nodes built in code and to JSON lacking the key: quantity 1, gross
            /// factor 1.4, empty remarks.
            /// </summary>
            [JsonProperty("g")] public double GrossFactor { get; set; } = 1.4;
            [JsonProperty("r")] public string Remarks   { get; set; } = "";

            /// <summary>
            /// Leaves built in code carry an empty list rather than null.
            /// </summary>
            [JsonProperty("ch")]
            public List<ProgramNodeData> Children { get; set; } = new List<ProgramNodeData>();
        }

        // Legacy types for migration
        private class LegacyDeptData
        {
            /// <summary>
            /// Legacy department: key "s" holds its sub-departments, which is what makes the strict
            /// new-format parse reject legacy text.
            /// </summary>
            [JsonProperty("n")] public string                   Name     { get; set; }
            [JsonProperty("s")] public List<LegacySubDeptData>  SubDepts { get; set; } = new List<LegacySubDeptData>();
        }
        private class LegacySubDeptData
        {
            [JsonProperty("n")] public string                   Name      { get; set; }
            [JsonProperty("r")] public List<LegacyRoomTypeData> RoomTypes { get; set; } = new List<LegacyRoomTypeData>();
        }
        private class LegacyRoomTypeData
        {
            /// <summary>
            /// A legacy room type carries only name, net area and color; a missing "c" leaves color
            /// 0, which migration copies unchanged.
            /// </summary>
            [JsonProperty("n")] public string Name      { get; set; }
            [JsonProperty("a")] public double NetArea   { get; set; }
            [JsonProperty("c")] public int    ColorArgb { get; set; }
        }
    }
}
