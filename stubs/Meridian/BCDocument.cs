// Stand-in for the Meridian server API: documents with their versions, streams, hybrid parts and
// references, and projects, all read from the repository's vault file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BlueCieloECM.InnoCielo.Interop.AMOm;

namespace BlueCieloECM.InnoCielo.Meridian.Server
{
    public class BCCollection<T> : Collection<T>
    {
        internal BCCollection(IList<T> items) : base(items)
        {
        }
    }

    public class BCReadOnlyCollection<T> : ReadOnlyCollection<T>
    {
        internal BCReadOnlyCollection(IList<T> items) : base(items)
        {
        }
    }

    public abstract class BCFSObject
    {
        public string ID { get; protected set; }
        public string Path { get; protected set; }
        internal abstract Dictionary<string, object> Properties { get; }
    }

    public class BCProject : BCFSObject
    {
        private readonly VaultProject _project;

        internal BCProject(BCRepository repository, VaultProject project)
        {
            _project = project;
            ID = project.ID;
            Path = project.Path;
            ProjectDefinition = repository.Definition.ProjectDefinitions.First(pd => pd.Name == project.Definition);
        }

        public BCProjectDefinition ProjectDefinition { get; }
        internal override Dictionary<string, object> Properties => _project.Properties;
    }

    /// <summary>One version of a document.</summary>
    public class BCDocument : BCFSObject
    {
        public enum StreamKind
        {
            Metadata,
            Native,
            Attachment,
            Annotation,
            PDF,
            Thumbnail,
            OCR,
            Text,
            skContent
        }

        private readonly BCRepository _repository;
        private protected readonly VaultVersion _version;

        internal static BCDocument Create(BCRepository repository, VaultDocument document, int index) =>
            document.Versions[index].Parts == null
                ? new BCDocument(repository, document, index)
                : new BCHybridMainDocument(repository, document, index);

        internal BCDocument(BCRepository repository, VaultDocument document, int index)
        {
            _repository = repository;
            _version = document.Versions[index];
            ID = document.ID;
            Path = _version.Path;
            Versionable = new BCVersionable(_version, () => document.Versions.Select((v, i) => Create(repository, document, i)).ToList());
        }

        public BCVersionable Versionable { get; }
        public string DocumentTypeName => _version.DocumentType;
        public string ProjectScopeID => _version.ProjectScopeID;
        internal override Dictionary<string, object> Properties => _version.Properties;

        public string GetStreamPath(StreamKind kind) =>
            _version.Streams.TryGetValue(kind, out var path) ? path : throw new InvalidOperationException($"Version {_version.VersionID} has no {kind} stream");

        /// <summary>References whose source is this version.</summary>
        public BCCollection<BCDocRef> OutgoingDocRefs() =>
            new BCCollection<BCDocRef>(References(r => r.Source == _version.VersionID));

        /// <summary>References whose destination is this version.</summary>
        public BCReadOnlyCollection<BCDocRef> IncomingDocRefs() =>
            new BCReadOnlyCollection<BCDocRef>(References(r => r.Destination == _version.VersionID));

        private List<BCDocRef> References(Func<VaultReference, bool> predicate) =>
            _repository.Vault.References.Where(predicate).Select(r => new BCDocRef(_repository, r)).ToList();
    }

    public class BCHybridMainDocument : BCDocument
    {
        internal BCHybridMainDocument(BCRepository repository, VaultDocument document, int index) : base(repository, document, index)
        {
        }

        public IEnumerable<BCHybridPart> HybridParts() => _version.Parts.Select(p => new BCHybridPart(p.Key, p.Value));
    }

    public class BCHybridPart
    {
        private readonly string _content;

        internal BCHybridPart(string displayName, string content)
        {
            DisplayName = displayName;
            _content = content;
        }

        public string DisplayName { get; }

        public string GetStreamPath(BCDocument.StreamKind kind) =>
            kind == BCDocument.StreamKind.skContent && _content != null ? _content : throw new InvalidOperationException($"Part {DisplayName} has no {kind} stream");
    }

    public class BCVersionable
    {
        private readonly Lazy<BCReadOnlyCollection<BCDocument>> _versions;

        internal BCVersionable(VaultVersion version, Func<IList<BCDocument>> versions)
        {
            VersionID = version.VersionID;
            EffectivityStart = version.EffectivityStart;
            _versions = new Lazy<BCReadOnlyCollection<BCDocument>>(() => new BCReadOnlyCollection<BCDocument>(versions()));
        }

        public string VersionID { get; }
        public DateTime EffectivityStart { get; }
        /// <summary>All versions of the document, oldest first.</summary>
        public BCReadOnlyCollection<BCDocument> Versions => _versions.Value;
    }

    public class BCDocRefType
    {
        internal BCDocRefType(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class BCDocRef
    {
        internal BCDocRef(BCRepository repository, VaultReference reference)
        {
            ID = reference.ID;
            DisplayName = reference.DisplayName;
            DocRefType = new BCDocRefType(reference.Type);
            Source = repository.GetVersion(reference.Source);
            Destination = repository.GetVersion(reference.Destination);
            var underlying = new PersistAMObject();
            underlying.AMObject.EffectivityStartDate = reference.EffectivityStart;
            underlying.AMObject.EffectivityEndDate = reference.EffectivityEnd ?? default;
            UnderlyingObject = underlying;
        }

        public string ID { get; }
        public string DisplayName { get; }
        public BCDocRefType DocRefType { get; }
        public BCDocument Source { get; }
        public BCDocument Destination { get; }
        public object UnderlyingObject { get; }
    }
}
