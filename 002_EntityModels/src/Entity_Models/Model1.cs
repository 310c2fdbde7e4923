/*
 * Defines data-carrying classes for business-process instances, their steps, submitted attribute
 * values and attachments, plus one helper that recognises grouped dataset field types. The helper
 * dataset_group_type treats only "address" as a group, and for it returns the names of the
 * CollectionAddresses members as sub-item names. The other classes hold values in public fields or
 * properties and contain no logic.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class dataset_group_type
    {
        /// <summary>
        /// DatasetItems returns these member names as strings in declaration order, so renaming or
        /// reordering a member changes the item names and order callers receive.
        /// </summary>
        enum CollectionAddresses {Address1, Address2, City, State, Postal, Country }
        /// <summary>
        /// Matching is exact and case-sensitive: "address" gives true, while "Address", an empty
        /// string or null reach the fallback and give false. Keep this switch in step with the one
        /// in DatasetItems.
        /// </summary>
        public static bool IsDatasetGroup(string type)
        {
            switch (type)
            {
                case "address" : return true;
            }
            return false;
        }
        /// <summary>
        /// For "address" this yields six names, Address1 through Country. Any other type, including
        /// null, gets an empty list rather than null, so callers can iterate without a null check.
        /// A new list is built on every call, so callers may change it freely.
        /// </summary>
        public static List<string> DatasetItems(string type)
        {
            switch (type)
            {
                case "address": return Enum.GetNames(typeof(CollectionAddresses)).ToList();
            }
            return new List<string>();
        }
        
    }

    public class BPFormDef
    {
       public int id;
       public string name;
    }

    public class BPAttachDef
    {
       public int bp_data_id;
       public string file_name;
    }

    public class BPSubDef
    {
       public int process_id;
       public int submission_id;
       public int step_id;
    }

    public class BPInstanceView
    {
       public int bp_id { get; set; }
       public int process_id { get; set; }
       public int bp_instance_id { get; set; }
       public int? submission_id { get; set; }
       public Object attribute_list { get; set; }
       public int status { get; set; }
       public string action { get; set; }
       public string action_by { get; set; }
       public string step_name { get; set; }
       public DateTime? update_date { get; set; }
       public int? form_id { get; set; }
       public string form_name { get; set; }
       public Object key { get; set; }
    }

    public class BPInstancePreviousView
    {
       /// <summary>
       /// Dates and elapsed time are held as strings here, unlike the DateTime? fields of
       /// BPInstanceView, so comparing or sorting them needs parsing first.
       /// </summary>
       public string start_date { get; set; }
       public string finish_date { get; set; }
       public string elapsed_time { get; set; }
       public string status { get; set; }
       public string step_name { get; set; }
       public string step_type { get; set; }
       public string action { get; set; }
       public string action_by { get; set; }
       public string archived_approver { get; set; }
       public IEnumerable<AttributeData> attribute_list { get; set; }
       public int submission_id { get; set; }
       public string resumeId { get; set; }
       public string comments { get; set; }
       public string submission_ip_address { get; set; }
    }

    public class AttributeData
    {
       public int attribute_id { get ; set ;}
       public string attribute_name { get; set; }
       public IEnumerable<string> values { get; set; }
       public string attribute_type { get; set; }
    }

    public class AttributeData_Attachment_Downloadable
    {
       public int attribute_id { get ; set ;}
       public string attribute_name { get; set; }
       /// <summary>
       /// Each attribute holds a sequence of attachment lists rather than a flat list of files.
       /// </summary>
       public IEnumerable<IEnumerable<AttachmentDetails>> file { get; set; }
       public string attribute_type { get; set; }
    }

    public class AttachmentDetails
    {
       /// <summary>
       /// The id is a long, while the other ids in this file are int.
       /// </summary>
       public long id { get; set; }
       public string name { get; set; }
    }

    public class PreviousBPInstanceData
    {
       public int bp_instance_id { get; set; }
       public string title { get; set; }
       public List<BPInstancePreviousView> view_list { get; set; }
       public List<AttributeData> attribute_list { get; set; }
       public IEnumerable<AttributeData_Attachment_Downloadable> attachment_list { get; set; }
    }

    public class BPChoiceDefinition
    {
        public string Other { get; set; }
        public string Choices { get; set; }
        public bool IsOtherAllowed { get; set; }
    }

    public class TempBPListData
    {
        public int bp_instance_id { get; set; }
        public string title { get; set; }
        public int main_status { get; set; }
        public int process_id { get; set; }
        public string initiator_ip_address { get; set; }
        /// <summary>
        /// The property shares its type's name; C# resolves member access on it to the property,
        /// and static members through the type.
        /// </summary>
        public cf_user_snapshot cf_user_snapshot { get; set; }
        public DateTime? start_date { get; set; }
        public DateTime? end_date { get; set; }
        public IEnumerable<TempWorkerInstanceData> workerInstance { get; set; }
    }

    public class TempWorkerInstanceData
    {
        public int status { get; set; }
        public DateTime? update_date { get; set; }
        public string name { get; set; }
        public int id { get; set; }
        public string step_type { get; set; }
        public string form_name { get; set; }
        public int form_id { get; set; }
        public cf_bp_worker_instnc_to_resume workerInstanceToResume { get; set; }
        public int workerInstance { get; set; }
    }
}
