using System;
using System.Collections.Generic;

namespace E_Forms.Models.ViewModels.Design
{
    /// <summary>
    /// Represents a submission stored in the database
    /// </summary>
    public class SubmissionItem
    {
        /// <summary>
        /// The submission ID
        /// </summary>
        public int SubmissionId { get; set; }
        /// <summary>
        /// The Instance ID
        /// </summary>
        public int InstanceId { get; set; }
        /// <summary>
        /// The current routing step
        /// </summary>
        public string RoutingStep { get; set; }
        /// <summary>
        /// The user who submitted this entry
        /// </summary>
        public string SubmittedBy { get; set; }
        /// <summary>
        /// The Date this entry was submitted
        /// </summary>
        public DateTime SubmittedDate { get; set; }
        /// <summary>
        /// The list of fields filled out for this entry
        /// </summary>
        public List<FieldItem> LstFieldItem { get; set; }
        /// <summary>
        /// The action that occurred on this entry
        /// </summary>
        public String Action { get; set; }

        /// <summary>
        /// Each item is copied into a new FieldItem, so the source list is not shared. Only id,
        /// dataset, position, name and type carry over. SortValue stays null and AppendedValues
        /// starts empty. A null list throws.
        /// </summary>
        public SubmissionItem(List<FieldItem> lfi)
        {
            LstFieldItem = new List<FieldItem>();
            foreach (FieldItem fi in lfi)
            {
                LstFieldItem.Add(new FieldItem(fi.FieldId,
                    fi.DataSetId,
                    fi.Position,
                    fi.FieldName,
                    fi.FieldType));
            }
        }
    }

}
