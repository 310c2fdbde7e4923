/*
 * Builds one submission row for display and defines how its cells sort. SubmissionEntry walks
 * header lists and pulls the matching values out of SystemInfoEntry and WFInfoEntry into system
 * and workflow cells, while form field cells are SubmissionEntryField objects. Both cell types
 * implement IComparable by trying numeric and date parsing before falling back to string
 * comparison. Columns of numbers or dates therefore sort by value rather than as text.
 */
using System;
using System.Collections.Generic;
using FormsResource;

namespace E_Forms.Models.ViewModels.Design
{
    public class SubmissionEntry
    {
        public bool CanBeApprovedByCurrentUser { get; set; }
        public List<SubmissionEntryInfo> SystemInfo { get; set; }
        public List<SubmissionEntryInfo> WFInfo { get; set; }
        public List<SubmissionEntryField> FormFields { get; set; }
        public bool FieldHasMoreThanOneValue { get; set; }

        /// <summary>
        /// The three lists start empty so that the Get methods can add to them straight away.
        /// </summary>
        public SubmissionEntry()
        {
            this.SystemInfo = new List<SubmissionEntryInfo>();
            this.WFInfo = new List<SubmissionEntryInfo>();
            this.FormFields = new List<SubmissionEntryField>();
        }

        /// <summary>
        /// Adds one SystemInfo cell per header, in header order, with its value chosen by the
        /// header's Id. Null values, such as a missing CreatedBy, become empty strings.
        /// </summary>
        public void GetSystemInfoEntry(List<E_Forms.Models.ViewModels.Design.SubmissionHeader4Info> headerList4SysInfo, SystemInfoEntry sysInfoEntry)
        {
            string value = "";
            foreach (SubmissionHeader4Info item in headerList4SysInfo)
            {
                switch (item.Id)
                {
                    case "submissionId":
                        value = sysInfoEntry.SubmissionId.ToString();
                        break;
                    case "created":
                        value = sysInfoEntry.Created.ToString();
                        break;
                    case "createdBy":
                        value = sysInfoEntry.CreatedBy;
                        break;
                    case "updated":
                            // A default DateTime marks a submission that was never updated, so its
                            // cell is left blank instead of showing the minimum date.
                            if(sysInfoEntry.Updated.Equals(new DateTime()))
                                value = "";
                            else    
                                value = sysInfoEntry.Updated.ToString();
                        break;
                    case "updatedBy":
                            value = sysInfoEntry.UpdatedBy;
                        break;
                    default:
                        break;
                }
                SystemInfo.Add(new SubmissionEntryInfo { Field_id = item.Id, Value = value ?? "", Type = item.Type});
            }
        }

