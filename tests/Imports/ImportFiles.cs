using ClosedXML.Excel;

namespace GALREVAN.ZalroLio.Business.Tests.Imports
{
    /// <summary>
    /// The carrier files a test imports, written to a folder of its own that goes when it is
    /// disposed. A workbook row is a list of cell values: text, numbers and dates as a user's
    /// workbook holds them, null for a blank cell.
    /// </summary>
    public sealed class ImportFiles : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalrolio-imports-" + Guid.NewGuid().ToString("N"))).FullName;

        public string Xlsx(params object[][] rows)
        {
            var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".xlsx");
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Sheet1");
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != null)
                        sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            workbook.SaveAs(path);
            return path;
        }

        public string Text(params string[] lines)
        {
            var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            return path;
        }

        public void Dispose() => Directory.Delete(_folder, true);
    }
}
