/*
 * Runs the DataValidator program as a separate process and checks what it prints: usage and
 * unknown options, missing sheets, columns and files, per-row errors against a content folder or
 * zip, the choice of profile, and rejected inputs. Each test makes its own folder with Kit.NewDir,
 * writes workbooks there with Kit.WriteWorkbook, and passes paths relative to that folder.
 * Expected lines are matched as substrings of standard output. Row numbers in messages count the
 * header as row 1.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace IXMEFEN.Tests
{
    public class DataValidatorTests
    {
        /// <summary>
        /// Header cells WriteTemplate puts on the Documents sheet; the second test keeps only the
        /// first seven, via Take(7), so that its template lacks Workflow State.
        /// </summary>
        private static readonly string[] KeyDocColumns = { "Document Number", "Document Name", "Document Type", "Revision Number", "#", "Source Path", "Rendition Path", "Workflow State" };
        /// <summary>
        /// Header cells of WriteTemplate's References sheet; the Tags test shows a sheet without
        /// the two revision columns raising no key reference column message under that profile.
        /// </summary>
        private static readonly string[] KeyRefColumns = { "Source Document Number", "Destination Document Number", "Source Revision Number", "Destination Revision Number", "Name", "Type" };

        /// <summary>
        /// The working directory is dir, so relative -Manifest, -Template and -Archive paths
        /// resolve there; only standard output is returned.
        /// </summary>
        private static string Validate(string dir, params string[] args) => Kit.Run("DataValidator", dir, args);

        /// <summary>A template holding every key column of the Projects profile and a Title.</summary>
        private static void WriteTemplate(string file) =>
            Kit.WriteWorkbook(file, ("Documents", new[] { KeyDocColumns.Append("Title").ToArray() }), ("References", new[] { KeyRefColumns }));

        [Fact]
        public void PrintsUsageWithoutManifestOrTemplateAndGoesOnPastUnknownOptions()
        {
            var dir = Kit.NewDir();
            // m.xlsx does not exist and no -Template is given, yet the unknown option is named
            // before usage is printed.
            var output = Validate(dir, "-Manifest", "m.xlsx", "-Colour", "red");
            Assert.Contains("Unknown parameter '-Colour'", output);
            Assert.Contains("Usage: DataValidator -Manifest", output);

            WriteTemplate(Path.Combine(dir, "t.xlsx"));
            // One workbook serves as both manifest and template, so the unknown option is only
            // reported and the run reaches its closing line.
            output = Validate(dir, "-Manifest", "t.xlsx", "-Template", "t.xlsx", "-Colour", "red");
            Assert.Contains("Unknown parameter '-Colour'", output);
            Assert.DoesNotContain("Usage:", output);
            Assert.Contains("Validation done!", output);
        }

        [Fact]
        public void LogsMissingSheetsAndColumnsAndMissingFiles()
        {
            var dir = Kit.NewDir();
            // Prepend(null) leaves column A of the header absent, so the template's columns start
            // at B. Neither workbook gets a References sheet.
            Kit.WriteWorkbook(Path.Combine(dir, "t.xlsx"), ("Documents", new[] { KeyDocColumns.Take(7).Append("Title").Prepend(null).ToArray() }));
            Kit.WriteWorkbook(Path.Combine(dir, "m.xlsx"), ("Documents", new[] { new[] { "Document Number", "Document Name", "Document Type", "#", "Source Path", "Rendition Path", "Workflow State" } }));

            // Under the Documentation profile, a missing References sheet is only INFO for the
            // manifest but ERROR for the template.
            var output = Validate(dir, "-Manifest", "m.xlsx", "-Template", "t.xlsx", "-ProfileType", "Documentation");
            Assert.Contains("INFO  IXMEFEN.DataValidator.Program - Manifest 'm.xlsx' does not contain 'References' sheet", output);
            Assert.Contains("ERROR IXMEFEN.DataValidator.Program - Template 't.xlsx' does not contain 'References' sheet", output);
            Assert.Contains("Template 't.xlsx' does not contain key document column(s):\n\t'Workflow State'", output);
            Assert.Contains("Manifest 'm.xlsx' does not contain key document column(s):\n\t'Revision Number'", output);
            // The absent header cell in column A of the template is not reported as a missing
            // column.
            Assert.Contains("Manifest 'm.xlsx' does not contain template 't.xlsx' document column(s):\n\t'Revision Number',\n\t'Title'", output);
            Assert.Contains("Validation done!", output);

            // A missing manifest ends the run before the closing line.
            output = Validate(dir, "-Manifest", "absent.xlsx", "-Template", "t.xlsx");
            Assert.Contains("ERROR IXMEFEN.DataValidator.Program - File absent.xlsx does not exist", output);
            Assert.DoesNotContain("Validation done!", output);
        }

        [Fact]
        public void ChecksDocumentAndReferenceRowsAgainstAFolderAndAZip()
        {
            var dir = Kit.NewDir();
            // Creates content/r and takes its parent, content, as the folder holding a.pdf and
            // r/b.pdf; the zip made from it keeps those relative paths.
            var content = Directory.CreateDirectory(Path.Combine(dir, "content", "r")).Parent.FullName;
            File.WriteAllText(Path.Combine(content, "a.pdf"), "a");
            File.WriteAllText(Path.Combine(content, "r", "b.pdf"), "b");
            ZipFile.CreateFromDirectory(content, Path.Combine(dir, "content.zip"));
            WriteTemplate(Path.Combine(dir, "t.xlsx"));
            // Row 2 mixes a .\ backslash path, a forward-slash path and a formula Title, and must
            // pass. Cells under the blank fifth header, such as Bad and note, draw no error. The
            // null row 5 is left out of the sheet, yet row 6 after it is still checked.
            Kit.WriteWorkbook(Path.Combine(dir, "m.xlsx"),
                ("Documents", new[]
                {
                    new[] { "Document Number", "Document Name", "Source Path", "Rendition Path", null, "Title" },
                    new[] { "DOC-1", "Pump", @".\r\b.pdf", "r/b.pdf", "", "=1+1" },
                    new[] { "", "bad/name", "missing.pdf", "r/b.pdf", "Bad" },
                    new[] { "DOC-3", "Long", "a.pdf", "", "note", new string('x', 256) },
                    null,
                    new[] { "", "Last", "a.pdf", "", "Last" },
                }),
                ("References", new[]
                {
                    new[] { "Source Document Number", "Destination Document Number", "Name" },
                    new[] { "DOC-1", "DOC-3", "=1/0" },
                    new[] { "", "DOC-1", new string('y', 256) },
                    null,
                    new[] { "DOC-3", "", "last" },
                }));

            // The folder and the zip must give the same messages, with the archive argument quoted
            // in the missing-file error.
            foreach (var archive in new[] { "content", "content.zip" })
            {
                var output = Validate(dir, "-Manifest", "m.xlsx", "-Template", "t.xlsx", "-Archive", archive);
                // The trailing space keeps this check from matching rows 20 and above.
                Assert.DoesNotContain("document row 2 ", output);
                Assert.Contains($"Manifest document row 3 has 3 error(s):\n\tEmpty Document Number,\n\tInvalid Document Name 'bad/name',\n\tSource path 'missing.pdf' is missing in '{archive}'.", output);
                Assert.Contains("Manifest document row 4 has 1 error(s):\n\tProperty 'Title' value exceeds 255 characters.", output);
                Assert.Contains("Manifest document row 6 has 1 error(s):\n\tEmpty Document Number.", output);
                Assert.DoesNotContain("reference row 2 ", output);
                // Reference row 2 holds =1/0, an error cell after evaluation, and still draws no
                // message.
                Assert.Contains("Manifest reference row 3 has 2 error(s):\n\tEmpty Source Document Number,\n\tProperty 'Name' value exceeds 255 characters.", output);
                Assert.Contains("Manifest reference row 5 has 1 error(s):\n\tEmpty Destination Document Number.", output);
                Assert.Contains("Validation done!", output);
            }
        }

        [Fact]
        public void ProfileTypeChoosesTheSheetsAndKeyColumns()
        {
            var dir = Kit.NewDir();
            // The .xls name makes WriteWorkbook build an HSSF workbook, so the older format is
            // read too. The Tags sheet lacks Name, and the References sheet lacks both revision
            // columns.
            Kit.WriteWorkbook(Path.Combine(dir, "tags.xls"),
                ("Tags", new[] { new[] { "Document Number", "Document Type" } }),
                ("References", new[] { new[] { "Source Document Number", "Destination Document Number", "Name", "Type" } }));
            Kit.WriteWorkbook(Path.Combine(dir, "docs.xlsx"), ("Documents", new[] { KeyDocColumns }));

            var output = Validate(dir, "-Manifest", "tags.xls", "-Template", "tags.xls", "-ProfileType", "Tags");
            // The newline right after 'Name' shows it is the only missing key column listed.
            Assert.Contains("Template 'tags.xls' does not contain key document column(s):\n\t'Name'\n", output);
            Assert.DoesNotContain("key reference column", output);

            // The References profile looks only at the References sheet, so docs.xlsx draws no
            // complaint about Documents.
            output = Validate(dir, "-Manifest", "docs.xlsx", "-Template", "tags.xls", "-ProfileType", "References");
            Assert.DoesNotContain("Manifest 'docs.xlsx' does not contain 'Documents' sheet", output);
            Assert.Contains("ERROR IXMEFEN.DataValidator.Program - Manifest 'docs.xlsx' does not contain 'References' sheet", output);

            // An unknown profile falls back to Projects, which needs a Documents sheet.
            output = Validate(dir, "-Manifest", "tags.xls", "-Template", "docs.xlsx", "-ProfileType", "Unknown");
            Assert.Contains("against 'docs.xlsx' import template of 'Projects' type", output);
            Assert.Contains("ERROR IXMEFEN.DataValidator.Program - Manifest 'tags.xls' does not contain 'Documents' sheet", output);
        }

        [Fact]
        public void RejectsOtherFileTypesAndAMissingArchive()
        {
            var dir = Kit.NewDir();
            WriteTemplate(Path.Combine(dir, "t.xlsx"));
            // A .csv manifest is refused; the message gives the extension in upper case.
            File.WriteAllText(Path.Combine(dir, "m.csv"), "Document Number");

            var output = Validate(dir, "-Manifest", "m.csv", "-Template", "t.xlsx");
            Assert.Contains("ERROR IXMEFEN.DataValidator.Program - Invalid file type .CSV", output);

            // An archive path that does not exist ends the run with an error before the closing
            // line.
            output = Validate(dir, "-Manifest", "t.xlsx", "-Template", "t.xlsx", "-Archive", "nowhere.zip");
            Assert.Contains("ERROR IXMEFEN.DataValidator.Program - Source archive path 'nowhere.zip' not found or invalid", output);
            Assert.DoesNotContain("Validation done!", output);
        }
    }
}
