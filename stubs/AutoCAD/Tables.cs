// Stand-in for the AutoCAD .NET tables (Autodesk.AutoCAD.DatabaseServices): Table with cells, merges, row/column insert and delete, and TableStyle.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    [Flags]
    public enum CellMargins { Top = 1, Left = 2, Bottom = 4, Right = 8 }

    public enum RowType { DataRow = 1, TitleRow = 2, HeaderRow = 4 }

    public enum FormatOption { None = 0, ForEditing = 1 }

    /// <summary>Records what is set; a row type never set has a text height of 2.5.</summary>
    public class TableStyle : DBObject
    {
        private static readonly RowType[] AllRowTypes = { RowType.DataRow, RowType.TitleRow, RowType.HeaderRow };
        private readonly Dictionary<RowType, double> textHeights = new Dictionary<RowType, double>();
        private readonly Dictionary<RowType, CellAlignment> alignments = new Dictionary<RowType, CellAlignment>();
        private readonly Dictionary<RowType, ObjectId> textStyles = new Dictionary<RowType, ObjectId>();
        private readonly Dictionary<(CellMargins, string), double> margins = new Dictionary<(CellMargins, string), double>();

        public double TextHeight(RowType rowType) => textHeights.TryGetValue(rowType, out var height) ? height : 2.5;
        public void SetTextHeight(double height, int rowTypes) => Set(textHeights, height, rowTypes);
        public CellAlignment Alignment(RowType rowType) => alignments.TryGetValue(rowType, out var alignment) ? alignment : CellAlignment.TopLeft;
        public void SetAlignment(CellAlignment alignment, int rowTypes) => Set(alignments, alignment, rowTypes);
        public ObjectId TextStyle(RowType rowType) => textStyles.TryGetValue(rowType, out var id) ? id : ObjectId.Null;
        public void SetTextStyle(ObjectId textStyleId, int rowTypes) => Set(textStyles, textStyleId, rowTypes);
        public double Margin(CellMargins margin, string cellStyle) => margins.TryGetValue((margin, cellStyle), out var value) ? value : 0;

        public void SetMargin(CellMargins margin, double value, string cellStyle)
        {
            foreach (CellMargins side in Enum.GetValues(typeof(CellMargins)))
                if (margin.HasFlag(side)) margins[(side, cellStyle)] = value;
        }

        private static void Set<T>(Dictionary<RowType, T> values, T value, int rowTypes)
        {
            foreach (var rowType in AllRowTypes.Where(t => (rowTypes & (int)t) != 0)) values[rowType] = value;
        }
    }

    /// <summary>A grid of cells, 1 x 1 when new. Inserted and deleted rows and columns carry their cells and merges with them.</summary>
    public class Table : BlockReference
    {
        private readonly List<List<Cell>> rows = new List<List<Cell>>();
        private readonly List<int[]> merges = new List<int[]>();
        internal readonly List<double> RowHeights = new List<double>();
        internal readonly List<double> ColumnWidths = new List<double>();

        public Table()
        {
            RowHeights.Add(1);
            ColumnWidths.Add(1);
            rows.Add(new List<Cell> { new Cell(this) });
        }

        public ObjectId TableStyle { get; set; }
        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public CellRange Cells => CellRange.Create(this, 0, 0, rows.Count - 1, ColumnWidths.Count - 1);

        /// <summary>Merged ranges as [top, left, bottom, right].</summary>
        internal IEnumerable<int[]> MergedRanges => merges;

        internal Cell CellAt(int row, int column) => rows[row][column];

        internal (int Row, int Column) Locate(Cell cell)
        {
            int row = rows.FindIndex(r => r.Contains(cell));
            return (row, rows[row].IndexOf(cell));
        }

        public void InsertRows(int row, double height, int count)
        {
            if (row < 0 || row > rows.Count) throw new ArgumentOutOfRangeException(nameof(row));
            for (int i = 0; i < count; i++)
            {
                rows.Insert(row, ColumnWidths.Select(_ => new Cell(this)).ToList());
                RowHeights.Insert(row, height);
            }
            ShiftMerges(0, row, count);
        }

        public void DeleteRows(int row, int count)
        {
            if (row < 0 || count < 1 || row + count > rows.Count) throw new ArgumentOutOfRangeException(nameof(row));
            rows.RemoveRange(row, count);
            RowHeights.RemoveRange(row, count);
            DropFromMerges(0, row, count);
        }

        public void InsertColumns(int column, double width, int count)
        {
            if (column < 0 || column > ColumnWidths.Count) throw new ArgumentOutOfRangeException(nameof(column));
            for (int i = 0; i < count; i++)
            {
                foreach (var cells in rows) cells.Insert(column, new Cell(this));
                ColumnWidths.Insert(column, width);
            }
            ShiftMerges(1, column, count);
        }

        public void DeleteColumns(int column, int count)
        {
            if (column < 0 || count < 1 || column + count > ColumnWidths.Count) throw new ArgumentOutOfRangeException(nameof(column));
            foreach (var cells in rows) cells.RemoveRange(column, count);
            ColumnWidths.RemoveRange(column, count);
            DropFromMerges(1, column, count);
        }

        /// <summary>A merge overlapping an earlier one replaces it.</summary>
        public void MergeCells(CellRange range)
        {
            UnmergeCells(range);
            merges.Add(new[] { range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn });
        }

        public void UnmergeCells(CellRange range) =>
            merges.RemoveAll(m => m[0] <= range.BottomRow && range.TopRow <= m[2] && m[1] <= range.RightColumn && range.LeftColumn <= m[3]);

        /// <summary>Computes nothing: the stand-in has no graphics to lay out.</summary>
        public void GenerateLayout() { }

        // axis 0 = rows (indices 0 and 2 of a merge), 1 = columns (indices 1 and 3).
        private void ShiftMerges(int axis, int at, int count)
        {
            foreach (var m in merges)
            {
                if (m[axis] >= at) m[axis] += count;
                if (m[axis + 2] >= at) m[axis + 2] += count;
            }
        }

        private void DropFromMerges(int axis, int at, int count)
        {
            Func<int, int> moved = i => i < at ? i : i - count;
            foreach (var m in merges.ToList())
            {
                var kept = Enumerable.Range(m[axis], m[axis + 2] - m[axis] + 1).Where(i => i < at || i >= at + count).ToList();
                if (kept.Count == 0) { merges.Remove(m); continue; }
                m[axis] = moved(kept.First());
                m[axis + 2] = moved(kept.Last());
                if (m[0] == m[2] && m[1] == m[3]) merges.Remove(m);
            }
        }
    }

    public sealed class RowsCollection
    {
        private readonly Table table;
        internal RowsCollection(Table table) { this.table = table; }
        public int Count => table.RowHeights.Count;
        public Row this[int index] => index >= 0 && index < Count ? new Row(table, index) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class ColumnsCollection
    {
        private readonly Table table;
        internal ColumnsCollection(Table table) { this.table = table; }
        public int Count => table.ColumnWidths.Count;
        public Column this[int index] => index >= 0 && index < Count ? new Column(table, index) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>A rectangle of cells; setting a format sets it on every cell in the range.</summary>
    public class CellRange
    {
        private readonly int top, left, bottom, right;

        internal CellRange(Table table, int top, int left, int bottom, int right)
        {
            Table = table;
            this.top = top;
            this.left = left;
            this.bottom = bottom;
            this.right = right;
        }

        internal Table Table { get; }
        public virtual int TopRow => top;
        public virtual int LeftColumn => left;
        public virtual int BottomRow => bottom;
        public virtual int RightColumn => right;

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);

        public Cell this[int row, int column] => Table.CellAt(TopRow + row, LeftColumn + column);

        public CellAlignment? Alignment
        {
            get => Members.First().alignment;
            set { foreach (var cell in Members) cell.alignment = value; }
        }

        public Color BackgroundColor
        {
            get => Members.First().backgroundColor;
            set { foreach (var cell in Members) cell.backgroundColor = value; }
        }

        public double? TextHeight
        {
            get => Members.First().textHeight;
            set { foreach (var cell in Members) cell.textHeight = value; }
        }

        internal virtual IEnumerable<Cell> Members =>
            from row in Enumerable.Range(TopRow, BottomRow - TopRow + 1)
            from column in Enumerable.Range(LeftColumn, RightColumn - LeftColumn + 1)
            select Table.CellAt(row, column);
    }

    public class Cell : CellRange
    {
        private string text = "";
        internal CellAlignment? alignment;
        internal Color backgroundColor;
        internal double? textHeight;

        internal Cell(Table table) : base(table, 0, 0, 0, 0) { }

        public string TextString { get => text; set => text = value ?? ""; }
        /// <summary>
        /// The option is ignored and the plain text comes back; in AutoCAD, ForEditing gives the
        /// text with its formatting codes.
        /// </summary>
        public string GetTextString(FormatOption option) => text;
        public override int TopRow => Table.Locate(this).Row;
        public override int LeftColumn => Table.Locate(this).Column;
        public override int BottomRow => TopRow;
        public override int RightColumn => LeftColumn;
        internal override IEnumerable<Cell> Members => new[] { this };
    }

    public class Row : CellRange
    {
        private readonly int index;
        internal Row(Table table, int index) : base(table, index, 0, index, table.Columns.Count - 1) { this.index = index; }
        public double Height { get => Table.RowHeights[index]; set => Table.RowHeights[index] = value; }
    }

    public class Column : CellRange
    {
        private readonly int index;
        internal Column(Table table, int index) : base(table, 0, index, table.Rows.Count - 1, index) { this.index = index; }
        public double Width { get => Table.ColumnWidths[index]; set => Table.ColumnWidths[index] = value; }
    }
}
