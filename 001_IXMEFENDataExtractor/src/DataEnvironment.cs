/*
 * Builds a catalog of the property names on a repository's document types and project folder
 * types, plus the subset that every type shares. The constructor does all the work inside one
 * server session and repository transaction. It reads the definitions and fills the four public
 * collections, which are then final for callers. Each entry is a "PropertySet.Property" string
 * taken only from unlocked property sets, sorted by set name and then by property name. The result
 * is logged, and optionally dumped as indented JSON.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BlueCieloECM.InnoCielo.Meridian.Server;
using IXMEFEN.DataExtractor.Util;
using BlueCieloECM.InnoCielo.Interop.AMOm;
using Newtonsoft.Json;
using BlueCieloECM.InnoCielo.Meridian;

namespace IXMEFEN.DataExtractor
{
    class DataEnvironment
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Used both as the key to open the server session and as the name kept for callers.
    /// </summary>
    public string RepositoryName;
        private Settings _settings;

        /// <summary>
        /// Keyed by document type name; each value is the type's sorted "Set.Property" list.
        /// </summary>
        public Dictionary<string, List<string>> DocTypeProperties;
        /// <summary>
        /// Keyed by project definition name; a definition without a folder type maps to an empty
        /// list.
        /// </summary>
        public Dictionary<string, List<string>> PrjTypeProperties;
        public List<string> DocCommonProperties;
        public List<string> PrjCommonProperties;

        /// <summary>
        /// Document stream kinds offered to callers, in the order listed; the constructor itself
        /// does not read this array.
        /// </summary>
        public BCDocument.StreamKind[] StreamKinds = new[] { 
            BCDocument.StreamKind.Metadata,
            BCDocument.StreamKind.Native,
            BCDocument.StreamKind.Attachment,
            BCDocument.StreamKind.Annotation,
            BCDocument.StreamKind.PDF,
            BCDocument.StreamKind.Thumbnail,
            BCDocument.StreamKind.OCR,
            BCDocument.StreamKind.Text
        };

        public DataEnvironment(string repositoryName, Settings settings)
        {
            RepositoryName = repositoryName;
            _settings = settings;

            DocTypeProperties = new Dictionary<string, List<string>>();
            PrjTypeProperties = new Dictionary<string, List<string>>();

            // Session and transaction are disposed when this block ends, so every read of
            // rt.Definition must stay inside it.
            using (var session = new SqlExecuter(repositoryName).Repository.ConnectServer())   
            using (var rt = new BCRepositoryTransaction(session.UnderlyingObject as IAMSession))
            {             
                // ToDictionary throws if two document types share a name. A set whose IsLocked()
                // result is not zero is skipped entirely. For example, set "Doc" with properties
                // Title and Number yields "Doc.Number", "Doc.Title".
                DocTypeProperties = rt.Definition.DocumentTypes
                    .ToDictionary(dt => dt.Name,
                                  dt => dt.AllPropertySets
                                        .Where(x => ((x.UnderlyingObject as IPersistAMObject).AMObject as IAMExtendedObject).IsLocked() == 0)
                                        .OrderBy(x => x.Name)
                                        .Aggregate(new List<string>(), (acc, ps) =>
                                        {
                                            // Sets are ordered before this call and properties
                                            // within each set here, so the list is grouped by set
                                            // and sorted inside each group.
                                            acc.AddRange(ps.PropertyDefs.OrderBy(x => x.Name).Select(x => ps.Name + "." + x.Name));
                                            return acc;
                                        }));

                PrjTypeProperties = rt.Definition.ProjectDefinitions
                    .ToDictionary(pd => pd.Name,
                                  pd =>
                                  {
                                      var ftype = pd.FolderType;
                                      var res = new List<string>();

                                      // A definition with no folder type keeps the empty list
                                      // created above.
                                      if (ftype != null)
                                      {
                                          res = ftype.PropertySets
                                                     .Where(x => ((x.UnderlyingObject as IPersistAMObject).AMObject as IAMExtendedObject).IsLocked() == 0)
                                                     .OrderBy(x => x.Name)
                                                     .Aggregate(res, (acc, ps) =>
                                                     {
                                                         acc.AddRange(ps.PropertyDefs.OrderBy(x => x.Name).Select(x => ps.Name + "." + x.Name));
                                                         return acc;
                                                     });
                                      }

                                      return res;
                                  });

                // Fold to the properties every document type shares. Aggregate without a seed
                // throws when the repository has no document types. An entry survives only if the
                // next type has the same set and property name. For example, {Doc.Title,
                // Doc.Number} and {Doc.Title} leave {Doc.Title}.
                DocCommonProperties = rt.Definition.DocumentTypes
                    .Aggregate(new List<List<string>>(), (acc, x) =>
                    {
                        // The lists added here are the same instances held in DocTypeProperties.
                        // With only one document type, DocCommonProperties is that type's own
                        // list.
                        acc.Add(DocTypeProperties[x.Name]);
                        return acc;
                    })
                    .Aggregate((common, next) =>
                    {
                        // Set names present in the next type; a common entry whose set is absent
                        // there is dropped at once.
                        var nextSets = next.Select(x => x.Split('.')[0]).Distinct();
                        return common.Where(x => nextSets.Contains(x.Split('.')[0]))
                                .Aggregate(new List<string>(), (newAcc, x) =>
                                {
                                    var setName = x.Split('.')[0];
                                    // Matching on setName plus "." keeps set "Doc" from matching
                                    // entries of a set such as "DocExtra".
                                    var setProps = next.Where(y => y.StartsWith(setName + "."))                                                      
                                                      .Select(y => y.Split('.')[1])
                                                      .Distinct();
                                    // A property survives only if the next type has it under the
                                    // same set name. The whole fold is order-independent only
                                    // because it is an intersection.
                                    newAcc.AddRange(x.Split('.')[1].Split("|".ToCharArray())
                                                      .Where(prp => setProps.Contains(prp))
                                                      .Select(prp => setName + "." + prp));
                                    return newAcc;
                                });
                                      
                    });


                // Only project definitions with a folder type take part, since the others have
                // empty lists and would empty the whole intersection. If no definition has a
                // folder type, the result is empty.
                PrjCommonProperties = rt.Definition.ProjectDefinitions
                    .Where(x => x.FolderType != null)
                    .Aggregate(new List<List<string>>(), (acc, x) =>
                    {
                        // Every key looked up here exists, because PrjTypeProperties was built
                        // from the same ProjectDefinitions.
                        acc.Add(PrjTypeProperties[x.Name]);
                        return acc;
                    })
                    .DefaultIfEmpty(new List<string>())
                    .Aggregate((common, next) =>
                    {
                        var nextSets = next.Select(x => x.Split('.')[0]).Distinct();
                        return common.Where(x => nextSets.Contains(x.Split('.')[0]))
                                .Aggregate(new List<string>(), (newAcc, x) =>
                                {
                                    var setName = x.Split('.')[0];
                                    var setProps = next.Where(y => y.StartsWith(setName + "."))
                                                      .Select(y => y.Split('.')[1])
                                                      .Distinct();
                                    newAcc.AddRange(x.Split('.')[1].Split("|".ToCharArray())
                                                      .Where(prp => setProps.Contains(prp))
                                                      .Select(prp => setName + "." + prp));
                                    return newAcc;
                                });

                    });


                Log.Info("DataEnv initialized");
                // The dump includes every property list, so its size grows with the number of
                // types and sets.
                if (_settings.ShowEnvironment)
                    Log.Info(JsonConvert.SerializeObject(new { DocTypeProperties, PrjTypeProperties, DocCommonProperties, PrjCommonProperties }, Formatting.Indented));
               
            }

        }

      
    }
}
