using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace IXMEFEN.Tests
{
    /// <summary>Runs the programs as a user does, in a folder of their own, and makes and reads their files.</summary>
    internal static class Kit
    {
        public static string NewDir()
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A new folder holding the sample vault as "vault.json".</summary>
        public static string SampleDir()
        {
            var dir = NewDir();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Sample.json"), Path.Combine(dir, "vault.json"));
            return dir;
        }

        public static Process Start(string program, string workDir, IEnumerable<string> args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            var process = Process.Start(psi);
            process.StandardInput.Close();
            process.BeginErrorReadLine();
            return process;
        }

        public static string Run(string program, string workDir, params string[] args)
        {
            using var process = Start(program, workDir, args);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// A whole extractor run. It ends at its key wait, which can't be answered without a console,
        /// so a run that got there printed "Press any key".
        /// </summary>
        public static string Extract(string workDir, params string[] args)
        {
            var output = Run("DataExtractor", workDir, new[] { "-RepositoryName", "vault" }.Concat(args).ToArray());
            Assert.Contains("Press any key", output);
            Assert.DoesNotContain(" ERROR ", output);
            return output;
        }

        /// <summary>
        /// A vault of one document type and one project, documents D0… with their versions an hour
        /// apart, and a reference from each document's last version to the one before it.
        /// </summary>
        public static void WriteVault(string dir, int documents, int versions, bool withDocuments = true)
        {
            var time = new DateTime(2024, 1, 1);
            var vault = new
            {
                PropertySets = new object[]
                {
                    new { Name = "AMFolderPropertySet", Locked = true, Properties = new[] { "__WORKFLOW_PROJECT" } },
                    new { Name = "Common", Properties = new[] { "Title" } },
                },
                DocumentTypes = new[] { new { Name = "Doc", PropertySets = new[] { "Common" } } },
                ProjectDefinitions = new[] { new { Name = "Plain", FolderType = new[] { "Common" } } },
                Projects = new[] { new { ID = "P", Path = "\\P", Definition = "Plain", Properties = new Dictionary<string, object> { ["AMFolderPropertySet.__WORKFLOW_PROJECT"] = "Plain" } } },
                Documents = Enumerable.Range(0, withDocuments ? documents : 0).Select(d => new
                {
                    ID = $"D{d}",
                    Versions = Enumerable.Range(0, versions).Select(v => new
                    {
                        VersionID = $"D{d}.{v}",
                        EffectivityStart = time.AddHours(d * versions + v),
                        DocumentType = "Doc",
                        Path = $"\\P\\D{d}",
                        ProjectScopeID = "P",
                        Properties = new Dictionary<string, object> { ["Common.Title"] = $"Title {d}.{v}" },
                    }),
                }),
                References = Enumerable.Range(1, withDocuments ? documents - 1 : 0).Select(d => new
                {
                    ID = $"R{d}",
                    Type = "XRef",
                    DisplayName = $"R{d}",
                    EffectivityStart = time,
                    Source = $"D{d}.{versions - 1}",
                    Destination = $"D{d - 1}.{versions - 1}",
                }),
            };
            File.WriteAllText(Path.Combine(dir, "vault.json"), JsonConvert.SerializeObject(vault));
        }

        public static IWorkbook ReadWorkbook(string file)
        {
            using var stream = File.OpenRead(file);
            return WorkbookFactory.Create(stream);
        }

        /// <summary>Each row of a sheet as the text of its cells, the header first.</summary>
        public static List<string[]> Rows(IWorkbook workbook, string sheet)
        {
            var rows = new List<string[]>();
            var s = workbook.GetSheet(sheet);
            for (var i = 0; i <= s.LastRowNum; i++)
                rows.Add(s.GetRow(i).Cells.Select(c => c.ToString()).ToArray());
            return rows;
        }

        /// <summary>An .xlsx or .xls workbook whose sheets hold the rows given, the header first; a null row or cell is left absent, a cell starting with = holds that formula.</summary>
        public static void WriteWorkbook(string file, params (string name, string[][] rows)[] sheets)
        {
            var workbook = file.EndsWith(".xls") ? (IWorkbook)new NPOI.HSSF.UserModel.HSSFWorkbook() : new XSSFWorkbook();
            foreach (var (name, rows) in sheets)
            {
                var sheet = workbook.CreateSheet(name);
                for (var r = 0; r < rows.Length; r++)
                {
                    if (rows[r] == null) continue;
                    var row = sheet.CreateRow(r);
                    for (var c = 0; c < rows[r].Length; c++)
                        if (rows[r][c]?.StartsWith('=') == true) row.CreateCell(c).SetCellFormula(rows[r][c][1..]);
                        else if (rows[r][c] != null) row.CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
            workbook.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
            using var stream = File.Create(file);
            workbook.Write(stream);
        }
    }
}