        /// <summary>
        /// Adds one WFInfo cell per header, and unknown ids get an empty value. It then appends the
        /// current and last step numbers, so WFInfo ends up with two more cells than there are
        /// headers.
        /// </summary>
        public void GetWfInfoEntry(List<SubmissionHeader4Info> headerList4WfInfo, WFInfoEntry wfInfoEntry)
        {
            string value = "";
            foreach (SubmissionHeader4Info item in headerList4WfInfo)
            {
                switch (item.Id)
                {
                    case "routingStatus":
                        value = wfInfoEntry.RoutingStatus;
                        break;
                    case "currentStep":
                        value = wfInfoEntry.WFStepName;
                        break;
                    case "lastStep":
                        value = wfInfoEntry.WFLastStepName;
                        break;
                    case "lastStatus":
                         value = wfInfoEntry.WFLastStatus;
                        break;
                    case "actionDate":
                         value = wfInfoEntry.Approved.ToString();
                        break;
                    case "actionedBy":
                         value = wfInfoEntry.ApprovedBy;
                        break;
                    case "actionComment":
                        value = wfInfoEntry.Comment;
                        break;
                    default:
                        value = "";
                        break;
                }
                this.WFInfo.Add(new SubmissionEntryInfo { Field_id = item.Id, Value = value ?? "", Type = item.Type});
            }
            // These step-number cells have fixed ids and the type number, whatever headers are
            // passed in.
            this.WFInfo.Add(new SubmissionEntryInfo { Field_id = "currentStepNo", Value = wfInfoEntry.WFStepNumber.ToString(), Type = "number"});
            this.WFInfo.Add(new SubmissionEntryInfo { Field_id = "lastStepNo", Value = wfInfoEntry.WFLastStepNumber.ToString(), Type = "number" });
        }


        
    }
    public class SubmissionEntryField : IComparable
    {
        public int Field_id { get; set; }
        public int Position { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public List<string> MultiValue { get; set; }

        /// <summary>
        /// All parameters are optional, so new SubmissionEntryField() gives id 0, position 0 and a
        /// null type.
        /// </summary>
        public SubmissionEntryField(int field_id = 0, int position = 0, string type = null)
        {
            this.Field_id = field_id;
            this.Position = position;
            this.Type = type;
        }

        /// <summary>
        /// Orders cells by Value, or by the first MultiValue entry when Value is null. Each pair is
        /// tried as int, then decimal, then DateTime, and is compared as text only if a parse fails
        /// on either side. For example, "9" and "10" compare as 9 &lt; 10 and return a negative
        /// number, where text order would put "10" first. "1.5" and "10" fail the int step and
        /// compare as decimals. An argument that is not a SubmissionEntryField, including null,
        /// throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        { 
            SubmissionEntryField temp = obj as SubmissionEntryField;
            if (temp != null)
            {
                 int val_num1, val_num2;
                 decimal val_decimal1, val_decimal2;
                 DateTime val_date1, val_date2;
				 if(this.Value != null && temp.Value != null){
					if (int.TryParse(this.Value, out val_num1) && int.TryParse(temp.Value, out val_num2))
					{
						return val_num1.CompareTo(val_num2);
					}
					else if (decimal.TryParse(Value, out val_decimal1) && decimal.TryParse(temp.Value, out val_decimal2))
					{
						return val_decimal1.CompareTo(val_decimal2);
					}
					else if (DateTime.TryParse(Value, out val_date1) && DateTime.TryParse(temp.Value, out val_date2))
					{
						return val_date1.CompareTo(val_date2);
					}
					else
					{
						// String.CompareTo uses the current culture's ordering, not ordinal order.
						return this.Value.CompareTo(temp.Value);
					}
				}
				 else if(this.MultiValue != null && temp.MultiValue != null){
					if (int.TryParse(this.MultiValue[0], out val_num1) && int.TryParse(temp.MultiValue[0], out val_num2))
					{
						return val_num1.CompareTo(val_num2);
					}
					else if (decimal.TryParse(MultiValue[0], out val_decimal1) && decimal.TryParse(temp.MultiValue[0], out val_decimal2))
					{
						return val_decimal1.CompareTo(val_decimal2);
					}
					else if (DateTime.TryParse(MultiValue[0], out val_date1) && DateTime.TryParse(temp.MultiValue[0], out val_date2))
					{
						return val_date1.CompareTo(val_date2);
					}
					else
					{
						return this.MultiValue[0].CompareTo(temp.MultiValue[0]);
					}
                 }
				 else if(this.Value != null && temp.MultiValue != null){
					if (int.TryParse(this.Value, out val_num1) && int.TryParse(temp.MultiValue[0], out val_num2))
					{
						return val_num1.CompareTo(val_num2);
					}
					else if (decimal.TryParse(Value, out val_decimal1) && decimal.TryParse(temp.MultiValue[0], out val_decimal2))
					{
						return val_decimal1.CompareTo(val_decimal2);
					}
					else if (DateTime.TryParse(Value, out val_date1) && DateTime.TryParse(temp.MultiValue[0], out val_date2))
					{
						return val_date1.CompareTo(val_date2);
					}
					else
					{
						return this.Value.CompareTo(temp.MultiValue[0]);
					}
                 }
				 else if(this.MultiValue == null || temp.Value == null){
					return 0;
				 }
				 else{ //this.MultiValue != null && temp.Value != null
					 if (int.TryParse(this.MultiValue[0], out val_num1) && int.TryParse(temp.Value, out val_num2))
					{
						return val_num1.CompareTo(val_num2);
					}
					else if (decimal.TryParse(MultiValue[0], out val_decimal1) && decimal.TryParse(temp.Value, out val_decimal2))
					{
						return val_decimal1.CompareTo(val_decimal2);
					}
					else if (DateTime.TryParse(MultiValue[0], out val_date1) && DateTime.TryParse(temp.Value, out val_date2))
					{
						return val_date1.CompareTo(val_date2);
					}
					else
					{
						return this.MultiValue[0].CompareTo(temp.Value);
					}
				 }
                
            }
            else
            {
                throw new ArgumentException(FormsResource.Properties.Resources.WRN_NOT_SUBMISSION_ENTRY_FIELD);
            }
        }


    }
    public class SubmissionEntryInfo : IComparable
    {
        public string Field_id { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Follows the same idea with fewer steps: int first, then DateTime, then string order,
        /// with no decimal step. If either Value is null the cells count as equal. For example, "2"
        /// and "10" compare as 2 &lt; 10, while "abc" and "10" fall back to text comparison. A
        /// non-SubmissionEntryInfo argument throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            SubmissionEntryInfo temp = obj as SubmissionEntryInfo;
            if (temp != null)
            {
                if (Value != null && temp.Value != null)
                {
                    int val_num1, val_num2;
                    if (int.TryParse(this.Value, out val_num1) && int.TryParse(temp.Value, out val_num2))
                    {
                        return val_num1.CompareTo(val_num2);
                    }
                    else
                    {
                        DateTime val_date1, val_date2;
                        if (DateTime.TryParse(Value, out val_date1) && DateTime.TryParse(temp.Value, out val_date2))
                        {
                            return val_date1.CompareTo(val_date2);
                        }
                        else
                        {
                            return this.Value.CompareTo(temp.Value);
                        }
                    }
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                throw new ArgumentException("Object is not a SubmissionEntryInfo!");
            }
        }

    }
    /// <summary>
    /// Holds the raw system values read by GetSystemInfoEntry; an Updated left at its default
    /// DateTime is shown as blank.
    /// </summary>
    public class SystemInfoEntry
    {
        public int SubmissionId { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Updated { get; set; }
        public string UpdatedBy { get; set; }

    }
    /// <summary>
    /// Holds the raw workflow values read by GetWfInfoEntry. The two step numbers are always
    /// emitted, and the other values only when a header asks for them.
    /// </summary>
    public class WFInfoEntry
    {
        public string RoutingStatus { get; set; }
        public int WFStepNumber { get; set; }
        public string WFStepName { get; set; }
        public int WFLastStepNumber { get; set; }
        public string WFLastStepName { get; set; }
        public string WFLastStatus { get; set; }
        public DateTime Approved { get; set; }
        public string ApprovedBy { get; set; }
        public string Comment { get; set; }
    }

}
