/*
 * Plain data shapes for data sources: a connection profile, a definition that pairs a profile with
 * a list of integer ids, and table, column and bp entries. None of them has any logic.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// Corresponds to cf_datasource_profiles.
    /// </summary>
    public class DataSourceProfile
    {
        public int dbId;
        public int dbType;
        public string displayName;
        public string server, db, user, driver, time, password;
        public bool caseSensitive;
    }

    public class DataSourceDefinition
    {
        public DataSourceProfile profile { get; set; }
        public List<int> bps { get; set; }
    }

    public class DataSourceTable
    {
        public int sourceId { get; set;}
        public string name { get; set; }

        /// <summary>
        /// DefaultValueHandling.Include makes Newtonsoft.Json write allowOffline even when it is
        /// false, so it is not dropped under settings that ignore default values.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool allowOffline { get; set; }
    }

    public class DataSourceTableColumn
    {
        public string name;
    }

    public class DataSourceBp
    {
        public int id;
        public string name;
    }
}
