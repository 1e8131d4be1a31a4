/*
 * Reads projects, document revisions and document references out of a repository reached through
 * BCRepository and turns them into export records. Work is cut into chunks of Settings.TaskSize
 * IDs. Each chunk opens its own BCRepository from DataEnvironment.RepositoryName and checks the
 * shared cancellation token once per item. CollectRevisionsAndReferences builds revision records
 * and merged reference records, fixes their version indexes and start dates, saves both lists as
 * JSON and returns one timeline sorted by date. RestoreRevisionsAndReferences rebuilds that
 * timeline from the JSON files, and GetRevisionData then loads properties, stream paths and hybrid
 * parts for the revision entries of such a timeline, optionally on parallel tasks.
 */
using BlueCieloECM.InnoCielo.Meridian.Server;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Interop = BlueCieloECM.InnoCielo.Interop.AMOm;

namespace IXMEFEN.DataExtractor
{
    /// <summary>
    /// Holds no repository connection between calls: every public method opens repositories per
    /// chunk and closes them before returning, so only the environment, settings and token are
    /// kept.
    /// </summary>
    class DataCollector
    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        readonly DataEnvironment _environment;
        readonly Settings _settings;
        /// <summary>
        /// Checked before each project, document, reference and revision item, so a cancel stops
        /// work with an OperationCanceledException partway through a chunk.
        /// </summary>
        readonly CancellationToken _cancelationToken;

        public DataCollector(DataEnvironment env, Settings settings, CancellationToken cancelationToken)
        {
            this._environment = env;
            this._settings = settings;
            this._cancelationToken = cancelationToken;
        }

        public List<DocProject> CollectProjects()
        {
            #region internal functions

            // Returns an empty list when the folder property set has no __WORKFLOW_PROJECT
            // definition, in which case CollectProjects returns no projects.
            List<string> GetAllProjectIds()
            {
                using (var rep = new BCRepository(_environment.RepositoryName))
                using (var fq = rep.NewFolderSearchQuery())
                {
                    if (rep.Environment.PropertySets["AMFolderPropertySet"].PropertyDefs.TryGetValue("__WORKFLOW_PROJECT", out BCPropertyDef propDef))
                    {
                        var filter = fq.NewPropertyFilter();
                        filter.Property = propDef;
                        filter.Operator = OperatorKind.EqualCaseInsensitive;
                        using (var foldersCollection = rep.ExecuteFolderQuery(fq))
                        {
                            // Each result row is an object array, and its first column is read as
                            // the ID string.
                            return (foldersCollection.GetMultipleRowColumns(0, -1) as object[]).Select(x => (x as object[])[0].ToString()).ToList();
                        }
                    }
                    return new List<string>();
                }
            }
            #endregion

            var ids = GetAllProjectIds();
            Log.Info($"Projects: {ids.Count}");
            // Chunks run one after another on this thread, and their projects are appended in
            // chunk order.
            return ids.Split(_settings.TaskSize).Aggregate(new List<DocProject>(), (acc, x) => { acc.AddRange(ChunkRun(x)); return acc; });
        }

