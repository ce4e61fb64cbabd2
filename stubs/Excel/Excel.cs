// Stand-in for Microsoft Excel and its interop assembly (Microsoft.Office.Interop.Excel), which can't run here.
// It holds a workbook in memory with only the members ReportProcessor calls, and hands the reading and
// writing of .xls/.xlsx files to NPOI. It is written from ReportProcessor's calls, not from Microsoft's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlOpenXMLWorkbook = 51 }

    public enum XlInsertShiftDirection { xlShiftToRight = -4161 }

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit() { } // no Excel process to end
    }

    public class Workbooks
    {
        public Workbook Open(string Filename)
        {
            var book = new Workbook();
            if (Path.GetExtension(Filename).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                book.Sheets.List.Add(ReadCsv(Filename));
                return book;
            }
            using (var stream = File.OpenRead(Filename))
            {
                var source = WorkbookFactory.Create(stream);
                for (int i = 0; i < source.NumberOfSheets; i++)
                {
                    var sheet = new _Worksheet(source.GetSheetName(i));
                    // Only each cell's value and number format are copied, with formulas kept only
                    // as their cached result. Excel would also keep fills, fonts, merged areas and
                    // the formulas themselves.
                    foreach (IRow row in source.GetSheetAt(i))
                    {
                        foreach (var cell in row.Cells)
                        {
                            var target = sheet.At(row.RowNum + 1, cell.ColumnIndex + 1);
                            target.Value = ValueOf(cell, cell.CellType);
                            target.NumberFormat = cell.CellStyle.GetDataFormatString();
                        }
                    }
                    book.Sheets.List.Add(sheet);
                }
            }
            return book;
        }

        private static object ValueOf(ICell cell, CellType type)
        {
            switch (type)
            {
                case CellType.Numeric: return cell.NumericCellValue;
                case CellType.String: return cell.StringCellValue;
                case CellType.Boolean: return cell.BooleanCellValue;
                case CellType.Formula: return ValueOf(cell, cell.CachedFormulaResultType);
                default: return null;
            }
        }

        // As Excel opens a .csv: comma-separated, double-quoted fields may hold commas, quotes ("") and line breaks,
        // and a field that reads as a number becomes a number.
        private static _Worksheet ReadCsv(string path)
        {
            var sheet = new _Worksheet(WorkbookUtil.CreateSafeSheetName(Path.GetFileNameWithoutExtension(path)));
            var text = File.ReadAllText(path);
            var field = new StringBuilder();
            bool quoted = false;
            int row = 1, column = 1;
            for (int i = 0; i <= text.Length; i++)
            {
                char ch = i < text.Length ? text[i] : '\n';
                if (quoted && i < text.Length)
                {
                    if (ch != '"') field.Append(ch);
                    else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                    else quoted = false;
                    continue;
                }
                if (ch == '"')
                {
                    quoted = true;
                    continue;
                }
                if (ch != ',' && ch != '\r' && ch != '\n')
                {
                    field.Append(ch);
                    continue;
                }
                var value = field.ToString();
                if (value.Length > 0) sheet.At(row, column).Value = double.TryParse(value, out var number) ? (object)number : value;
                field.Clear();
                column++;
                if (ch == ',') continue;
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row++;
                column = 1;
            }
            return sheet;
        }
    }

    public class Workbook
    {
        public Sheets Sheets { get; } = new Sheets();

        /// <summary>
        /// FileFormat is ignored, and the file is always written as .xlsx holding only values,
        /// number formats and fill colours. Excel writes the format asked for, with everything the
        /// workbook holds.
        /// </summary>
        public void SaveAs(string Filename, XlFileFormat FileFormat)
        {
            var book = new XSSFWorkbook();
            var styles = new Dictionary<string, ICellStyle>();
            var formats = book.CreateDataFormat();
            foreach (var sheet in Sheets.List)
            {
                var target = book.CreateSheet(sheet.Name);
                for (int r = 0; r < sheet.Grid.Count; r++)
                {
                    var row = target.CreateRow(r);
                    for (int c = 0; c < sheet.Grid[r].Count; c++)
                    {
                        var cell = sheet.Grid[r][c];
                        if (cell == null) continue;
                        var written = row.CreateCell(c);
                        if (cell.Value is double number) written.SetCellValue(number);
                        else if (cell.Value is bool flag) written.SetCellValue(flag);
                        else if (cell.Value != null) written.SetCellValue(Convert.ToString(cell.Value));
                        var key = cell.NumberFormat + "|" + cell.Color;
                        if (!styles.TryGetValue(key, out var style))
                        {
                            style = styles[key] = book.CreateCellStyle();
                            if (cell.NumberFormat != null) style.DataFormat = formats.GetFormat(cell.NumberFormat);
                            if (cell.Color is int color)
                            {
                                ((XSSFCellStyle)style).SetFillForegroundColor(new XSSFColor(new[] { (byte)color, (byte)(color >> 8), (byte)(color >> 16) }));
                                style.FillPattern = FillPattern.SolidForeground;
                            }
                        }
                        written.CellStyle = style;
                    }
                }
            }
            using (var stream = new FileStream(Filename, FileMode.Create)) book.Write(stream);
        }

        public void Close(bool SaveChanges) { } // the workbook is only held in memory
    }

    public class Sheets
    {
        internal readonly List<_Worksheet> List = new List<_Worksheet>();

        public object this[int Index] => List[Index - 1];
    }

    internal class Cell
    {
        public object Value;
        public string NumberFormat;
        public int? Color; // Excel's colour integer: red + green * 256 + blue * 65536
    }

    public class _Worksheet
    {
        internal readonly string Name;
        internal readonly List<List<Cell>> Grid = new List<List<Cell>>(); // Grid[row - 1][column - 1], null where no cell is used
        internal int[] Clipboard; // the area last cut, until it is inserted
        private int[] used; // top, left, rows, columns of the used area; null when it must be found again

        internal _Worksheet(string name)
        {
            Name = name;
        }

        public Range UsedRange => new Range(this, null);

        internal int[] UsedArea()
        {
            if (used != null) return used;
            int top = 0, left = int.MaxValue, bottom = 0, right = 0;
            for (int r = 1; r <= Grid.Count; r++)
            {
                for (int c = 1; c <= Grid[r - 1].Count; c++)
                {
                    if (Grid[r - 1][c - 1] == null) continue;
                    if (top == 0) top = r;
                    bottom = r;
                    left = Math.Min(left, c);
                    right = Math.Max(right, c);
                }
            }
            return used = top == 0 ? new[] { 1, 1, 1, 1 } : new[] { top, left, bottom - top + 1, right - left + 1 };
        }

        internal Cell Get(int row, int column) => row <= Grid.Count && column <= Grid[row - 1].Count ? Grid[row - 1][column - 1] : null;

        internal Cell At(int row, int column)
        {
            while (Grid.Count < row) Grid.Add(new List<Cell>());
            var cells = Grid[row - 1];
            while (cells.Count < column) cells.Add(null);
            if (cells[column - 1] != null) return cells[column - 1];
            if (used != null && (row < used[0] || column < used[1] || row >= used[0] + used[2] || column >= used[1] + used[3])) used = null;
            return cells[column - 1] = new Cell();
        }

        // Inserts `by` empty columns at the area's left edge (by > 0) or removes -by columns there (by < 0), in the area's rows.
        internal void Shift(int[] area, int by)
        {
            for (int r = area[0]; r < area[0] + area[2] && r <= Grid.Count; r++)
            {
                var cells = Grid[r - 1];
                if (cells.Count < area[1]) continue;
                if (by > 0) cells.InsertRange(area[1] - 1, new Cell[by]);
                else cells.RemoveRange(area[1] - 1, Math.Min(-by, cells.Count - area[1] + 1));
            }
            used = null;
        }

        // Excel's "insert cut cells": the cut columns move before column `to`, and the gap they leave closes.
        internal void Move(int[] cut, int to)
        {
            for (int r = cut[0]; r < cut[0] + cut[2] && r <= Grid.Count; r++)
            {
                var cells = Grid[r - 1];
                while (cells.Count < Math.Max(cut[1] + cut[3] - 1, to)) cells.Add(null);
                var moved = cells.GetRange(cut[1] - 1, cut[3]);
                cells.RemoveRange(cut[1] - 1, cut[3]);
                cells.InsertRange((to > cut[1] ? to - cut[3] : to) - 1, moved);
            }
            used = null;
        }
    }

    public class Range
    {
        internal enum Kind { Cells, Rows, Columns }

        private readonly _Worksheet sheet;
        private readonly int[] area; // top, left, rows, columns; null for the sheet's used area as it is now
        private readonly Kind kind;

        internal Range(_Worksheet sheet, int[] area, Kind kind = Kind.Cells)
        {
            this.sheet = sheet;
            this.area = area;
            this.kind = kind;
        }

        private int[] Area => area ?? sheet.UsedArea();

        public Range Cells => new Range(sheet, Area);

        public Range Rows => new Range(sheet, Area, Kind.Rows);

        public Range Columns => new Range(sheet, Area, Kind.Columns);

        public Range EntireColumn => new Range(sheet, new[] { 1, Area[1], 1048576, Area[3] }, Kind.Columns);

        public int Count => kind == Kind.Rows ? Area[2] : kind == Kind.Columns ? Area[3] : Area[2] * Area[3];

        public Range this[int RowIndex, int ColumnIndex] => new Range(sheet, new[] { Area[0] + RowIndex - 1, Area[1] + ColumnIndex - 1, 1, 1 });

        // Rows[i] or Columns[i]
        public Range this[int Index] => kind == Kind.Rows
            ? new Range(sheet, new[] { Area[0] + Index - 1, Area[1], 1, Area[3] })
            : new Range(sheet, new[] { Area[0], Area[1] + Index - 1, Area[2], 1 });

        public object Value2
        {
            // Only the top-left cell is read, whereas Excel returns a two-dimensional array for a
            // range of several cells.
            get => sheet.Get(Area[0], Area[1])?.Value;
            // Only the top-left cell is written, whereas Excel writes the value into every cell of
            // the range.
            set => sheet.At(Area[0], Area[1]).Value = value == null || value is string || value is bool ? value : Convert.ToDouble(value);
        }

        public string NumberFormat
        {
            set => ForEachCell(cell => cell.NumberFormat = value);
        }

        public Interior Interior => new Interior(this);

        internal void ForEachCell(Action<Cell> apply)
        {
            var a = Area;
            for (int r = a[0]; r < a[0] + a[2]; r++)
                for (int c = a[1]; c < a[1] + a[3]; c++)
                    apply(sheet.At(r, c));
        }

        /// <summary>
        /// Shift and CopyOrigin are ignored: cells always move right, or the last cut area is moved
        /// in. Excel shifts in the direction given.
        /// </summary>
        public void Insert(XlInsertShiftDirection Shift, object CopyOrigin)
        {
            var cut = sheet.Clipboard;
            sheet.Clipboard = null;
            if (cut != null) sheet.Move(cut, Area[1]);
            else sheet.Shift(Area, Area[3]);
        }

        /// <summary>
        /// Shift is ignored and columns always close to the left, whereas Excel shifts cells up
        /// when asked.
        /// </summary>
        public void Delete(object Shift) => sheet.Shift(Area, -Area[3]);

        /// <summary>
        /// Destination is ignored and the area is only remembered for the next Insert, whereas
        /// Excel moves the cells at once when a destination is given.
        /// </summary>
        public void Cut(object Destination) => sheet.Clipboard = Area;

        public void UnMerge() { } // merged areas are not read, so there are none to split
    }

    public class Interior
    {
        private readonly Range range;

        internal Interior(Range range)
        {
            this.range = range;
        }

        public int Color
        {
            set => range.ForEachCell(cell => cell.Color = value);
        }
    }
}
