/*
 * Builds one page of the submissions a given user has made, for a list that can be sorted and
 * filtered. The constructor runs a raw SQL query that joins the user's submissions to their steps,
 * forms and step names. It loads every matching row into memory, filters by form name, sets the
 * totals, sorts by the requested key and keeps just the requested page in ListUS. The sort key is
 * also split into a column part and a direction part for the view.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Objects;
using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// Row shape that query results are mapped onto by column name; the select aliases match
    /// DateSubmitted, Status, Comment, Action and FormName, while FormId and ResumeId have no
    /// matching column.
    /// </summary>
    public class UserSubmission
    {
        public int FormId { get; set; }
        public string ResumeId { get; set; }
        public string Comment { get; set; }
        public string FormName { get; set; }
        public string Status { get; set; }
        public DateTime DateSubmitted { get; set; }
        public string Action{ get; set; }
    }

    public class MySubmissions : UserViewBase
    {
        /// <summary>
        /// Holds only the current page of rows after filtering and sorting, not the full result.
        /// </summary>
        public List<UserSubmission> ListUS { get; private set; }
        /// <summary>
        /// The raw sort key as passed in, which may be null.
        /// </summary>
        public string SortBy { get; private set; }
        public string OrderColumn { get; private set; }
        public string Orientation { get; private set; }

        /// <summary>
        /// Sort keys have the form column_direction, for example "name_asc"; keys that are unknown
        /// or null fall back to newest first.
        /// </summary>
        public MySubmissions(string user, string orderUS = null,int pageIndex = 1, string filter = "", int pageSize = 20)
        {
            PageSize = pageSize;
            PageIndex = pageIndex;
            Filter = filter;
            SortBy = orderUS;
            // A null key is treated as "date_des" here only; the switch below still receives the
            // raw value. For example, "name_asc" gives OrderColumn "name" and Orientation "asc",
            // and a key with no underscore leaves Orientation empty.
            string[] orderParts = (orderUS ?? "date_des").Split('_');
            OrderColumn = orderParts[0];
            Orientation = orderParts.Length > 1 ? orderParts[1] : string.Empty;
            using (FormsEntities entity = new FormsEntities())
            {
                // The inner query picks the user's submission rows; the joins then add the form
                // name through the step-to-form mapping and use the step's name as Status. {0} is
                // filled from the user argument as a query parameter.
                string sql = "select a.date_created as DateSubmitted, "
                    + "cs.name as Status, "
                    + "a.comment as Comment, "
                    + "a.action as Action, "
                + "cf.name as FormName "
                + "from (select s.bp_instance_id, "
                + "s.date_created, "
                + "s.submission_id, "
                + "fs.process_id, "
                + "fs.step_id, "
                + "s.created_by, "
                + "s.comment, "
                + "s.action "
                + "from cf_form_submissions as fs "
                + "join cf_submissions as s "
                + "on s.submission_id = fs.submission_id "
                + "where s.created_by = {0}) as a "
                + "join "
                + "cf_bp_step_form_mapping as cbsfm "
                + "on cbsfm.step_id = a.step_id "
                + "join cf_forms as cf "
                + "on cf.form_id = cbsfm.form_id "
                + "join cf_bp_steps as cs "
                + "on a.step_id = cs.step_id and a.process_id = cs.process_id "
                + "order by a.date_created DESC ";

                // A null user becomes an empty string. All of the user's rows are loaded at this
                // point, so the filtering, sorting and paging below run in memory.
                var temList = entity.ConvertToObjectContext().ExecuteStoreQuery<UserSubmission>(sql, user ?? string.Empty).ToList();
                // Matching ignores case because both sides are upper-cased; for example, filter
                // "leave" matches "Annual Leave Form". An empty filter matches every row.
                string newFilter = filter.ToUpper();
                // The total counts the filtered rows, not only the current page.
                TotalItemCount = temList.Count(r => r.FormName.ToUpper().Contains(newFilter));
                // Rounds up so that a partial page counts as a page; for example, 45 rows at 20
                // per page gives 45/20.0 = 2.25, which becomes 3, and zero rows gives 0.
                TotalPageCount = (int)Math.Ceiling(TotalItemCount / (double)PageSize);
                switch (orderUS)
                {
                    //依order属性查找
                    case "date_asc":
                        // PageIndex counts from 1; for example, page 2 with size 20 skips 20 rows
                        // and takes rows 21 to 40. A page past the end yields an empty list.
                        ListUS = temList
                            .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderBy(r => r.DateSubmitted)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                       
                        break;
                    case "date_des":
                    // The default branch also catches null and any unrecognised key, so these sort
                    // newest first.
                    default:
                        ListUS = temList
                            .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderByDescending(r => r.DateSubmitted)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        
                        break;
                    case "name_asc":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderBy(r => r.FormName)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        
                        break;
                    case "name_des":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderByDescending(r => r.FormName)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();

                        break;
                    // Status holds the step name, so this key sorts by step name as text.
                    case "rstep_asc":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderBy(r => r.Status)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        break;
                    case "rstep_des":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderByDescending(r => r.Status)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        break;
                    case "cmt_asc":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderBy(r => r.Comment)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        break;
                    case "cmt_des":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderByDescending(r => r.Comment)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        break;
                    case "act_asc":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderBy(r => r.Action)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        break;
                    case "act_des":
                        ListUS = temList
                             .Where(r => r.FormName.ToUpper().Contains(newFilter))
                            .OrderByDescending(r => r.Action)
                        .Skip((PageIndex - 1) * PageSize)
                        .Take(PageSize)
                        .ToList();
                        break;
                }
            }
        }
    }
}
