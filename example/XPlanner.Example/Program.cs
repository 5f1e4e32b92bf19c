// XPlanner runs inside Rhino, and its panel is WPF. This program plays Rhino's part on the
// stand-in (a document, layers, wall curves, a redraw) and drives the engine the way the panel
// does: settings and engine as XPDockablePanelViewModel builds them, the program library as the
// panel loads it, monitored layers as SettingsViewModel fills them.
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using XPlanner.Core;
using XPlanner.Events;
using XPlanner.Extensions;
using XPlanner.Model;
using XPlanner.Services;
using XPlanner.UI.ViewModels;

// 1. A document in meters: the monitoring layer "Level 1", a 200 mm wall layer under it, and walls.
var doc = RhinoDoc.Create(null);
doc.ModelUnitSystem = UnitSystem.Meters;
int levelIndex = doc.Layers.Add("Level 1", Color.Black);
int wallIndex = doc.Layers.Add(new Layer { Name = WallLayerName.Format("0.2"), ParentLayerId = doc.Layers[levelIndex].Id });
var onWallLayer = new ObjectAttributes { LayerIndex = wallIndex };
doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 6, 0), new Point3d(0, 6, 0), new Point3d(0, 0, 0) }), onWallLayer);
doc.Objects.AddCurve(new LineCurve(new Point3d(5, 0, 0), new Point3d(5, 6, 0)), onWallLayer);

// 2. The panel's engine, program library and monitored wall layers; then a full generation.
using var settingsManager = new SettingsManager(doc);
using var engine = new PlanningEngine(settingsManager);
ProgramLibraryViewModel library = null;
library = new ProgramLibraryViewModel(() => ProgramLibraryService.Save(doc, library.ToData()));
library.LoadFrom(ProgramLibraryService.Load(doc));
library.UpdateAreaUnit(doc);
ProgramLibraryService.Save(doc, library.ToData());
engine.ProgramResolver = id => library.GetFlatList().FirstOrDefault(n => string.Equals(n.UniqueId, id, StringComparison.Ordinal))?.ToSpaceProgram();

var level = doc.Layers[levelIndex];
var wallLayers = doc.Layers.Where(l => l.ParentLayerId == level.Id && WallLayerName.IsWallLayer(l.Name)).Select(l => l.Index).ToList();
settingsManager.CurrentSettings.MonitoredLayers.Clear();
settingsManager.CurrentSettings.MonitoredLayers.AddRange(wallLayers);
await engine.GenerateRoomsAsync(wallLayers);
PrintRooms("Rooms of the plan");

// 3. A new wall: the engine hears it from the document and regenerates the rooms it touches.
var regenerated = new TaskCompletionSource();
EventHandler<RoomChangedEventArgs> onRoomChanged = (_, _) => regenerated.TrySetResult();
engine.RoomChanged += onRoomChanged;
doc.Objects.AddCurve(new LineCurve(new Point3d(5, 3, 0), new Point3d(10, 3, 0)), onWallLayer);
if (await Task.WhenAny(regenerated.Task, Task.Delay(10000)) != regenerated.Task)
    Console.WriteLine("No regeneration after the new wall.");
engine.RoomChanged -= onRoomChanged;
PrintRooms("Rooms after adding a wall from (5,3) to (10,3)");

// 4. A program for one room, kept on its wall curves through a full regeneration.
var room = engine.Rooms.Values.OrderBy(r => r.TagPosition.X).First();
var tagPoint = room.TagPosition;
var program = library.GetFlatList().First(n => n.Children.Count == 0).ToSpaceProgram();
room.UpdateProgram(program);
engine.SaveRoomData(room);
Console.WriteLine($"\nAssigned '{program.FullPath}' to the room at {Format(tagPoint)} and saved it.");
await engine.GenerateRoomsAsync(wallLayers);
var restored = engine.Rooms.Values.First(r => r.Contains(tagPoint));
Console.WriteLine($"After a full regeneration that room's program is '{restored.Program.Name}'.");

// 5. What XPlanner's display conduit draws in the viewport.
doc.Views.Redraw();
var drawn = doc.Views.ActiveView.DisplayPipeline.Counts;
Console.WriteLine("\nThe XPlanner conduit drew: " + string.Join(", ", drawn.Select(kv => $"{kv.Value} {kv.Key}")));

// 6. The program library, exported to Excel.
var path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "XPlanner-Program.xlsx");
ProgramExcelService.Export(library, path);
int written = library.RootNodes.Sum(d => d.Children.Sum(s => s.Children.Count));
Console.WriteLine($"\nExported {written} programs to {path}");

void PrintRooms(string title)
{
    Console.WriteLine($"\n{title}:");
    foreach (var r in engine.Rooms.Values.OrderBy(r => r.TagPosition.X).ThenBy(r => r.TagPosition.Y))
        Console.WriteLine($"  {r.Area} {settingsManager.CurrentSettings.DocSettings.DocUnit}, tag \"{r.Tag.PlainText.Replace("\n", " / ")}\" at {Format(r.TagPosition)}, {r.WallIds.Count} walls");
}

static string Format(Point3d p) => FormattableString.Invariant($"({p.X:0.##}, {p.Y:0.##})");
