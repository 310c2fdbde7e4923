using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// Model for Landing Page of FormsWeb
    /// </summary>
    public class Landing : _BaseFormModel
    {
        /// <summary>
        /// Restful FriendlyName
        /// </summary>
        public string LandingFriendlyName { get; private set; }

        /// <summary>
        /// Landing DisplayeName
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// JSon String
        /// </summary>
        public string BPListJson { get; private set; }

        /// <summary>
        /// Landing Type
        /// </summary>
        public LandingType Type { get; private set; }

        /// <summary>
        /// Json Object generated from Json string from DB
        /// </summary>
        private landingJson landingObj { get; set; }

        /// <summary>
        /// Landing Id in LF Forms DB
        /// </summary>
        private int LandingId { get; set; }

        /// <summary>
        /// Class Level JSon serializer
        /// </summary>
        private JavaScriptSerializer serializer { get; set; }

        /// <summary>
        /// Class Level url helper to assist path construction for some attributes
        /// </summary>
        private UrlHelper urlHelper { get; set; }

        /// <summary>
        /// Business Process basic information that is going to show on Landing Page
        /// </summary>
        public class LandingView
        {
            /// <summary>
            /// business process id
            /// </summary>
            public int id { get; set; }

            /// <summary>
            /// main process id
            /// </summary>
            public int mainProcessId { get; set; }

            /// <summary>
            /// main process name
            /// </summary>
            public string name { get; set; }

            /// <summary>
            /// main process description
            /// </summary>
            public string description { get; set; }

            /// <summary>
            /// determines if this business process is activated.
            /// </summary>
            public Boolean isActivated { get; set; }

            /// <summary>
            /// thumbanil url
            /// </summary>
            public string thumbnailUrl { get; set; }

            /// <summary>
            /// how to start the business process being associated to this landing page
            /// </summary>
            public string startMode { get; set; }

            /// <summary>
            /// url to find business process being associated to this landing page
            /// </summary>
            public string startingBPUrl { get; set; }
        }

        /// <summary>
        /// Landing View Model
        /// </summary>
        public Landing(string lFriendlyName, UrlHelper urlHelper) : base(urlHelper)
        {
            // The same error is thrown whether the friendly name is unknown or not permitted, so
            // callers cannot tell the two apart.
            var landingObj = FormsAppContext.Current.LandingRepository.GetFirstLandingByFriendlyName(lFriendlyName);
            if (landingObj != null)
            {
                this.urlHelper = urlHelper;
                LandingId = landingObj.landing_id;
                LandingFriendlyName = landingObj.friendly_name;
                DisplayName = landingObj.name;

                // The serializer is kept for the later Serialize calls. Its length limit is raised
                // to the maximum so that large landing JSON or process lists do not exceed the
                // serializer's default.
                serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = Int32.MaxValue
                };
                this.landingObj = serializer.Deserialize<landingJson>(landingObj.json_data);
            }
            else
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoPermissionOrResourceNotFound);
            }
        }


        /// <summary>
        /// this function determines if the landing page comprises business process has any public process. 
        /// if yes, then we should skip the authentication because public processes are open access for the employee
        /// </summary>
        public Boolean ContainsNoPublicProcess()
        {
            // Returns true when showing this landing may include an internal (non-public) process,
            // which means authentication is needed. PUBLIC never needs it and INTERNAL always
            // does. ALL depends on whether any internal process exists at all. Any other type
            // checks only the selected list.
            if (this.landingObj.type == (int)LandingType.PUBLIC)
            {
                return false;
            }

            if (this.landingObj.type == (int)LandingType.INTERNAL)
            {
                return true;
            }

            // see if there is any internal process on the landing page;
            if (this.landingObj.type == (int)LandingType.ALL)
            {
                var exists = FormsAppContext.Current.BusinessProcessRepository.DoesInternalExist();
                if (exists)
                {
                    return true;
                }
                else 
                { 
                    return false; 
                }
            }
            else
            {
                return CheckLandingBPListContainsInternalProcess(this.landingObj);
            }
        }

        /// <summary>
        /// Despite the name, Type is not set here. For SELECTED, the configured ids are passed on
        /// as they are; every other type uses all public ids. Only processes with a message start
        /// event are listed.
        /// </summary>
        public void GenerateBPListAndTypeFromJsonWithoutLogIn()
        {
            List<Int32> allPublicIdList = new List<Int32>();
            
            if (this.landingObj.type == (int)LandingType.SELECTED)
            {
                allPublicIdList = ConvertToIntListFromLandingObjBpList(this.landingObj.bpList);
            }
            else
            {
                allPublicIdList = FormsAppContext.Current.BusinessProcessRepository.GetAllPublicBPIdListForLanding();
            }
            var bpWithStartEvtList = FormsAppContext.Current.BusinessProcessRepository.GetBPWithMsgStartEvtByBpIds(allPublicIdList);
            var landingDataContract = ConverToDataContract(bpWithStartEvtList);
            this.BPListJson = serializer.Serialize(landingDataContract).ToString();
        }


        /// <summary>
        /// generate bp list based on the authenticated user and the landing settings
        /// 
        /// </summary>
        public void GenerateBPListAndTypeFromJsonWithAuth()
        {
            /**
             * 1. user is able to see all processes that s/he has a saved property on
             * 2. user is able see any process that is public, that makes sense a lot because 
             *      public processes are open access to all employee within the company
             *      e.g., employee handbook.
             * 3. combine the result with 1 and 2 
             * 
             * Therefore, the list would contain: the subset of business process that applied on the landing page and specific user has saved property on/ is public. 
             * **/
            var authorizedBPList = LfFormsRoles.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.Admin, false);
            // A null result falls back to every non-deleted process.
            if (authorizedBPList == null)
            {
                authorizedBPList = FormsAppContext.Current.BusinessProcessRepository.GetAllNoDeleteBPIdListForLanding();
            }

            var allPublicBusinessProcessWithSavedProperty = FormsAppContext.Current.BusinessProcessRepository.GetAllPublicBPIdListForLanding();
            // Union also removes ids that appear in both lists.
            var authAndPublicProcesses = authorizedBPList.Union(allPublicBusinessProcessWithSavedProperty).ToList();

            var bpList = new List<Int32>();
            // An unrecognised landing type leaves bpList empty and Type at its default, so no
            // process is listed.
            if (this.landingObj.type == (int)LandingType.ALL)
            {
                this.Type = LandingType.ALL;
                bpList = FormsAppContext.Current.BusinessProcessRepository.GetAllNoDeleteBPIdListForLanding();
            }
            else if (this.landingObj.type == (int)LandingType.PUBLIC)
            {
                this.Type = LandingType.PUBLIC;
                bpList = FormsAppContext.Current.BusinessProcessRepository.GetAllPublicBPIdListForLanding();
            }
            else if (this.landingObj.type == (int)LandingType.INTERNAL)
            {
                this.Type = LandingType.INTERNAL;
                bpList = FormsAppContext.Current.BusinessProcessRepository.GetAllNoPublicBPIdListForLanding();
            }
            else if (this.landingObj.type == (int)LandingType.SELECTED)
            {
                this.Type = LandingType.SELECTED;
                // Selected ids that are not in the active list are dropped. Intersect also removes
                // duplicates and keeps the order of the configured list.
                var validBpInDBIdList = FormsAppContext.Current.BusinessProcessRepository.GetAllBPActiveList().Select(item => item.bp_id);
                bpList = ConvertToIntListFromLandingObjBpList(this.landingObj.bpList).Intersect(validBpInDBIdList).ToList();
            }

            // if the special bp is not within the above list;
            var allowedBpList = bpList.Intersect(authAndPublicProcesses);

            var bpWithStartEvtList = FormsAppContext.Current.BusinessProcessRepository.GetBPWithMsgOrNormalStartEvtByBpIds(allowedBpList);
            var landingDataContract = ConverToDataContract(bpWithStartEvtList);
            this.BPListJson = serializer.Serialize(landingDataContract).ToString();
        }
        private string GetAbsoluteUrlForThumbnail(int bpId, DateTime? cache)
        {
            var urlForDefatultThumbnail = urlHelper.Action("GetDefaultThumbnail", "File");
            if (bpId > 0)
            {
                // The update time in ticks is put into the URL so that a changed thumbnail gets a
                // new address; a null date gives "0". A bpId of 0 or less gets the default
                // thumbnail.
                return urlHelper.Action("GetThumbnail", "File", new { id = bpId, updated = cache.HasValue? cache.Value.Ticks.ToString(): "0" });
            }
            return urlForDefatultThumbnail;
        }
        private string GetAbsoluteUrlForStartingBP(string friendlyName)
        {
            // No friendly name means there is no start URL, and null is returned.
            if(string.IsNullOrEmpty(friendlyName))
            {
                return null;
            }
            string url = null;
            try
            {
                url = urlHelper.Action("CheckFriendlyName", "Form", new {name=friendlyName });
            }
            catch(Exception)
            {
                // If route generation throws, the URL is built from the application path and the
                // raw friendly name.
                url = HttpContext.Current.Request.ApplicationPath + "/" + friendlyName;
            }
            return url;
        }
        private List<Int32> ConvertToIntListFromLandingObjBpList(List<landingSelectedBP> bpList)
        {
            var IntList = new List<Int32>();
            if (bpList != null)
            {
                IntList = bpList.Select(bp => (Int32)bp.id).ToList();
            }
            return IntList;
        }
        private Boolean CheckLandingBPListContainsInternalProcess(landingJson landingObj)
        {
            // no selected business process means, there is no internal process to be shown.
            if(landingObj.bpList == null)
            {
                return false;
            }

            var bpIdList = ConvertToIntListFromLandingObjBpList(landingObj.bpList);

            // contains any internal process
            return FormsAppContext.Current.BusinessProcessRepository.ContainsAnyInternalWithinBPIdList(bpIdList);
        }
        private IEnumerable<LandingView> ConverToDataContract(IEnumerable<BPWithStartEvt> bpWithStartEvts)
        {
            List<LandingView> dataContracts = new List<LandingView>();

            foreach (var bpWithStartEvt in bpWithStartEvts)
            {
                dataContracts.Add(new LandingView
                {
                    id = bpWithStartEvt.bp.bp_id,
                    mainProcessId = bpWithStartEvt.bp.cf_bp_processes.FirstOrDefault(b => (b.is_global == 1)).process_id,
                    name = bpWithStartEvt.bp.name,
                    description = bpWithStartEvt.bp.description,
                    isActivated = bpWithStartEvt.bp.is_activated == 1,
                    thumbnailUrl = GetAbsoluteUrlForThumbnail(bpWithStartEvt.bp.bp_id, bpWithStartEvt.bp.date_updated),
                    startMode = bpWithStartEvt.startEvt.step_sub_type,
                    startingBPUrl = GetAbsoluteUrlForStartingBP(bpWithStartEvt.bp.friendly_bp_id_col)
                });
            }

            return dataContracts;
        }
    }
}