        public List<(DateTime, object)> CollectRevisionsAndReferences()
        {
            // Assigned only just before the first chunkRun call, because the local function
            // captures these lists and C# requires them to be assigned before it is invoked.
            List<DocRevision> expVers;
            List<DocReference> expRefs;

            #region internal functions

            List<string> GetAllDocumentIds()
            {
                using (var rep = new BCRepository(_environment.RepositoryName))
                using (var sq = rep.NewSearchQuery())
                using (var documentsCollection = rep.ExecuteQuery(sq))
                {
                    return (documentsCollection.GetMultipleRowColumns(0, -1) as object[]).Select(x => (x as object[])[0].ToString()).ToList();
                }
            }

            void chunkRun(IEnumerable<string> chunkIDs)
            {
                using (var rep = new BCRepository(_environment.RepositoryName))
                {
                    var noHistory = _settings.NoHistory;
                    foreach (var id in chunkIDs)
                    {
                        _cancelationToken.ThrowIfCancellationRequested();
                        var doc = rep.GetFSObject(id) as BCDocument;
                        // With NoHistory only the current document is taken, so its VerIndex is
                        // always 0; otherwise every version is visited in the order of Versions.
                        IEnumerable<BCDocument> revisions = noHistory ? new BCDocument[] { doc } : doc.Versionable.Versions;
                        // VerIndex is the position in Versions, and GetRevisionData later uses it
                        // to index Versions again, so that order must stay the same between the
                        // two runs.
                        foreach (var (v, index) in revisions.Select((x, i) => (x, i)))
                        {
                            var versionable = v.Versionable;
                            DocRevision revision = new DocRevision { DocId = id, VerId = versionable.VersionID, VerIndex = index, From = versionable.EffectivityStart, DocType = v.DocumentTypeName, Path = v.Path };
                            expVers.Add(revision);
                            // Both directions are recorded because a reference may be met first
                            // from either end; AddOutgoingRefs and AddIncomingRefs merge the two
                            // by RefId.
                            AddOutgoingRefs(expRefs, revision, v.OutgoingDocRefs());
                            AddIncomingRefs(expRefs, revision, v.IncomingDocRefs());
                        }
                    }
                }
            }
            #endregion

            var ids = GetAllDocumentIds();
            var count = ids.Count;
            Log.Info($"Documents: {count}");
            expVers = new List<DocRevision>();
            expRefs = new List<DocReference>();
            int countDone = 0;
            Exts.ConsoleProgress(count, countDone);
            // Chunks run sequentially here, so the two shared lists are never written by two
            // threads at once.
            foreach (var chunk in ids.Split(_settings.TaskSize))
            {
                chunkRun(chunk);
                countDone += chunk.Count();
                Exts.ConsoleProgress(count, countDone);
            }
            Console.WriteLine();
            foreach (var reference in expRefs)
            {
                // A -1 index marks an end whose version came from the other side of the reference;
                // it is looked up by DocId and VerId among the collected revisions and stays -1 if
                // no such revision was collected.
                if (reference.SrcVerIndex == -1)
                {
                    var revision = expVers.FirstOrDefault(x => x.DocId == reference.SrcDocId && x.VerId == reference.SrcVerId);
                    if (revision != null)
                    {
                        reference.SrcVerIndex = revision.VerIndex;
                    }
                }
                if (reference.DstVerIndex == -1)
                {
                    var revision = expVers.FirstOrDefault(x => x.DocId == reference.DstDocId && x.VerId == reference.DstVerId);
                    if (revision != null)
                    {
                        reference.DstVerIndex = revision.VerIndex;
                    }
                }
                // A reference cannot start before both of its ends exist: with SrcFrom on 5
                // January, DstFrom on 1 March and From on 1 February, From is moved to 1 March,
                // while a From already after 1 March is kept.
                var from = reference.SrcFrom > reference.DstFrom ? reference.SrcFrom : reference.DstFrom;
                if (reference.From < from)
                {
                    reference.From = from;
                }
            }
            Log.Info($"Revisions: {expVers.Count}, References: {expRefs.Count}");
            //Save data
            Save2Json("Revisions", expVers);
            Save2Json("References", expRefs);
            //merge
            return expVers.Select(x => (x.From, (object)x)).Concat(expRefs.Select(x => (x.From, (object)x))).OrderBy(x => x.From).ToList();
        }

        /// <summary>
        /// Needs JSON files written earlier by CollectRevisionsAndReferences with the same FilePath
        /// setting; StreamReader throws if a file is missing.
        /// </summary>
        public List<(DateTime, object)> RestoreRevisionsAndReferences()
        {
            var revisions = LoadFromJson<List<DocRevision>>("Revisions");
            var references = LoadFromJson<List<DocReference>>("References");
            return revisions.Select(x => (x.From, (object)x)).Concat(references.Select(x => (x.From, (object)x))).OrderBy(x => x.From).ToList();
        }


