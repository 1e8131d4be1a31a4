using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace IXMEFEN.DataValidator
{
    /// <summary>
    /// Loads an .xls/.xlsx workbook, takes the first row of two named sheets as column headers, and
    /// logs per-row problems without throwing for them.
    /// </summary>
    internal class DataReader
    {
        public List<string> DocumentColumns;
        public List<string> ReferenceColumns;

        /// <summary>
        /// Throws on a blank name, a missing file or an extension other than .xls/.xlsx (compared
        /// case-insensitively). A sheet that is absent leaves its property null and its column list
        /// empty.
        /// </summary>
        public void ReadMetaData(string fileName, string docShtName, string refShtName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentNullException(nameof(fileName));
            if (!File.Exists(fileName)) throw new ArgumentException($"File {fileName} does not exist");

            var ext = Path.GetExtension(fileName).ToUpperInvariant();
            if (ext != ".XLS" && ext != ".XLSX") throw new ArgumentException($"Invalid file type {ext}");

            // FileShare.ReadWrite lets the workbook be read while another process still holds it
            // open for writing. The workbook is fully loaded before the stream closes.
            using (var inputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                _workbook = ext == ".XLS" ? new HSSFWorkbook(inputStream) : new XSSFWorkbook(inputStream);
            }

            DocumentSheet = _workbook.GetSheet(docShtName);
            ReferenceSheet = _workbook.GetSheet(refShtName);
            DocumentColumns = GetSheetColumns(DocumentSheet);
            ReferenceColumns = GetSheetColumns(ReferenceSheet);
        }

        /// <summary>
        /// Does nothing without the sheet or its "Document Number" column. If archivePath is blank,
        /// source and rendition paths are only checked for invalid characters, never for existence.
        /// </summary>
        public void ValidateDocumentSheet(string archivePath, CancellationToken cancelationToken)
        {
            if (DocumentSheet == null) return;

            var docNumIndex = DocumentColumns.IndexOf("Document Number");
            if (docNumIndex < 0) return;

            var docNameIndex = DocumentColumns.IndexOf("Document Name");
            var srcPathIndex = DocumentColumns.IndexOf("Source Path");
            var renPathIndex = DocumentColumns.IndexOf("Rendition Path");

            Console.WriteLine("Validate documents");
            ZipFile archive = null;
            string folder = string.Empty;
            try
            {
                if (!string.IsNullOrWhiteSpace(archivePath))
                {
                    // A directory takes precedence over a zip file. Any other value throws before
                    // any row is read.
                    if (Directory.Exists(archivePath)) folder = archivePath;
                    else if (File.Exists(archivePath) && Path.GetExtension(archivePath).ToUpperInvariant() == ".ZIP")
                        archive = new ZipFile(archivePath);
                    else throw new ArgumentException($"Source archive path '{archivePath}' not found or invalid");
                }

                // The count covers only rows that are present, including the header, while rowIdx
                // is a sheet index. Interim percentages are therefore approximate, and the final
                // call forces 100%.
                var total = DocumentSheet.PhysicalNumberOfRows; 
                // Row 0 holds the headers.
                for (var rowIdx = 1; rowIdx <= DocumentSheet.LastRowNum; rowIdx++)
                {
                    var row = DocumentSheet.GetRow(rowIdx);
                    if (row == null) continue;

                    var errors = new List<string>();

                    if (string.IsNullOrWhiteSpace(GetCellStringValue(row, docNumIndex))) errors.Add("Empty Document Number");

                    if (docNameIndex >= 0)
                    {
                        var docName = GetCellStringValue(row, docNameIndex);
                        // Document Name must be a valid file name, so a value containing a path
                        // separator is reported.
                        if (!string.IsNullOrWhiteSpace(docName) && docName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) errors.Add($"Invalid Document Name '{docName}'");
                    }

                    if (srcPathIndex >= 0)
                    {
                        var srcPath = GetCellStringValue(row, srcPathIndex);
                        if (!string.IsNullOrWhiteSpace(srcPath))
                        {
                            if (srcPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                                errors.Add($"Invalid Source path {srcPath}'.");
                            else if (!FindFileInFolderOrArchive(srcPath, folder, archive))
                                errors.Add($"Source path '{srcPath}' is missing in '{archivePath}'");
                        }
                    }

                    if (renPathIndex >= 0)
                    {
                        var renPath = GetCellStringValue(row, renPathIndex);
                        if (!string.IsNullOrWhiteSpace(renPath))
                        {
                            if (renPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                                errors.Add($"Invalid Rendition path {renPath}'");
                            else if (!FindFileInFolderOrArchive(renPath, folder, archive))
                                errors.Add($"Rendition path '{renPath}' is missing in '{archivePath}'");
                        }
                    }

                    // Columns with a blank header are skipped. Cells to the right of the last
                    // header are never checked.
                    foreach (var (name, indx) in DocumentColumns.Select((name, indx) => (name, indx)))
                    {
                        var columnValue = GetCellStringValue(row, indx);
                        if (name != null && !string.IsNullOrEmpty(columnValue) && columnValue.Length > 255)
                            errors.Add($"Property '{name}' value exceeds 255 characters");
                    }
                    // rowIdx + 1 is the 1-based row number as a spreadsheet shows it.
                    if (errors.Count > 0)
                        Log.Error($"Manifest document row {rowIdx + 1} has {errors.Count} error(s):\n\t{string.Join(",\n\t", errors)}.");
                    // Cancellation is observed only every 100 rows. The OperationCanceledException
                    // it throws is logged by Main.
                    if (rowIdx % 100 == 0)
                    {
                        cancelationToken.ThrowIfCancellationRequested();
                        Exts.ConsoleProgress(total, rowIdx);
                    }
                }
                Exts.ConsoleProgress(total, total);
            }
            finally
            {
                // Runs on cancellation and on errors as well, so the zip handle is never left
                // open.
                archive?.Close();
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Stripping these from both ends turns ".\docs\a.pdf" into "docs\a.pdf". A leading "..\"
        /// is also removed.
        /// </summary>
        private static char[] _trimChars = new[] { ' ', '\t', '.', '\\' };

        private static bool FindFileInFolderOrArchive(string file, string folder, ZipFile archive)
        {
            if (!string.IsNullOrEmpty(folder))
            {
                if (!File.Exists(Path.Combine(folder, file.Trim(_trimChars).Replace('\\', Path.DirectorySeparatorChar)))) return false;
            }
            else if (archive != null && archive.FindEntry(file.Trim(_trimChars).Replace('\\','/'), true) < 0) return false;
            // When neither a folder nor an archive is given, every path counts as found.
            return true;
        }

        /// <summary>
        /// Runs if at least one of the two number columns exists, and checks only those that exist.
        /// </summary>
        public void ValidateReferenceSheet(CancellationToken cancelationToken)
        {
            if (ReferenceSheet == null) return;

            var src = ReferenceColumns.IndexOf("Source Document Number");
            var dst = ReferenceColumns.IndexOf("Destination Document Number");
            if (src < 0 && dst < 0) return;

            Console.WriteLine("Validate references");
            var total = ReferenceSheet.PhysicalNumberOfRows;
            for (var rowIdx = 1; rowIdx <= ReferenceSheet.LastRowNum; rowIdx++)
            {
                var row = ReferenceSheet.GetRow(rowIdx);
                if (row == null) continue;

                var errors = new List<string>();

                if (src >= 0 && string.IsNullOrWhiteSpace(GetCellStringValue(row, src))) errors.Add("Empty Source Document Number");
                if (dst >= 0 && string.IsNullOrWhiteSpace(GetCellStringValue(row, dst))) errors.Add("Empty Destination Document Number");

                foreach (var (name, indx) in ReferenceColumns.Select((name, indx) => (name, indx)))
                {
                    var columnValue = GetCellStringValue(row, indx);
                    if (name != null && !string.IsNullOrEmpty(columnValue) && columnValue.Length > 255)
                        errors.Add($"Property '{name}' value exceeds 255 characters");
                }
                if (errors.Count > 0)
                    Log.Error($"Manifest reference row {rowIdx + 1} has {errors.Count} error(s):\n\t{string.Join(",\n\t", errors)}.");
                if (rowIdx % 100 == 0)
                {
                    cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(total, rowIdx);
                }
            }
            Exts.ConsoleProgress(total, total);
            Console.WriteLine();
        }

        private string GetCellStringValue(IRow row, int columnIndex)
        {
            if (columnIndex < 0) return string.Empty;
            var cell = row.GetCell(columnIndex);
            if (cell == null) return string.Empty;
            object value;
            // Formulas are not evaluated. The result last cached in the file is used.
            switch (cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType)
            {
                case CellType.String:
                    value = cell.StringCellValue;
                    break;
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        try
                        {
                            // If date conversion throws, the raw serial number is used instead.
                            value = cell.DateCellValue;
                        }
                        catch (Exception)
                        {
                            value = cell.NumericCellValue;
                        }
                    }
                    else
                        value = cell.NumericCellValue;
                    break;
                case CellType.Boolean:
                    value = cell.BooleanCellValue;
                    break;
                case CellType.Error:
                    value = FormulaError.ForInt(cell.ErrorCellValue).String;
                    break;
                case CellType.Blank:
                    value = null;
                    break;
                default:
                    value = cell.StringCellValue;
                    break;
            }
            // Numbers and dates are formatted with the current culture. Blank, absent and
            // negative-index cells all yield an empty string.
            return value?.ToString() ?? string.Empty;
        }

        private List<string> GetSheetColumns(ISheet sheet)
        {
            var row = sheet?.GetRow(0);
            // LastCellNum is one past the last cell, or -1 for an empty row, hence Math.Max. Blank
            // headers stay as null so list positions match cell indexes.
            return row == null ? new List<string>() : Enumerable.Range(0, Math.Max(0, (int)row.LastCellNum)).Select(i => row.GetCell(i)?.StringCellValue).Select(value => string.IsNullOrWhiteSpace(value) ? null : value).ToList();
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IWorkbook _workbook;
        public ISheet DocumentSheet;
        public ISheet ReferenceSheet;
    }
}
