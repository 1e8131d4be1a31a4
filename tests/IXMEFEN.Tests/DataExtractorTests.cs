/*
 * Runs the DataExtractor program end to end on a folder holding a vault, then reads back what it
 * wrote: CSV lines, workbooks through NPOI, JSON lists and console output. A -FilePath such as
 * export.csv names every output: export_projects for projects, export_0, export_1 and on for
 * chunks of revisions and references, and export_Revisions.json and export_References.json for the
 * saved lists. The tests cover argument errors, project export, chunking and time order, current
 * versions only, restoring saved lists, resuming at a chunk, parallel collection, date formats,
 * Ctrl+C and the environment dump.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NPOI.SS.UserModel;
using Xunit;

namespace IXMEFEN.Tests
{
    public class DataExtractorTests
    {
        private static string[] Lines(string dir, string file) => File.ReadAllLines(Path.Combine(dir, file));

        /// <summary>
        /// Probes export_0 to export_99 with the given extension and returns those that exist, in
        /// index order; other prefixes such as full_ or one_ are never counted.
        /// </summary>
        private static string[] ChunkFiles(string dir, string extension) =>
            Enumerable.Range(0, 100).Select(i => $"export_{i}{extension}").Where(f => File.Exists(Path.Combine(dir, f))).ToArray();

        [Fact]
        public void PrintsUsageWithoutRepositoryOrFilePathAndReportsUnknownOptions()
        {
            // No -RepositoryName is given, so the run must both name the unknown option and print
            // usage.
            var output = Kit.Run("DataExtractor", Kit.NewDir(), "-FilePath", "export.csv", "-Verbose", "true");
            Assert.Contains("Unknown parameter '-Verbose'", output);
            Assert.Contains("Usage: DataExtractor -RepositoryName <Repository Name> -FilePath", output);
        }

        [Fact]
        public void WritesProjectsToCsvOrToAWorkbookWithASheetPerProjectTypeWithProperties()
        {
            var dir = Kit.SampleDir();
            Kit.Extract(dir, "-FilePath", "export.csv");
            // Project paths are quoted, while IDs and types are not.
            Assert.Equal(new[] { "Project ID,Project Type,Project Path", "P-001,Plant,\"\\Projects\\Plant A\"", "P-002,Plant,\"\\Projects\\Plant B\"", "P-003,Archive,\"\\Projects\\Old Records\"" },
                Lines(dir, "export_projects.csv"));

            Kit.Extract(dir, "-FilePath", "export.xlsx");
            var workbook = Kit.ReadWorkbook(Path.Combine(dir, "export_projects.xlsx"));
            // Archive gets no sheet because its definition has no folder-type properties (see its
            // empty list in the environment test).
            Assert.Equal(new[] { "Projects", "Plant" }, Enumerable.Range(0, workbook.NumberOfSheets).Select(workbook.GetSheetName));
            var projects = Kit.Rows(workbook, "Projects");
            // After the three fixed columns come the common project properties as Set.Property
            // names.
            Assert.Equal(new[] { "ProjectId", "ProjectType", "Path", "ProjectInfo.Budget", "ProjectInfo.Code", "ProjectInfo.StartDate" }, projects[0]);
            Assert.Equal(new[] { "P-003", "Archive", "\\Projects\\Old Records", "", "", "" }, projects[3]);
            var budget = workbook.GetSheet("Projects").GetRow(1).GetCell(3);
            // The budget is stored as a number rather than text, so values keep the type the vault
            // gives them.
            Assert.Equal(CellType.Numeric, budget.CellType);
            Assert.Equal(125000.5, budget.NumericCellValue);
            Assert.Equal(new[] { "ProjectId", "ProjectInfo.Budget", "ProjectInfo.Code", "ProjectInfo.StartDate" }, Kit.Rows(workbook, "Plant")[0]);
            // Row 2 is P-002, which sets only ProjectInfo.Code; unset values are empty cells.
            Assert.Equal(new[] { "P-002", "", "PB", "" }, Kit.Rows(workbook, "Plant")[2]);
        }

        [Fact]
        public void WritesRevisionsAndReferencesInTimeOrderInChunksOfAtMostRevisionsPerFile()
        {
            var dir = Kit.NewDir();
            // Twelve documents of two versions each give D0 to D11 with versions .0 and .1: 24
            // revisions and, as counted below, 11 references, which makes 35 records in all.
            Kit.WriteVault(dir, 12, 2);
            // 5 is below the least of 10 revisions a file.
            Kit.Extract(dir, "-FilePath", "export.csv", "-RevisionsPerFile", "5");

            Assert.Equal(new[] { "export_0.csv", "export_1.csv", "export_2.csv" }, ChunkFiles(dir, ".csv"));
            var chunks = ChunkFiles(dir, ".csv").Select(f => Lines(dir, f).Skip(1).Select(l => l.Split(',')).ToList()).ToList();
            // Revision rows have 6 columns and reference rows have 9, so the column count tells
            // them apart; 10+10+4 is the 24 revisions split at 10 a file.
            Assert.Equal(new[] { 10, 10, 4 }, chunks.Select(c => c.Count(r => r.Length == 6)));
            // 4+5+2 gives the 11 references.
            Assert.Equal(new[] { 4, 5, 2 }, chunks.Select(c => c.Count(r => r.Length == 9)));
            // The reference from D4's last version comes right after it and stays in its chunk.
            Assert.Equal(new[] { "2024-01-01T09:00:00.0000000", "R4", "D4", "D4.1", "1", "D3", "D3.1", "1", "XRef" }, chunks[0].Last());
            var all = chunks.SelectMany(c => c).ToList();
            // Round-trip timestamps are fixed width, so string order matches time order, and this
            // checks ordering across all three chunks.
            Assert.Equal(all.Select(r => r[0]).OrderBy(d => d), all.Select(r => r[0]));
            // The first row is D0's first version, with VerIndex 0 and a quoted path.
            Assert.Equal(new[] { "2024-01-01T00:00:00.0000000", "D0", "D0.0", "0", "Doc", "\"\\P\\D0\"" }, all[0]);
            // The JSON lists hold the last revision and reference too, not only the first chunk's.
            Assert.Contains("\"VerId\": \"D11.1\"", File.ReadAllText(Path.Combine(dir, "export_Revisions.json")));
            Assert.Contains("\"RefId\": \"R11\"", File.ReadAllText(Path.Combine(dir, "export_References.json")));

            dir = Kit.SampleDir();
            Kit.Extract(dir, "-FilePath", "export.xlsx");
            var workbook = Kit.ReadWorkbook(Path.Combine(dir, "export_0.xlsx"));
            // The four fixed sheets come first, then one sheet for each document type.
            Assert.Equal(new[] { "Revisions", "References", "Streams", "Parts", "Report", "Drawing" }, Enumerable.Range(0, workbook.NumberOfSheets).Select(workbook.GetSheetName));
            var revisions = Kit.Rows(workbook, "Revisions");
            // After the fixed columns come the common document properties.
            Assert.Equal(new[] { "DateTimeStamp", "DocId", "VerId", "VerIndex", "DocType", "Path", "ProjectId", "Common.Number", "Common.Title" }, revisions[0]);
            Assert.Equal(new[] { "D-004.1", "D-003.1", "D-001.1", "D-002.1", "D-001.2", "D-002.2", "D-001.3", "D-003.2", "D-004.2" }, revisions.Skip(1).Select(r => r[2]));
            // Skip(1) drops the timestamp. The rest is the source document, version and index,
            // then the same for the destination, then the type and the reference's display name.
            Assert.Equal(new[] { "D-004", "D-004.2", "1", "D-003", "D-003.2", "1", "XRef", "Revised site plan" }, Kit.Rows(workbook, "References")[3].Skip(1));
            var streams = Kit.Rows(workbook, "Streams");
            // There is one column for each StreamKind in enum order except skContent, which hybrid
            // parts use for their content.
            Assert.Equal(new[] { "DocId", "VerId", "VerIndex", "Metadata", "Native", "Attachment", "Annotation", "PDF", "Thumbnail", "OCR", "Text" }, streams[0]);
            // A cell is empty where the version has no stream of that kind; D-004.1 has only
            // Native and OCR.
            Assert.Equal(new[] { "D-004", "D-004.1", "0", "", "content\\D-004\\1\\Survey 2023.pdf", "", "", "", "", "content\\D-004\\1\\Survey 2023.ocr", "" }, streams[1]);
            // After the version's IDs and index, a Parts row gives the part's display name and its
            // content path.
            Assert.Equal(new[] { "D-003", "D-003.2", "1", "Sheet 3", "content\\D-003\\2\\Sheet 3.dwg" }, Kit.Rows(workbook, "Parts")[5]);
            // A type sheet holds the version's IDs, then the common properties, then the type's
            // own properties, sorted.
            Assert.Equal(new[] { "DocId", "VerId", "VerIndex", "Common.Number", "Common.Title", "Report.Approved", "Report.Author", "Report.IssueDate" }, Kit.Rows(workbook, "Report")[0]);
            // Report.Approved is written as a Boolean cell.
            Assert.Equal(CellType.Boolean, workbook.GetSheet("Report").GetRow(1).GetCell(5).CellType);
            Assert.True(File.Exists(Path.Combine(dir, "export_Revisions.json")));
            Assert.True(File.Exists(Path.Combine(dir, "export_References.json")));
        }

        [Fact]
        public void NoHistoryTakesOnlyTheCurrentVersions()
        {
            var dir = Kit.SampleDir();
            Kit.Extract(dir, "-FilePath", "export.csv", "-NoHistory", "true");
            // Every current version has VerIndex 0, even D-001.3, so indexes count only within the
            // versions taken. R-004, between two current versions, is the only reference left, and
            // on equal times the revision line comes first.
            Assert.Equal(new[]
            {
                "2024-04-01T11:00:00.0000000,D-002,D-002.2,0,Report,\"\\Projects\\Plant A\\Inspection.docx\"",
                "2024-05-20T08:15:00.0000000,D-001,D-001.3,0,Drawing,\"\\Projects\\Plant A\\Pump layout rev C.dwg\"",
                "2024-06-02T12:00:00.0000000,D-003,D-003.2,0,Drawing,\"\\Projects\\Plant B\\Site plan.dwg\"",
                "2024-07-15T09:30:00.0000000,D-004,D-004.2,0,Report,\"\\Projects\\Old Records\\Survey 2023.pdf\"",
                "2024-07-15T09:30:00.0000000,R-004,D-004,D-004.2,0,D-003,D-003.2,0,XRef",
            }, Lines(dir, "export_0.csv").Skip(1));
        }

        [Fact]
        public void RestoreRevisionsReadsTheSavedListsInsteadOfTheRepository()
        {
            var dir = Kit.NewDir();
            Kit.WriteVault(dir, 12, 2);
            Kit.Extract(dir, "-FilePath", "export.csv");
            var collected = Lines(dir, "export_0.csv");
            File.Delete(Path.Combine(dir, "export_0.csv"));

            // The rewritten vault has no documents, so the 35 records (24 revisions and 11
            // references) can only come from the lists saved by the first run.
            Kit.WriteVault(dir, 12, 2, withDocuments: false);
            var output = Kit.Extract(dir, "-FilePath", "export.csv", "-RestoreRevisions", "true");
            Assert.Contains("Total records found: 35", output);
            // The rebuilt export_0.csv must match the deleted one line for line.
            Assert.Equal(collected, Lines(dir, "export_0.csv"));
        }

        [Fact]
        public void NextFileWritesOnlyTheFilesFromThatChunkOnNumberedAsInAFullRun()
        {
            var dir = Kit.NewDir();
            Kit.WriteVault(dir, 12, 2);
            // At 10 revisions a file, the 24 revisions make three chunks, 0 to 2.
            Kit.Extract(dir, "-FilePath", "full.csv", "-RevisionsPerFile", "10");
            Kit.Extract(dir, "-FilePath", "export.csv", "-RevisionsPerFile", "10", "-NextFile", "1");

            // Starting at chunk 1 skips export_0, yet the later files keep their full-run numbers
            // and content.
            Assert.Equal(new[] { "export_1.csv", "export_2.csv" }, ChunkFiles(dir, ".csv"));
            Assert.Equal(Lines(dir, "full_1.csv"), Lines(dir, "export_1.csv"));
            Assert.Equal(Lines(dir, "full_2.csv"), Lines(dir, "export_2.csv"));
        }

        [Fact]
        public void ParallelTasksCollectTheSameRevisionDataAsOneTask()
        {
            var dir = Kit.NewDir();
            // 60 documents of two versions give 120 revisions; the second run spreads the
            // collection over several tasks.
            Kit.WriteVault(dir, 60, 2);
            Kit.Extract(dir, "-FilePath", "one.xlsx");
            var output = Kit.Extract(dir, "-FilePath", "parallel.xlsx", "-TaskNumber", "3", "-TaskSize", "50");
            Assert.Contains("Data collected for 120 revision(s)", output);

            var one = Kit.ReadWorkbook(Path.Combine(dir, "one_0.xlsx"));
            var parallel = Kit.ReadWorkbook(Path.Combine(dir, "parallel_0.xlsx"));
            // Doc is the type sheet of this generated vault, and every sheet must match the
            // single-task run row for row.
            foreach (var sheet in new[] { "Revisions", "References", "Streams", "Doc" })
                Assert.Equal(Kit.Rows(one, sheet), Kit.Rows(parallel, sheet));
            // Row 120 is the last data row under the header and column 7 is the first common
            // property, so the final revision's properties were loaded.
            Assert.Equal("Title 59.1", Kit.Rows(parallel, "Revisions")[120][7]);
        }

        [Fact]
        public void DateTimeFormatGivesTheDateCellsThatFormat()
        {
            var dir = Kit.SampleDir();
            Kit.Extract(dir, "-FilePath", "plain.xlsx");
            Kit.Extract(dir, "-FilePath", "export.xlsx", "-DateTimeFormat", "yyyy-mm-dd hh:mm");

            var plain = Kit.ReadWorkbook(Path.Combine(dir, "plain_0.xlsx")).GetSheet("Revisions").GetRow(1).GetCell(0);
            var cell = Kit.ReadWorkbook(Path.Combine(dir, "export_0.xlsx")).GetSheet("Revisions").GetRow(1).GetCell(0);
            // With the option, the first Revisions timestamp reads back as a date carrying that
            // Excel format; without it, the cell style stays General.
            Assert.Equal(new DateTime(2023, 11, 30, 8, 0, 0), cell.DateCellValue);
            Assert.Equal("yyyy-mm-dd hh:mm", cell.CellStyle.GetDataFormatString());
            Assert.Equal("General", plain.CellStyle.GetDataFormatString());
            var started = Kit.ReadWorkbook(Path.Combine(dir, "export_projects.xlsx")).GetSheet("Projects").GetRow(1).GetCell(5);
            // Column 5 of Projects is ProjectInfo.StartDate, so project dates take the format too.
            Assert.Equal("yyyy-mm-dd hh:mm", started.CellStyle.GetDataFormatString());
        }

        /// <summary>
        /// POSIX kill from libc. Signal 2 is SIGINT, which is what Ctrl+C sends in a terminal, so
        /// this test needs a Unix-like system.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        [Fact]
        public void CtrlCStopsTheRunAtTheNextChunkAndExitsWithoutTheKeyWait()
        {
            var dir = Kit.NewDir();
            // 400 single-version documents at 10 revisions a file make 40 chunks, which gives the
            // run time to be interrupted.
            Kit.WriteVault(dir, 400, 1);
            using var process = Kit.Start("DataExtractor", dir, new[] { "-RepositoryName", "vault", "-FilePath", "export.xlsx", "-RevisionsPerFile", "10" });
            var output = new System.Text.StringBuilder();
            var firstFile = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) =>
            {
                // OutputDataReceived runs on another thread, hence the lock; e.Data is null when
                // the stream ends.
                lock (output) output.AppendLine(e.Data);
                if (e.Data?.Contains("File: export_0.xlsx") == true) firstFile.Set();
            };
            process.BeginOutputReadLine();
            // The interrupt is sent only once the first chunk file is reported, so at least one
            // file exists.
            Assert.True(firstFile.Wait(TimeSpan.FromMinutes(2)));
            Assert.Equal(0, kill(process.Id, 2));
            Assert.True(process.WaitForExit(60000));
            // The call without a timeout also waits until the redirected output has been fully
            // read, so the output is complete before the asserts.
            process.WaitForExit();

            // Cancellation ends as a normal exit with code 0 and no wait for a key.
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("User cancellation process...", output.ToString());
            Assert.Contains("OperationCanceledException", output.ToString());
            Assert.DoesNotContain("Press any key", output.ToString());
            // At least the first chunk must exist, and fewer than all 40.
            Assert.InRange(ChunkFiles(dir, ".xlsx").Length, 1, 39);
        }

        [Fact]
        public void ShowEnvironmentLogsTheEnvironmentAsIndentedJson()
        {
            var dir = Kit.SampleDir();
            var output = Kit.Extract(dir, "-FilePath", "export.csv", "-ShowEnvironment", "true");
            // The JSON is indented by two spaces with \n line breaks, after the prefix
            // "DataEnvironment - ", and property names come sorted.
            Assert.Contains("DataEnvironment - {\n  \"DocTypeProperties\": {\n    \"Drawing\": [\n      \"Common.Number\",\n      \"Common.Title\",\n      \"Drawing.Scale\",\n      \"Drawing.Sheets\"\n    ],", output);
            Assert.Contains("\"PrjTypeProperties\": {\n    \"Plant\": [\n      \"ProjectInfo.Budget\",", output);
            // A definition without a folder type shows as an empty list.
            Assert.Contains("\"Archive\": []", output);
            Assert.Contains("\"DocCommonProperties\": [\n    \"Common.Number\",\n    \"Common.Title\"\n  ],", output);
            Assert.Contains("\"PrjCommonProperties\": [\n    \"ProjectInfo.Budget\",\n    \"ProjectInfo.Code\",\n    \"ProjectInfo.StartDate\"\n  ]\n}", output);

            output = Kit.Extract(dir, "-FilePath", "export.csv");
            // Without the option, nothing of the environment is logged.
            Assert.DoesNotContain("DocTypeProperties", output);
        }
    }
}
