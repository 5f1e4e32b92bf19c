/*
 * Tests the program library: ProgramLibraryService loads and saves it in the document,
 * ProgramLibraryViewModel edits it, and ProgramExcelService exports it. The library is a tree of
 * departments, sub-departments and programs, with programs at depth 2. A fresh document gets a
 * built-in default, and an older stored format is converted on load. Edits in the view model go on
 * an undo history measured from a snapshot that has to be captured after loading. Nodes can be
 * dragged, and the Excel sheet holds one row per program.
 */
using System.Drawing;
using ClosedXML.Excel;
using Rhino;
using XPlanner.Services;
using XPlanner.UI.ViewModels;
using Xunit;

namespace XPlanner.Tests
{
    /// <summary>The program library kept in the document (ProgramLibraryService) and exported to Excel.</summary>
    public class ProgramLibraryTests
    {
        [Fact]
        public void NewDocumentGetsTheDefaultLibraryAndKeepsItsEdits()
        {
            var doc = RhinoDoc.Create(null);
            var library = ProgramLibraryService.Load(doc);
            Assert.Equal(new[] { "Inpatient", "Clinical Exam", "Surgery" }, library.Select(d => d.Name));
            Assert.Equal("Patient Room", library[0].Children[0].Children[0].Name);
            // Loading the default writes nothing back: the document's library entry stays empty
            // until Save.
            Assert.Null(doc.Strings.GetValue("XPlanner", "ProgramLibrary"));

            library[0].Children[0].Children[0].Name = "Ward";
            library[0].Children[0].Children[0].NetArea = 300;
            ProgramLibraryService.Save(doc, library);

            var loaded = ProgramLibraryService.Load(doc)[0].Children[0].Children[0];
            Assert.Equal(("Ward", 300.0), (loaded.Name, loaded.NetArea));
            // The program keeps its Id across a save and load, so references to it survive.
            Assert.Equal(library[0].Children[0].Children[0].Id, loaded.Id);
        }

        [Fact]
        public void LegacyDepartmentFormatMigrates()
        {
            var doc = RhinoDoc.Create(null);
            // Stored under the old "SmartPlanner" section with short keys; Load still finds it and
            // builds the same three-level tree.
            doc.Strings.SetString("SmartPlanner", "ProgramLibrary",
                "[{\"n\":\"Clinic\",\"s\":[{\"n\":\"Exam\",\"r\":[{\"n\":\"Exam Room\",\"a\":140,\"c\":-16744448}]}]}]");

            var department = Assert.Single(ProgramLibraryService.Load(doc));

            var sub = Assert.Single(department.Children);
            var program = Assert.Single(sub.Children);
            Assert.Equal(("Clinic", "Exam", "Exam Room", 140.0), (department.Name, sub.Name, program.Name, program.NetArea));
            Assert.Equal(Color.Green.ToArgb(), department.ColorArgb); // inherited from its first program
        }

        /// <summary>The library as the panel loads it: the document's programs, then the undo baseline.</summary>
        private static ProgramLibraryViewModel Library()
        {
            // Null is passed to the view model's constructor, as in each test here that builds
            // one.
            var library = new ProgramLibraryViewModel(null);
            library.LoadFrom(ProgramLibraryService.Load(RhinoDoc.Create(null)));
            // Captured after LoadFrom, so loading itself is not an undo step and the first undo
            // has nothing to revert.
            library.CaptureInitialSnapshot();
            return library;
        }

        [Fact]
        public void UndoStepsBackThroughEditsToTheLoadedLibraryAndDropsTheSelection()
        {
            var library = Library();
            ProgramNodeViewModel Room() => library.RootNodes[0].Children[0].Children[0];
            int loaded = Room().Quantity;
            // An undo with an empty history must do nothing, not throw or change the library.
            library.UndoCommand.Execute(null); // nothing to undo yet
            Room().Quantity = loaded + 1;
            // Each setter call is its own undo step, so one undo below goes back to loaded + 1,
            // not to loaded.
            Room().Quantity = loaded + 2;
            Room().IsSelected = true;
            library.SelectedNodes.Add(Room());

            library.UndoCommand.Execute(null);
            Assert.Empty(library.SelectedNodes);
            // Undo clears the selection, so delete cannot run on nodes whose state has just been
            // reverted.
            Assert.False(library.DeleteSelectedCommand.CanExecute(null));
            Assert.Equal(loaded + 1, Room().Quantity);

            Room().Remarks = "Corner";
            library.UndoCommand.Execute(null);
            // The remarks undo reverts only the remarks, back to the empty value the default
            // program has.
            Assert.Equal((loaded + 1, ""), (Room().Quantity, Room().Remarks));
            library.UndoCommand.Execute(null);
            Assert.Equal(loaded, Room().Quantity);
        }

        [Fact]
        public void DraggingADepartmentWithItsSubDepartmentKeepsThemNested()
        {
            var library = Library();
            var department = library.RootNodes[0];
            var sub = department.Children[0];

            // The sub-department is dragged along with its own department; it must stay nested
            // under it rather than become a root of its own.
            Assert.True(library.MoveNodes(new List<ProgramNodeViewModel> { department, sub }, library.RootNodes[2], DropPosition.After));

            Assert.Same(department, library.RootNodes[2]);
            Assert.Same(department, sub.Parent);
            // Still three roots: the department moved from first to last, and nothing was
            // duplicated.
            Assert.Equal(3, library.RootNodes.Count);
        }

        [Fact]
        public void ExcelExportWritesOneRowPerProgramWithItsDepartments()
        {
            var library = new ProgramLibraryViewModel(null);
            library.LoadFrom(ProgramLibraryService.Load(RhinoDoc.Create(null)));
            // A unique temp path per run; the finally block removes the file even if an assertion
            // fails.
            var path = Path.Combine(Path.GetTempPath(), $"xplanner-{Guid.NewGuid():N}.xlsx");
            try
            {
                ProgramExcelService.Export(library, path);

                using var workbook = new XLWorkbook(path);
                var rows = workbook.Worksheet(1).RowsUsed().ToList();
                Assert.Equal(new[] { "Program", "Department", "Sub-Department", "Area" }, rows[0].Cells(1, 4).Select(c => c.GetString()));
                // Only depth-2 nodes, the programs, become rows, one each under the header row.
                Assert.Equal(library.GetFlatList().Count(n => n.Depth == 2), rows.Count - 1);
                var first = rows[1];
                Assert.Equal(("Patient Room", "Inpatient", "Inpatient Bed", 250.0),
                    (first.Cell(1).GetString(), first.Cell(2).GetString(), first.Cell(3).GetString(), first.Cell(4).GetDouble()));
                // Column 8 holds each program's UniqueId, so a row can be matched back to its
                // node.
                Assert.Equal(library.RootNodes[0].Children[0].Children[0].UniqueId, first.Cell(8).GetString());
            }
            finally { File.Delete(path); }
        }
    }
}
