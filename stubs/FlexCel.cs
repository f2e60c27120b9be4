// Stand-in for the FlexCel spreadsheet writer (FlexCel.Core / FlexCel.XlsAdapter): keeps cells and column widths, Save writes a real .xlsx through ClosedXML.
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace FlexCel.Core
{
    public abstract class ExcelFile
    {
        /// <summary>Starts an empty workbook with the given number of sheets; sheet 1 is active.</summary>
        public abstract void NewFile(int sheetCount);
        /// <summary>Column width in 1/256 of a character (FlexCel's unit); col is 1-based.</summary>
        public abstract void SetColWidth(int col, int width);
        /// <summary>Sets a cell of the active sheet; row and col are 1-based.</summary>
        public abstract void SetCellValue(int row, int col, object value);
        public abstract void Save(string fileName);
    }
}

namespace FlexCel.XlsAdapter
{
    using FlexCel.Core;

    public class XlsFile : ExcelFile
    {
        class Sheet
        {
            public readonly Dictionary<int, int> ColWidths = new Dictionary<int, int>();
            public readonly Dictionary<Tuple<int, int>, object> Cells = new Dictionary<Tuple<int, int>, object>();
        }

        readonly bool m_AllowOverwritingFiles;
        readonly List<Sheet> m_Sheets = new List<Sheet>();

        public XlsFile(bool allowOverwritingFiles)
        {
            m_AllowOverwritingFiles = allowOverwritingFiles;
            NewFile(1);
        }

        /// <summary>
        /// Cells and column widths always go to the first sheet in this stub; FlexCel writes to
        /// whichever sheet its ActiveSheet property selects.
        /// </summary>
        Sheet Active => m_Sheets[0];

        public override void NewFile(int sheetCount)
        {
            if (sheetCount < 1) throw new ArgumentOutOfRangeException(nameof(sheetCount));
            m_Sheets.Clear();
            for (int i = 0; i < sheetCount; i++) m_Sheets.Add(new Sheet());
        }

        public override void SetColWidth(int col, int width)
        {
            if (col < 1) throw new ArgumentOutOfRangeException(nameof(col));
            Active.ColWidths[col] = width;
        }

        public override void SetCellValue(int row, int col, object value)
        {
            if (row < 1) throw new ArgumentOutOfRangeException(nameof(row));
            if (col < 1) throw new ArgumentOutOfRangeException(nameof(col));
            var key = Tuple.Create(row, col);
            if (value == null || value is DBNull) Active.Cells.Remove(key);
            else Active.Cells[key] = value;
        }

        public override void Save(string fileName)
        {
            if (!m_AllowOverwritingFiles && File.Exists(fileName))
                throw new IOException("File already exists: " + fileName);

            using (var wb = new XLWorkbook())
            {
                for (int i = 0; i < m_Sheets.Count; i++)
                {
                    var ws = wb.Worksheets.Add("Sheet" + (i + 1));
                    foreach (var cw in m_Sheets[i].ColWidths)
                        ws.Column(cw.Key).Width = cw.Value / 256.0;
                    foreach (var c in m_Sheets[i].Cells)
                    {
                        var cell = ws.Cell(c.Key.Item1, c.Key.Item2);
                        object v = c.Value;
                        if (v is string s) cell.SetValue(s);
                        else if (v is bool b) cell.SetValue(b);
                        else if (v is DateTime d) cell.SetValue(d);
                        else if (v is IConvertible && !(v is char))
                            cell.SetValue(Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture));
                        else cell.SetValue(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                // Saved through a stream so the file name's extension is not checked by ClosedXML.
                using (var ms = new MemoryStream())
                {
                    wb.SaveAs(ms);
                    File.WriteAllBytes(fileName, ms.ToArray());
                }
            }
        }
    }
}
