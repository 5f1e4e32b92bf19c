/*
 * Persists per-room settings (program id, tag visibility, tag style preset, hatch override, tag
 * offset, leader visibility) as a JSON list in a user string on each source curve behind the
 * room's walls, and restores them later. An entry is keyed by the room's bounding-box center
 * measured from the curve's length midpoint and found again by a tolerance match, so it survives
 * small geometry changes and moving curve and room together. The static Save and Load read and
 * write objects directly for one room. BatchWriter caches each curve's parsed list, applies many
 * saves in memory and writes changed curves in Commit; document writes run through
 * RhinoApp.InvokeOnUiThread.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Newtonsoft.Json;
using XPlanner.Algorithms;
using XPlanner.Model;

namespace XPlanner.Services
{
    /// <summary>
    /// 將 Room 的程式分配與標籤設定持久化於來源曲線物件的 UserStrings 中。
    /// 以相對質心（房間質心相對於曲線中點的偏移）為 key。
    /// 以容差比對弭平幾何微小差異。
    /// JSON 序列化以 Newtonsoft.Json 實作。
    /// BatchWriter 提供快取與批次提交，減少大量房間時的重複讀寫。
    /// </summary>
    public static class RoomDataStore
    {
        /// <summary>
        /// Entries are always written under KEY; LEGACY_KEY is only read when KEY is absent, so
        /// old-name data is carried into KEY on the first write to that curve.
        /// </summary>
        private const string KEY        = "XP_Rooms";
        private const string LEGACY_KEY = "SP_Rooms";

        // ------------------------------------------------------------------ Public API

        /// <summary>
        /// Writes room data to all source curves.
        /// </summary>
        public static void Save(Room room, RhinoDoc doc, WallGenerator wallGenerator)
        {
            if (!Validate(room, doc, wallGenerator)) return;
            // Skip unassigned rooms — they have no Program data to persist
            if (room.Program?.IsUnassigned ?? false) return;

            // The key position is the center of the first boundary curve's bounding box, not an
            // area centroid; an invalid box stops the save.
            var centroid = GetCentroid(room);
            if (centroid == Point3d.Unset) return;

            // A curve shared by several of the room's walls appears once, so each curve gets one
            // entry per save; a room with no resolvable source curves writes nothing.
            var sourceIds = GetSourceIds(room, wallGenerator);

            foreach (var sourceId in sourceIds)
            {
                var obj = doc.Objects.FindId(sourceId);
                if (!(obj?.Geometry is Curve sourceCurve)) continue;
                // Each curve gets its own entry with an offset from that curve's midpoint, so one
                // room has a different key on each curve.
                WriteEntryDirect(obj, sourceCurve, centroid, room);
            }
        }

        /// <summary>
        /// Reads room data from the first matching source curve.
        /// </summary>
        public static bool Load(Room room, RhinoDoc doc, WallGenerator wallGenerator)
        {
            if (!Validate(room, doc, wallGenerator)) return false;

            var centroid = GetCentroid(room);
            if (centroid == Point3d.Unset) return false;

            var sourceIds = GetSourceIds(room, wallGenerator);

            // Curves are tried in turn and the first one holding a match wins; the rest are not
            // read.
            foreach (var sourceId in sourceIds)
            {
                var obj = doc.Objects.FindId(sourceId);
                if (!(obj?.Geometry is Curve sourceCurve)) continue;

                var (relCx, relCy) = ComputeRelativeCentroid(centroid, sourceCurve);
                var entries = ReadEntries(obj);
                var entry = FindEntry(entries, relCx, relCy);
                if (entry != null)
                {
                    ApplyEntry(room, entry);
                    return true;
                }
            }

            return false;
        }

        // ------------------------------------------------------------------ Validation & Geometry

        private static bool Validate(Room room, RhinoDoc doc, WallGenerator wg) =>
            room?.IsValid == true && doc != null && wg != null && room.BoundaryCurves?.Length > 0;

        /// <summary>
        /// Only BoundaryCurves[0] contributes, so other boundary curves never change the key.
        /// </summary>
        private static Point3d GetCentroid(Room room)
        {
            var bb = room.BoundaryCurves[0].GetBoundingBox(false);
            return bb.IsValid ? bb.Center : Point3d.Unset;
        }

        /// <summary>
        /// Walls the generator cannot find and walls with Guid.Empty as source add nothing; null
        /// WallIds gives an empty set, so Save writes nothing and Load returns false.
        /// </summary>
        private static HashSet<Guid> GetSourceIds(Room room, WallGenerator wg)
        {
            var ids = new HashSet<Guid>();
            if (room.WallIds == null) return ids;
            foreach (var wallId in room.WallIds)
            {
                var wall = wg.GetWallById(wallId);
                if (wall != null && wall.SourceCurveId != Guid.Empty)
                    ids.Add(wall.SourceCurveId);
            }
            return ids;
        }

        /// <summary>
        /// Plan offset only, Z ignored, from the point halfway along the curve's length. Example:
        /// center (10, 5) and midpoint (4, 2) give (6, 3); moving curve and room by the same vector
        /// keeps (6, 3).
        /// </summary>
        private static (double relCx, double relCy) ComputeRelativeCentroid(Point3d centroid, Curve crv)
        {
            var mid = crv.PointAtNormalizedLength(0.5);
            return (centroid.X - mid.X, centroid.Y - mid.Y);
        }

        // ------------------------------------------------------------------ Persist (Single Object)

        private static RoomDataEntry BuildEntry(double relCx, double relCy, Room room)
        {
            // An invalid TagTranslation stores a zero offset, which ApplyEntry treats as none; the
            // preset is stored as its enum integer only when the style is marked overwritten, else
            // -1, and the hatch override is nested as its own JSON string.
            var td = room.TagTranslation;
            return new RoomDataEntry
            {
                RelCx               = relCx,
                RelCy               = relCy,
                ProgramId           = room.Program.UniqueId,
                IsTagVisible        = room.IsTagVisible,
                IsTagStyleOverwritten = room.RoomTag?.Style?.IsTagStyleOverwritten ?? false,
                OverriddenPreset    = room.RoomTag?.Style?.IsTagStyleOverwritten == true
                                        ? (int)room.RoomTag.Style.OverriddenPreset : -1,
                HatchStyleOverrideJson = room.HatchStyleOverride != null
                    ? JsonConvert.SerializeObject(room.HatchStyleOverride) : null,
                TagOffsetX = td.IsValid ? td.X : 0,
                TagOffsetY = td.IsValid ? td.Y : 0,
                TagLeaderVisible = room.IsTagLeaderVisible,
            };
        }

        /// <summary>
        /// Reads the curve's current list, replaces nearby entries with the new one and writes the
        /// whole list back; an exception before the UI call is logged and nothing is written.
        /// </summary>
        private static void WriteEntryDirect(RhinoObject obj, Curve crv, Point3d centroid, Room room)
        {
            try
            {
                var (relCx, relCy) = ComputeRelativeCentroid(centroid, crv);
                var entries = ReadEntries(obj);
                var newEntry = BuildEntry(relCx, relCy, room);

                // Replacement uses a wider box (1.5 per axis) than lookup (MATCH_TOLERANCE 0.5).
                // Example: stored (6.0, 3.0), new (7.2, 3.0): 1.2 ≤ 1.5 so the old entry is
                // removed, though at 1.2 apart Load would not match it. Any other entry inside
                // that box is removed too.
                entries.RemoveAll(e =>
                    Math.Abs(e.RelCx - relCx) <= 1.5 &&
                    Math.Abs(e.RelCy - relCy) <= 1.5);
                // Appended last because FindEntry searches from the end, so among several matches
                // the newest wins.
                entries.Add(newEntry);

                // Serialized before the UI call, so the string written reflects the list at this
                // moment.
                var json = JsonConvert.SerializeObject(entries);
                // Setting the user string and committing run through the UI thread; errors there
                // are logged separately from the outer handler.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        obj.Attributes.SetUserString(KEY, json);
                        obj.CommitChanges();
                    }
                    catch (Exception ex) { RhinoApp.WriteLine("[XPlanner] RoomDataStore commit error: " + ex.Message); }
                });
            }
            catch (Exception ex) { RhinoApp.WriteLine("[XPlanner] RoomDataStore.WriteEntryDirect error: " + ex.Message); }
        }

        // ------------------------------------------------------------------ Apply to Room

        private static void ApplyEntry(Room room, RoomDataEntry e)
        {
            // An empty ProgramId leaves the room's current program id as it was.
            if (!string.IsNullOrEmpty(e.ProgramId))
                room.Program.UniqueId = e.ProgramId;

            room.IsTagVisible = e.IsTagVisible;

            if (room.RoomTag?.Style != null)
            {
                room.RoomTag.Style.IsTagStyleOverwritten = e.IsTagStyleOverwritten;
                // The preset is restored only when the entry marks the style overwritten and holds
                // a preset of 0 or more; otherwise only the flag is copied.
                if (e.IsTagStyleOverwritten && e.OverriddenPreset >= 0)
                {
                    var preset = (TagStylePreset)e.OverriddenPreset;
                    room.RoomTag.Style.OverriddenPreset = preset;
                    room.RoomTag.Style.ApplyPreset(preset);
                }
            }

            // The hatch's pattern index, scale and rotation are copied only when both the parsed
            // override and the room hatch exist; a parse error is logged and the rest of the entry
            // still applies.
            if (!string.IsNullOrEmpty(e.HatchStyleOverrideJson))
            {
                try
                {
                    room.HatchStyleOverride = JsonConvert.DeserializeObject<RoomHatchStyle>(e.HatchStyleOverrideJson);
                    if (room.RoomHatch != null && room.HatchStyleOverride != null)
                    {
                        room.RoomHatch.PatternIndex = room.HatchStyleOverride.HatchPatternIndex;
                        room.RoomHatch.PatternScale = room.HatchStyleOverride.PatternScale;
                        room.RoomHatch.PatternRotation = room.HatchStyleOverride.PatternRotation;
                    }
                }
                catch (Exception ex) { RhinoApp.WriteLine("[XPlanner] RoomDataStore hatch deserialize error: " + ex.Message); }
            }

            // Offsets within 0.001 on both axes count as none, leaving tag position and leader
            // visibility untouched. Example: stored (2, -1) places the tag at OptimalTagPosition +
            // (2, -1, 0).
            if (Math.Abs(e.TagOffsetX) > 0.001 || Math.Abs(e.TagOffsetY) > 0.001)
            {
                if (room.RoomTag != null)
                {
                    var offset = new Vector3d(e.TagOffsetX, e.TagOffsetY, 0);
                    room.RoomTag.Position = room.OptimalTagPosition + offset;
                    room.RoomTag.IsLeaderVisible = e.TagLeaderVisible;
                }
            }

            // Runs for every applied entry so the tag reflects all the changes above.
            room.RefreshTag();
        }

        // ------------------------------------------------------------------ Low-level IO

        private static List<RoomDataEntry> ReadEntries(RhinoObject obj)
        {
            // A missing user string, the JSON literal null or a logged parse error all give an
            // empty list, so callers can always add to the result.
            try
            {
                var json = obj.Attributes.GetUserString(KEY) 
                           ?? obj.Attributes.GetUserString(LEGACY_KEY);
                if (!string.IsNullOrEmpty(json))
                    return JsonConvert.DeserializeObject<List<RoomDataEntry>>(json)
                           ?? new List<RoomDataEntry>();
            }
            catch (Exception ex) { RhinoApp.WriteLine("[XPlanner] RoomDataStore.ReadEntries error: " + ex.Message); }
            return new List<RoomDataEntry>();
        }

        /// <summary>
        /// 在已讀取的 Entry 清單中尋找符合相對質心的項目。
        /// 由後往前搜尋，確保最近寫入的資料優先。
        /// </summary>
        private static RoomDataEntry FindEntry(List<RoomDataEntry> entries, double relCx, double relCy, Func<string, bool> pidValidator = null)
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var e = entries[i];
                // Unassigned entries never match, and entries the optional validator rejects are
                // skipped, so an older matching entry can win instead. Both axes must fall within
                // 0.5: for target (6, 3), (6.4, 2.7) matches but (6.6, 3) does not.
                if (e.ProgramId == SpaceProgram.UnassignedId) continue;
                if (pidValidator != null && !pidValidator(e.ProgramId)) continue;
                if (Math.Abs(e.RelCx - relCx) <= MATCH_TOLERANCE &&
                    Math.Abs(e.RelCy - relCy) <= MATCH_TOLERANCE)
                    return e;
            }
            return null;
        }

        // ------------------------------------------------------------------ Tolerance
        private const double MATCH_TOLERANCE = 0.5;

        // ------------------------------------------------------------------ Nested types

        private class RoomDataEntry
        {
            /// <summary>
            /// These short keys are the stored format inside the user string; renaming one drops
            /// that value from existing data.
            /// </summary>
            [JsonProperty("rcx")]  public double RelCx      { get; set; }
            [JsonProperty("rcy")]  public double RelCy      { get; set; }
            [JsonProperty("pid")]  public string ProgramId  { get; set; }
            [JsonProperty("tv")]   public bool   IsTagVisible          { get; set; }
            [JsonProperty("tso")]  public bool   IsTagStyleOverwritten  { get; set; }
            /// <summary>
            /// Defaults to -1 so entries without "top" read as having no preset.
            /// </summary>
            [JsonProperty("top")]  public int    OverriddenPreset       { get; set; } = -1;
            [JsonProperty("hso")]  public string HatchStyleOverrideJson { get; set; }
            [JsonProperty("tdx")]  public double TagOffsetX              { get; set; }
            [JsonProperty("tdy")]  public double TagOffsetY              { get; set; }
            /// <summary>
            /// IgnoreAndPopulate omits the key when false and fills false when absent, so a missing
            /// "tlv" means no leader.
            /// </summary>
            [JsonProperty("tlv", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)] public bool TagLeaderVisible { get; set; }
        }

        // ------------------------------------------------------------------ BatchWriter

        /// <summary>
        /// 快取來源曲線的 Entry 並批次提交，減少大量房間儲存時的重複讀寫。
        /// </summary>
        public class BatchWriter
        {
            private readonly RhinoDoc _doc;
            private readonly WallGenerator _wallGenerator;
            /// <summary>
            /// Per source curve id: object, curve and parsed list. Save and ClearAllEntries edit
            /// the list in place and it stays cached after Commit, so later Loads on this writer
            /// see saved changes even before Commit.
            /// </summary>
            private readonly Dictionary<Guid, (RhinoObject obj, Curve crv, List<RoomDataEntry> entries)> _cache = new();
            /// <summary>
            /// Curve ids whose cached lists changed since the last Commit.
            /// </summary>
            private readonly HashSet<Guid> _dirty = new();
            /// <summary>
            /// Optional program id filter passed to FindEntry by this writer's Load; the static
            /// Load uses none.
            /// </summary>
            private readonly Func<string, bool> _pidValidator;

            public BatchWriter(RhinoDoc doc, WallGenerator wallGenerator, Func<string, bool> pidValidator = null)
            {
                _doc = doc;
                _wallGenerator = wallGenerator;
                _pidValidator = pidValidator;
            }

            /// <summary>
            /// Same lookup as the static Load but against cached lists, so many rooms on one curve
            /// parse its user string once.
            /// </summary>
            public bool Load(Room room)
            {
                if (!RoomDataStore.Validate(room, _doc, _wallGenerator)) return false;
                var centroid = RoomDataStore.GetCentroid(room);
                if (centroid == Point3d.Unset) return false;

                var sourceIds = RoomDataStore.GetSourceIds(room, _wallGenerator);
                foreach (var sourceId in sourceIds)
                {
                    var cached = GetOrLoadCached(sourceId);
                    if (cached == null) continue;

                    var (relCx, relCy) = RoomDataStore.ComputeRelativeCentroid(centroid, cached.Value.crv);
                    var entry = RoomDataStore.FindEntry(cached.Value.entries, relCx, relCy, _pidValidator);
                    if (entry != null)
                    {
                        RoomDataStore.ApplyEntry(room, entry);
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Changes only the cached list and marks the curve dirty; nothing reaches the document
            /// until Commit. Skip rules match the static Save.
            /// </summary>
            public void Save(Room room)
            {
                if (!RoomDataStore.Validate(room, _doc, _wallGenerator)) return;
                if (room.Program?.IsUnassigned ?? false) return;
                var centroid = RoomDataStore.GetCentroid(room);
                if (centroid == Point3d.Unset) return;

                var sourceIds = RoomDataStore.GetSourceIds(room, _wallGenerator);
                foreach (var sourceId in sourceIds)
                {
                    var cached = GetOrLoadCached(sourceId);
                    if (cached == null) continue;

                    var (obj, crv, entries) = cached.Value;
                    var (relCx, relCy) = RoomDataStore.ComputeRelativeCentroid(centroid, crv);
                    var newEntry = RoomDataStore.BuildEntry(relCx, relCy, room);

                    // Same 1.5 replacement box as WriteEntryDirect, so both paths replace the same
                    // entries.
                    entries.RemoveAll(e =>
                        Math.Abs(e.RelCx - relCx) <= 1.5 &&
                        Math.Abs(e.RelCy - relCy) <= 1.5);
                    entries.Add(newEntry);

                    _dirty.Add(sourceId);
                }
            }

            /// <summary>
            /// Empties the list of every source curve the given walls name, reading uncached ones
            /// first; after Commit those curves hold "[]". Saves made afterward add to the emptied
            /// lists. These walls come from the caller, not the generator.
            /// </summary>
            public void ClearAllEntries(IEnumerable<Wall> walls)
            {
                var sourceIds = new HashSet<Guid>();
                foreach (var wall in walls)
                {
                    if (wall.SourceCurveId != Guid.Empty)
                        sourceIds.Add(wall.SourceCurveId);
                }

                foreach (var sourceId in sourceIds)
                {
                    var cached = GetOrLoadCached(sourceId);
                    if (cached == null) continue;

                    cached.Value.entries.Clear();
                    _dirty.Add(sourceId);
                }
            }

            /// <summary>
            /// 將已變更的 Entry 序列化，並於 UI 執行緒提交。
            /// </summary>
            public void Commit()
            {
                // Serializes each dirty list now, writes them all in one UI-thread call, then
                // clears the dirty set; an exception stops the remaining writes of that batch and
                // is logged.
                if (_dirty.Count == 0) return;

                var toCommit = new List<(RhinoObject obj, string json)>();
                foreach (var sourceId in _dirty)
                {
                    // Ids enter _dirty only after a successful cache lookup, so this check finds
                    // each of them.
                    if (_cache.TryGetValue(sourceId, out var data))
                    {
                        toCommit.Add((data.obj, JsonConvert.SerializeObject(data.entries)));
                    }
                }

                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        foreach (var (obj, json) in toCommit)
                        {
                            obj.Attributes.SetUserString(KEY, json);
                            obj.CommitChanges();
                        }
                    }
                    catch (Exception ex) { RhinoApp.WriteLine("[XPlanner] RoomDataStore batch commit error: " + ex.Message); }
                });

                _dirty.Clear();
            }

            /// <summary>
            /// Only curve objects are parsed and cached; a missing or non-curve id returns null
            /// uncached and is looked up again next time. A cached entry is never re-read, so later
            /// changes to the object made outside this writer go unseen.
            /// </summary>
            private (RhinoObject obj, Curve crv, List<RoomDataEntry> entries)? GetOrLoadCached(Guid sourceId)
            {
                if (_cache.TryGetValue(sourceId, out var cached))
                    return cached;

                var obj = _doc.Objects.FindId(sourceId);
                var sourceCurve = obj?.Geometry as Curve;
                if (sourceCurve == null) return null;

                var entries = RoomDataStore.ReadEntries(obj);
                var data = (obj, sourceCurve, entries);
                _cache[sourceId] = data;
                return data;
            }
        }
    }
}
