/*
 * Checks what the plug-in reads from the document and keeps in it, each test on a fresh RhinoDoc.
 * DocumentWatcher turns object-table changes into curve events. SettingsManager takes tolerance
 * and units from its document and switches when another is created. DimStyleService and
 * RoomHatchStyleService store their data in the document. Together the tests pin down the order of
 * events, the round trips and what an empty or null document gives.
 */
using Rhino;
using Rhino.DocObjects;
using XPlanner.Events;
using XPlanner.Model;
using XPlanner.Services;
using Xunit;
using static XPlanner.Tests.Plan;

namespace XPlanner.Tests
{
    /// <summary>What the plug-in reads from and keeps in the document.</summary>
    public class DocumentTests
    {
        [Fact]
        public void WatcherReportsCurvesAddedReplacedAndDeleted()
        {
            var doc = RhinoDoc.Create(null);
            using var watcher = new DocumentWatcher();
            var seen = new List<string>();
            watcher.CurveAdded += (_, e) => seen.Add("added " + e.CurveObject.CurveGeometry.GetLength());
            watcher.CurveModified += (_, e) => seen.Add("modified " + e.CurveObject.CurveGeometry.GetLength());
            watcher.CurveRemoved += (_, e) => seen.Add("removed " + e.CurveObject.CurveGeometry.GetLength());

            var id = doc.Objects.AddCurve(Curve(Pt(0, 0), Pt(4, 0)));
            doc.Objects.Replace(id, Curve(Pt(0, 0), Pt(6, 0)));
            // A text object is added between the curve changes to show that the watcher reports
            // curves only.
            doc.Objects.AddText(new Rhino.Geometry.TextEntity { PlainText = "not a curve" }, null);
            doc.Objects.Delete(id, true);

            // The delete reports the length 6, so the removed event carries the geometry as last
            // replaced, not as first added.
            Assert.Equal(new[] { "added 4", "modified 6", "removed 6" }, seen);
        }

        [Fact]
        public void SettingsComeFromTheDocumentAndFollowANewOne()
        {
            var doc = RhinoDoc.Create(null);
            doc.ModelUnitSystem = UnitSystem.Meters;
            doc.ModelAbsoluteTolerance = 0.005;
            using var manager = new SettingsManager(doc);
            Assert.Equal(0.005, manager.CurrentSettings.DocSettings.ModelAbsTolerance);
            // The unit label follows the model unit system: meters give "M²" here and feet give
            // "SF" below.
            Assert.Equal("M²", manager.CurrentSettings.DocSettings.DocUnit);
            bool changed = false;
            manager.SettingsChanged += (_, _) => changed = true;

            // Creating a second document is enough: the manager moves to it and raises
            // SettingsChanged without being told.
            var feet = RhinoDoc.Create(null);
            feet.ModelUnitSystem = UnitSystem.Feet;

            Assert.True(changed);
            Assert.Same(feet, manager.CurrentDoc);
            Assert.Equal("SF", manager.CurrentSettings.DocSettings.DocUnit);
        }

        [Fact]
        public void DimensionStyleIsCreatedOnceAndFoundAfter()
        {
            var doc = RhinoDoc.Create(null);

            var created = DimStyleService.EnsureDimStyle(doc);
            // A second call must find the style made by the first, not add another; the count of
            // one below checks this.
            var again = DimStyleService.EnsureDimStyle(doc);

            Assert.Equal(DimStyleService.StyleName, created.Name);
            Assert.Same(created, again);
            Assert.Same(created, DimStyleService.FindDimStyle(doc));
            Assert.Equal(1, doc.DimStyles.Count);
        }

        [Fact]
        public void HatchStylesRoundTripThroughTheDocument()
        {
            var doc = RhinoDoc.Create(null);
            var style = new RoomHatchStyle { Id = "user-1", Name = "Grid 30%", HatchPatternIndex = 5, Opacity = 30, PatternScale = 2, IsUserDefined = true };

            // User styles and the selected id are saved as separate entries, so each is loaded
            // back on its own.
            RoomHatchStyleService.SaveUserStyles(doc, new List<RoomHatchStyle> { style });
            RoomHatchStyleService.SaveSelectedStyleId(doc, style.Id);

            var loaded = Assert.Single(RoomHatchStyleService.LoadUserStyles(doc));
            Assert.Equal((style.Id, style.Name, 5, 30, 2.0, true), (loaded.Id, loaded.Name, loaded.HatchPatternIndex, loaded.Opacity, loaded.PatternScale, loaded.IsUserDefined));
            Assert.Equal("user-1", RoomHatchStyleService.LoadSelectedStyleId(doc));
            // A null document loads as an empty list, and a document with nothing saved gives no
            // selected id.
            Assert.Empty(RoomHatchStyleService.LoadUserStyles(null));
            Assert.Null(RoomHatchStyleService.LoadSelectedStyleId(RhinoDoc.Create(null)));
        }
    }
}