        void Save2Json(string fileID, object values)
        {
            // The file goes in the root of FilePath, not its folder: FilePath D:\out\export.xlsx
            // with file ID Revisions gives D:\export_Revisions.json.
            var path = Path.Combine(Path.GetPathRoot(_settings.FilePath),
                $"{Path.GetFileNameWithoutExtension(_settings.FilePath)}_{fileID}.json");
            // Any earlier file with the same ID is removed before the new list is written.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            Log.Info($"Save data in {path}");
            var serializer = JsonSerializer.Create();
            serializer.Formatting = Formatting.Indented;
            using (var sw = new StreamWriter(path))
            using (var jsonWriter = new JsonTextWriter(sw))
            {
                serializer.Serialize(jsonWriter, values);
            }
        }

        T LoadFromJson<T>(string fileID)
        {
            var path = Path.Combine(Path.GetPathRoot(_settings.FilePath),
                $"{Path.GetFileNameWithoutExtension(_settings.FilePath)}_{fileID}.json");
            Log.Info($"Load data from {path}");
            JsonSerializer serializer = JsonSerializer.Create();
            using (var sw = new StreamReader(path))
            using (var reader = new JsonTextReader(sw))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        /// <summary>
        /// The given revision is the source of each outgoing reference, so its index is known,
        /// while the destination index is set to -1 for the later lookup.
        /// </summary>
        void AddOutgoingRefs(List<DocReference> allRefs, DocRevision revision, BCCollection<BCDocRef> revisionOutgoingRefs)
        {
            foreach (var @ref in revisionOutgoingRefs)
            {
                _cancelationToken.ThrowIfCancellationRequested();
                var id = @ref.ID;
                var dstDoc = @ref.Destination;
                var ver = dstDoc.Versionable;
                // References are matched by RefId with a linear scan of all references gathered so
                // far.
                DocReference reference = allRefs.FirstOrDefault(x => x.RefId == id);
                if (reference == null)
                {
                    var amObject = (@ref.UnderlyingObject as Interop.IPersistAMObject).AMObject;
                    // A new record is created only when the reference has no end date, that is, an
                    // effectivity end of zero ticks or less; ended references met for the first
                    // time are skipped.
                    if (amObject.EffectivityEndDate.Ticks <= 0)
                    {
                        reference = new DocReference
                        {
                            RefId = id,
                            From = amObject.EffectivityStartDate,
                            RefType = @ref.DocRefType.Name,
                            RefName = @ref.DisplayName,
                            SrcDocId = revision.DocId,
                            SrcVerId = revision.VerId,
                            SrcFrom = revision.From,
                            SrcVerIndex = revision.VerIndex,
                            DstDocId = dstDoc.ID,
                            DstVerId = ver.VersionID,
                            DstFrom = ver.EffectivityStart,
                            DstVerIndex = -1
                        };
                        allRefs.Add(reference);
                    }
                }
                else
                {
                    var src = revision.From;
                    // The earliest source version wins. If a reference is first seen from a
                    // version dated 1 March and then from one dated 1 January, its source moves to
                    // the January version; a later visit from 1 May only refreshes RefName.
                    if (reference.SrcFrom > src)
                    {
                        reference.SrcFrom = src;
                        reference.SrcVerId = revision.VerId;
                        reference.SrcVerIndex = revision.VerIndex;
                    }
                    else if (reference.SrcFrom < src)
                    {
                        reference.RefName = @ref.DisplayName;
                    }
                    var dst = ver.EffectivityStart;
                    if (reference.DstFrom > dst)
                    {
                        reference.DstFrom = dst;
                        reference.DstVerId = ver.VersionID;
                        // The destination version came from the reference and not from a collected
                        // revision, so its index becomes unknown again.
                        reference.DstVerIndex = -1;
                    }
                    else if (reference.DstFrom < dst)
                    {
                        reference.RefName = @ref.DisplayName;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors AddOutgoingRefs: here the given revision is the destination with a known index,
        /// and the source version's index is left as -1.
        /// </summary>
        void AddIncomingRefs(List<DocReference> allRefs, DocRevision revision, BCReadOnlyCollection<BCDocRef> revisionIncomingRefs)
        {
            foreach (var @ref in revisionIncomingRefs)
            {
                _cancelationToken.ThrowIfCancellationRequested();
                var id = @ref.ID;
                var srcDoc = @ref.Source;
                var ver = srcDoc.Versionable;
                DocReference reference = allRefs.FirstOrDefault(x => x.RefId == id);
                if (reference == null)
                {
                    var amObject = (@ref.UnderlyingObject as Interop.IPersistAMObject).AMObject;
                    if (amObject.EffectivityEndDate.Ticks <= 0)
                    {
                        reference = new DocReference
                        {
                            RefId = id,
                            From = amObject.EffectivityStartDate,
                            RefType = @ref.DocRefType.Name,
                            RefName = @ref.DisplayName,
                            SrcDocId = srcDoc.ID,
                            SrcVerId = ver.VersionID,
                            SrcFrom = ver.EffectivityStart,
                            SrcVerIndex = -1,
                            DstDocId = revision.DocId,
                            DstVerId = revision.VerId,
                            DstFrom = revision.From,
                            DstVerIndex = revision.VerIndex
                        };
                        allRefs.Add(reference);
                    }
                }
                else
                {
                    var src = ver.EffectivityStart;
                    if (reference.SrcFrom > src)
                    {
                        reference.SrcFrom = src;
                        reference.SrcVerId = ver.VersionID;
                        reference.SrcVerIndex = -1;
                    }
                    else if (reference.SrcFrom < src)
                    {
                        reference.RefName = @ref.DisplayName;
                    }
                    var dst = revision.From;
                    if (reference.DstFrom > dst)
                    {
                        reference.DstFrom = dst;
                        reference.DstVerId = revision.VerId;
                        reference.DstVerIndex = revision.VerIndex;
                    }
                    else if (reference.DstFrom < dst)
                    {
                        reference.RefName = @ref.DisplayName;
                    }
                }
            }
        }

        /// <summary>
        /// Every item's second value must be a DocRevision, because it is cast without a check and
        /// then used for its DocId.
        /// </summary>
        public List<(DateTime, DocRevision, DocRevisionData)> GetRevisionData(List<(DateTime, object)> items)
        {
            List<(DateTime, DocRevision, DocRevisionData)> result = new List<(DateTime, DocRevision, DocRevisionData)>();
            #region internal functions

            List<(DateTime, DocRevision, DocRevisionData)> ChunkRun(IEnumerable<(DateTime, object)> chunkItems)
            {
                using (var rep = new BCRepository(_environment.RepositoryName))
                {
                    bool noHistory = _settings.NoHistory;
                    // ToList runs the lazy Select while the repository is still open; without it
                    // the query would run after the using block had disposed the repository.
                    return chunkItems
                        .Select(x =>
                        {
                            _cancelationToken.ThrowIfCancellationRequested();
                            var revision = x.Item2 as DocRevision;
                            var document = rep.GetFSObject(revision.DocId) as BCDocument;
                            // With NoHistory the current document is read and VerIndex is not
                            // used.
                            var docVer = noHistory ? document : document.Versionable.Versions[revision.VerIndex];
                            return (x.Item1, revision, GetRevisionData(rep, docVer, revision.DocType));
                        })
                        .ToList();
                }
            }

            // Each task opens its own repository inside ChunkRun, so no repository object is
            // shared between threads; a cancelled or failed task makes Task.WaitAll throw an
            // AggregateException.
            Task<List<(DateTime, DocRevision, DocRevisionData)>> taskSelector(List<(DateTime, object)> x)
                => Task.Run(() => ChunkRun(x), _cancelationToken);

            #endregion
            var countTotal = items.Count;
            var countDone = 0;
            Exts.ConsoleProgress(countTotal, countDone);
            // Parallel work starts only when there is more than one chunk: 500 items with TaskSize
            // 500 give 1.0 and run sequentially, while 501 items give more than 1.0 and run on
            // tasks.
            if (_settings.TaskNumber > 1 && (float)countTotal / _settings.TaskSize > 1.0f)
            {
                // Chunks are grouped into bunches of TaskNumber tasks, and each bunch finishes
                // before the next one starts.
                foreach (var bunch in items.Split(_settings.TaskSize).Split(_settings.TaskNumber))
                {
                    var tasks = bunch.Select(x => x.ToList()).Select(taskSelector).ToArray();
                    Task.WaitAll(tasks);
                    // Results are appended in the order the tasks were created, not the order they
                    // finished, so the output keeps the order of the input items.
                    result = tasks.Aggregate(result, (acc, x) => { acc.AddRange(x.Result); countDone += x.Result.Count; Exts.ConsoleProgress(countTotal, countDone); return acc; });
                }
            }
            else
            {
                result = items.Split(_settings.TaskSize).Aggregate(result, (acc, x) => { var buff = ChunkRun(x); acc.AddRange(buff); countDone += buff.Count; Exts.ConsoleProgress(countTotal, countDone); return acc; });
            }
            Console.WriteLine();
            return result;
        }

        /// <summary>
        /// Reads the property names listed in DataEnvironment: the common document properties
        /// always, and the custom ones only for the given document type.
        /// </summary>
        DocRevisionData GetRevisionData(BCRepository rep, BCDocument docVer, string docType)
        {
            var revisionData = new DocRevisionData();
            revisionData.ProjectId = docVer.ProjectScopeID;
            revisionData.CommonValues = rep.LoadPropertyValues(docVer, _environment.DocCommonProperties);
            revisionData.Streams = _environment.StreamKinds.Select(x =>
             {
                 string path = string.Empty;
                 try
                 {
                     // A stream that cannot be read keeps an empty path, so Streams always holds
                     // one entry for each configured stream kind.
                     path = docVer.GetStreamPath(x);
                 }
                 catch
                 {
                 }
                 return (x.ToString(), path);
             }).ToList();
            // CustomValues stays unset when the document type has no list or an empty one.
            if (_environment.DocTypeProperties.TryGetValue(docType, out List<string> lst) && lst.Count > 0)
            {
                revisionData.CustomValues = rep.LoadPropertyValues(docVer, lst);
            }
            if (docVer is BCHybridMainDocument mainDoc)
            {
                revisionData.HybridParts = mainDoc.HybridParts().Select(x =>
                {
                    // Unlike the main streams, a failure here is not caught and ends the whole
                    // chunk.
                    return new DocHybridPartData { Name = x.DisplayName, Content = x.GetStreamPath(BCDocument.StreamKind.skContent) };
                }).ToList();
            }
            return revisionData;
        }

        /// <summary>
        /// Loads one chunk of projects in a single repository session; ToList runs the lazy Select
        /// before the repository is disposed.
        /// </summary>
        List<DocProject> ChunkRun(IEnumerable<string> chunkIDs)
        {
            using (var rep = new BCRepository(_environment.RepositoryName))
            {
                return chunkIDs.Select(prjId =>
                {
                    _cancelationToken.ThrowIfCancellationRequested();
                    var prj = rep.GetFSObject(prjId) as BCProject;
                    var project = new DocProject { ProjectId = prjId, ProjectType = prj.ProjectDefinition.Name, Path = prj.Path };
                    project.CommonValues = rep.LoadPropertyValues(prj, _environment.PrjCommonProperties);
                    // The project definition name picks the type-specific property list, and
                    // CustomValues stays unset when that list is missing or empty.
                    if (_environment.PrjTypeProperties.TryGetValue(project.ProjectType, out List<string> lst) && lst.Count > 0)
                    {
                        project.CustomValues = rep.LoadPropertyValues(prj, lst);
                    }
                    return project;
                }).ToList();
            }
        }
    }
}
