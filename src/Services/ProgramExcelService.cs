/*
 * Writes the space program tree to an Excel workbook and reads it back, one row per leaf program
 * under its department and sub-department. Export walks the three tree levels, fills the cells,
 * wraps them in a formatted table and hides the ID column. Import reads the sheet from memory and
 * maps columns by header text. It collects the library's current leaves by UniqueId, removes those
 * whose IDs no longer appear, then updates matched leaves in place and creates the rest, writing
 * new IDs back into the file. The helpers share one rule: a childless node with a non-empty
 * UniqueId is a leaf, and only depth 0 and depth 1 nodes are pruned as containers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using ClosedXML.Excel;
using XPlanner.UI.ViewModels;

namespace XPlanner.Services
{
    /// <summary>
    /// Exports and imports the entire Space Program to/from a single Excel file.
    /// Each leaf (space program) is one row.
    /// Import is non-destructive: existing leaves are updated by ID, new ones are created.
    /// Only leaves with no corresponding Excel row are deleted (confirmation is asked when more than 10 would be deleted).
    /// </summary>
    public static class ProgramExcelService
    {
        // ─── Column numbers ───
        private const int ColProgram = 1;
        private const int ColDepartment = 2;
        private const int ColSubDepartment = 3;
        private const int ColArea = 4;
        private const int ColQuantity = 5;
        private const int ColColor = 6;
        private const int ColRemarks = 7;
        private const int ColId = 8;
        /// <summary>
        /// ColCount is the last column number and equals Headers.Length; it bounds both the table
        /// range and the per-column formatting loop.
        /// </summary>
        private const int ColCount = 8;

        /// <summary>
        /// Order must match the Col constants, because the header loop writes Headers[i] to column
        /// i + 1, so Headers[0] lands in column 1 (ColProgram). Import finds columns by these
        /// texts, case-insensitively, not by position.
        /// </summary>
        private static readonly string[] Headers =
        {
            "Program",
            "Department",
            "Sub-Department",
            "Area",
            "Quantity",
            "Color",
            "Remarks",
            "ID"
        };

        // ═══════════════════════════════════════════════════════════════════════
        //  EXPORT
        // ═══════════════════════════════════════════════════════════════════════

        public static void Export(ProgramLibraryViewModel library, string filePath)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Space Program");

            // ── Header row ──
            for (int i = 0; i < Headers.Length; i++)
            {
                ws.Cell(1, i + 1).Value = Headers[i];
            }

            // Row 1 holds headers and data starts at row 2. Only third-level nodes (department →
            // sub-department → leaf) become rows, so a department or sub-department with no
            // children writes nothing.
            int row = 2;
            foreach (var dept in library.RootNodes)
            {
                foreach (var sub in dept.Children)
                {
                    foreach (var leaf in sub.Children)
                    {
                        ws.Cell(row, ColProgram).Value = leaf.Name;
                        ws.Cell(row, ColDepartment).Value = dept.Name;
                        ws.Cell(row, ColSubDepartment).Value = sub.Name;
                        ws.Cell(row, ColArea).Value = leaf.NetArea;
                        ws.Cell(row, ColQuantity).Value = leaf.Quantity;
                        ws.Cell(row, ColRemarks).Value = leaf.Remarks ?? "";
                        ws.Cell(row, ColId).Value = leaf.UniqueId ?? "";

                        // Color is written only as the cell's fill, with no text; import reads the
                        // fill first and parses text only as a fallback.
                        var col = leaf.DrawingColor;
                        ws.Cell(row, ColColor).Style.Fill.BackgroundColor = XLColor.FromArgb(col.R, col.G, col.B);

                        row++;
                    }
                }
            }

            // ── Format as table ──
            int lastRow = row - 1;
            // An empty library leaves row at 2, so lastRow would be 1; clamping to 2 keeps the
            // table at header plus one row, A1:H2.
            if (lastRow < 2)
            {
                lastRow = 2;
            }

            var dataRange = ws.Range(1, 1, lastRow, ColCount);
            var table = dataRange.CreateTable("SpaceProgram");
            table.Theme = XLTableTheme.TableStyleMedium1;

            for (int c = 1; c <= ColCount; c++)
            {
                ws.Column(c).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                ws.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }

            // Area shows thousands separators and no decimals, so 1234.6 displays as 1,235 while
            // the stored cell value keeps its decimals.
            ws.Column(ColArea).Style.NumberFormat.Format = "#,##0";
            ws.Column(ColQuantity).Style.NumberFormat.Format = "0";

            ws.Columns().AdjustToContents();

            // AdjustToContents runs first; these checks only widen columns that came out narrower
            // than a minimum, e.g. a Program column fitted to 15 becomes 22.
            if (ws.Column(ColProgram).Width < 22)
            {
                ws.Column(ColProgram).Width = 22;
            }
            if (ws.Column(ColDepartment).Width < 18)
            {
                ws.Column(ColDepartment).Width = 18;
            }
            if (ws.Column(ColSubDepartment).Width < 18)
            {
                ws.Column(ColSubDepartment).Width = 18;
            }
            if (ws.Column(ColRemarks).Width < 20)
            {
                ws.Column(ColRemarks).Width = 20;
            }
            if (ws.Column(ColColor).Width < 10)
            {
                ws.Column(ColColor).Width = 10;
            }

            // Hidden, not removed: import locates this column by its "ID" header and matches
            // leaves by it.
            ws.Column(ColId).Hide();

            ws.SheetView.FreezeRows(1);

            wb.SaveAs(filePath);
        }

        // ═══════════════════════════════════════════════════════════════════════
        //  IMPORT
        // ═══════════════════════════════════════════════════════════════════════

        public static void Import(ProgramLibraryViewModel library, string filePath)
        {
            // Rejects the import while another process holds the file, since SaveAs may later
            // write back to the same path.
            if (IsFileLocked(filePath))
            {
                throw new InvalidOperationException(
                    "The Excel file is currently open. Please close it in Excel before importing.");
            }

            // Loading from a byte copy keeps no handle on the file while the workbook is open, so
            // SaveAs below can overwrite the same path.
            var fileBytes = File.ReadAllBytes(filePath);
            var memStream = new MemoryStream(fileBytes);
            XLWorkbook wb = null;
            try
            {
                wb = new XLWorkbook(memStream);

                var ws = wb.Worksheet(1);
                if (ws == null)
                {
                    throw new InvalidOperationException("Excel file has no worksheets.");
                }

                // The first used row is taken as the header wherever it sits; RowsUsed().Skip(1)
                // below relies on that same row being first.
                var headerRow = ws.FirstRowUsed();
                if (headerRow == null)
                {
                    return; // empty sheet
                }

                // ── Build column index from header names (case-insensitive) ──
                var colIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var cell in headerRow.CellsUsed())
                {
                    // Keys are trimmed header texts; if two headers share a text, the rightmost
                    // column wins because later cells overwrite the entry.
                    colIndex[cell.GetString().Trim()] = cell.Address.ColumnNumber;
                }

                // Program is the only required header, since it names each leaf and blank Program
                // cells skip the row.
                if (!colIndex.ContainsKey("Program"))
                {
                    throw new InvalidOperationException("Excel must have a 'Program' column.");
                }

                // Optional columns
                int deptCol = colIndex.ContainsKey("Department")
                    ? colIndex["Department"]
                    : -1;
                // An absent column is -1; the reads below test > 0, so an absent column gives its
                // field's default.
                int subCol = colIndex.ContainsKey("Sub-Department")
                    ? colIndex["Sub-Department"]
                    : -1;
                int areaCol = colIndex.ContainsKey("Area")
                    ? colIndex["Area"]
                    : -1;
                int qtyCol = colIndex.ContainsKey("Quantity")
                    ? colIndex["Quantity"]
                    : -1;
                int remCol = colIndex.ContainsKey("Remarks")
                    ? colIndex["Remarks"]
                    : -1;
                int colorCol = colIndex.ContainsKey("Color")
                    ? colIndex["Color"]
                    : -1;
                int idCol = colIndex.ContainsKey("ID")
                    ? colIndex["ID"]
                    : -1;

                // If no ID column, append one after the last used column
                if (idCol < 0)
                {
                    // Placed one past the rightmost header, e.g. headers in columns 1–7 give idCol
                    // 8. The new column is empty, so every row's Id reads blank, no row matches,
                    // and every existing leaf with an ID lands in toDelete.
                    idCol = (colIndex.Values.Any() ? colIndex.Values.Max() : 0) + 1;
                    ws.Cell(headerRow.RowNumber(), idCol).Value = "ID";
                }

                // ── Collect existing leaves by ID from current library ──
                var existingLeaves = new Dictionary<string, ProgramNodeViewModel>(StringComparer.OrdinalIgnoreCase);
                // Gathered before any change, so deletion and matching work against the library as
                // it was when import began.
                CollectLeaves(library.RootNodes, existingLeaves);

                // ── Pre-read all import rows ──
                var importedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var importRows = new List<ImportRow>();

                // Rows with a blank Program cell are skipped entirely: they create nothing and
                // their IDs are not counted as imported, so the leaves they name can be deleted.
                foreach (var row in ws.RowsUsed().Skip(1))
                {
                    string name = row.Cell(colIndex["Program"]).GetString().Trim();
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    // Defaults for absent columns are Area 0, Qty 1, Color SteelBlue and empty
                    // text fields.
                    var r = new ImportRow
                    {
                        Name = name,
                        DeptName = deptCol > 0
                            ? row.Cell(deptCol).GetString().Trim()
                            : "",
                        SubName = subCol > 0
                            ? row.Cell(subCol).GetString().Trim()
                            : "",
                        Id = idCol > 0
                            ? row.Cell(idCol).GetString().Trim()
                            : "",
                        Area = areaCol > 0
                            ? GetDouble(row.Cell(areaCol), 0)
                            : 0,
                        Qty = qtyCol > 0
                            ? GetInt(
                                row.Cell(qtyCol), 1)
                            : 1,
                        Remarks = remCol > 0
                            ? row.Cell(remCol).GetString().Trim()
                            : "",
                        Color = colorCol > 0
                            ? ReadCellColor(
                                row.Cell(colorCol))
                            : Color.SteelBlue,
                        ExcelRowNumber = row.RowNumber()
                    };
                    importRows.Add(r);

                    // Matched needs a non-empty ID the library already holds. An unknown ID still
                    // counts as imported but leads to a new leaf below. Two rows with the same ID
                    // both match one leaf, and the later row's values win.
                    if (!string.IsNullOrEmpty(r.Id))
                    {
                        importedIds.Add(r.Id);
                        if (existingLeaves.ContainsKey(r.Id))
                        {
                            r.Matched = true;
                        }
                    }
                }

                // ── Delete leaves that are NOT in the Excel at all ──
                var toDelete = new List<string>();
                foreach (var kv in existingLeaves)
                {
                    if (!importedIds.Contains(kv.Key))
                    {
                        toDelete.Add(kv.Key);
                    }
                }

                // Only more than 10 deletions prompt; 10 or fewer proceed silently. Declining
                // returns before anything in the library has changed.
                if (toDelete.Count > 10)
                {
                    var confirm = MessageBox.Show(
                        $"{toDelete.Count} space programs will be deleted (their rows were removed from Excel).\n\n" +
                        $"Do you want to proceed?",
                        "XPlanner \u2014 Confirm Deletion",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (confirm != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                if (toDelete.Count > 0)
                {
                    // Removing leaves can leave their sub-departments and departments empty, so
                    // the container pass drops those right after.
                    var toDeleteSet = new HashSet<string>(toDelete, StringComparer.OrdinalIgnoreCase);
                    RemoveLeafNodes(library.RootNodes, toDeleteSet);
                    RemoveEmptyContainers(library.RootNodes, 0);
                }

                // ── Build department lookup for creating new leaves ──
                var deptLookup = new Dictionary<string, ProgramNodeViewModel>(StringComparer.OrdinalIgnoreCase);
                // Built after deletion, so a department just removed as empty is created anew
                // rather than reused.
                foreach (var dept in library.RootNodes)
                {
                    deptLookup[dept.Name] = dept;
                }

                // ── Update existing leaves and create new ones ──
                bool wroteIds = false;
                foreach (var row in importRows)
                {
                    // Rows without a department or sub-department go under Uncategorized /
                    // General.
                    string deptName = !string.IsNullOrEmpty(row.DeptName)
                        ? row.DeptName
                        : "Uncategorized";
                    string subName = !string.IsNullOrEmpty(row.SubName)
                        ? row.SubName
                        : "General";

                    var dept = FindOrCreateDept(library, deptLookup, deptName);
                    var sub = dept.Children.FirstOrDefault(
                        c => string.Equals(c.Name, subName, StringComparison.OrdinalIgnoreCase));
                    if (sub == null)
                    {
                        sub = new ProgramNodeViewModel(library, dept)
                        {
                            Name = subName,
                            DrawingColor = Color.SteelBlue
                        };
                        dept.Children.Add(sub);
                    }

                    ProgramNodeViewModel leaf;
                    // Matched already implies the ID is in existingLeaves; TryGetValue is what
                    // yields the leaf object.
                    if (row.Matched && existingLeaves.TryGetValue(row.Id, out leaf))
                    {
                        // A changed department or sub-department moves the leaf: it leaves its old
                        // parent's Children and joins sub's, keeping its ID and any property whose
                        // column is absent.
                        if (leaf.Parent != sub)
                        {
                            if (leaf.Parent != null)
                            {
                                leaf.Parent.Children.Remove(leaf);
                            }
                            leaf.Parent = sub;
                            if (!sub.Children.Contains(leaf))
                            {
                                sub.Children.Add(leaf);
                            }
                        }
                        // Name is overwritten unconditionally, since every kept row has a
                        // non-empty Program value.
                        leaf.Name = row.Name;
                        // A column the sheet lacks leaves the leaf's own value
                        if (areaCol > 0) leaf.NetArea = row.Area;
                        if (qtyCol > 0) leaf.Quantity = row.Qty;
                        if (remCol > 0) leaf.Remarks = row.Remarks;
                        if (colorCol > 0) leaf.DrawingColor = row.Color;
                        continue;
                    }

                    // Unmatched rows, including those with an ID the library did not know, become
                    // new leaves; absent columns give the ImportRow defaults, and that row's ID
                    // cell is overwritten with the new leaf's UniqueId.
                    leaf = new ProgramNodeViewModel(library, sub) { DrawingColor = row.Color };
                    leaf.Name = row.Name;
                    leaf.NetArea = row.Area;
                    leaf.Quantity = row.Qty;
                    leaf.Remarks = row.Remarks;
                    sub.Children.Add(leaf);

                    // Write auto-generated ID back to the Excel row
                    ws.Cell(row.ExcelRowNumber, idCol).Value = leaf.UniqueId;

                    // Marks the workbook for saving; an import that only updates existing leaves
                    // leaves the file untouched.
                    wroteIds = true;
                }

                // ── Remove containers left empty ──
                RemoveEmptyContainers(library.RootNodes, 0);

                // The pass just above drops sub-departments emptied when matched leaves moved
                // elsewhere. The file is rewritten only when new IDs were written, which is also
                // the only way an ID header appended earlier gets saved.
                if (wroteIds)
                {
                    wb.SaveAs(filePath);
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns and thrown errors.
                wb?.Dispose();
                memStream.Dispose();
            }

            // Reached only when the try block runs to its end; the returns for an empty sheet or a
            // declined confirmation skip it.
            library.NotifyChanged();
        }

        // ─── Helpers ──────────────────────────────────────────────────────────

        private static bool IsFileLocked(string filePath)
        {
            try
            {
                // Opening read-write with FileShare.None fails while any other process has the
                // file open, which counts as locked. FileNotFoundException and
                // DirectoryNotFoundException are filtered out and propagate to the caller, as do
                // non-IO errors such as UnauthorizedAccessException.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
            {
                return true;
            }
        }

        /// <summary>
        /// Any childless node with a non-empty UniqueId counts as a leaf at any depth, so an empty
        /// department with an ID is collected too. Duplicate IDs keep the last node visited.
        /// </summary>
        private static void CollectLeaves(
            IEnumerable<ProgramNodeViewModel> nodes,
            Dictionary<string, ProgramNodeViewModel> lookup)
        {
            foreach (var node in nodes)
            {
                if (node.Children.Count == 0 && !string.IsNullOrEmpty(node.UniqueId))
                {
                    lookup[node.UniqueId] = node;
                }
                else
                {
                    CollectLeaves(node.Children, lookup);
                }
            }
        }

        /// <summary>
        /// Removes only childless nodes whose ID is in the set; nodes with children are descended
        /// into but never removed here.
        /// </summary>
        private static void RemoveLeafNodes(
            System.Collections.ObjectModel.ObservableCollection<ProgramNodeViewModel> nodes,
            HashSet<string> idsToDelete)
        {
            // Iterate backwards so removing doesn't break indices
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                var node = nodes[i];
                if (node.Children.Count > 0)
                {
                    RemoveLeafNodes(node.Children, idsToDelete);
                }
                else if (!string.IsNullOrEmpty(node.UniqueId) && idsToDelete.Contains(node.UniqueId))
                {
                    nodes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Every depth 0 or 1 node with no children is removed, whatever its role, and depth 2
        /// nodes are never visited. Recursion runs before the emptiness check, so a department
        /// whose only sub-department was just emptied goes in the same pass.
        /// </summary>
        private static void RemoveEmptyContainers(
            System.Collections.ObjectModel.ObservableCollection<ProgramNodeViewModel> nodes,
            int depth = 0)
        {
            // Only departments (depth 0) and sub-departments (depth 1) are containers
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                var node = nodes[i];
                if (depth < 2 && node.Children.Count > 0)
                {
                    RemoveEmptyContainers(node.Children, depth + 1);
                }
                if (node.Children.Count == 0 && depth < 2)
                {
                    nodes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A new department is added to RootNodes and recorded in the lookup, so later rows with
        /// the same name in any case reuse it.
        /// </summary>
        private static ProgramNodeViewModel FindOrCreateDept(
            ProgramLibraryViewModel library,
            Dictionary<string, ProgramNodeViewModel> deptLookup,
            string name)
        {
            ProgramNodeViewModel dept;
            if (deptLookup.TryGetValue(name, out dept))
            {
                return dept;
            }

            dept = new ProgramNodeViewModel(library, null)
            {
                Name = name,
                DrawingColor = Color.SteelBlue
            };
            library.RootNodes.Add(dept);
            deptLookup[name] = dept;
            return dept;
        }

        /// <summary>
        /// Attempts to read the cell's fill background color.
        /// Falls back to hex string parse.
        /// </summary>
        private static Color ReadCellColor(IXLCell cell)
        {
            try
            {
                var fill = cell.Style.Fill;
                var bgColor = fill.BackgroundColor;
                // Theme colors are included; if resolving the color throws, the catch moves on to
                // the text parse.
                if (bgColor.ColorType == XLColorType.Color ||
                    bgColor.ColorType == XLColorType.Theme)
                {
                    // With the threshold at 250, (255,255,255) and (252,251,250) count as no fill,
                    // while (249,255,255) is imported.
                    var c = bgColor.Color;
                    // Ignore white (empty fill) — only import colors that were explicitly set
                    if (c.R < 250 || c.G < 250 || c.B < 250)
                    {
                        return Color.FromArgb(c.R, c.G, c.B);
                    }
                }
            }
            catch
            {
                // fill style not readable — fall through to text parse
            }

            // Without a usable fill, the cell text is parsed as #RRGGBB, defaulting to SteelBlue.
            string colorHex = cell.GetString().Trim();
            return ParseHexColor(colorHex);
        }

        /// <summary>
        /// A numeric cell is taken as is; otherwise the text is parsed with the current culture,
        /// and anything unparsable gives fallback.
        /// </summary>
        private static double GetDouble(IXLCell cell, double fallback = 0)
        {
            if (cell.TryGetValue(out double val))
            {
                return val;
            }
            if (double.TryParse(cell.GetString(), out double parsed))
            {
                return parsed;
            }
            return fallback;
        }

        /// <summary>
        /// A numeric cell is truncated by the cast, so 3.9 becomes 3; otherwise only text that
        /// parses as an integer is used, else fallback.
        /// </summary>
        private static int GetInt(IXLCell cell, int fallback = 1)
        {
            if (cell.TryGetValue(out double val))
            {
                return (int)val;
            }
            if (int.TryParse(cell.GetString(), out int parsed))
            {
                return parsed;
            }
            return fallback;
        }

        private static Color ParseHexColor(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return Color.SteelBlue;
            }
            try
            {
                // Only the exact form #RRGGBB is read, e.g. "#FF8800" gives (255,136,0); other
                // lengths, a missing # or bad hex digits give SteelBlue.
                if (hex.StartsWith("#") && hex.Length == 7)
                {
                    int r = Convert.ToInt32(hex.Substring(1, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(3, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(5, 2), 16);
                    return Color.FromArgb(255, r, g, b);
                }
            }
            catch
            {
                // invalid hex
            }
            return Color.SteelBlue;
        }

        /// <summary>
        /// One pre-read sheet row. Matched is set during pre-read, and ExcelRowNumber says where to
        /// write a new leaf's ID back.
        /// </summary>
        private class ImportRow
        {
            public string Name;
            public string DeptName;
            public string SubName;
            public string Id;
            public string Remarks;
            public double Area;
            public int Qty;
            public Color Color;
            public bool Matched;
            public int ExcelRowNumber;
        }
    }
}
