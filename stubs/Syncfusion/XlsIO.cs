// Stand-in for Syncfusion.XlsIO, a package not served on NuGet: the part the carrier imports and
// the order reconciliation use to read the first worksheet of an .xlsx file cell by cell, handed on
// to ClosedXML. Rows and columns are 1-based, worksheets 0-based. A cell's Value is its value as
// text, as the workbook holds it (a formula gives its last calculated value):
// - blank: "";  text: as is;
// - number: in the current culture, the culture the callers' Convert.ToDecimal/ToInt32 read it
//   back with, without group separators or exponent (12.5, 2025, 0.0001; 15 significant digits);
// - date: ISO "yyyy-MM-dd", or "yyyy-MM-dd HH:mm:ss[.fff]" when it has a time of day, which the
//   callers' DateTime.TryParse reads back in any culture;
// - time/duration, boolean, error: as Excel shows them ("14:30:00", "TRUE", "#N/A").
using System.Globalization;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion
    {
        Xlsx
    }

    public interface IApplication
    {
        // Kept for the callers that set it; reading always takes the file as .xlsx.
        ExcelVersion DefaultVersion { get; set; }
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook Open(Stream stream);
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        void Close();
    }

    public interface IWorksheets
    {
        IWorksheet this[int index] { get; }
    }

    public interface IWorksheet
    {
        IRange this[int row, int column] { get; }
        IRange UsedRange { get; }
    }

    public interface IRange
    {
        int LastRow { get; }
        IRange[] Rows { get; }
        string Value { get; }
    }

    public class ExcelEngine : IDisposable
    {
        private readonly Application _application = new Application();

        public IApplication Excel => _application;

        // Closes the workbooks still open.
        public void Dispose()
        {
            _application.CloseAll();
        }

        private sealed class Application : IApplication, IWorkbooks
        {
            private readonly List<Workbook> _open = new List<Workbook>();

            public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;

            public IWorkbooks Workbooks => this;

            public IWorkbook Open(Stream stream)
            {
                var workbook = new Workbook(new XLWorkbook(stream), _open);
                _open.Add(workbook);
                return workbook;
            }

            public void CloseAll()
            {
                foreach (var workbook in _open.ToList())
                    workbook.Close();
            }
        }
    }

    internal sealed class Workbook : IWorkbook, IWorksheets
    {
        private readonly XLWorkbook _workbook;
        private readonly List<Workbook> _open;

        public Workbook(XLWorkbook workbook, List<Workbook> open)
        {
            _workbook = workbook;
            _open = open;
        }

        public IWorksheets Worksheets => this;

        public IWorksheet this[int index] => new Worksheet(_workbook.Worksheet(index + 1));

        public void Close()
        {
            if (_open.Remove(this))
                _workbook.Dispose();
        }
    }

    internal sealed class Worksheet : IWorksheet
    {
        private readonly IXLWorksheet _sheet;

        public Worksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public IRange this[int row, int column] => new Range(_sheet, row, column, row, column);

        // From A1 to the last row and column holding a value.
        public IRange UsedRange => new Range(_sheet, 1, 1,
            _sheet.LastRowUsed()?.RowNumber() ?? 0,
            _sheet.LastColumnUsed()?.ColumnNumber() ?? 0);
    }

    internal sealed class Range : IRange
    {
        private readonly IXLWorksheet _sheet;
        private readonly int _firstRow, _firstColumn, _lastRow, _lastColumn;

        public Range(IXLWorksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            _sheet = sheet;
            _firstRow = firstRow;
            _firstColumn = firstColumn;
            _lastRow = lastRow;
            _lastColumn = lastColumn;
        }

        public int LastRow => _lastRow;

        public IRange[] Rows => Enumerable.Range(_firstRow, Math.Max(0, _lastRow - _firstRow + 1))
            .Select(row => (IRange)new Range(_sheet, row, _firstColumn, row, _lastColumn))
            .ToArray();

        // The value of the first cell of the range. A formula gives the value the file holds for it,
        // or, when the file holds none, the value ClosedXML calculates.
        public string Value
        {
            get
            {
                var cell = _sheet.Cell(_firstRow, _firstColumn);
                XLCellValue value;
                try
                {
                    value = cell.Value;
                }
                catch (Exception)
                {
                    value = cell.CachedValue;
                }
                return ToText(value);
            }
        }

        private static string ToText(XLCellValue value)
        {
            switch (value.Type)
            {
                case XLDataType.Blank:
                    return "";
                case XLDataType.Text:
                    return value.GetText();
                case XLDataType.Number:
                    return ToText(value.GetNumber());
                case XLDataType.DateTime:
                    var date = value.GetDateTime();
                    return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFF",
                        CultureInfo.InvariantCulture);
                default:
                    // Duration, boolean and error as Excel shows them: "26:30:00", "TRUE", "#N/A".
                    return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string ToText(double number)
        {
            // decimal keeps 15 significant digits and never writes an exponent; numbers it can't
            // hold (or would round to 0) are written as double.
            var magnitude = Math.Abs(number);
            if (magnitude < 7.9e28 && (magnitude == 0 || magnitude >= 1e-28))
                return ((decimal)number).ToString(CultureInfo.CurrentCulture);
            return number.ToString("R", CultureInfo.CurrentCulture);
        }
    }
}
