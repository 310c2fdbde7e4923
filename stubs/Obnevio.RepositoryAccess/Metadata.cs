// Stand-in for the metadata types of the maker's document repository client (Obnevio.RepositoryAccess: field
// templates, fields, volumes and entry link types), which cannot be had here. The info objects are plain data;
// reading them asks the repository server through the session, which fails here (see Session).
// Written from the callers in part 001 (the repository profile data contracts and services).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    /// <summary>What a user may do with a field.</summary>
    [Flags]
    public enum FieldRights
    {
        None = 0,
        Edit = 1
    }

    /// <summary>What a user may do with a volume.</summary>
    [Flags]
    public enum VolumeRights
    {
        None = 0,
        Read = 1
    }

    /// <summary>How volumes are listed.</summary>
    public enum VolumeReaderOptions
    {
        None,
        /// <summary>Lists the volumes the user may not browse too, their rights telling which ones may be read.</summary>
        TrustWaiver
    }

    /// <summary>A field of the repository.</summary>
    public interface IFieldInfo
    {
        int Id { get; }
        string Name { get; }
    }

    /// <summary>A field template of the repository.</summary>
    public interface ITemplateInfo
    {
        int Id { get; }
        string Name { get; }
    }

    /// <summary>A field of the repository, as read from the server.</summary>
    public class FieldInfo : IFieldInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>True when every document must have a value in the field.</summary>
        public bool IsRequired { get; set; }

        /// <summary>The signed-in user's rights to the field.</summary>
        public FieldRights EffectiveRights { get; set; }

        public FieldRights GetEffectiveRights()
        {
            return EffectiveRights;
        }
    }

    /// <summary>A field template of the repository, as read from the server.</summary>
    public class TemplateInfo : ITemplateInfo
    {
        private readonly List<FieldInfo> fields = new List<FieldInfo>();
        private readonly HashSet<string> requiredFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>The template's fields.</summary>
        public IList<FieldInfo> Fields { get { return fields; } }

        /// <summary>The names of the fields that the template requires (whether or not the field itself is required).</summary>
        public ISet<string> RequiredFieldNames { get { return requiredFields; } }

        public bool IsFieldRequiredForTemplate(string fieldName)
        {
            return requiredFields.Contains(fieldName);
        }
    }

    /// <summary>The templates of a repository, as listed by the server.</summary>
    public class TemplateInfoReader : IEnumerable<TemplateInfo>
    {
        private readonly IEnumerable<TemplateInfo> templates;

        public TemplateInfoReader(IEnumerable<TemplateInfo> templates)
        {
            this.templates = templates;
        }

        public IEnumerator<TemplateInfo> GetEnumerator() { return templates.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The fields of a repository, as listed by the server.</summary>
    public class FieldInfoReader : IEnumerable<FieldInfo>
    {
        private readonly IEnumerable<FieldInfo> fields;

        public FieldInfoReader(IEnumerable<FieldInfo> fields)
        {
            this.fields = fields;
        }

        public IEnumerator<FieldInfo> GetEnumerator() { return fields.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Reads the field templates of a repository.</summary>
    public static class Template
    {
        public static TemplateInfoReader EnumAll(Session session)
        {
            return session.Request<TemplateInfoReader>("list the field templates");
        }

        /// <summary>The template's properties (its translated names among them), serialized.</summary>
        public static string GetProperties(int templateId, Session session)
        {
            return session.Request<string>("read the properties of field template " + templateId);
        }
    }

    /// <summary>Reads the fields of a repository.</summary>
    public static class Field
    {
        public static FieldInfoReader EnumAll(Session session)
        {
            return session.Request<FieldInfoReader>("list the fields");
        }

        public static FieldInfo GetInfo(int fieldId, Session session)
        {
            return session.Request<FieldInfo>("read field " + fieldId);
        }

        public static FieldInfo GetInfo(string fieldName, Session session)
        {
            return session.Request<FieldInfo>("read field '" + fieldName + "'");
        }

        /// <summary>The field's properties (its translated names among them), serialized.</summary>
        public static string GetProperties(int fieldId, Session session)
        {
            return session.Request<string>("read the properties of field " + fieldId);
        }
    }

    /// <summary>A volume of the repository, as read from the server.</summary>
    public class VolumeInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>The signed-in user's rights to the volume.</summary>
        public VolumeRights EffectiveRights { get; set; }

        public VolumeRights GetEffectiveRights()
        {
            return EffectiveRights;
        }
    }

    /// <summary>Reads the volumes of a repository.</summary>
    public static class Volume
    {
        public static IEnumerable<VolumeInfo> EnumAll(VolumeReaderOptions options, Session session)
        {
            return session.Request<IEnumerable<VolumeInfo>>("list the volumes");
        }
    }

    /// <summary>A kind of link between two entries (its two ends' labels).</summary>
    public class EntryLinkTypeInfo
    {
        public int Id { get; set; }
        public string SourceLabel { get; set; }
        public string TargetLabel { get; set; }
    }

    /// <summary>Reads the entry link types of a repository.</summary>
    public static class EntryLinkType
    {
        public static IEnumerable<EntryLinkTypeInfo> EnumAll(Session session)
        {
            return session.Request<IEnumerable<EntryLinkTypeInfo>>("list the entry link types");
        }

        public static EntryLinkTypeInfo GetInfo(int linkTypeId, Session session)
        {
            return session.Request<EntryLinkTypeInfo>("read entry link type " + linkTypeId);
        }
    }
}
