using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuaraZo.Api.DataContract;
using System.Web.Script.Serialization;
using E_Forms.Infrastructure;
using QuaraZo.EntityModels;
using System.Web;
using E_Forms.Infrastructure.Security;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.EntityModels.EntityViewModel;

namespace E_Forms.Models.ViewModels.BusinessProcess
{
    public class BPInstanceModel : BaseViewModel
    {
        /// <summary>
        /// Default sort column, used when neither the caller nor the saved view profile gives one.
        /// </summary>
        private string sortBy = "start_date";

        private string sid;

        private int bpId;
        /// <summary>
        /// Stays -1 when only the one-argument constructor runs.
        /// </summary>
        private int viewId = -1;
        private int pageIndex;
        private int pageSize;
        private string extraFilter = string.Empty;
        private string timeZone = "UTC";  //Use UTC if not found. Developers need to make sure it's no a empty string.

        private bool isAsce ;

        ViewProfile viewProfile = new ViewProfile();

        List<BPInstanceView_New> bpList = new List<BPInstanceView_New>();
        public List<BPInstanceView_New> BPList
        {
            get { return bpList; }
        }

        int totalItemCount;

        int[] instanceIdList;

        public BPInstanceModel(int bpid)
        {
            // Needs a current HTTP request whose user identity is an ObnevioIdentity; otherwise
            // the cast or the context access throws.
            sid = ((ObnevioIdentity)HttpContext.Current.User.Identity).SID;
            this.bpId = bpid;
            this.BusinessProcessId = bpid;
        }


        public BPInstanceModel(int bpid, int viewId, int pageIndex, int pageSize, string extraFilter, string sortBy,
                        bool isAsce, string userTimeZone):this(bpid)
        
        {
            this.pageIndex = pageIndex;
            this.pageSize = pageSize;
            this.timeZone = userTimeZone;
            this.extraFilter = extraFilter;

            if (!string.IsNullOrEmpty(sortBy))
            {
                this.sortBy = sortBy;
            }
            this.isAsce = isAsce;
            this.viewId = viewId;

            // Runs after the caller's arguments are stored, so the saved view profile can override
            // them below.
            viewProfile.GetDataFromDbIncludeDefault(FormsAppContext.Current, sid, bpId, this.viewId);

            // A sort column saved in the profile wins over the caller's sortBy.
            if (!string.IsNullOrEmpty(viewProfile.SortColumn))
            {
                this.sortBy = viewProfile.SortColumn;
            }

            // Sorted is nullable; null keeps the caller's direction, a value replaces it.
            if(viewProfile.Sorted != null)
            {
                this.isAsce = viewProfile.Sorted.Value; 
            }
        }

        /// <summary>
        /// Only for business process users. Does not contain BP attributes.
        /// </summary>
        /// <param name="userSid"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public MvcHtmlString BPInfo(string userSid, string userName)
        {
            var ls = BPInfoJs(userSid, userName);
            // Joins the "key":value pieces and wraps them in braces to form one JSON object, e.g.
            // "a":1 and "b":2 become {"a":1,"b":2}.
            string scriptStr = string.Join(",", ls);
            scriptStr = string.Format("{{{0}}}", scriptStr);

            return MvcHtmlString.Create(scriptStr);
        }


        /// <summary>
        /// Get the Jsons for generating the general informations of BP user *_* (if user is not BP user, no except will present. Just ignore)
        /// </summary>
        /// <returns></returns>
        public List<string> BPListGeneralInfoJsStrings()
        {
            List<string> jsonList = new List<string>();
            // Raised limit so large instance lists or attribute sets are not rejected by the
            // serializer's default length cap.
            JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };

            ///Serialize the touse shown-attributes
            List<string> attr2Shows = viewProfile.Columns == null ? new List<string>() : viewProfile.Columns;
            // An empty or missing column list is written as a literal empty JSON array.
            string str = attr2Shows.Count == 0 ? "[]" : ser.Serialize(attr2Shows);
            jsonList.Add(string.Format("\"grid_show\":{0}", str));

            //Push the filters
            List<string> filterStrs = new List<string>();
            // Filters is enumerated without a null check, unlike Columns above, so it must be set.
            foreach (ViewFilterCriterion filter in viewProfile.Filters)
            {
                filterStrs.Add(string.Format("\"{0}\":\"{1}\"", filter.ColumnName, filter.Condition));
            }

