using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Config;

namespace IXMEFEN.DataValidator
{
    /// <summary>
    /// Selects the sheet names and key columns. It is parsed from -ProfileType.
    /// </summary>
    internal enum ProfileType 
    {
        Projects,
        Masters,
        Documentation,
        Tags,
        References
    }

    internal class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static void Main(string[] args)
        {
            // Usage is shown before logging is configured, so that path writes only to the
            // console.
            var settings = new Settings(args);

            if (string.IsNullOrWhiteSpace(settings.Manifest) || string.IsNullOrWhiteSpace(settings.Template))
            {
                Console.WriteLine(_usage);
                return;
            }

            XmlConfigurator.Configure();
            var ctSource = new CancellationTokenSource();
            var ct = ctSource.Token;
            // Setting e.Cancel keeps the process alive, so the validation loops stop at their next
            // check and finally blocks run.
            Console.CancelKeyPress += (sender, e) => 
            {
                Log.Info("User cancellation process...");
                e.Cancel = true;
                ctSource.Cancel();
            };
            // Every failure ends here and is logged with its inner exceptions. Main then returns
            // normally.
            try
            {
                Log.Info($"Verify '{settings.Manifest}' import manifest against '{settings.Template}' import template of '{settings.ProfileType}' type");

                var docShtName = GetDocShtName(settings.ProfileType);
                var refShtName = GetRefShtName(settings.ProfileType);

                var docColumns = GetKeyDocColumns(settings.ProfileType);
                var refColumns = GetKeyRefColumns(settings.ProfileType);

                var manifestData = new DataReader();
                manifestData.ReadMetaData(settings.Manifest, docShtName, refShtName);
                // A References profile needs no document sheet. A missing reference sheet is an
                // error only for that profile.
                if (manifestData.DocumentSheet == null && settings.ProfileType != ProfileType.References) 
                    Log.Error($"Manifest '{settings.Manifest}' does not contain '{docShtName}' sheet");
                if (manifestData.ReferenceSheet == null)
                {
                    var msg = $"Manifest '{settings.Manifest}' does not contain '{refShtName}' sheet";
                    if (settings.ProfileType == ProfileType.References) Log.Error(msg);
                    else Log.Info(msg);
                }

                var templateData = new DataReader();
                templateData.ReadMetaData(settings.Template, docShtName, refShtName);
                // The template is expected to contain both sheets whatever the profile.
                if (templateData.DocumentSheet == null) Log.Error($"Template '{settings.Template}' does not contain '{docShtName}' sheet");
                if (templateData.ReferenceSheet == null) Log.Error($"Template '{settings.Template}' does not contain '{refShtName}' sheet");

                // Missing key columns are warnings only. Validation still runs afterwards.
                if (templateData.DocumentSheet != null)
                {
                    var absentDocColumns = docColumns.Where(x=>!templateData.DocumentColumns.Contains(x)).ToList();
                    if (absentDocColumns.Count > 0)
                        Log.Warn($"Template '{settings.Template}' does not contain key document column(s):\n\t'{string.Join("',\n\t'", absentDocColumns)}'");
                }
                if (templateData.ReferenceSheet != null)
                {
                    var absentRefColumns = refColumns.Where(x => !templateData.ReferenceColumns.Contains(x)).ToList();
                    if (absentRefColumns.Count > 0)
                        Log.Warn($"Template '{settings.Template}' does not contain key reference column(s):\n\t'{string.Join("',\n\t'", absentRefColumns)}'");
                }
                
                if (manifestData.DocumentSheet != null)
                {
                    var absentDocColumns = docColumns.Where(x => !manifestData.DocumentColumns.Contains(x)).ToList();
                    if (absentDocColumns.Count > 0)
                        Log.Warn($"Manifest '{settings.Manifest}' does not contain key document column(s):\n\t'{string.Join("',\n\t'", absentDocColumns)}'");
                }
                if (manifestData.ReferenceSheet != null)
                {
                    var absentRefColumns = refColumns.Where(x => !manifestData.ReferenceColumns.Contains(x)).ToList();
                    if (absentRefColumns.Count > 0)
                        Log.Warn($"Manifest '{settings.Manifest}' does not contain key reference column(s):\n\t'{string.Join("',\n\t'", absentRefColumns)}'");
                }

                if (manifestData.DocumentSheet != null)
                {
                    // Only template columns absent from the manifest are reported. Extra manifest
                    // columns and blank template headers are ignored.
                    var absentManDocColumns = templateData.DocumentColumns.Where(x => x != null && !manifestData.DocumentColumns.Contains(x)).ToList();
                    if (absentManDocColumns.Count > 0)
                        Log.Warn($"Manifest '{settings.Manifest}' does not contain template '{settings.Template}' document column(s):\n\t'{string.Join("',\n\t'", absentManDocColumns)}'");
                }
                if (manifestData.ReferenceSheet != null)
                {
                    var absentManRefColumns = templateData.ReferenceColumns.Where(x => x != null && !manifestData.ReferenceColumns.Contains(x)).ToList();
                    if (absentManRefColumns.Count > 0)
                        Log.Warn($"Manifest '{settings.Manifest}' does not contain template '{settings.Template}' reference column(s):\n\t'{string.Join("',\n\t'", absentManRefColumns)}'");
                }

                // Documents are validated before references, so cancelling during documents also
                // skips references.
                manifestData.ValidateDocumentSheet(settings.Archive, ct);
                manifestData.ValidateReferenceSheet(ct);

                Log.Info("Validation done!");
            }
            catch (Exception ex)
            {
                for (var e = ex; e != null; e = e.InnerException)
                    Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Only Tags uses its own sheet name. Every other profile, References included, reads
        /// "Documents".
        /// </summary>
        private static string GetDocShtName(ProfileType pt)
        {
            switch (pt)
            {
                case ProfileType.Tags:
                    return "Tags";
                default:
                    return "Documents";
            }
        }

        private static string GetRefShtName(ProfileType pt)
        {
            return "References";
        }

        private static List<string> GetKeyDocColumns(ProfileType pt)
        {
            switch (pt)
            {
                case ProfileType.Tags:
                    return new List<string> { "Document Number", "Name", "Document Type" };
                case ProfileType.References:
                    // No key document columns, so the document column checks never warn for
                    // References.
                    return new List<string> ();
            }
            return new List<string> { "Document Number", "Document Name", "Document Type", "Revision Number", "#", "Source Path", "Rendition Path", "Workflow State" };
        }

        private static List<string> GetKeyRefColumns(ProfileType pt)
        {
            // Tags and References reference rows carry no revision number columns.
            if (pt == ProfileType.Tags || pt == ProfileType.References) 
                return new List<string> { "Source Document Number", "Destination Document Number", "Name", "Type" };
            return new List<string> { "Source Document Number", "Destination Document Number", "Source Revision Number", "Destination Revision Number", "Name", "Type" };
        }

        private static string _usage = "Usage: DataValidator -Manifest <Manifest File>.[xls|xlsx] -Template <Template file>.[xls|xlsx] [options]\r\noptions:\r\n  -ProfileType [Projects|Masters|Documentation|Tags|References]\r\n  -Archive [<Content folder>|<Content zip archive>]";
    }
}
