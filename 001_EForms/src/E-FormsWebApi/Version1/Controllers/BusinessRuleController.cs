using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// Every write action here builds a fresh BusinessRuleServices on the request context and calls
    /// Commit only after the service call returns, so a throwing service call never reaches Commit.
    /// </summary>
    public class BusinessRuleController : MainController
    {
        [ActionName("DefaultWebApiAction")]
        public BusinessRuleDC Post([FromBody] BusinessRuleDC ruleDC)
        {
            var svc = new BusinessRuleServices(_WebApiContext);

            // CreateRule runs first. If it throws, the commit below is skipped.
            var rule = svc.CreateRule(ruleDC);
      
            // The commit happens before conversion, so a failure in ConvertToDataContract is
            // raised after the new rule is already saved.
            _WebApiContext.AppContext.Commit();

            return svc.ConvertToDataContract(rule);
        }

        /// <summary>
        /// The DELETE verb and the PostDeleteBusinessRule POST action both go through _PostDelete,
        /// so the two routes must stay identical in behaviour.
        /// </summary>
        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public void Delete(int id) => _PostDelete(id);

        [HttpPost]
        [ActionName("PostDeleteBusinessRule")]
        public void PostDeleteBusinessRule(int id) => _PostDelete(id);

        private void _PostDelete(int id)
        {
            var svc = new BusinessRuleServices(_WebApiContext);
            svc.DeleteRule(id);
            _WebApiContext.AppContext.Commit();
        }

        /// <summary>
        /// PATCH and the UpdateRule POST action both reach _Post. That path updates an existing
        /// rule and returns nothing, unlike Post above, which creates a rule and returns it.
        /// </summary>
        [HttpPatch]
        [ActionName("DefaultWebApiAction")]
        public void Patch([FromBody] BusinessRuleDC ruleDC) => _Post(ruleDC);

        [HttpPost]
        [ActionName("UpdateRule")]
        public void UpdateRule([FromBody] BusinessRuleDC ruleDC) => _Post(ruleDC);

        /// <summary>
        /// Shared update path. The service call and the commit run in that order, so a failed
        /// Update leaves nothing committed by this method.
        /// </summary>
        private void _Post([FromBody] BusinessRuleDC ruleDC)
        {
            var svc = new BusinessRuleServices(_WebApiContext);
            svc.Update(ruleDC);
            _WebApiContext.AppContext.Commit();
        }

        #region Service Doc => Ok. 12/2/2021.
        /**
         * @apiDefine ruleResults
         * @apiSuccess {Number} keepBelow='0' Number of seconds to keep submission unlocked. Only applicable when actionType is equal to 4.
         * @apiSuccess {String} message=null A string value indicating a message to be displayed.
         * @apiSuccess {Boolean} result=0 The result of the rule.
         * @apiSuccess {String} resultType="ForOneAction" Indicates the type of action the result applies to.
         * @apiSuccess {String} targetExpression String to be evaluated.
         * @apiSuccess {String} targetField=null Name of the field to have the rule applied.
         * @apiSuccess {String} targetForm=null Name of the form.
         * @apiSuccess {String} targetValue=null A string value to be compared to the evaluated target.
         */

        /**
        * @api {get} /webapi/businessRule/preconfigured Preconfigured Rules
        * @apiName PreconfiguredRules
        * @apiGroup BusinessRule
        *
        * @apiUse ruleResults
        *
        * @apiSuccess {String} createdBy The id of the user that created the item.
        * @apiSuccess {String} createdByName The name of the user that created the item.
        * @apiSuccess {DateTime} creationTime Date the item was created.
        * @apiSuccess {String} filterElements A string value of the filters.
        * @apiSuccess {Boolean} filterIsPreconfigured False if the rule is NOT System default.
        * @apiSuccess {Number} id The id of the item.
        * @apiSuccess {Boolean} isDeletable False if the Rule is NOT system default, ie. if it is not deletable. Must be null when creating a new rule.
        * @apiSuccess {String} modifiedBy The id of the person that last modified the item.
        * @apiSuccess {String} modifiedByName The name of the person that last modified the item.
        * @apiSuccess {DateTime} modificationTime Date the item was last modified.
        * @apiSuccess {Boolean} owner True if current user is the owner of the Rule, else false.
        * @apiSuccess {Number} ownerId If greater than 0, then rule owned by user or by team.
        * @apiSuccess {String} ownerName Display name of the user that owns the rule.
        * @apiSuccess {Boolean} ownerTeamMember True if owner is a team member of current user, else false.        
        * @apiSuccess {Number} parentFormId zero If parent form is a process form.
        * @apiSuccess {Number} parentFormId nonZero If parent form is a session form.
        * @apiSuccess {Number} ruleId The id of the rule.
        * @apiSuccess {Number} sessionId zero if it belongs to a process form.
        * @apiSuccess {Number} sessionId nonZero if it belongs to a session form.
        * @apiSuccess {Number} teamId The id of the team owning the item.
        * @apiSuccess {Number=0 -> PreProcess,1 -> PostProcess,2 -> PreValidation,3 -> PostValidation,4 -> PostValidationKeepInside, 5 -> PostValidationKeepOutside, 6 -> PostSubmission,7 -> PreRouting,8 -> PostRouting,9 -> OnScreenControlDataBinding} triggeringActionId The trigger id.
        */
        #endregion
        [HttpGet]
        [ActionName("PreconfiguredRules")]
        public BusinessRuleDCListResponse GetPreconfiguredRules()
        {
            // Read-only query with no commit.
            var svc = new BusinessRuleServices(_WebApiContext);
            return svc.GetPreconfiguredRules();
        }

        #region Service Doc => Ok. 12/2/2021.
        /**
        * @api {get} /webapi/businessRule/team/{id} Team-Assigned Rules
        * @apiName TeamFilters
        * @apiGroup BusinessRule
        *
        * @apiParam {Number} id The team id.
        *
        * @apiUse ruleResults
        *
        * @apiSuccess {String} createdBy The id of the user that created the item.
        * @apiSuccess {String} createdByName The name of the user that created the item.
        * @apiSuccess {DateTime} creationTime Date the item was created.
        * @apiSuccess {String} filterElements A string value of the filters.
        * @apiSuccess {Boolean} filterIsPreconfigured False if the rule is NOT System default.
        * @apiSuccess {Number} id The id of the item.
        * @apiSuccess {Boolean} isDeletable False if the Rule is NOT system default, ie. if it is not deletable. Must be null when creating a new rule.
        * @apiSuccess {String} modifiedBy The id of the person that last modified the item.
        * @apiSuccess {String} modifiedByName The name of the person that last modified the item.
        * @apiSuccess {DateTime} modificationTime Date the item was last modified.
        * @apiSuccess {Boolean} owner True if current user is the owner of the Rule, else false.
        * @apiSuccess {Number} ownerId If greater than 0, then rule owned by user or by team.
        * @apiSuccess {String} ownerName Display name of the user that owns the rule.
        * @apiSuccess {Boolean} ownerTeamMember True if owner is a team member of current user, else false.        
        * @apiSuccess {Number} parentFormId zero If parent form is a process form.
        * @apiSuccess {Number} parentFormId nonZero If parent form is a session form.
        * @apiSuccess {Number} ruleId The id of the rule.
        * @apiSuccess {Number} sessionId zero if it belongs to a process form.
        * @apiSuccess {Number} sessionId nonZero if it belongs to a session form.
        * @apiSuccess {Number} teamId The id of the team owning the item.
        * @apiSuccess {Number=0 -> PreProcess,1 -> PostProcess,2 -> PreValidation,3 -> PostValidation,4 -> PostValidationKeepInside, 5 -> PostValidationKeepOutside, 6 -> PostSubmission,7 -> PreRouting,8 -> PostRouting,9 -> OnScreenControlDataBinding} triggeringActionId The trigger id.
        */
        #endregion
        [HttpGet]
        [ActionName("TeamFilters")]
        public BusinessRuleDCListResponse GetTeamFilters(int teamId)
        {
            // Read-only query with no commit. The teamId value goes to the service unchanged.
            var svc = new BusinessRuleServices(_WebApiContext);
            return svc.GetTeamRules(teamId);
        }

        [HttpGet]
        [ActionName("Functions")]
        public BusinessRuleFunctionList GetFunctions(string objectName)
        {
            var svc = new BusinessRuleServices(_WebApiContext);
            // The name is lowercased with the current culture before lookup, so callers may use
            // any casing. A null objectName throws here before the service is reached.
            return svc.GetFunctions(objectName.ToLower());
        }

        [HttpPost]
        [ActionName("TestFilter")]
        public BusinessRuleScriptResults GetFilterResult([FromBody] BusinessRuleDC ruleDC, int? processId = null)
        {
            var svc = new BusinessRuleServices(_WebApiContext);

            // Evaluates the posted rule and returns its results without any commit. A null
            // processId is passed through as is.
            return svc.GetFilterResult(ruleDC, processId);
        }
    }
}
