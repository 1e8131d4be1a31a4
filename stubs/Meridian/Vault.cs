// Stand-in for the Meridian server API: the vault file "<repository name>.json" that the stand-in
// repository reads instead of a server. Its layout is the one these classes give (see Sample.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BlueCieloECM.InnoCielo.Meridian.Server
{
    internal class Vault
    {
        public List<VaultPropertySet> PropertySets = new List<VaultPropertySet>();
        public List<VaultDocumentType> DocumentTypes = new List<VaultDocumentType>();
        public List<VaultProjectDefinition> ProjectDefinitions = new List<VaultProjectDefinition>();
        public List<VaultProject> Projects = new List<VaultProject>();
        public List<VaultDocument> Documents = new List<VaultDocument>();
        public List<VaultReference> References = new List<VaultReference>();

        [JsonIgnore] public Dictionary<string, (VaultDocument document, int index)> VersionsById;

        public static Vault Open(string repositoryName)
        {
            var vault = JsonConvert.DeserializeObject<Vault>(File.ReadAllText(repositoryName + ".json"));
            vault.VersionsById = vault.Documents
                .SelectMany(d => d.Versions.Select((v, i) => (v.VersionID, (d, i))))
                .ToDictionary(x => x.VersionID, x => x.Item2);
            return vault;
        }
    }

    internal class VaultPropertySet
    {
        public string Name;
        public bool Locked;
        public List<string> Properties = new List<string>();
    }

    internal class VaultDocumentType
    {
        public string Name;
        public List<string> PropertySets = new List<string>();
    }

    internal class VaultProjectDefinition
    {
        public string Name;
        /// <summary>Null where the definition has no folder type; else the folder type's property sets.</summary>
        public List<string> FolderType;
    }

    internal class VaultProject
    {
        public string ID;
        public string Path;
        public string Definition;
        /// <summary>Values by "Set.Property", kept in the types the file gives them.</summary>
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
    }

    internal class VaultDocument
    {
        public string ID;
        /// <summary>Oldest first; the last one is the document's current version.</summary>
        public List<VaultVersion> Versions = new List<VaultVersion>();
    }

    internal class VaultVersion
    {
        public string VersionID;
        public DateTime EffectivityStart;
        public string DocumentType;
        public string Path;
        public string ProjectScopeID;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public Dictionary<BCDocument.StreamKind, string> Streams = new Dictionary<BCDocument.StreamKind, string>();
        /// <summary>Parts of a hybrid document: part name and content path.</summary>
        public Dictionary<string, string> Parts;
    }

    /// <summary>
    /// One reference between a source and a destination version, by version ID. Several entries may
    /// share an ID, one for each pair of revisions that the reference stands for.
    /// </summary>
    internal class VaultReference
    {
        public string ID;
        public string Type;
        public string DisplayName;
        public DateTime EffectivityStart;
        public DateTime? EffectivityEnd;
        public string Source;
        public string Destination;
    }
}
