using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// An error the routing engine recorded for an instance of a business process (bp_instance_error).
    /// </summary>
    [DataContract(Name = "instanceError", Namespace = "")]
    public class InstanceErrorDC
    {
        /// <summary>What the error is about (RecordTypes: an instance).</summary>
        [DataMember(Name = "type")]
        public int Type { get; set; }

        /// <summary>When it happened, in the signed-in user's time zone.</summary>
        [DataMember(Name = "date")]
        public DateTime Date { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    [CollectionDataContract(Name = "instanceErrors", Namespace = "", ItemName = "instanceError")]
    public class InstanceErrorDCList : BaseModelList<InstanceErrorDC>
    {
    }
}
