/*
 * Plain data holders with public get/set properties and no logic, grouping revisions, per-revision
 * data, named content parts, links between two revisions, and projects. Nothing here validates or
 * fills the instances, so each property keeps its type default (null, zero or DateTime.MinValue)
 * until a caller sets it.
 */
using System;
using System.Collections.Generic;

namespace IXMEFEN.DataExtractor
{
    class DocRevision
    {
        public string DocId { get; set; }
        public string VerId { get; set; }
        public int VerIndex{ get; set; }
        public DateTime From { get; set; }
        public string DocType { get; set; }
        public string Path { get; set; }
    }
    class DocRevisionData
    {
        public string ProjectId { get; set; }
        /// <summary>
        /// CommonValues and CustomValues are untyped object arrays, so only the code that fills
        /// them decides their length and element types.
        /// </summary>
        public object[] CommonValues { get; set; }
        /// <summary>
        /// Each entry pairs a stream kind with that stream's path, empty where the stream can't be
        /// resolved.
        /// </summary>
        public List<(string streamKind, string path)> Streams { get; set; }

        public object[] CustomValues { get; set; }

        public List<DocHybridPartData> HybridParts { get; set; }
    }

    class DocHybridPartData
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }
    class DocReference
    {
        /// <summary>
        /// Each source field has a matching destination field, so one instance records both ends of
        /// the link by id, version id, version index and date.
        /// </summary>
        public string RefId { get; set; }

        public DateTime From { get; set; }

        public string SrcDocId { get; set; }

        public string SrcVerId { get; set; }

        public DateTime SrcFrom { get; set; }

        public int SrcVerIndex { get; set; }

        public string DstDocId { get; set; }

        public string DstVerId { get; set; }

        public int DstVerIndex { get; set; }

        public DateTime DstFrom { get; set; }

        public string RefType { get; set; }

        public string RefName { get; set; }
    }

    class DocProject
    {
        /// <summary>
        /// Nothing here ties DocRevisionData.ProjectId to this value; matching them is left to
        /// callers.
        /// </summary>
        public string ProjectId { get; set; }

        public string ProjectType { get; set; }

        public string Path { get; set; }

        public object[] CommonValues { get; set; }

        public object[] CustomValues { get; set; }


    }
}
