// Stand-in for the entry types of the maker's document repository client (Obnevio.RepositoryAccess: folders,
// shortcuts and folder listings), which cannot be had here. Reading entries asks the repository server through
// the session, which fails here (see Session). Written from the callers in part 001 (the folder data contract) and
// part 004 (saving a scheduled report's file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Obnevio.RepositoryAccess
{
    /// <summary>The kinds of entry.</summary>
    public enum EntryType
    {
        Folder,
        Document,
        Shortcut
    }

    /// <summary>Which entries a folder listing holds.</summary>
    public enum EntryTypeFilter
    {
        All,
        Folder
    }

    /// <summary>The columns every entry has.</summary>
    public enum SystemColumn
    {
        Id,
        EntryName,
        EntryType
    }

    /// <summary>The order of a listing.</summary>
    public enum SortDirection
    {
        Ascending,
        Descending
    }

    /// <summary>A column of a folder listing.</summary>
    public class ColumnSpecifier
    {
        public ColumnSpecifier(SystemColumn column)
        {
            Column = column;
        }

        public SystemColumn Column { get; private set; }
    }

    /// <summary>What a folder listing holds and how it is sorted.</summary>
    public class EntryListingSettings
    {
        public EntryTypeFilter EntryFilter { get; set; }
        public ColumnSpecifier SortColumn { get; set; }
        public SortDirection SortDirection { get; set; }
    }

    /// <summary>An entry of the repository, as read from the server.</summary>
    public class EntryInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public EntryType EntryType { get; set; }

        /// <summary>The session the entry was read through.</summary>
        public Session Session { get; set; }
    }

    /// <summary>A folder of the repository, as read from the server.</summary>
    public class FolderInfo : EntryInfo
    {
        /// <summary>Lists the folder's entries (asks the server).</summary>
        public IEnumerable<EntryListingRow> OpenFolderListing(EntryListingSettings settings)
        {
            return Session.Request<IEnumerable<EntryListingRow>>("list the entries of folder " + Id);
        }

        /// <summary>Adds a document of the given name holding <paramref name="content"/> to the folder (asks the server); its id.</summary>
        public int ImportDocument(string name, Stream content)
        {
            return Session.Request<int>("import the document " + name + " into folder " + Id);
        }
    }

    /// <summary>A row of a folder listing: the values of its columns.</summary>
    public class EntryListingRow
    {
        private readonly IDictionary<SystemColumn, object> data;

        public EntryListingRow(IDictionary<SystemColumn, object> data)
        {
            this.data = data;
        }

        public object this[SystemColumn column]
        {
            get { return data[column]; }
        }

        public string GetDatumAsString(SystemColumn column)
        {
            object value;
            return data.TryGetValue(column, out value) && value != null ? Convert.ToString(value) : "";
        }
    }

    /// <summary>Reads entries of a repository.</summary>
    public static class Entry
    {
        public static EntryInfo GetEntryInfo(int entryId, Session session)
        {
            return session.Request<EntryInfo>("read entry " + entryId);
        }

        public static EntryInfo GetEntryInfo(string path, Session session)
        {
            return session.Request<EntryInfo>("read entry '" + path + "'");
        }

        /// <summary>The entry a shortcut points to.</summary>
        public static EntryInfo GetShortcutTarget(int shortcutId, Session session)
        {
            return session.Request<EntryInfo>("read the target of shortcut " + shortcutId);
        }

        public static EntryInfo GetShortcutTarget(string path, Session session)
        {
            return session.Request<EntryInfo>("read the target of shortcut '" + path + "'");
        }
    }
}