            {//Filter str build
                string filterStr = string.Join(",", filterStrs);
                filterStr = string.Format("{{{0}}}", filterStr);


                //Get the business process attr types
                List<BPInstanceAttrItem> bpInstanceAttrItems;
                //Serialize the attr key-value pairs
                BPInstancesFilter filter = new BPInstancesFilter();

                filter.SetTimeZone(timeZone);
                // Saved view filters are appended first, then the caller's extra filter.
                filter.AppendFilter(filterStr);
                filter.AppendFilter(extraFilter);

                // Also fills totalItemCount, instanceIdList and the attribute items, which the
                // paging and id entries below depend on.
                bpList = _BusinessRepo.GetBPInstanceDataByID(bpId, sortBy, isAsce, true, attr2Shows, filter, 
                                                             pageIndex, pageSize,
                    out totalItemCount, out instanceIdList, out bpInstanceAttrItems, addDBColumn: false, userTimeZone: timeZone);

                // Null or empty attribute lists become an empty JSON array.
                str = bpInstanceAttrItems == null || bpInstanceAttrItems.Count == 0 ? "[]" : ser.Serialize(bpInstanceAttrItems);
                jsonList.Add(string.Format("\"attr\":{0}", str));

                //Pagin info
                int totalPage = (int)Math.Ceiling((double)totalItemCount / pageSize);
                // totalPage is rounded up: 45 items at 20 per page gives 3. pageSize must be above
                // zero.
                jsonList.Add(string.Format("\"pagingInfo\":{{{0}}}", string.Format("\"totalPage\":{0},\"totalCount\":{1}", totalPage, totalItemCount)));

                //Instance Id List, for moving the pages
                jsonList.Add(string.Format("\"instanceIdList\":{0}", ser.Serialize(instanceIdList)));

                return jsonList;
            }
        }

        /// <summary>
        /// Get the Jsons for generating the general informations of BP user *_* (if user is not BP user, no except will present. Just ignore)
        /// </summary>
        /// <returns></returns>
        private List<string> BPInfoJs(string userSid, string userName)
        {
            // Builds the attr, steps, forms, isAdmin, canDeleteInstances and curUser entries, in
            // that order.
            List<string> jsonList = new List<string>();
            JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
            string str = null;

            {
                //Get the business process attr types
                List<BPInstanceAttrItem> attr = _BusinessRepo.GetAllAttrByBPInstanceID(bpId);

                List<BPInstanceAttrItem> attrItems = new List<BPInstanceAttrItem>();
                foreach (BPInstanceAttrItem bpattr in attr)
                    attrItems.Add(bpattr);

                //Serialize the attr key-value pairs
                str = attr.Count == 0 ? "[]" : ser.Serialize(attrItems);
                jsonList.Add(string.Format("\"attr\":{0}", str));
            }

            { //Push the valid steps in current BP
                List<BPStepDef> steps = _BusinessRepo.GetValidStepsByBPInstanceID(bpId);
                str = steps.Count == 0 ? "[]" : ser.Serialize(steps);
                jsonList.Add(string.Format("\"steps\":{0}", str));
            }

            { //Push the valid form in current BP
                List<BPFormDef> forms = _BusinessRepo.GetValidFormsByBPInstanceID(bpId);
                str = forms.Count == 0 ? "[]" : ser.Serialize(forms);
                jsonList.Add(string.Format("\"forms\":{0}", str));
            }

            {//Does the user has the previlege to drop the submission?

                List<int> bpIdsForCurrentUser = LfFormsRoles.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.DataAdmin);
                // A null id list counts as admin for every process; otherwise only when it
                // contains bpId.
                bool isAdmin = bpIdsForCurrentUser == null || bpIdsForCurrentUser.Contains(bpId);
                jsonList.Add(string.Format("\"isAdmin\":{0}", (isAdmin) ? "true" : "false"));

                // Delete rights come from the Admin role, separate from isAdmin, which checks
                // DataAdmin.
                bool canDelete = LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Admin, bpId, TenantScope.All);
                jsonList.Add(string.Format("\"canDeleteInstances\":{0}", (canDelete) ? "true" : "false"));
            }

            { //Push current user
                // A user must exist for userSid, since its fields are read without a null check.
                cf_users curUser = cf_users.GetSingleUserBySid(FormsAppContext.Current, userSid);
                //user ResultViewUser, because this class is shared by the UI 
                ResultViewUser curResultViewUser = new ResultViewUser()
                {
                    dn = curUser.displayname,
                    tp = "u",
                    vl = curUser.sid
                };

                jsonList.Add(string.Format("\"curUser\":{0}", ser.Serialize(curResultViewUser)));

                return jsonList;
            }
        }
    }
}
