/*
 * Builds Excel workbooks from document revisions, references and projects, and also has plain CSV
 * and text writers. The file type comes from the target extension: HSSF for .xls and XSSF
 * otherwise, with the name changed to .xlsx when it is neither. Each WriteDataTableXLS call first
 * creates every sheet with its header row, then fills the sheets one by one, appending rows below
 * the header, and finally writes the file. The workbook and its styles live in fields only for the
 * length of that call. Column positions are looked up by header name, and value lists are placed
 * into columns by their position in the environment's property lists, so those two orders must
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using static BlueCieloECM.InnoCielo.Meridian.Server.BCDocument;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace IXMEFEN.DataExtractor
{
    /// <summary>
    /// Each instance handles one export at a time, because the fill methods share the workbook and
    /// style fields set by the public methods.
    /// </summary>
    internal class DataExporter
    {
        /// <summary>
        /// Supplies the property and stream-kind lists. These fix both the header columns and the
        /// positions that value lists are mapped to.
        /// </summary>
        private DataEnvironment _environment;
        private Settings _settings;
        private CancellationToken _cancelationToken;
        /// <summary>
        /// Non-null only while a WriteDataTableXLS call is running. Every private sheet method
        /// reads it, so none of them may be called on their own.
        /// </summary>
        private IWorkbook _workbook;
        /// <summary>
        /// Styles created for _workbook. A cell style belongs to the workbook that created it, so
        /// this is rebuilt on every call.
        /// </summary>
        private WorkBookStyle _wbs;

        /// <summary>
        /// Identifies one revision. It prefixes the Revisions, Streams, Parts and per-type sheets
        /// so their rows can be joined on these three values.
        /// </summary>
        private List<string> RelationColumns = new List<string>()
        {
            "DocId", "VerId", "VerIndex"
        };

        private string RevisionsSheetName = "Revisions";
        /// <summary>
        /// The revision, stream, part and project column lists start empty and are filled in the
        /// constructor, because they depend on the environment.
        /// </summary>
        private List<string> RevisionsColumns = new List<string>();

        private string StreamsSheetName = "Streams";
        private List<string> StreamsColumns = new List<string>();

        private string PartsSheetName = "Parts";
        private List<string> PartsColumns = new List<string>();

        private string ReferenceSheetName = "References";
        /// <summary>
        /// Fixed header for the References sheet. Its order is the left-to-right column order in
        /// the file.
        /// </summary>
        private List<string> ReferenceColumns = new List<string>()
        {
            "DateTimeStamp", "SrcDocId", "SrcVerId", "SrcVerIndex", "DstDocId", "DstVerId", "DstVerIndex", "RefType", "RefName"
        };

        private string ProjectsSheetName = "Projects";
        private List<string> ProjectsColumns = new List<string>();

        /// <summary>
        /// Builds the header lists in their final column order. Revisions, for example, becomes
        /// DateTimeStamp, DocId, VerId, VerIndex, DocType, Path, ProjectId, followed by the common
        /// properties.
        /// </summary>
        public DataExporter(DataEnvironment env, Settings settings, CancellationToken cancelationToken)
        {
            _environment = env;
            _settings = settings;
            _cancelationToken = cancelationToken;

            // Имена колонок в соответствующих листах экселя
            RevisionsColumns.Add("DateTimeStamp");
            RevisionsColumns.AddRange(RelationColumns);
            RevisionsColumns.Add("DocType");
            RevisionsColumns.Add("Path");
            RevisionsColumns.Add("ProjectId");
            // If a name here matches an earlier column, ignoring case, both share a single column,
            // because GetColumnIndex reuses an existing header with that name.
            RevisionsColumns.AddRange(_environment.DocCommonProperties);

            StreamsColumns.AddRange(RelationColumns);
            // Stream columns are named by each stream kind's ToString. FillStreamsSheet looks them
            // up with the same strings.
            StreamsColumns.AddRange(_environment.StreamKinds.Select(x => x.ToString()));

            PartsColumns.AddRange(RelationColumns);
            PartsColumns.Add("Name");
            PartsColumns.Add("Content");

            ProjectsColumns.Add("ProjectId");
            ProjectsColumns.Add("ProjectType");
            ProjectsColumns.Add("Path");
            ProjectsColumns.AddRange(_environment.PrjCommonProperties);
        }

        /// <summary>
        /// Writes revisions and references to one workbook and returns the name actually used. For
        /// example, "out.csv" becomes "out.xlsx", and "data" with no extension becomes "data.xlsx".
        /// </summary>
        public string WriteDataTableXLS(List<(DateTime date, DocRevision item, DocRevisionData data)> revisionsData, List<(DateTime date, object item)> references, string fileName)
        {
            // Lower-casing lets ".XLS" and ".Xlsx" count as valid extensions.
            var fext = Path.GetExtension(fileName).ToLowerInvariant();
            if (fext != ".xls" && fext != ".xlsx")
            {
                fext = ".xlsx";
                fileName = Path.ChangeExtension(fileName, fext);
            }

            try
            {
                _workbook = (fext == ".xls") ? new HSSFWorkbook() : new XSSFWorkbook();
                _wbs = new WorkBookStyle(_workbook, _settings.DateTimeFormat);

                // Список типов документов, полученных из карточек, для которых есть свойства
                var docTypesNames = revisionsData
                    .GroupBy(x => x.item.DocType)
                    .Select(x => x.Key)
                    .Where(x => _environment.DocTypeProperties.TryGetValue(x, out var dtp) && dtp.Count > 0)
                    .ToList();

                // The Parts sheet is created only when at least one revision has a non-empty
                // HybridParts list.
                var hasParts = revisionsData.Any(x => x.data.HybridParts?.Count > 0);

                // Заголовки листов
                PrepareSheets(docTypesNames, revisionsData?.Count, references?.Count, hasParts);

                if (revisionsData?.Count > 0)
                {
                    // Свойства
                    FillRevisionsSheet(revisionsData);

                    // Потоки
                    FillStreamsSheet(revisionsData);

                    // Части гибридных документов
                    if (hasParts)
                    {
                        FillPartsSheet(revisionsData);
                    }

                    // Отдельные типы документов
                    foreach (var dt in docTypesNames)
                    {
                        FillDocTypeSheet(revisionsData, dt);
                    }

                    // Adds a line break after the progress output of the fill methods.
                    Console.WriteLine();
                }

                // References are filled even when there are no revisions, and the reverse also
                // holds. A workbook with both counts zero gets no sheets at all.
                if (references?.Count > 0)
                {
                    FillReferencesSheet(references);
                    Console.WriteLine();
                }

                // Deleting first is needed because FileMode.CreateNew throws IOException if the
                // file still exists.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // Write the stream data of the file back to the file system.
                using (var fs = new FileStream(fileName, FileMode.CreateNew))
                {
                    _workbook.Write(fs);
                }
            }
            finally
            {
                // Runs on failure and on cancellation too. An OperationCanceledException raised
                // inside a fill method escapes to the caller before Write is reached, so no file
                // is written.
                _wbs = null;
                _workbook = null;
            }

            return fileName;
        }

        /// <summary>
        /// The project counterpart of the revision export. It makes a Projects sheet and one sheet
        /// per project type that has properties, and it uses the same extension handling and file
        /// replacement.
        /// </summary>
        public string WriteDataTableXLS(List<DocProject> projectData, string fileName)
        {
            var fext = Path.GetExtension(fileName).ToLowerInvariant();
            if (fext != ".xls" && fext != ".xlsx")
            {
                fext = ".xlsx";
                fileName = Path.ChangeExtension(fileName, fext);
            }

            try
            {
                _workbook = (fext == ".xls") ? new HSSFWorkbook() : new XSSFWorkbook();
                _wbs = new WorkBookStyle(_workbook, _settings.DateTimeFormat);

                // Список типов проектов, для которых есть свойства
                var prjTypesNames = projectData
                    .GroupBy(x => x.ProjectType)
                    .Select(x => x.Key)
                    .Where(x => _environment.PrjTypeProperties.TryGetValue(x, out var dtp) && dtp.Count > 0)
                    .ToList();

                // Unlike the revision overload, sheet creation is gated here too, so an empty
                // project list produces a workbook with no sheets.
                if (projectData?.Count > 0)
                {
                    // Заголовки листов
                    PrepareProjectsSheets(prjTypesNames);

                    // Свойства
                    FillProjectsSheet(projectData);

                    // Отдельные типы проектов
                    foreach (var dt in prjTypesNames)
                    {
                        FillProjectTypeSheet(projectData, dt);
                    }

                    Console.WriteLine();
                }

                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // Write the stream data of the file back to the file system.
                using (var fs = new FileStream(fileName, FileMode.CreateNew))
                {
                    _workbook.Write(fs);
                }
            }
            finally
            {
                _wbs = null;
                _workbook = null;
            }

            return fileName;
        }

        /// <summary>
        /// The counts are nullable. A null count compares false with "&gt; 0", so the matching
        /// sheets are not created.
        /// </summary>
        private void PrepareSheets(List<string> docTypesNames, int? revisionCount, int? refCount, bool hasParts)
        {
            // Подготовка листов
            if (revisionCount > 0)
            {
                CreateSheet(RevisionsSheetName, RevisionsColumns);
            }

            if (refCount > 0)
            {
                CreateSheet(ReferenceSheetName, ReferenceColumns);
            }

            if (revisionCount > 0)
            {
                // Потоки
                CreateSheet(StreamsSheetName, StreamsColumns);

                // Части гибридных документов
                if (hasParts)
                {
                    CreateSheet(PartsSheetName, PartsColumns);
                }
                
                // Отдельные типы документов
                foreach (var dt in docTypesNames)
                {
                    // This repeats the property check already applied when docTypesNames was
                    // built, and fetches the list used as the sheet's columns.
                    if (_environment.DocTypeProperties.TryGetValue(dt, out var typeProperties) && typeProperties.Count > 0)
                    {
                        var typeColumns = new List<string>();
                        typeColumns.AddRange(RelationColumns);
                        typeColumns.AddRange(typeProperties);
                        // The sheet is created under the full type name. FillDocTypeSheet looks it
                        // up by the first 31 characters, which is the length limit of Excel sheet
                        // names.
                        CreateSheet(dt, typeColumns);
                    }
                }
            }
        }

        private void PrepareProjectsSheets(List<string> projectTypesNames)
        {
            // Подготовка листов
            CreateSheet(ProjectsSheetName, ProjectsColumns);

            // Отдельные типы проектов
            foreach (var dt in projectTypesNames)
            {
                if (_environment.PrjTypeProperties.TryGetValue(dt, out var typeProperties) && typeProperties.Count > 0)
                {
                    var typeColumns = new List<string>();
                    // Project-type sheets use only ProjectId as their key column, in place of the
                    // three revision columns.
                    typeColumns.Add("ProjectId");
                    typeColumns.AddRange(typeProperties);
                    CreateSheet(dt, typeColumns);
                }
            }
        }

        /// <summary>
        /// Adds a sheet with its header in row 0. Passing each name through GetColumnIndex appends
        /// the names left to right, and any repeated name, ignoring case, is added only once.
        /// </summary>
        private void CreateSheet(string sheetName, List<string> sheetColumns)
        {
            var sheet = _workbook.CreateSheet(sheetName);
            var headerRow = sheet.CreateRow(0);
            // This sets the style of the row as a whole. GetColumnIndex also gives each header
            // cell the same style when it creates it.
            headerRow.RowStyle = _wbs.HeaderStyle;

            foreach (var colname in sheetColumns)
            {
                GetColumnIndex(headerRow, colname);
            }
        }
        
        /// <summary>
        /// Writes one row per revision: the key columns, then the common property values.
        /// </summary>
        private void FillRevisionsSheet(List<(DateTime date, DocRevision item, DocRevisionData data)> revItems)
        {
            var count = revItems.Count;
            if (count <= 0) return;

            var worksheet = _workbook.GetSheet(RevisionsSheetName);
            var headerRow = worksheet.GetRow(0);

            // These lookups find the columns PrepareSheets made. A name that is missing would be
            // appended to the header here instead of failing.
            var colDate = GetColumnIndex(headerRow, "DateTimeStamp");
            var colDocId = GetColumnIndex(headerRow, "DocId");
            var colVerId = GetColumnIndex(headerRow, "VerId");
            var colVerIndex = GetColumnIndex(headerRow, "VerIndex");
            var colDocType = GetColumnIndex(headerRow, "DocType");
            var colDocPath = GetColumnIndex(headerRow, "Path");
            var colPrjId = GetColumnIndex(headerRow, "ProjectId");

            var colValues = _environment.DocCommonProperties.Select(x => GetColumnIndex(headerRow, x)).ToList();

            // Заполняем строки на листе
            foreach (var (revitem, index) in revItems.Select((revitem, revIndx) => (revitem, revIndx)))
            {
                var item = revitem.item;

                // Создаем строку в таблице
                var dataRow = worksheet.CreateRow(worksheet.LastRowNum + 1);

                // Значения основных полей
                SetCellValue(dataRow.CreateCell(colDate, CellType.Blank), revitem.date);
                SetCellValue(dataRow.CreateCell(colDocId, CellType.Blank), item.DocId);
                SetCellValue(dataRow.CreateCell(colVerId, CellType.Blank), item.VerId);
                SetCellValue(dataRow.CreateCell(colVerIndex, CellType.Blank), item.VerIndex);
                SetCellValue(dataRow.CreateCell(colDocType, CellType.Blank), item.DocType);
                SetCellValue(dataRow.CreateCell(colDocPath, CellType.Blank), item.Path);
                SetCellValue(dataRow.CreateCell(colPrjId, CellType.Blank), revitem.data.ProjectId);

                // Общие значения карточки
                foreach (var (dcv, dcci) in revitem.data.CommonValues.Select((x, i) => (x, i)))
                {
                    // Значения свойств карточки, общие для всех типов
                    SetCellValue(dataRow.CreateCell(colValues[dcci], CellType.Blank), dcv);
                }

                // Контроль прогресса
                if (index % 100 == 0)
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(count, index);
                }
            }

            Exts.ConsoleProgress(count, count);

            // Sizes
            AutoSizeAllColumns(worksheet);
        }

        /// <summary>
        /// Writes one row per revision, holding the stream paths under the columns named by
        /// StreamKinds.
        /// </summary>
        private void FillStreamsSheet(List<(DateTime date, DocRevision item, DocRevisionData data)> revItems)
        {
            var count = revItems.Count;
            if (count <= 0) return;

            var worksheet = _workbook.GetSheet(StreamsSheetName);
            var headerRow = worksheet.GetRow(0);

            var colDocId = GetColumnIndex(headerRow, "DocId");
            var colVerId = GetColumnIndex(headerRow, "VerId");
            var colVerIndex = GetColumnIndex(headerRow, "VerIndex");

            var colStreams = _environment.StreamKinds.Select(x => GetColumnIndex(headerRow, x.ToString())).ToList();

            // Заполняем строки на листе
            foreach (var (revitem, index) in revItems.Select((revitem, revIndx) => (revitem, revIndx)))
            {
                var item = revitem.item;

                // Создаем строку в таблице
                var dataRow = worksheet.CreateRow(worksheet.LastRowNum + 1);

                // Значения основных полей
                SetCellValue(dataRow.CreateCell(colDocId, CellType.Blank), item.DocId);
                SetCellValue(dataRow.CreateCell(colVerId, CellType.Blank), item.VerId);
                SetCellValue(dataRow.CreateCell(colVerIndex, CellType.Blank), item.VerIndex);

                // Потоки, если заказано
                if (revitem.data.Streams != null)
                {
                    foreach (var (rst, rsi) in revitem.data.Streams.Select((x, i) => (x, i)))
                    {
                        // The position of each stream in Streams picks the column, so Streams must
                        // be in the same order as StreamKinds. Only the path of each entry is
                        // written.
                        SetCellValue(dataRow.CreateCell(colStreams[rsi], CellType.Blank), rst.path);
                    }
                }

                // Контроль прогресса
                if (index % 100 == 0)
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(count, index);
                }
            }

            Exts.ConsoleProgress(count, count);

            // Sizes
            AutoSizeAllColumns(worksheet);
        }

        private void FillPartsSheet(List<(DateTime date, DocRevision item, DocRevisionData data)> revItems)
        {
            // Only revisions with parts are kept, so progress counts revisions, not part rows.
            revItems = revItems.Where(x => x.data.HybridParts?.Count > 0).ToList();
            var count = revItems.Count;
            if (count <= 0) return;

            var worksheet = _workbook.GetSheet(PartsSheetName);
            var headerRow = worksheet.GetRow(0);

            var colDocId = GetColumnIndex(headerRow, "DocId");
            var colVerId = GetColumnIndex(headerRow, "VerId");
            var colVerIndex = GetColumnIndex(headerRow, "VerIndex");
            var colName = GetColumnIndex(headerRow, "Name");
            var colContent = GetColumnIndex(headerRow, "Content");

            // Заполняем строки на листе
            foreach (var (revitem, index) in revItems.Select((revitem, revIndx) => (revitem, revIndx)))
            {
                var item = revitem.item;

                // Части, если заказано
                foreach (var part in revitem.data.HybridParts)
                {
                    // Создаем строку в таблице
                    var pdataRow = worksheet.CreateRow(worksheet.LastRowNum + 1);

                    SetCellValue(pdataRow.CreateCell(colDocId, CellType.Blank), item.DocId);
                    SetCellValue(pdataRow.CreateCell(colVerId, CellType.Blank), item.VerId);
                    SetCellValue(pdataRow.CreateCell(colVerIndex, CellType.Blank), item.VerIndex);
                    SetCellValue(pdataRow.CreateCell(colName, CellType.Blank), part.Name);
                    SetCellValue(pdataRow.CreateCell(colContent, CellType.Blank), part.Content);
                }


                // Контроль прогресса
                if (index % 100 == 0)
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(count, index);
                }
            }

            Exts.ConsoleProgress(count, count);

            // Sizes
            AutoSizeAllColumns(worksheet);
        }

        private void FillDocTypeSheet(List<(DateTime date, DocRevision item, DocRevisionData data)> revItems, string docType)
        {
            // The match ignores case, so revisions whose type differs from docType only in case
            // also go onto this sheet.
            revItems = revItems.Where(x => docType.Equals(x.item.DocType, StringComparison.OrdinalIgnoreCase)).ToList();
            var count = revItems.Count;
            if (count <= 0) return;

            // The name is cut to 31 characters, matching the limit on sheet names. For example, a
            // 40-character type is looked up by its first 31 characters.
            var worksheet = _workbook.GetSheet(docType.Substring(0, Math.Min(31, docType.Length)));
            var headerRow = worksheet.GetRow(0);
            // The indexer cannot miss here, because docTypesNames holds only keys that TryGetValue
            // found.
            var properties = _environment.DocTypeProperties[docType];

            var colDocId = GetColumnIndex(headerRow, "DocId");
            var colVerId = GetColumnIndex(headerRow, "VerId");
            var colVerIndex = GetColumnIndex(headerRow, "VerIndex");

            var colValues = properties.Select(x => GetColumnIndex(headerRow, x)).ToList();

            // Заполняем строки на листе
            foreach (var (revitem, index) in revItems.Select((revitem, revIndx) => (revitem, revIndx)))
            {
                var item = revitem.item;

                // Создаем строку в таблице
                var dataRow = worksheet.CreateRow(worksheet.LastRowNum + 1);

                // Значения основных полей
                SetCellValue(dataRow.CreateCell(colDocId, CellType.Blank), item.DocId);
                SetCellValue(dataRow.CreateCell(colVerId, CellType.Blank), item.VerId);
                SetCellValue(dataRow.CreateCell(colVerIndex, CellType.Blank), item.VerIndex);

                // Значения свойств карточки, только для данного типа
                foreach (var (typeListValue, typeListIndex) in revitem.data.CustomValues?.Select((x, i) => (x, i)) ?? Enumerable.Empty<(object, int)>())
                {
                    SetCellValue(dataRow.CreateCell(colValues[typeListIndex], CellType.Blank), typeListValue);
                }

                // Контроль прогресса
                if (index % 100 == 0)
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(count, index);
                }
            }

            Exts.ConsoleProgress(count, count);

            // Sizes
            AutoSizeAllColumns(worksheet);
        }

        /// <summary>
        /// Writes one row per reference, with the time stamp, source and destination keys, type and
        /// name.
        /// </summary>
        private void FillReferencesSheet(List<(DateTime date, object item)> refItems)
        {
            var count = refItems.Count;
            if (count <= 0) return;

            var worksheet = _workbook.GetSheet(ReferenceSheetName);
            var headerRow = worksheet.GetRow(0);

            var colSrcDocId = GetColumnIndex(headerRow, "SrcDocId");
            var colSrcVerId = GetColumnIndex(headerRow, "SrcVerId");
            var colSrcVerIndex = GetColumnIndex(headerRow, "SrcVerIndex");
            var colDstDocId = GetColumnIndex(headerRow, "DstDocId");
            var colDstVerId = GetColumnIndex(headerRow, "DstVerId");
            var colDstVerIndex = GetColumnIndex(headerRow, "DstVerIndex");
            var colRefType = GetColumnIndex(headerRow, "RefType");
            var colRefName = GetColumnIndex(headerRow, "RefName");

            // Заполняем строки на листе
            foreach (var (refitem, index) in refItems.Select((refitem, refIndx) => (refitem, refIndx)))
            {
                // Создаем строку в таблице
                var dataRow = worksheet.CreateRow(worksheet.LastRowNum + 1);

                // Значения
                SetCellValue(dataRow.CreateCell(GetColumnIndex(headerRow, "DateTimeStamp"), CellType.Blank), refitem.date);

                // Every item must be a DocReference. Any other object makes the "as" cast yield
                // null, and the next line then throws NullReferenceException.
                var reference = refitem.item as DocReference;
                SetCellValue(dataRow.CreateCell(colSrcDocId, CellType.Blank), reference.SrcDocId);
                SetCellValue(dataRow.CreateCell(colSrcVerId, CellType.Blank), reference.SrcVerId);
                SetCellValue(dataRow.CreateCell(colSrcVerIndex, CellType.Blank), reference.SrcVerIndex);
                SetCellValue(dataRow.CreateCell(colDstDocId, CellType.Blank), reference.DstDocId);
                SetCellValue(dataRow.CreateCell(colDstVerId, CellType.Blank), reference.DstVerId);
                SetCellValue(dataRow.CreateCell(colDstVerIndex, CellType.Blank), reference.DstVerIndex);
                SetCellValue(dataRow.CreateCell(colRefType, CellType.Blank), reference.RefType);
                SetCellValue(dataRow.CreateCell(colRefName, CellType.Blank), reference.RefName);

                // Контроль прогресса
                if (index % 100 == 0)
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(count, index);
                }
            }

            Exts.ConsoleProgress(count, count);

            // Sizes
            AutoSizeAllColumns(worksheet);
        }

        /// <summary>
        /// Writes one row per project: id, type and path, then the common property values.
        /// </summary>
        private void FillProjectsSheet(List<DocProject> prjItems)
        {
            var count = prjItems.Count;
            if (count <= 0) return;

            var worksheet = _workbook.GetSheet(ProjectsSheetName);
            var headerRow = worksheet.GetRow(0);

            var colPrjId = GetColumnIndex(headerRow, "ProjectId");
            var colPrjType = GetColumnIndex(headerRow, "ProjectType");
            var colPrjPath = GetColumnIndex(headerRow, "Path");

            var colValues = _environment.PrjCommonProperties.Select(x => GetColumnIndex(headerRow, x)).ToList();

            // Заполняем строки на листе
            foreach (var (prj, index) in prjItems.Select((pv, pi) => (pv, pi)))
            {
                // Создаем строку в таблице
                var dataRow = worksheet.CreateRow(worksheet.LastRowNum + 1);

                // Значения
                SetCellValue(dataRow.CreateCell(colPrjId, CellType.Blank), prj.ProjectId);
                SetCellValue(dataRow.CreateCell(colPrjType, CellType.Blank), prj.ProjectType);
                SetCellValue(dataRow.CreateCell(colPrjPath, CellType.Blank), prj.Path);

                // Общие значения карточки
                foreach (var (pcv, pci) in prj.CommonValues.Select((x, i) => (x, i)))
                {
                    // Значения свойств карточки, общие для всех типов
                    SetCellValue(dataRow.CreateCell(colValues[pci], CellType.Blank), pcv);
                }

                // Контроль прогресса
                if (index % 100 == 0)
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(count, index);
                }
            }

            Exts.ConsoleProgress(count, count);

            // Sizes
            AutoSizeAllColumns(worksheet);
        }

        private void FillProjectTypeSheet(List<DocProject> prjItems, string projectType)
        {
            // The filter ignores case, just like the document-type sheets.
            prjItems = prjItems.Where(x => projectType.Equals(x.ProjectType, StringComparison.OrdinalIgnoreCase)).ToList();
            var count = prjItems.Count;
            if (count <= 0) return;

            var worksheet = _workbook.GetSheet(projectType.Substring(0, Math.Min(31, projectType.Length)));
            var headerRow = worksheet.GetRow(0);
            // This lookup succeeds because prjTypesNames holds only types found in
            // PrjTypeProperties.
            var properties = _environment.PrjTypeProperties[projectType];

            var colPrjId = GetColumnIndex(headerRow, "ProjectId");
            var colValues = properties.Select(x => GetColumnIndex(headerRow, x)).ToList();

            // Заполняем строки на листе
            foreach (var (project, index) in prjItems.Select((project, proIndx) => (project, proIndx)))
            {
                // Создаем строку в таблице
                var dataRow = worksheet.CreateRow(worksheet.LastRowNum + 1);

                // Значения основных полей
                SetCellValue(dataRow.CreateCell(colPrjId, CellType.Blank), project.ProjectId);

                // Значения свойств карточки, только для данного типа
                foreach (var (typeListValue, typeListIndex) in project.CustomValues?.Select((x, i) => (x, i)) ?? Enumerable.Empty<(object, int)>())
                {
                    SetCellValue(dataRow.CreateCell(colValues[typeListIndex], CellType.Blank), typeListValue);
                }

                // Контроль прогресса
                if (index % 100 == 0)
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    Exts.ConsoleProgress(count, index);
                }
            }

            Exts.ConsoleProgress(count, count);

            // Sizes
            AutoSizeAllColumns(worksheet);
        }

        /// <summary>
        /// Chooses the cell type from the runtime type of value and returns the same cell. Null
        /// becomes an empty string cell.
        /// </summary>
        private ICell SetCellValue(ICell cell, object value)
        {
            if (value == null)
            {
                cell.SetCellValue(string.Empty);
            }
            else if (value is DateTime)
            {
                cell.SetCellType(CellType.Numeric);
                cell.SetCellValue((DateTime)value);

                if (_wbs.DateTimeStyle != null)
                    cell.CellStyle = _wbs.DateTimeStyle;
            }
            else if (value is bool)
            {
                cell.SetCellType(CellType.Boolean);
                cell.SetCellValue((bool)value);
            }
            else if (value is string)
            {
                cell.SetCellType(CellType.String);
                cell.SetCellValue(value.ToString());
            }
            else if (value is double || value is float || value is short || value is int || value is long ||
                     value is ushort || value is uint || value is ulong || value is decimal)
            {
                cell.SetCellType(CellType.Numeric);
                cell.SetCellValue(Convert.ToDouble(value));
            }
            else if (value is byte[])
            {
                cell.SetCellType(CellType.String);
                // Bytes are decoded as UTF-16 little-endian. An odd byte count leaves a last byte
                // that cannot form a full character.
                cell.SetCellValue(Encoding.Unicode.GetString((byte[])value));
            }
            else
            {
                // Any other type, such as Guid or an enum, is written as its ToString text with no
                // type set here.
                cell.SetCellValue(value.ToString());
            }

            return cell;
        }

        /// <summary>
        /// Returns the column whose header equals name, ignoring case, and appends a new header
        /// cell when none matches. With three headers, an unknown name becomes column 3.
        /// </summary>
        private int GetColumnIndex(IRow headerRow, string name)
        {
            // FirstCellNum is -1 for a row with no cells, and the "i >= 0" guard skips the loop in
            // that case. Cells are only ever appended, so the range has no gaps and GetCell does
            // not return null.
            for (var i = headerRow.FirstCellNum; i >= 0 && i < headerRow.LastCellNum; i++)
            {
                if (name.Equals(headerRow.GetCell(i).StringCellValue, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            // LastCellNum is one past the last cell index, or -1 for an empty row. That is why it
            // becomes 0 for the first header.
            var c = headerRow.CreateCell(headerRow.LastCellNum > 0 ? headerRow.LastCellNum : 0, CellType.String);
            c.SetCellValue(name);
            c.CellStyle = _wbs.HeaderStyle;

            return c.ColumnIndex;
        }

        /// <summary>
        /// Sizes the columns that have a cell in the first row, which here is the header row 0.
        /// Data cells outside those columns are not sized.
        /// </summary>
        private static void AutoSizeAllColumns(ISheet sheet)
        {
            if (sheet.FirstRowNum >= 0)
            {
                var headerRow = sheet.GetRow(sheet.FirstRowNum);
                for (var i = headerRow.FirstCellNum; i >= 0 && i < headerRow.LastCellNum; i++)
                {
                    sheet.AutoSizeColumn(i);
                }
            }
        }

        /// <summary>
        /// Turns the used range of an .xlsx sheet into an Excel table. For .xls sheets it returns
        /// without doing anything.
        /// </summary>
        private static void ApplyTable(ISheet sheet, string tableName, uint id)
        {
            if (sheet is XSSFSheet == false) return;
            var ct = ((XSSFSheet)sheet).CreateTable().GetCTTable();
            ct.tableStyleInfo = new CT_TableStyleInfo();
            var tblStyleInfo = ct.tableStyleInfo;
            tblStyleInfo.name = "TableStyleMedium6";
            tblStyleInfo.showColumnStripes = false;
            tblStyleInfo.showRowStripes = true;

            // The range runs from the first row's first cell to the last row's last cell. For
            // example, a header starting at column 0 and a last row 10 with 5 cells gives
            // lastColumnIndex 4 and the reference "A1:E11".
            var rowIndex = sheet.FirstRowNum;
            var firstColumnIndex = sheet.GetRow(rowIndex).FirstCellNum;
            var lastRowIndex = sheet.LastRowNum;
            var lastColumnIndex = sheet.GetRow(lastRowIndex).LastCellNum - 1;
            var source = new AreaReference(new CellReference(rowIndex, firstColumnIndex), new CellReference(lastRowIndex, lastColumnIndex));
            ct.@ref = source.FormatAsString();
            ct.displayName = tableName;
            ct.name = tableName;
            ct.id = id;
            ct.totalsRowShown = false;
            ct.headerRowCount = 1;
            ct.tableColumns = new CT_TableColumns();
            var cols = ct.tableColumns;
            // One table column is defined for each cell in that range's width. Their names are
            // generic, "Clmn 1", "Clmn 2" and so on, not the header text.
            var colsCount = cols.count = (uint)(lastColumnIndex - firstColumnIndex + 1);
            var colList = new List<CT_TableColumn>();
            for (var i = 0; i < colsCount; i++)
            {
                var nextCol = new CT_TableColumn()
                {
                    id = (uint)i + 1,
                    name = string.Format("Clmn {0}", i + 1),
                };
                colList.Add(nextCol);
            }

            cols.tableColumn = colList;
        }

        #region Обратная совместимость

        /// <summary>
        /// Writes revisions and references to one CSV file, one line per item in list order. Items
        /// of any other type are skipped.
        /// </summary>
        public static void WriteDataTableCSV(List<(DateTime date, object item)> items, string fileName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // Файловый поток
            var separator = ",";
            // "o" is the round-trip format, an ISO 8601 date and time with fractional seconds and
            // offset information.
            var dateFormat = "o";

            // The header has two columns, but revision rows write 6 values and reference rows
            // write 9. Only paths are quoted.
            var header = new string[] { "Start Date", "Document/Reference ID" };
            using (var fs = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite))
            using (var sw = new StreamWriter(fs))
            {
                sw.WriteLine(string.Join(separator, header));
                foreach (var i in items)
                {
                    if (i.item is DocRevision)
                    {
                        var drev = i.item as DocRevision;
                        var vals = new string[] { i.date.ToString(dateFormat), drev.DocId.ToString(), drev.VerId.ToString(), drev.VerIndex.ToString(), drev.DocType, QuoteValue(drev.Path) };
                        sw.WriteLine(string.Join(separator, vals));
                    }
                    else if (i.item is DocReference)
                    {
                        var dref = i.item as DocReference;
                        var vals = new string[] { i.date.ToString(dateFormat), dref.RefId.ToString(), dref.SrcDocId.ToString(), dref.SrcVerId.ToString(), dref.SrcVerIndex.ToString(), dref.DstDocId.ToString(), dref.DstVerId.ToString(), dref.DstVerIndex.ToString(), dref.RefType };
                        sw.WriteLine(string.Join(separator, vals));
                    }
                }

                sw.Flush();
            }
        }

        /// <summary>
        /// Writes one line per project under a three-column header. Only the path is quoted, so a
        /// comma inside an id or type splits that field.
        /// </summary>
        public static void WriteDataTableCSV(List<DocProject> items, string fileName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // Файловый поток
            var separator = ",";

            var header = new string[] { "Project ID", "Project Type", "Project Path" };
            using (var fs = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite))
            using (var sw = new StreamWriter(fs))
            {
                sw.WriteLine(string.Join(separator, header));
                foreach (var i in items)
                {
                    var vals = new string[] { i.ProjectId, i.ProjectType, QuoteValue(i.Path) };
                    sw.WriteLine(string.Join(separator, vals));
                }

                sw.Flush();
            }
        }
        
        /// <summary>
        /// Writes two comma-separated sections to the caller's writer: revisions, a blank line,
        /// then references, each with its own header. The writer is neither flushed nor closed
        /// here.
        /// </summary>
        public static void WriteDataTable(List<DocRevision> revisions, List<DocReference> references, TextWriter writer)
        {
            var separator = ",";
            var dateFormat = "o";
            
            var headerRev = new string[] { "Document ID", "Version ID", "Version Index", "Version Start", "Document Type", "Path" };
            writer.WriteLine(string.Join(separator, headerRev));
            foreach (var i in revisions)
            {
                // The version start shown comes from the revision's From value, not from a
                // separate time stamp as in the CSV overload.
                var vals = new string[] { i.DocId.ToString(), i.VerId.ToString(), i.VerIndex.ToString(), i.From.ToString(dateFormat), i.DocType, QuoteValue(i.Path) };
                writer.WriteLine(string.Join(separator, vals));
            }

            writer.WriteLine("");

            var headerRef = new string[] { "Ref ID", "Ref Start", "Source Document ID", "Source Version ID", "Destination Document ID", "Destination Version ID", "Reference Type" };
            writer.WriteLine(string.Join(separator, headerRef));
            foreach (var i in references)
            {
                // This layout has no SrcVerIndex, DstVerIndex or reference name.
                var vals = new string[] { i.RefId.ToString(), i.From.ToString(dateFormat), i.SrcDocId.ToString(), i.SrcVerId.ToString(), i.DstDocId.ToString(), i.DstVerId.ToString(), i.RefType };
                writer.WriteLine(string.Join(separator, vals));
            }
        }

        /// <summary>
        /// Quotes a value the CSV way, doubling each inner quote. For example, a"b becomes "a""b".
        /// Null or empty gives an empty, unquoted field.
        /// </summary>
        private static string QuoteValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        #endregion Обратная совместимость

        /// <summary>
        /// Holds the cell styles created for one workbook. DateTimeStyle stays null when no date
        /// format is configured.
        /// </summary>
        private class WorkBookStyle
        {
            public ICellStyle HeaderStyle;
            public ICellStyle DateTimeStyle;
            public ICellStyle LabelStyle;

            public WorkBookStyle(IWorkbook workbook, string customDateTimeFormat)
            {
                // Стиль заголовков
                var headerFont = workbook.CreateFont();
                headerFont.IsBold = true;
                HeaderStyle = workbook.CreateCellStyle();
                HeaderStyle.SetFont(headerFont);

                // Формат даты и времени, если задан
                if (!string.IsNullOrWhiteSpace(customDateTimeFormat))
                {
                    DateTimeStyle = workbook.CreateCellStyle();
                    var dataFormat = workbook.CreateDataFormat();
                    // GetFormat returns the index of the format string, adding it to the workbook
                    // first if it is not already there.
                    DateTimeStyle.DataFormat = dataFormat.GetFormat(customDateTimeFormat);
                }

                // Стиль подписей
                var labelFont = workbook.CreateFont();
                labelFont.IsBold = true;
                LabelStyle = workbook.CreateCellStyle();
                LabelStyle.SetFont(labelFont);
            }
        }
    }
}
