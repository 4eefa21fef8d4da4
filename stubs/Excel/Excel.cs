// Stand-in for Microsoft.Office.Interop.Excel (no Excel and no COM here): only the types and
// members FormMain_Monitor.cs calls, reading and writing the .xlsx file through ClosedXML.
// Open loads the workbook into memory, Save writes it back to the same path. Find covers the
// one search the caller makes (text containing the value, by rows, case ignored).
// Mono's Marshal.ReleaseComObject throws ArgumentException for these objects, as they are not
// COM objects; that is Mono's and is left as it is.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFindLookIn { xlFormulas }
    public enum XlLookAt { xlPart }
    public enum XlSearchOrder { xlByRows }
    public enum XlSearchDirection { xlNext }
    public enum XlReferenceStyle { xlA1 }

    public class Application
    {
        public Workbooks Workbooks = new Workbooks();
        public bool DisplayAlerts;
        public void Quit() { }
    }

    public class ApplicationClass : Application { }

    public class Workbooks
    {
        public Workbook Open(string filename) { return new Workbook { wb = new XLWorkbook(filename) }; }
    }

    public class Workbook
    {
        internal XLWorkbook wb;
        public Sheets Worksheets { get { return new Sheets { wb = wb }; } }
        public void Save() { wb.Save(); }
        public void Close(object saveChanges = null) { wb.Dispose(); }
    }

    public class Sheets
    {
        internal XLWorkbook wb;
        // By name or by 1-based position.
        public object this[object index]
        {
            get { return new Worksheet { ws = index is string ? wb.Worksheet((string)index) : wb.Worksheet((int)index) }; }
        }
    }

    public class Worksheet
    {
        internal IXLWorksheet ws;
        public Range Cells { get { return new Range(ws.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber)); } }
        public Range get_Range(object cell1, object cell2) { return new Range(ws.Range(cell1.ToString(), cell2.ToString())); }
    }

    public class Range
    {
        IXLRange r;
        string what;
        internal Range(IXLRange r) { this.r = r; }

        // Relative to the range's first cell, 1-based; may reach past the range.
        public object this[int row, int col]
        {
            get
            {
                IXLAddress a = r.RangeAddress.FirstAddress;
                return new Range(r.Worksheet.Cell(a.RowNumber + row - 1, a.ColumnNumber + col - 1).AsRange());
            }
        }
        public Range Cells { get { return this; } }

        public object Value2
        {
            get
            {
                XLCellValue v = r.FirstCell().Value;
                return v.IsBlank ? null : v.IsText ? v.GetText() : v.IsBoolean ? (object)v.GetBoolean() : v.GetUnifiedNumber();
            }
        }

        // A string stays text; a leading apostrophe marks text and is not stored.
        public void set_Value(object rangeValueDataType, object value)
        {
            string s = value as string;
            r.Value = XLCellValue.FromObject(s != null && s.StartsWith("'") ? s.Substring(1) : value, null);
        }

        public string get_Address(object rowAbsolute, object columnAbsolute, XlReferenceStyle referenceStyle, object external, object relativeTo)
        {
            return r.RangeAddress.FirstAddress.Equals(r.RangeAddress.LastAddress) ? r.RangeAddress.FirstAddress.ToStringFixed() : r.RangeAddress.ToStringFixed();
        }

        public Range Find(object what, object after, XlFindLookIn lookIn, XlLookAt lookAt, XlSearchOrder searchOrder, XlSearchDirection searchDirection, object matchCase, object matchByte, object searchFormat)
        {
            this.what = what.ToString();
            return FindNext(null);
        }

        // The first cell after "after" (or after the range's first cell) whose text contains the
        // value, wrapping around to the range's start.
        public Range FindNext(Range after)
        {
            IXLAddress a = r.RangeAddress.FirstAddress, b = after == null ? a : after.r.RangeAddress.FirstAddress;
            int cols = r.ColumnCount(), n = r.RowCount() * cols, start = (b.RowNumber - a.RowNumber) * cols + b.ColumnNumber - a.ColumnNumber;
            for (int i = 1; i <= n; i++)
            {
                int k = (start + i) % n;
                IXLCell c = r.Cell(k / cols + 1, k % cols + 1);
                if (c.GetString().IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
                    return new Range(c.AsRange());
            }
            return null;
        }
    }
}
