/*
 * Runs the extraction: it parses the arguments and shows usage when the repository name or output
 * path is missing, then collects projects and writes them to a _projects file beside the output
 * path. Revision and reference records are then collected, or restored, and written as numbered
 * chunk files with at most RevisionsPerFile revisions each. The output extension picks CSV writing
 * or the spreadsheet exporter, which first loads revision data. Ctrl+C cancels a shared token that
 * is checked between chunks, and errors, cancellation included, go to the log.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace IXMEFEN.DataExtractor
{
    internal class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string _usage = "Usage: DataExtractor -RepositoryName <Repository Name> -FilePath <output file name>.[csv|xls|xlsx] [options]\r\noptions:\r\n  -RevisionsPerFile <number of revision records per file within rage between 10 and 10000, default 1000>";

        static void Main(string[] args)
        {
            var settings = new Settings(args);
            if (string.IsNullOrWhiteSpace(settings.RepositoryName) || string.IsNullOrWhiteSpace(settings.FilePath))
            {
                Console.WriteLine(_usage);
                return;
            }
            log4net.Config.XmlConfigurator.Configure();
            var source = new CancellationTokenSource();
            var cancelationToken = source.Token;
            // Setting e.Cancel keeps the process alive. The token then stops the loop at the next
            // chunk, and the resulting exception is logged rather than the process being killed.
            Console.CancelKeyPress += new ConsoleCancelEventHandler((sender, e) =>
            {
                Log.Info("User cancellation process...");
                e.Cancel = true;
                source.Cancel();
            });
            try
            {
                var environment = new DataEnvironment(settings.RepositoryName, settings);
                Log.Info("Start data collection");
                var collector = new DataCollector(environment, settings, cancelationToken);
                var allProjects = collector.CollectProjects();
                Log.Info($"Total projects found: {allProjects.Count}");

                if (allProjects.Count > 0)
                {
                    // For FilePath out/data.xlsx this gives out/data_projects.xlsx, and the null
                    // check covers GetDirectoryName returning null.
                    var projectsFileName = Path.Combine(Path.GetDirectoryName(settings.FilePath) ?? string.Empty, Path.GetFileNameWithoutExtension(settings.FilePath) + "_projects" + Path.GetExtension(settings.FilePath));
                    if (Path.GetExtension(projectsFileName).ToLowerInvariant() == ".csv")
                    {
                        Log.Info($"Generate projects: {allProjects?.Count}");
                        DataExporter.WriteDataTableCSV(allProjects, projectsFileName);
                        Log.Info("Projects file: " + projectsFileName);
                    }
                    else
                    {
                        Log.Info($"Generate projects: {allProjects?.Count}");
                        DataExporter exporter = new DataExporter(environment, settings, cancelationToken);
                        projectsFileName = exporter.WriteDataTableXLS(allProjects, projectsFileName);
                        Log.Info("Projects file: " + projectsFileName);
                    }
                }

                List<(DateTime, object)> allRecords = settings.RestoreRevisions ? collector.RestoreRevisionsAndReferences() : collector.CollectRevisionsAndReferences();

                Log.Info($"Total records found: {allRecords.Count}");
                int chunkIndex = 0;
                int revCnt = 0;
                int revMAX = settings.RevisionsPerFile;
                int skipCount = 0;
                var remainingRecords = allRecords.Skip(skipCount);
                while (true)
                {
                    cancelationToken.ThrowIfCancellationRequested();
                    revCnt = 0;
                    revMAX = settings.RevisionsPerFile;
                    // Only DocRevision items advance the counter, so a chunk ends just before the
                    // revision that would go over the limit, and references between revisions stay
                    // with them. With RevisionsPerFile 10 and ten revisions each followed by a
                    // reference, all 20 records fit and an eleventh revision opens the next chunk.
                    var chunkRecords = remainingRecords.TakeWhile(x =>
                    {
                        if (x.Item2 is DocRevision && ++revCnt > revMAX) return false;
                        return true;
                    }).ToList();

                    skipCount = chunkRecords.Count;
                    // An empty chunk means every record has been consumed.
                    if (skipCount <= 0) break;

                    // Chunks below NextFile are still counted and skipped, so a resumed run keeps
                    // the same numbering; NextFile 3 writes _3 onward.
                    if (chunkIndex >= settings.NextFile)
                    {
                        // Chunk 2 of out/data.csv becomes out/data_2.csv.
                        var outFile = Path.Combine(Path.GetDirectoryName(settings.FilePath) ?? string.Empty, $"{Path.GetFileNameWithoutExtension(settings.FilePath)}_{chunkIndex}{Path.GetExtension(settings.FilePath)}");
                        if (Path.GetExtension(outFile).ToLowerInvariant() == ".csv")
                        {
                            Log.Info($"Generate file {chunkIndex}, Records: {chunkRecords?.Count}");
                            DataExporter.WriteDataTableCSV(chunkRecords, outFile);
                            Log.Info("File: " + outFile);
                        }
                        else
                        {
                            var groupedData = chunkRecords.GroupBy(x => x.Item2.GetType()).ToList();
                            // FirstOrDefault leaves revisions or references null when the chunk
                            // holds none of that type.
                            var revisions = groupedData.Where(x => x.Key == typeof(DocRevision))?.FirstOrDefault()?.ToList();
                            var references = groupedData.Where(x => x.Key == typeof(DocReference))?.FirstOrDefault()?.ToList();

                            Log.Info($"Generate file {chunkIndex}, Revisions: {revisions?.Count}, References: {references?.Count}");
                            // Revision details are gathered per chunk and only for spreadsheet
                            // output, while CSV writes the raw records.
                            var chunkData = collector.GetRevisionData(revisions);
                            Log.Info($"Data collected for {chunkData.Count} revision(s)");

                            DataExporter exporter = new DataExporter(environment, settings, cancelationToken);
                            outFile = exporter.WriteDataTableXLS(chunkData, references, outFile);
                            Log.Info("File: " + outFile);
                        }
                    }

                    // Each pass stacks one more Skip on the lazy sequence, moving past exactly the
                    // records just taken.
                    remainingRecords = remainingRecords.Skip(skipCount);
                    chunkIndex++;
                }
                // The count includes chunks passed over because of NextFile.
                Log.Info("Total files: " + chunkIndex);
            }
            catch (Exception ex)
            {
                Log.Error("", ex);
            }
            // After Ctrl+C the key prompt is skipped, so the program exits directly.
            if (!cancelationToken.IsCancellationRequested)
            {
                Console.WriteLine();
                Console.WriteLine("Press any key ...");
                Console.ReadKey();
            }
        }
    }
}
