/*
 * Runs DataEnvironment and DataCollector in-process against vault files and checks two rules
 * through their results. The first reads the Sample vault beside the test binaries. It checks how
 * reference entries that share an ID are merged, which revisions and indexes they keep, and how
 * records are ordered. The second writes small vaults and checks which Set.Property names count
 * for each type and which count as common.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IXMEFEN.DataExtractor;
using Xunit;

namespace IXMEFEN.Tests
{
    public class DataExtractorRulesTests
    {
        private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "Sample");

        [Fact]
        public void ReferencesAreMergedByIdKeepingTheEarliestRevisionsWithResolvedIndexes()
        {
            var settings = new Settings(new[] { "-FilePath", $"rules-{Guid.NewGuid():N}.csv" });
            // Each record pairs a sort key (Item1) with a DocRevision or a DocReference (Item2).
            var records = new DataCollector(new DataEnvironment(Sample, settings), settings, CancellationToken.None).CollectRevisionsAndReferences();
            // ToDictionary throws on a repeated RefId, so this line also requires exactly one
            // merged record per reference ID.
            var references = records.Select(r => r.Item2).OfType<DocReference>().ToDictionary(r => r.RefId);

            // R-003 ended before it was first seen.
            Assert.Equal(new[] { "R-001", "R-002", "R-004" }, references.Keys.OrderBy(k => k));
            // R-001 is seen first from D-001's second revision, then from its first, and keeps the first.
            var r1 = references["R-001"];
            // Indexes are positions in the document's version list, oldest first, so D-001.1 is
            // index 0.
            Assert.Equal(("D-001.1", 0, "D-003.1", 0), (r1.SrcVerId, r1.SrcVerIndex, r1.DstVerId, r1.DstVerIndex));
            Assert.Equal("Site plan (rev B)", r1.RefName);
            // R-002 starts before its destination revision, so it moves to that revision's time.
            var r2 = references["R-002"];
            // A destination index of 1 is the destination document's second revision.
            Assert.Equal((0, 1, new DateTime(2024, 3, 10, 14, 30, 0)), (r2.SrcVerIndex, r2.DstVerIndex, r2.From));
            // Comparing the keys with a sorted copy requires the whole list to be in
            // non-decreasing time order.
            Assert.Equal(records.Select(r => r.Item1).OrderBy(d => d), records.Select(r => r.Item1));
            // On equal times a revision comes before a reference.
            Assert.Equal(new[] { "D-004.2", "R-004" }, records.TakeLast(2).Select(r => (r.Item2 as DocRevision)?.VerId ?? ((DocReference)r.Item2).RefId));
        }

        [Fact]
        public void CommonPropertiesAreTheUnlockedOnesThatEveryTypeShares()
        {
            // The name is passed without ".json", which Vault.Open adds when it reads the file; a
            // GUID keeps runs apart.
            var vault = Path.Combine(AppContext.BaseDirectory, $"rules-{Guid.NewGuid():N}");
            File.WriteAllText(vault + ".json", """
                {
                  "PropertySets": [
                    { "Name": "S2", "Properties": [ "C" ] },
                    { "Name": "S1", "Properties": [ "B", "A" ] },
                    { "Name": "L", "Locked": true, "Properties": [ "X" ] }
                  ],
                  "DocumentTypes": [ { "Name": "T1", "PropertySets": [ "S2", "S1", "L" ] }, { "Name": "T2", "PropertySets": [ "L", "S1" ] } ],
                  "ProjectDefinitions": [ { "Name": "D1", "FolderType": [ "S2", "S1" ] }, { "Name": "D2" }, { "Name": "D3", "FolderType": [ "S2", "L" ] } ]
                }
                """);
            var environment = new DataEnvironment(vault, new Settings(Array.Empty<string>()));

            // The locked set L adds nothing, and the names come sorted although T1 lists S2 first
            // and S1 lists B before A.
            Assert.Equal(new[] { "S1.A", "S1.B", "S2.C" }, environment.DocTypeProperties["T1"]);
            // Common means present in every type: T1 has S1.A, S1.B, S2.C and T2 has S1.A, S1.B.
            Assert.Equal(new[] { "S1.A", "S1.B" }, environment.DocCommonProperties);
            Assert.Empty(environment.PrjTypeProperties["D2"]);
            // D1 gives S1.A, S1.B, S2.C and D3 gives S2.C. D2 has no folder type and does not
            // empty the intersection, so only definitions with a folder type are counted.
            Assert.Equal(new[] { "S2.C" }, environment.PrjCommonProperties);

            // No project definition has a folder type.
            File.WriteAllText(vault + "-bare.json", """{ "PropertySets": [], "DocumentTypes": [ { "Name": "T1", "PropertySets": [] } ], "ProjectDefinitions": [ { "Name": "D2" } ] }""");
            // With no folder type anywhere the common list is empty rather than an error.
            Assert.Empty(new DataEnvironment(vault + "-bare", new Settings(Array.Empty<string>())).PrjCommonProperties);
        }
    }
}
