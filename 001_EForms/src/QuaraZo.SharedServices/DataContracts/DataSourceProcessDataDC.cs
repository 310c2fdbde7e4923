using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A business process that reads an external data source, with how many of its forms use it.
    /// </summary>
    [DataContract(Name = "dataSourceProcess", Namespace = "")]
    public class DataSourceProcessDC
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "formsUsing")]
        public int FormsUsing { get; set; }
    }

    /// <summary>
    /// A page of the business processes that read an external data source, with their count.
    /// </summary>
    [DataContract(Name = "dataSourceProcesses", Namespace = "")]
    public class DataSourceProcessDataDC
    {
        [DataMember(Name = "businessProcesses")]
        public List<DataSourceProcessDC> BusinessProcesses { get; set; }

        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// A user or a group allowed to use an external data source.
    /// </summary>
    [DataContract(Name = "dataSourceAccount", Namespace = "")]
    public class DataSourceSecurityDC
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "sid")]
        public string Sid { get; set; }

        [DataMember(Name = "isGroup")]
        public bool IsGroup { get; set; }
    }

    [CollectionDataContract(Name = "dataSourceAccounts", Namespace = "", ItemName = "dataSourceAccount")]
    public class DataSourceSecurityDCList : BaseModelList<DataSourceSecurityDC>
    {
    }
}
