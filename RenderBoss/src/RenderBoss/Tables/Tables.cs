/*
 * Models a table of text rows and pushes it into a WinForms ListView. Row holds Cells and colors.
 * TableForUI holds the Columns, the row list and an optional per-column lookup index. FillUITable
 * runs on the UI thread: it updates existing items in place, appends missing ones and trims
 * extras. contentHasChanged compares a hash of all cell text with the one it stored last time, so
 * callers can skip a refresh when nothing changed. Sorting, lookup and the index all share the
 * same Row objects rather than copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenderBoss.Tables
{
    /// <summary>
    /// Individual cell within a table. 
    /// </summary>
    public class Cell
    {
        /// <summary>
        /// Assigning either color through these setters sets ColorIsDefault to false, even if the
        /// value equals the white or black default. Nothing here sets it back to true.
        /// </summary>
        public Color BackColor { get { return _bgcolor; } set { ColorIsDefault = false; _bgcolor = value; } }
        public Color ForeColor { get { return _fgcolor; } set { ColorIsDefault = false; _fgcolor = value; } }

        public string Text = string.Empty;
        public bool ColorIsDefault = true;
        /// <summary>
        /// Only the text-taking constructor sets this to true, and Row.ValueChanged reads it.
        /// Nothing here resets it.
        /// </summary>
        public bool ValueChanged = false;

        public Row parent;

        private Color _bgcolor = Color.White;
        private Color _fgcolor = Color.Black;

        public Cell(Row parentRow, string text)
        {
            parent = parentRow;
            Text = text;
            ValueChanged = true;
        }
        /// <summary>
        /// Leaves Text empty and ValueChanged false, so a cell made this way does not count as
        /// changed.
        /// </summary>
        public Cell(Row parentRow)
        {
            parent = parentRow;
        }
    }


    /// <summary>
    /// width is read by TableForUI.setColumnSizes. In Percentage mode it is a share of the sum of
    /// all widths; otherwise it is pixels. Widths of zero or less get special handling there.
    /// </summary>
    public class Column
    {
        public string name;
        public int width;

        public Column(string name, int width)
        {
            this.name = name;
            this.width = width;
        }
    }


    /// <summary>
    /// Row of cells
    /// </summary>
    public class Row
    {

        /// <summary>
        /// Returns the texts in cell order. When FillUITable builds a new item from this row, that
        /// is also the ListView subitem order.
        /// </summary>
        public string[] GetCellContentsAsArray()
        {
            List<string> contents = new List<string>();
            foreach(var cell in cells)
            {
                contents.Add(cell.Text);
            }
            return contents.ToArray();
        }

        /// <summary>
        /// Same rule as Cell: setting a color clears ColorIsDefault. FillUITable copies BackColor
        /// onto existing items, but copies both colors only when it creates a new item.
        /// </summary>
        public Color BackColor { get { return _bgcolor; } set { ColorIsDefault = false; _bgcolor = value; } }
        public Color ForeColor { get { return _fgcolor; } set { ColorIsDefault = false; _fgcolor = value; } }


        public int CellCount { get { return cells.Count; } }

        public bool ColorIsDefault { get; set; } = true;
        /// <summary>
        /// True once any cell was created with text. A row with no cells reports false.
        /// </summary>
        public bool ValueChanged
        {
            get
            {

                foreach (Cell cell in cells)
                {
                    if (cell.ValueChanged) return true;
                }
                return false;
            }
        }

        public List<Cell> cells { get; } = new List<Cell>();
        /// <summary>
        /// Only Add applies this. Cells built by the string[] constructor keep their line breaks.
        /// </summary>
        public bool singleLine = true; // forcibly removes newLines from the cell
        private Color _bgcolor = Color.White;
        private Color _fgcolor = Color.Black;
        public bool applyColorToCells { get; set; } = true;
        public Font font = null;
        public object dataSource = null;

        public Row() { }
        public Row(object src)
        {
            dataSource = src;
        }

        /// <summary>
        /// These cells skip Add, so singleLine stripping does not apply to them. Each gets
        /// ValueChanged true from the Cell text constructor.
        /// </summary>
        public Row(string[] values, object source = null)
        {
            foreach (string val in values)
            {
                Cell column = new Cell(this, val);
                cells.Add(column);
            }
            if(source != null) dataSource = source;
        }

        public void Add(Cell newCell)
        {
            // Removes Environment.NewLine first, then any lone \n or \r, and changes the cell's
            // own Text. For example, "a\r\nb" becomes "ab".
            if (singleLine) newCell.Text = newCell.Text.Replace(System.Environment.NewLine, string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty);
            cells.Add(newCell);
        }

        public void Add(string cellText)
        {
            Cell newCell = new Cell(this, cellText);
            Add(newCell);
        }

    }


    /// <summary>
    /// Data which can be displayed in a UI Table.
    /// </summary>
    public class TableForUI : SelfLogging
    {
        enum ColumnWidthType
        {
            Percentage, Pixels
        }


        /// <summary>
        /// The whole update runs through ListView.Invoke, so it executes on the control's UI thread
        /// while the caller waits. Columns are resized first if requested, then row i is matched to
        /// ListView item i by position.
        /// </summary>
        public void FillUITable(ListView UITable, bool replaceAllColumns=false, bool resizeColumns = false)
        {
            UITable.Invoke(new MethodInvoker(() =>
            {
                if (resizeColumns)  setColumnSizes(UITable, replaceAllColumns);

                // i is declared outside the loop because afterwards it equals rows.Count, and the
                // trailing while removes every item from that index on. For example, 5 items and 3
                // rows removes items 3 and 4.
                int i = 0;
                for (i = 0; i < rows.Count; i++)
                {
                    try
                    {
                        // Reading Items[i] past the last item throws ArgumentOutOfRangeException,
                        // which jumps to the catch below that adds the item. On this path the
                        // existing item's ForeColor is left unchanged.
                        UITable.Items[i].BackColor = rows[i].BackColor;

                        for (int j = 0; j < rows[i].cells.Count; j++)
                        {
                            try
                            {
                                // Text is written only when it differs, so unchanged subitems are
                                // not rewritten. Any exception for a single cell, such as a row
                                // with more cells than the item has subitems, is caught and that
                                // cell is skipped.
                                if (!UITable.Items[i].SubItems[j].Text.Equals(rows[i].cells[j].Text))
                                {
                                    UITable.Items[i].SubItems[j].Text = rows[i].cells[j].Text;
                                }
                            }
                            catch (Exception)
                            {

                            }

                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // ListView Item does not exist, so create it
                        Row rowCells = rows[i];
                        // The first text becomes the item text and the rest become subitems. Both
                        // row colors are copied onto the new item.
                        string[] colCells = rowCells.GetCellContentsAsArray();
                        ListViewItem itemToAdd = new ListViewItem(colCells);
                        itemToAdd.BackColor = rowCells.BackColor;
                        itemToAdd.ForeColor = rowCells.ForeColor;

                        UITable.Items.Add(itemToAdd);
                    }


                }

                while (i < UITable.Items.Count) UITable.Items.RemoveAt(i);

            }//end method invoker delegate
            ));
        }


        /// <summary>
        /// In Percentage mode the widths are summed first, and each positive width becomes
        /// width/sum times the ListView's current bounds width. For example, widths 25 and 75 on a
        /// 400-pixel list give 100 and 300 pixels. In Pixels mode the widths are used as they are.
        /// </summary>
        void setColumnSizes(ListView UITable, bool replaceAllColumns)
        {
            int columnWidthCount = 0;
            if (colWidthType == ColumnWidthType.Percentage && columns != null)
            {
                foreach (var c in columns) columnWidthCount += c.width;
                // Keeps the divisor non-zero. If every width is zero, the percentage branch is
                // skipped anyway because it requires width > 0.
                if (columnWidthCount == 0) columnWidthCount = 1;
            }

            if (columns != null)
            {
                // Replacing clears every ListView column and re-adds them in order. A column whose
                // width is zero or less is added with that width, because the default of 50 is
                // always overwritten.
                if (replaceAllColumns)
                {
                    while (UITable.Columns.Count > 0) UITable.Columns.RemoveAt(0);

                    foreach (var item in columns)
                    {
                        string name = item.name;
                        int width = 50;

                        if (colWidthType == ColumnWidthType.Percentage && item.width > 0)
                        {
                            double percentage = (double)item.width / (double)columnWidthCount;
                            int value = (int)(percentage * UITable.Bounds.Width);
                            width = value;
                        }
                        else width = item.width;

                        UITable.Columns.Add(name, width);
                    }
                }
                else
                {
                    // Without replacing, columns are matched by position. An existing column gets
                    // the new name, and the new width only when the computed width is positive.
                    // Extra columns are appended, with 50 pixels when their width is not positive.
                    // ListView columns beyond columns.Count are left in place.
                    for (int i = 0; i < columns.Count; i++)
                    {
                        Column newColumn = columns[i];
                        int width;

                        if (colWidthType == ColumnWidthType.Percentage && newColumn.width > 0)
                        {
                            double percentage = (double)newColumn.width / (double)columnWidthCount;
                            width = (int)(percentage * UITable.Bounds.Width);
                        }
                        else
                        {
                            width = newColumn.width;
                        }

                        if (i < UITable.Columns.Count)
                        {
                            var currentColumn = UITable.Columns[i];
                            currentColumn.Text = columns[i].name;



                            if (width > 0) currentColumn.Width = width;
                        }
                        else
                        {
                            string name = columns[i].name;
                            int finalWidth = 50;
                            if (width > 0) finalWidth = width;

                            UITable.Columns.Add(name, finalWidth);
                        }

                    }

                }

            }
        }



        string lastHash = string.Empty;
        /// <summary>
        /// Concatenates every cell's text in row-then-cell order and hashes it with
        /// QuaviBex.Tools.GetHash using QuaviBex.IO.HASH_MD5. A table with no rows, or with only
        /// empty cells, yields the empty string instead. The value is recomputed on every read.
        /// </summary>
        public string hash
        {
            get
            {
                string allStringsForHash = string.Empty;
                foreach (var r in rows)
                {
                    foreach (var c in r.cells)
                    {
                        allStringsForHash += c.Text;
                    }
                }

                if (allStringsForHash == string.Empty) return allStringsForHash;
                else return QuaviBex.Tools.GetHash(allStringsForHash, QuaviBex.IO.HASH_MD5);
            }
        }


        /// <summary>
        /// Maps a column number to a dictionary from cell text to row. Only addRowToIndex fills it;
        /// addRow and removeRow do not touch it, so callers must keep it in step themselves.
        /// </summary>
        Dictionary<int, Dictionary<string, Row>> indices = new Dictionary<int, Dictionary<string, Row>>();

        /// <summary>
        /// Returns true when the hash differs from the one stored at the last true result, and then
        /// stores the new hash. While lastHash is empty the result is always true: the first call
        /// returns true, and a table with no text keeps lastHash empty, so every call returns true.
        /// </summary>
        public bool contentHasChanged()
        {
            bool doChange = false;
            string newHash = hash;
            bool hasChangedToEmpty = lastHash == string.Empty;
            doChange = !newHash.Equals(lastHash);

            if (hasChangedToEmpty) doChange = true;

            if (doChange) lastHash = newHash;
            return doChange;
        }

        public List<int> columnWidths { get; set; } = null;
        public List<Column> columns { get; set; } = null;
        ColumnWidthType colWidthType = ColumnWidthType.Percentage;
        List<Row> rows = new List<Row>();
        public int RowCount { get { return rows.Count; } }
        public int CellCount { get
            {
                int count = 0;
                foreach (var row in rows)
                {
                    count += row.CellCount;
                }
                return count;
            }
        }


        public TableForUI() { }

        /// <summary>
        /// Splits 100 evenly by integer division, so 3 names give 33 each; the shares only matter
        /// relative to their sum. A null or empty array leaves the column list empty but not null.
        /// </summary>
        public TableForUI(string[] columnNames)
        {
            if (columns == null) columns = new List<Column>();

            if(columnNames != null)
            if(columnNames.Length > 0)
            {
                int colWidth = 100 / columnNames.Length ;
                colWidthType = ColumnWidthType.Percentage;
                foreach(var name in columnNames)
                {
                    Column c = new Column(name, colWidth);
                    columns.Add(c);
                }
            }

        }

        /// <summary>
        /// Copies the Column references into a new list, so a later change to a Column object shows
        /// in every table holding it. A null array leaves the list empty but not null.
        /// </summary>
        public TableForUI(Column[] columns)
        {
            if (this.columns == null) this.columns = new List<Column>();
            if (columns == null) return;
            this.columns.AddRange(columns);
        }

        /// <summary>
        /// Keys the row by the text of its cell at colToIndexBy, and creates that column's
        /// dictionary on first use. A later row with the same text replaces the earlier one. A row
        /// with too few cells throws ArgumentOutOfRangeException from the cell list.
        /// </summary>
        public void addRowToIndex(int colToIndexBy, Row newRow)
        {
            string cell = newRow.cells[colToIndexBy].Text;

            Dictionary<string, Row> rowsFound;
            if(indices.TryGetValue(colToIndexBy, out rowsFound))
            {
                if (rowsFound.ContainsKey(cell))
                {
                    rowsFound[cell] = newRow;
                }
                else
                {
                    rowsFound.Add(cell, newRow);
                }
            }
            else
            {
                rowsFound = new Dictionary<string, Row>();
                rowsFound.Add(cell, newRow);

                indices.Add(colToIndexBy, rowsFound);
            }
        }

        public void addRow(Row newRow)
        {
            // Null is ignored, and the row is not added to any index.
            if (newRow == null) return;
            rows.Add(newRow);
        }

        public void removeRow(Row rowToRemove)
        {
            if (rowToRemove == null) return;
            // List.Remove drops only the first occurrence, so a row added twice stays once.
            if (rows.Contains(rowToRemove)) rows.Remove(rowToRemove);
        }



        /// <summary>
        /// Finds only rows indexed for that column with addRowToIndex. Returns null when the column
        /// was never indexed or no row has exactly that text.
        /// </summary>
        public Row findRowFor(int col, string text)
        {
            Dictionary<string, Row> rowsFound;
            if (indices.TryGetValue(col, out rowsFound))
            {
                Row row;
                if (rowsFound.TryGetValue(text, out row))
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Any exception, including an out-of-range index, returns null. LogError is called only
        /// when logErrors is true.
        /// </summary>
        public Row getRow(int row, bool logErrors=false)
        {
            try
            {
                return rows[row];
            } catch (Exception ex)
            {
                if(logErrors) LogError(ex, string.Format("Retrieving value from Row {0}", row), true, false);
                return null;
            }
        }

        /// <summary>
        /// Same pattern as getRow: a bad row or column index returns null and is logged only on
        /// request.
        /// </summary>
        public Cell getCellAt(int row, int col, bool logErrors = false)
        {
            try
            {
                return rows[row].cells[col];
            }
            catch(Exception ex)
            {
                if (logErrors) LogError(ex, string.Format("Retrieving value from cell. Row {0}, Col {1}", row, col), true, false);
                return null;
            }
        }

        /// <summary>
        /// Returns this unchanged when columnToSort is not below the column count. Otherwise it
        /// sorts either this table or a new one holding the same Row objects, without indices. The
        /// sort makes rows.Count - 1 passes, each comparing neighbours j and j+1 and moving the
        /// later-ordered row to j.
        /// </summary>
        public TableForUI getSortedByColumn(int columnToSort, bool ascendent, bool modifyOriginalTable)
        {
            if (columnToSort >= columns.Count) return this;

            TableForUI newTable;
            if (modifyOriginalTable)
            {
                newTable = this;
            }
            else
            {
                newTable = new TableForUI(columns.ToArray());
                foreach (var row in rows) newTable.addRow(row);
            }

            for (int i = 0; i < newTable.rows.Count - 1; i++)
            {
                for (int j = 0; j < newTable.rows.Count - 1; j++)
                {
                    Row rowA = newTable.rows[j];
                    Row rowB = newTable.rows[j + 1];

                    // For descending order the pair is read reversed, so a swap happens when
                    // rows[j+1] sorts after rows[j]. rowA, the row at j+1, is then moved to j.
                    if (!ascendent)
                    {
                        rowA = newTable.rows[j + 1];
                        rowB = newTable.rows[j];
                    }

                    string cellA = rowA.cells[columnToSort].Text;
                    string cellB = rowB.cells[columnToSort].Text;

                    // string.CompareTo uses culture-sensitive text order, so numbers sort as text:
                    // "10" comes before "9" in ascending order. Equal texts are never swapped, so
                    // they keep their relative order.
                    if (cellA.CompareTo(cellB) > 0)
                    {
                        Row rowToSend = rowB;
                        if (!ascendent) rowToSend = rowA;

                        newTable.rows.Remove(rowToSend);
                        newTable.rows.Insert(j, rowToSend);
                    }
                }
            }

            return newTable;
        }

    }

    /// <summary>
    /// A ListViewItem that also carries a checksum string. MachineListViewResults uses it as its
    /// item type.
    /// </summary>
    public class UpdatedListViewItem : ListViewItem
    {
        public string checksum;
    }



}
