using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using QuaraZo.EntityModels;

namespace E_Forms.Classes
{
    /// <summary>What the form designer's lookup page reads through the provider's context: the form's fields and the tokens.</summary>
    public partial class LookupServiceProvider
    {
        /// <summary>
        /// The form's fields a lookup rule can fill or take its conditions from, in their order; a field of no label
        /// is named by its variable, in brackets.
        /// </summary>
        public List<Field> GetFieldList()
        {
            return _DB.cf_fields.Where(f => f.form_id == this.FormId).OrderBy(f => f.position).ToList()
                .Where(f => !ExcludeFieldType.Contains(f.type))
                .Select(f => new Field
                {
                    FieldId = f.field_id,
                    Type = f.type,
                    Label = string.IsNullOrEmpty(f.label) && f.cf_bp_dataset != null && !string.IsNullOrEmpty(f.cf_bp_dataset.attribute_name)
                        ? "(" + f.cf_bp_dataset.attribute_name + ")" : f.label
                }).ToList();
        }

        /// <summary>The tokens a lookup rule can match to columns (those the session's token substituter supports).</summary>
        public List<LookupTokenDefinition> GetTokenList()
        {
            var tokenSubstituter = TokenSubstitutionFactory.GetHttpSessionTokenSubstituter();
            return tokenSubstituter.GetSupportedTokens()
                .Select(token => new LookupTokenDefinition { Label = tokenSubstituter.GetLabel(token), Type = Convert.ToString((char)token) })
                .ToList();
        }

        /// <summary>
        /// The external databases whose tables or stored procedures the business process may read, by name, with the
        /// kinds of source each offers.
        /// </summary>
        public static List<DataSource> GetDataSourcesOfBusinessProcess(FormsEntities db, int bpId)
        {
            var pool = from d in db.cf_external_databases
                       where d.cf_external_dbtables.Any(dt => dt.cf_business_processes.Any(b => b.bp_id == bpId))
                       || d.cf_external_stored_procedures.Any(ds => ds.cf_business_processes.Any(b => b.bp_id == bpId))
                       select new
                       {
                           d,
                           sc = d.cf_external_stored_procedures.Count > 0,
                           tc = d.cf_external_dbtables.Count > 0
                       };
            return pool.ToList().Select(item => new DataSource
            {
                DBId = item.d.database_id,
                Name = item.d.database_type == (int)SourceType.DataBase || item.d.database_type == (int)SourceType.StoredProcedure
                    ? string.Format("{0} {1} ({2})", item.d.sql_server, item.d.sql_database, item.d.user_account)
                    : string.Format("{0} ({1})", item.d.sql_server, item.d.user_account),
                Types = (item.sc ? (int)SourceType.StoredProcedure : 0) | (item.tc ? (int)SourceType.DataBase : 0)
            }).OrderBy(i => i.Name).ToList();
        }

        /// <summary>
        /// The lists of the lookup page (<see cref="GetLookupList()"/>: the form's lookup rules, fields, tokens and the data
        /// sources of its process) as an object; with <paramref name="excludeDataSources"/> the data sources are left for the
        /// caller to fill (the Web API fills those the user may use).
        /// </summary>
        public LookupList GetLookupList(bool excludeDataSources)
        {
            LookupList list;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(GetLookupList())))
            {
                list = (LookupList)new DataContractJsonSerializer(typeof(LookupList)).ReadObject(stream);
            }
            if (excludeDataSources)
            {
                list.DataSourceList = new List<DataSource>();
            }
            return list;
        }

        /// <summary>The lists of the lookup page, written as <see cref="GetLookupList()"/> writes them.</summary>
        [DataContract(Name = "lookupList", Namespace = "")]
        public class LookupList
        {
            [DataMember(Name = "lookups", Order = 0)]
            public List<LookupRule> Lookups { get; set; }

            [DataMember(Name = "fields", Order = 1)]
            public List<Field> Fields { get; set; }

            [DataMember(Name = "tokens", Order = 2)]
            public List<LookupTokenDefinition> Tokens { get; set; }

            [DataMember(Name = "dataSources", Order = 3)]
            public List<DataSource> DataSourceList { get; set; }

            public string ToJsonString()
            {
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(LookupList)).WriteObject(stream, this);
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
        }
    }
}
