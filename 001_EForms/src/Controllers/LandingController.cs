/*
 * Exposes HTTP endpoints to list, create or copy, update and delete landing records, each gated on
 * the LandingFilterManagement role. The write paths share one shape: check the role, and on
 * refusal record a failure audit and throw 401. Otherwise LandingServices makes the change, the
 * shared _WebApiContext commits it, and a success audit is recorded. Every audit helper returns
 * early when the audit logger is disabled. The helpers derive template type, process names and
 * form ids from a landing's JSON through GetLandingTypeAndBpNamesById, which fills the lists
 * passed in. Update captures the "before" audit model prior to changing anything, so old and new
 * states can both be logged.
 */
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Web;
using System.Web.Http;
using WebCommonCtrls;
using LfRole = QuaraZo.CommonUtils.LfFormsRoles;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class LandingController : MainController
    {
        #region GET APIs

        /// <summary>
        /// Adds nothing beyond the base controller setup; all per-request state comes from the
        /// inherited _WebApiContext.
        /// </summary>
        protected override void Initialize(System.Web.Http.Controllers.HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);
        }

        [ActionName("DefaultWebApiAction")]
        public LandingDCListResponse Get(int limit = -1, int offset = 0, string sort = "friendlyName_asc")
        {
            // Unlike the write endpoints, a refused read throws 401 without recording any audit
            // event.
            if (!LfRole.Current.IsUserInRole(Infrastructure.FormsAppContext.Current, FormsSystemRole.LandingFilterManagement))
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            // Paging and sort values are handed to LandingServices unchanged, including the
            // default limit of -1.
            return new LandingServices(_WebApiContext).Get(limit, offset, sort);
        }

        #endregion GET APIs

        #region POST APIs

        [ActionName("CreateOrCopyLanding")]
        public LandingDC Post([FromBody] LandingDC landingDC, bool? copyMode = null)
        {
            // Check if current users has privileges to do this
            if (!LfRole.Current.IsUserInRole(Infrastructure.FormsAppContext.Current, FormsSystemRole.LandingFilterManagement))
            {
                // The same error code is recorded for every refused write in this controller.
                var errorCode = FormsErrorCode.UserIsNotAdministrator;
                // Failed event recording
                if (copyMode == true)
                {
                    // A refused copy is audited with no ids or names, since nothing was read or
                    // created.
                    this.AuditLandingFilterCopyFail(errorCode);
                }
                else
                {
                    this.AuditLandingFilterCreateFail(landingDC, errorCode);
                }
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            if (copyMode == true)
            {
                // Create a new friendly name for this landing
                RandomStringGenerator randomStringGenerator = new RandomStringGenerator();
                // One candidate is drawn before the loop and at most 99 more inside it. If the
                // first candidate is free, the check at i = 1 breaks immediately and that name is
                // kept. Otherwise a new one is drawn on each pass, and the name drawn on the final
                // pass is assigned without a further check.
                string newFriendlyName = randomStringGenerator.GenerateId(5);
                for (int i = 1; i < 100; i++)
                {
                    if (!_WebApiContext.LandingRepository.FriendlyNameAlreadyExist(newFriendlyName))
                    {
                        break;
                    }
                    newFriendlyName = randomStringGenerator.GenerateId(5);
                }
                // The copy's display name is then built from the source name plus the localized
                // copy suffix. GetNextValidName receives that name together with all landing rows
                // with a positive id, the name property, 200 and false.
                landingDC.FriendlyName = newFriendlyName;

                // Generate a new name
                landingDC.Name = NameHelper.Current.GetNextValidName(Infrastructure.FormsAppContext.Current.GetPersistenceContext().landing.Where(i => i.landing_id > 0), PropertyHelper<landing>.GetProperty(f => f.name), landingDC.Name + " " + FormsResource.Properties.Resources.STR_COPY_EXT, 200, false);
            }

            LandingServices service = new LandingServices(_WebApiContext);
            // Create only stages the new entity, and Commit persists it. Because auditing follows
            // Commit, a failing save throws before any success event is recorded.
            landing newLanding = service.Create(landingDC);
            _WebApiContext.AppContext.Commit();

            // Audit the copy or create landing filter event
            if (copyMode == true)
            {
                // In copy mode the incoming landingDC.Id is the source landing's id, which the
                // copy audit uses to look up the original's name.
                this.AuditLandingFilterCopy(landingDC.Id, newLanding, service);
            }
            else
            {
                this.AuditLandingFilterCreate(newLanding, service);
            }
            // The response is built from the saved entity, not from the request body.
            return service.ConvertToDataContract(newLanding);
        }

        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public void Delete(int id)
        {
            // DELETE and the POST variant below share one implementation, so their checks and
            // audits cannot drift apart.
            _PostDelete(id);
        }

        [HttpPost]
        [ActionName("PostDeleteLanding")]
        public void PostDeleteLanding(int id)
        {
            _PostDelete(id);
        }

        /// <summary>
        /// The success audit needs the removed record's name, so it comes from the entity that
        /// DeleteLanding returns rather than from a later lookup.
        /// </summary>
        private void _PostDelete(int id)
        {
            // Check if current users has privileges to do this
            if (!LfRole.Current.IsUserInRole(Infrastructure.FormsAppContext.Current, FormsSystemRole.LandingFilterManagement))
            {
                var errorCode = FormsErrorCode.UserIsNotAdministrator;
                // Failed event recording
                this.AuditLandingFilterDeleteFail(id, errorCode);
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            landing deletedLanding = new LandingServices(_WebApiContext).DeleteLanding(id);
            _WebApiContext.AppContext.Commit();

            // Audit the delete landing event
            this.AuditLandingFilterDelete(id, deletedLanding.name);
        }

        #endregion POST APIs

        #region Patch APIs

        [ActionName("DefaultWebApiAction")]
        [HttpPatch]
        public void Patch(int id, [FromBody] LandingDC landingDC)
        {
            // PATCH and POST with an id both route to _Post. Either way the whole data contract is
            // passed to Update.
            _Post(id, landingDC);
        }

        [ActionName("DefaultWebApiAction")]
        [HttpPost]
        public void Post(int id, [FromBody] LandingDC landingDC)
        {
            _Post(id, landingDC);
        }

        private void _Post(int id, [FromBody] LandingDC landingDC)
        {
            // Check if current users has privileges to do this
            if (!LfRole.Current.IsUserInRole(Infrastructure.FormsAppContext.Current, FormsSystemRole.LandingFilterManagement))
            {
                var errorCode = FormsErrorCode.UserIsNotAdministrator;
                // Failed event recording
                this.AuditLandingFilterModifyFail(landingDC, errorCode);
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            // Save changes to database
            LandingServices service = new LandingServices(_WebApiContext);
            // The old state must be read before Update runs, or the audit would record the
            // modified values as both old and new. When auditing is off this returns null, and
            // AuditAfterLandingFilterModify also returns early, so the null never reaches the
            // event factory.
            var oldModel = this.AuditBeforeLandingFilterModify(id, service);
            landing newLanding = service.Update(id, landingDC);
            _WebApiContext.AppContext.Commit();

            // Audit the modify landing filter event
            this.AuditAfterLandingFilterModify(oldModel, newLanding, service);
        }

        private void AuditLandingFilterCreate(landing landing, LandingServices service)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            List<string> bpNameList = new List<string>();
            List<int> formIdList = new List<int>();
            // Returns the template type and appends the process names and form ids into the two
            // lists, which act as output parameters.
            int templateType = service.GetLandingTypeAndBpNamesById(landing.json_data, bpNameList, formIdList);

            AuditLandingFilterModel auditModel = new AuditLandingFilterModel(landing.name, landing.friendly_name, templateType, bpNameList, formIdList);
            // The creation event carries the new landing's id, which the failure variant cannot
            // supply.
            FormsAuditEventFactory.LandingFilterCreate(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, landing.landing_id, auditModel).Record();
        }

        private AuditLandingFilterModel AuditBeforeLandingFilterModify(int id, LandingServices service)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return null;
            }
            // Get the landing entity before modifying, for auditing usage
            landing oldLanding = service.GetLandingById(id);
            List<string> oldBpNameList = new List<string>();
            List<int> oldFormIdList = new List<int>();
            int oldTemplateType = service.GetLandingTypeAndBpNamesById(oldLanding.json_data, oldBpNameList, oldFormIdList);
            return new AuditLandingFilterModel(oldLanding.name, oldLanding.friendly_name, oldTemplateType, oldBpNameList, oldFormIdList);
        }

        private void AuditAfterLandingFilterModify(AuditLandingFilterModel oldModel, landing newLanding, LandingServices service)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            List<string> newBpNameList = new List<string>();
            List<int> newFormIdList = new List<int>();
            int newTemplateType = service.GetLandingTypeAndBpNamesById(newLanding.json_data, newBpNameList, newFormIdList);
            AuditLandingFilterModel newModel = new AuditLandingFilterModel(newLanding.name, newLanding.friendly_name, newTemplateType, newBpNameList, newFormIdList);

            // Old and new models are passed together so the event can show what changed.
            FormsAuditEventFactory.LandingFilterModify(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, newLanding.landing_id, oldModel, newModel).Record();
        }

        private void AuditLandingFilterDelete(int id, string name)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            FormsAuditEventFactory.LandingFilterDelete(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, id, name).Record();
        }

        private void AuditLandingFilterCopy(int oldLandingId, landing newLanding, LandingServices service)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            // Reads the source landing again to get its name for the event.
            string oldLandingName = service.GetLandingById(oldLandingId).name;
            FormsAuditEventFactory.LandingFilterCopy(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, oldLandingId, oldLandingName, newLanding.landing_id, newLanding.name).Record();
        }

        private void AuditLandingFilterCreateFail(LandingDC landingDC, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            List<string> bpNameList = new List<string>();
            List<int> formIdList = new List<int>();
            // No stored entity exists on a refused create, so the audit details are parsed from
            // the request's BpListJson instead of json_data.
            int templateType = new LandingServices(_WebApiContext).GetLandingTypeAndBpNamesById(landingDC.BpListJson, bpNameList, formIdList);

            AuditLandingFilterModel auditModel = new AuditLandingFilterModel(landingDC.Name, landingDC.FriendlyName, templateType, bpNameList, formIdList);
            // This overload has no landing id, because nothing was created.
            FormsAuditEventFactory.LandingFilterCreate(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, auditModel).RecordFailure(errorCode);
        }

        private void AuditLandingFilterCopyFail(FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            FormsAuditEventFactory.LandingFilterCopy(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, null, null, null, null).RecordFailure(errorCode);
        }

        private void AuditLandingFilterDeleteFail(int id, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            landing landing = new LandingServices(_WebApiContext).GetLandingById(id);
            FormsAuditEventFactory.LandingFilterDelete(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, id, landing.name).RecordFailure(errorCode);
        }

        private void AuditLandingFilterModifyFail(LandingDC landingDC, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            LandingServices service = new LandingServices(_WebApiContext);
            // The stored landing is looked up by the id inside the request body, not the route id.
            landing oldLandingFilter = service.GetLandingById(landingDC.Id);
            List<string> bpNameList = new List<string>();
            List<int> formIdList = new List<int>();
            int oldTemplateType = service.GetLandingTypeAndBpNamesById(oldLandingFilter.json_data, bpNameList, formIdList);
            AuditLandingFilterModel auditModel = new AuditLandingFilterModel(oldLandingFilter.name, oldLandingFilter.friendly_name, oldTemplateType, bpNameList, formIdList);
            // The same model is passed as both old and new state, since the refused modification
            // changed nothing.
            FormsAuditEventFactory.LandingFilterModify(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, landingDC.Id, auditModel, auditModel).RecordFailure(errorCode);
        }

        #endregion Patch APIs
    }
}
