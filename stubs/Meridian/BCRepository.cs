// Stand-in for the Meridian server API: a repository read from the vault file "<name>.json" in the
// current folder, with its searches, property values and definition session.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BlueCieloECM.InnoCielo.Interop.AMOm;

namespace BlueCieloECM.InnoCielo.Meridian.Server
{
    public enum OperatorKind
    {
        EqualCaseInsensitive
    }

    public class BCRepository : IDisposable
    {
        internal readonly Vault Vault;

        public BCRepository(string repositoryName)
        {
            Vault = Vault.Open(repositoryName);
            Environment = new BCEnvironment(Vault);
        }

        public BCEnvironment Environment { get; }

        internal BCDefinition Definition => _definition ??= new BCDefinition(Vault);
        private BCDefinition _definition;

        public BCSession ConnectServer() => new BCSession(new AMSession(Vault));

        public BCSearchQuery NewSearchQuery() => new BCSearchQuery();

        public BCFolderSearchQuery NewFolderSearchQuery() => new BCFolderSearchQuery();

        /// <summary>One row a document; column 0 is its ID.</summary>
        public BCSearchResult ExecuteQuery(BCSearchQuery query) =>
            new BCSearchResult(Vault.Documents.Select(d => new object[] { d.ID }));

        /// <summary>One row a project that holds a value for every filtered property; column 0 is its ID.</summary>
        public BCSearchResult ExecuteFolderQuery(BCFolderSearchQuery query) =>
            new BCSearchResult(Vault.Projects
                .Where(p => query.Filters.All(f => p.Properties.TryGetValue(f.Property.Key, out var value) && value != null))
                .Select(p => new object[] { p.ID }));

        /// <summary>A document's current version, or a project.</summary>
        public BCFSObject GetFSObject(string id)
        {
            var document = Vault.Documents.FirstOrDefault(d => d.ID == id);
            if (document != null) return BCDocument.Create(this, document, document.Versions.Count - 1);
            var project = Vault.Projects.FirstOrDefault(p => p.ID == id);
            if (project != null) return new BCProject(this, project);
            throw new KeyNotFoundException($"No object '{id}' in repository");
        }

        internal BCDocument GetVersion(string versionId)
        {
            var (document, index) = Vault.VersionsById[versionId];
            return BCDocument.Create(this, document, index);
        }

        /// <summary>The values of the "Set.Property" names in their order, null where unset.</summary>
        public object[] LoadPropertyValues(BCFSObject fsObject, IEnumerable<string> propertyNames) =>
            propertyNames.Select(name => fsObject.Properties.TryGetValue(name, out var value) ? value : null).ToArray();

        public void Dispose()
        {
        }
    }

    public class BCSession : IDisposable
    {
        internal BCSession(IAMSession session)
        {
            UnderlyingObject = session;
        }

        public object UnderlyingObject { get; }

        public void Dispose()
        {
        }
    }

    public class BCSearchQuery : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class BCFolderSearchQuery : BCSearchQuery
    {
        internal readonly List<BCPropertyFilter> Filters = new List<BCPropertyFilter>();

        public BCPropertyFilter NewPropertyFilter()
        {
            var filter = new BCPropertyFilter();
            Filters.Add(filter);
            return filter;
        }
    }

    public class BCPropertyFilter
    {
        public BCPropertyDef Property { get; set; }
        public OperatorKind Operator { get; set; }
    }

    public class BCSearchResult : IDisposable
    {
        private readonly List<object[]> _rows;

        internal BCSearchResult(IEnumerable<object[]> rows)
        {
            _rows = rows.ToList();
        }

        /// <summary>Rows from startRow on, count of them or all where count is negative, each an object[] of columns.</summary>
        public object GetMultipleRowColumns(int startRow, int count) =>
            _rows.Skip(startRow).Take(count < 0 ? _rows.Count : count).Cast<object>().ToArray();

        public void Dispose()
        {
        }
    }

    public class BCEnvironment
    {
        internal BCEnvironment(Vault vault)
        {
            PropertySets = new BCNamedCollection<BCPropertySet>(vault.PropertySets.Select(ps => new BCPropertySet(ps)), ps => ps.Name);
        }

        public BCNamedCollection<BCPropertySet> PropertySets { get; }
    }

    /// <summary>Definitions read through a server session.</summary>
    public class BCRepositoryTransaction : IDisposable
    {
        public BCRepositoryTransaction(IAMSession session)
        {
            Definition = new BCDefinition(((AMSession)session).Vault);
        }

        public BCDefinition Definition { get; }

        public void Dispose()
        {
        }
    }

    public class BCDefinition
    {
        internal BCDefinition(Vault vault)
        {
            var sets = new BCEnvironment(vault).PropertySets;
            DocumentTypes = vault.DocumentTypes.Select(dt => new BCDocumentType(dt.Name, dt.PropertySets.Select(n => sets[n]).ToList())).ToList();
            ProjectDefinitions = vault.ProjectDefinitions.Select(pd => new BCProjectDefinition(pd.Name,
                pd.FolderType == null ? null : new BCFolderType(pd.FolderType.Select(n => sets[n]).ToList()))).ToList();
        }

        public IEnumerable<BCDocumentType> DocumentTypes { get; }
        public IEnumerable<BCProjectDefinition> ProjectDefinitions { get; }
    }

    public class BCDocumentType
    {
        internal BCDocumentType(string name, IEnumerable<BCPropertySet> propertySets)
        {
            Name = name;
            AllPropertySets = propertySets;
        }

        public string Name { get; }
        public IEnumerable<BCPropertySet> AllPropertySets { get; }
    }

    public class BCProjectDefinition
    {
        internal BCProjectDefinition(string name, BCFolderType folderType)
        {
            Name = name;
            FolderType = folderType;
        }

        public string Name { get; }
        public BCFolderType FolderType { get; }
    }

    public class BCFolderType
    {
        internal BCFolderType(IEnumerable<BCPropertySet> propertySets)
        {
            PropertySets = propertySets;
        }

        public IEnumerable<BCPropertySet> PropertySets { get; }
    }

    public class BCPropertySet
    {
        internal BCPropertySet(VaultPropertySet propertySet)
        {
            Name = propertySet.Name;
            PropertyDefs = new BCNamedCollection<BCPropertyDef>(propertySet.Properties.Select(p => new BCPropertyDef(Name, p)), pd => pd.Name);
            var underlying = new PersistAMObject();
            underlying.AMObject.Locked = propertySet.Locked;
            UnderlyingObject = underlying;
        }

        public string Name { get; }
        public BCNamedCollection<BCPropertyDef> PropertyDefs { get; }
        public object UnderlyingObject { get; }
    }

    public class BCPropertyDef
    {
        internal BCPropertyDef(string setName, string name)
        {
            Name = name;
            Key = setName + "." + name;
        }

        public string Name { get; }
        internal string Key { get; }
    }

    /// <summary>Items looked up by their Name.</summary>
    public class BCNamedCollection<T> : KeyedCollection<string, T>
    {
        private readonly Func<T, string> _name;

        internal BCNamedCollection(IEnumerable<T> items, Func<T, string> name)
        {
            _name = name;
            foreach (var item in items) Add(item);
        }

        protected override string GetKeyForItem(T item) => _name(item);
    }
}
