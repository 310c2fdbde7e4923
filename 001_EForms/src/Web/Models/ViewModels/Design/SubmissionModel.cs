/*
 * Builds one sorted page of a form's submissions for a grid, doing all its work in the
 * constructor. It loads the form's displayable fields, finds the process tied to the form, and
 * walks every instance and submission of that process. Each submission becomes a SubmissionItem
 * carrying its routing step name and per-field values, with a SortValue taken from each field's
 * first value. The full list is then ordered by the key in the sort string and sliced to the
 * requested page, and the column, direction and page counts are derived from it.
 */
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using QuaraZo.CommonUtils;
using E_Forms.Models.ViewModels.Form;

namespace E_Forms.Models.ViewModels.Design
{
    public class SubmissionModel:UserViewBase
    {
        public string SortBy { get; private set; }
        public string OrderColumn { get;private set; }
        public string Orientation { get;private set; }
        public string ID { get; set; }
        /// <summary>
        /// Holds every submission of the process across all pages, while Lists holds only the
        /// current page after sorting.
        /// </summary>
        public List<SubmissionItem> list_submissions = new List<SubmissionItem>();
        public List<SubmissionItem> Lists = new List<SubmissionItem>();
        public List<FieldItem> lfitem;
        /// <summary>
        /// The sort string has the form "&lt;column&gt;_&lt;asc|des&gt;", and the end of the
        /// constructor reads the parts before and after the first underscore as column and
        /// orientation.
        /// </summary>
        public SubmissionModel(IEntityContext appContext,int formId, string orderUS = "instanceId_asc", int pageIndex = 1, string filter = "", int pageSize = 20)
        {
            AppContext = appContext;
            lfitem = GetFormFields(formId);
            PageSize = pageSize;
            PageIndex = pageIndex;
            Filter = filter;
            SortBy = orderUS;
            // For example, form 7 gives the id "7_tlb".
            ID = formId.ToString()+"_tlb";
            FormsEntities entityContext = EntityModelHelper.GetEntityContext(AppContext);
            cf_bp_processes process = cf_bp_processes.GetProcessByFormId(AppContext, formId, false);
            // With no process for the form the constructor throws before any submission is read,
            // so no list is built.
            if (process == null)
            {
                throw new Exception(FormsResource.Properties.Resources.STR_FORM_NOT_EXIST);
            }
            int Processid = process.process_id;
            foreach (cf_bp_main_instances instance in entityContext.cf_bp_main_instances.Where(i => i.process_id == Processid))
            {
                foreach (cf_submissions s in instance.cf_submissions)
                {
                    int stepid = 0;
                    // A submission is handled as either a data submission or a form submission; on
                    // the form kind step_id is nullable and read with Value.
                    if (s is cf_data_submissions)
                    {
                        stepid = ((cf_data_submissions)s).step_id;
                    }
                    else
                    {
                        stepid = ((cf_form_submissions)s).step_id.Value;
                    }
                    SubmissionItem si = new SubmissionItem(lfitem);
                    si.SubmissionId = s.submission_id;
                    si.SubmittedBy = s.created_by;
                    si.SubmittedDate = s.date_created;
                    si.InstanceId = s.bp_instance_id.Value;
                    si.Action = s.action;
                    // The step is matched on both process and step id; when none matches,
                    // RoutingStep keeps its default value.
                    cf_bp_steps step = entityContext.cf_bp_steps.Where(tlb => tlb.process_id == Processid && tlb.step_id == stepid).FirstOrDefault();
                    if (step != null)
                    {
                        si.RoutingStep = step.name;
                    }
                    list_submissions.Add(si);
                    foreach (FieldItem f in si.LstFieldItem)
                    {
                        // Data rows for a field are taken in repeat_id order, so repeated values
                        // are appended in the order they were entered.
                        foreach (cf_bp_data ds in s.cf_bp_data.Where(ds => ds.attribute_id == f.DataSetId).OrderBy(d => d.repeat_id).ToList())
                        {
                            // Keeps attachment file names whose deleted_on is null or greater than
                            // the submission's id.
                            List<string> files = ds.cf_bp_attachment_data.Where(a => a.deleted_on==null || a.deleted_on>si.SubmissionId).Select(a => a.file_name).ToList();
                            if (files.Count > 0)
                            {
                                // File names go to the front of the list, so the first file name
                                // becomes the value used for sorting.
                                f.AppendedValues.InsertRange(0, files);
                            }
                            else if (DatasetGroup.IsDatasetGroup(f.FieldType))
                            {
                                // For a dataset group, the first part comes from this row and each
                                // later part from the row whose attribute id is DataSetId plus the
                                // item's position; non-empty parts are joined with single spaces,
                                // so parts "John", "" and "Smith" give "John Smith".
                                string MergeValue = "";
                                int count = 0;
                                foreach (string dsItem in DatasetGroup.DatasetItems(f.FieldType))
                                {
                                    if (count == 0)
                                    {
                                        MergeValue += ds.value;
                                    }
                                    else
                                    {
                                        var dsMerge = s.cf_bp_data.Where(dm => dm.attribute_id == f.DataSetId + count).FirstOrDefault();
                                        if (dsMerge != null)
                                        {
                                            if (!String.IsNullOrEmpty(dsMerge.value))
                                            {
                                                if (MergeValue.Length > 0)
                                                {
                                                    MergeValue = MergeValue + " ";
                                                }
                                                MergeValue = MergeValue + dsMerge.value;
                                            }
                                        }
                                    }
                                    count++;
                                }
                                f.AppendedValues.Add(MergeValue);
                            }
                            else
                            {
                                f.AppendedValues.Add(ds.value);
                            }
                            // SortValue is always taken from the first appended value; for number
                            // fields a failed parse leaves 0, so "12" sorts as 12 and "abc" as 0.
                            if (f.FieldType == "number")
                            {
                                int numberValue;
                                int.TryParse(f.AppendedValues[0], out numberValue);
                                f.SortValue = numberValue;
                            }
                            else
                            {
                                f.SortValue = f.AppendedValues[0];
                            }
                        }

                    }
                }
            }

            // Each case sorts the whole list and then skips (PageIndex - 1) * PageSize items, so
            // page 3 with size 20 skips 40 and takes up to 20.
            switch (SortBy)
            {
                case "date_des":
                    Lists = list_submissions.OrderByDescending(r => r.SubmittedDate).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "date_asc":
                    Lists = list_submissions.OrderBy(r => r.SubmittedDate).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "submittedBy_des":
                    Lists = list_submissions.OrderByDescending(r => r.SubmittedBy).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "submittedBy_asc":
                    Lists = list_submissions.OrderBy(r => r.SubmittedBy).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "xstep_des":
                    Lists = list_submissions.OrderByDescending(r => r.RoutingStep).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "xstep_asc":
                    Lists = list_submissions.OrderBy(r => r.RoutingStep).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "submissionId_asc":
                    Lists = list_submissions.OrderBy(r => r.SubmissionId).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "submissionId_des":
                    Lists = list_submissions.OrderByDescending(r => r.SubmissionId).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "instanceId_des":
                    Lists = list_submissions.OrderByDescending(r => r.InstanceId).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "instanceId_asc":
                    Lists = list_submissions.OrderBy(r => r.InstanceId).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "action_des":
                    Lists = list_submissions.OrderByDescending(r => r.Action).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                case "action_asc":
                    Lists = list_submissions.OrderBy(r => r.Action).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    break;
                default:
                    // Field keys look like "Field42_asc": for that 11-character string,
                    // Substring(5, 2) strips the "Field" prefix and the four-character suffix,
                    // leaving 42.
                    if (SortBy.StartsWith("Field"))
                    {
                        try
                        {
                            int fieldId = int.Parse(SortBy.Substring(5, SortBy.Length - 9));
                            // Only a key containing "_asc" sorts ascending; any other field key
                            // sorts descending.
                            if (SortBy.Contains("_asc"))
                            {
                                Lists = list_submissions.OrderBy(r => (r.LstFieldItem.Find(t => t.FieldId.Equals(fieldId))).SortValue).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                            }
                            else
                            {
                                Lists = list_submissions.OrderByDescending(r => (r.LstFieldItem.Find(t => t.FieldId.Equals(fieldId))).SortValue).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception in parsing or sorting falls back to instance order,
                            // and SortBy is reset so the derived column and orientation describe
                            // the order actually applied.
                            SortBy = "instanceId_asc";
                            Lists = list_submissions.OrderBy(r => r.InstanceId).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                        }

                    }
                    else
                    {
                        // An unknown key that does not start with "Field" also sorts by instance
                        // ascending, but SortBy keeps the string as passed in.
                        Lists = list_submissions.OrderBy(r => r.InstanceId).Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    }
                    break;
            }
            // For example, "date_des" yields column "date" and orientation "des".
            OrderColumn = SortBy.Split('_')[0];
            Orientation = SortBy.Split('_')[1];
            TotalItemCount = list_submissions.Count();
            // The count covers all submissions, not just this page, so 45 submissions with page
            // size 20 give Math.Ceiling(2.25), which is 3 pages.
            TotalPageCount = (int)Math.Ceiling(TotalItemCount / (double)PageSize);
        }
        /// <summary>
        /// Opens its own FormsEntities, disposed before returning, and reads the fields of the form
        /// with the given id, which must exist for FirstOrDefault to yield a form.
        /// </summary>
        private List<FieldItem> GetFormFields(int formId)
        {
            List<FieldItem> lf = new List<FieldItem>();
            using (FormsEntities entityContext = new FormsEntities())
            {
                foreach (cf_fields f in entityContext.cf_forms.Where(r => r.form_id.Equals(formId)).FirstOrDefault().cf_fields)
                {
                    // The test is a substring match on the type, so any type containing one of
                    // these four words is left out of the grid columns.
                    if (f.type.Contains("table") || f.type.Contains("collection") || f.type.Contains("custom") || f.type.Contains("section"))
                    {
                        continue;
                    }
                    lf.Add(new FieldItem(formId, f.field_id));
                }
            }
            return lf;
        }
    }
}
