/*
 * Turns dataset attribute entities of a business process into attribute data contracts, and marks
 * a single attribute as deleted. The query parameters passed to a constructor decide which
 * attributes are listed (by population mode) and which contract fields get filled (through the
 * field selector view of the same object). Their variable parameters also build the nested
 * variable service. Get filters the entities and passes each one to ConvertToDataContract, which
 * uses the variable service and GetChoicesList for the nested parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.CommonUtils;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using WebCommonCtrls;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using AttributeDC = E_Forms.WebApi.Version1.DataContracts.AttributeDC;
using AttributeDCList = E_Forms.WebApi.Version1.DataContracts.AttributeDCList;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class AttributeServices : ApiQueryServices
    {
        /// <summary>
        /// Read by the field selector, IsPopulationNone, Get and IntializeSubServices, so all of
        /// them depend on it being set first.
        /// </summary>
        public IAttributeQueryParameters _AttributeQueryParameters;
        private VariableService _VariableServices;
        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// Lazily casts the query parameters to IFieldsSelector and caches the result; it stays
        /// null while no parameters are set.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _AttributeQueryParameters != null)
                {
                    _fieldSelector = (IFieldsSelector)(object)_AttributeQueryParameters;
                }
                return _fieldSelector;
            }
        }

        public AttributeServices()
        {
            _AttributeQueryParameters = new AttributeQueryParameters("all", "all", "all", "all");
            // Runs after the parameters are assigned, because the variable service is built from
            // their VariableQueryParameters.
            IntializeSubServices();
        }

        public AttributeServices(IAttributeQueryParameters attributeQueryParameters)
        {
            _AttributeQueryParameters = attributeQueryParameters;
            IntializeSubServices();
        }

        public AttributeServices(string attributeMode, string attributeFields, string variableMode, string variableFields)
        {
            _AttributeQueryParameters = new AttributeQueryParameters(attributeMode, attributeFields, variableMode, variableFields);
            IntializeSubServices();
        }

        public override bool IsPopulationNone
        {
            get { return _AttributeQueryParameters.AttributePopulationMode == AttributeListingMode.None; }
        }

        /// <summary>
        /// Returns null rather than an empty list when the population mode is None.
        /// </summary>
        public AttributeDCList Get(IEnumerable<QuaraZo.EntityModels.cf_bp_dataset> attributeList)
        {
            if (_AttributeQueryParameters.AttributePopulationMode == AttributeListingMode.None)
            {
                return null;
            }
            List<QuaraZo.EntityModels.cf_bp_dataset> attributeListToBeProcessed = new List<QuaraZo.EntityModels.cf_bp_dataset>();
            // Global keeps attributes with no cf_fields, Local keeps attributes with at least one,
            // and any other mode keeps both kinds.
            if (_AttributeQueryParameters.AttributePopulationMode == AttributeListingMode.Global)
            {
                // In every branch an attribute survives only if is_deleted is null or equals
                // IsDeleted.Exists.
                attributeListToBeProcessed = attributeList.Where(a => !a.cf_fields.Any() && (!a.is_deleted.HasValue || a.is_deleted == (int)QuaraZo.EntityModels.IsDeleted.Exists)).ToList();
            }
            else if (_AttributeQueryParameters.AttributePopulationMode == AttributeListingMode.Local)
            {
                attributeListToBeProcessed = attributeList.Where(a => a.cf_fields.Any() && (!a.is_deleted.HasValue || a.is_deleted == (int)QuaraZo.EntityModels.IsDeleted.Exists)).ToList();
            }
            else
            {
                attributeListToBeProcessed = attributeList.Where(a => !a.is_deleted.HasValue || a.is_deleted == (int)QuaraZo.EntityModels.IsDeleted.Exists).ToList();
            }

            AttributeDCList dataContractList = new AttributeDCList();
            foreach (QuaraZo.EntityModels.cf_bp_dataset attribute in attributeListToBeProcessed)
            {
                dataContractList.Add(ConvertToDataContract(attribute));
            }

            return dataContractList;
        }

        public AttributeDC ConvertToDataContract(QuaraZo.EntityModels.cf_bp_dataset attribute)
        {
            AttributeDC attributeDC = new AttributeDC();

            if (_FieldSelector.IsSelected<Nullable<int>>(() => attributeDC.Id))
            {
                attributeDC.Id = attribute.attribute_id;
            }

            // A variable is filled only when the variable service is not in None mode, the field
            // is selected and the entity has a member; the member id is passed as a string.
            if (!_VariableServices.IsPopulationNone && _FieldSelector.IsSelected<VariableDC>(() => attributeDC.Variable) && attribute.member != null)
            {
                string id = attribute.member.id.ToString();
                attributeDC.Variable = _VariableServices.ConvertToDataContract(attribute.member, id, attribute);
            }

            if (_FieldSelector.IsSelected<Nullable<int>>(() => attributeDC.MemberId))
            {
                attributeDC.MemberId = attribute.member_id;
            }

            // Choices and the other-choice flag are filled only for Radio, CheckBox and Dropdown
            // attributes, compared by their enum descriptions.
            List<string> supportedTypes = new List<string>() { EnumUtility.GetDescriptionFromEnumValue(QuaraZo.EntityModels.AttributeType.Radio), EnumUtility.GetDescriptionFromEnumValue(QuaraZo.EntityModels.AttributeType.CheckBox), EnumUtility.GetDescriptionFromEnumValue(QuaraZo.EntityModels.AttributeType.Dropdown) };
            
            if (_FieldSelector.IsSelected<List<string>>(() => attributeDC.ChoicesList) && supportedTypes.Contains(attribute.attribute_type))
            {
                List<string> result = new List<string>();
                foreach (QuaraZo.EntityModels.cf_fields field in attribute.cf_fields)
                {
                    // Union drops duplicates across fields: ["Red","Blue"] then ["Blue","Green"]
                    // gives ["Red","Blue","Green"], in first-seen order.
                    result = result.Union(GetChoicesList(field)).ToList();
                }
                attributeDC.ChoicesList = result;
            }

            if (_FieldSelector.IsSelected<Nullable<bool>>(() => attributeDC.HasOtherChoice) && supportedTypes.Contains(attribute.attribute_type))
            {
                // True when at least one field of the attribute allows an other choice.
                attributeDC.HasOtherChoice = attribute.cf_fields.Where(f => f.is_otherallowed == (int)QuaraZo.EntityModels.FieldOtherChoice.Yes).Any();
            }

            // Unselected string fields get the "__NA" marker instead of staying null, unlike the
            // other contract fields.
            attributeDC.DefaultFieldType = _FieldSelector.IsSelected<string>(() => attributeDC.DefaultFieldType) ? attribute.attribute_type : "__NA";

            attributeDC.MemberPath = _FieldSelector.IsSelected<string>(() => attributeDC.MemberPath) ? attribute.member_path : "__NA";

            return attributeDC;
        }

        /// <summary>
        /// Deletes an attribute (a variable of the process data) of the top-level process: it is marked deleted, and the
        /// business process's update time moves on.
        /// </summary>
        public ResourceUpdatedResponseDC Delete(IWebApiContext webApiContext, QuaraZo.EntityModels.cf_bp_processes topLevelProcess, int id)
        {
            QuaraZo.EntityModels.cf_bp_dataset attribute = topLevelProcess.cf_bp_dataset.FirstOrDefault(a => a.attribute_id == id);
            if (attribute == null)
            {
                // Also raised when the id exists only on another process, since only this
                // process's datasets are searched.
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.InvalidProcessOrFormId);
            }
            attribute.is_deleted = (int)QuaraZo.EntityModels.IsDeleted.Deleted;
            // The same UTC instant is stored on the business process and returned, so the response
            // matches what was committed.
            DateTime now = DateTime.UtcNow;
            topLevelProcess.cf_business_processes.date_updated = now;
            webApiContext.AppContext.Commit();

            var currentUser = webApiContext.CurrentLogonUserStub;
            return new ResourceUpdatedResponseDC
            {
                UTCDateUpdated = DateTime.SpecifyKind(now, DateTimeKind.Utc),
                LocalDateUpdated = DateTimeHelper.ConvertUTCToLocalTimeWithOffset(now, currentUser.GetTimeZone()) ?? DateTimeOffset.MaxValue
            };
        }

        /// <summary>
        /// Parses the field's choices JSON and reads every dictionary entry of each element, taking
        /// its value or, when that is null or empty, its key.
        /// </summary>
        private List<string> GetChoicesList(QuaraZo.EntityModels.cf_fields field)
        {
            List<string> choicesList = new List<string>();

            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The JSON length limit is lifted so long choice lists can be deserialized.
            ser.MaxJsonLength = int.MaxValue;
            ser.RegisterConverters(new System.Web.Script.Serialization.JavaScriptConverter[] { new WebCommonCtrls.DynamicJsonConverter() });
            dynamic jsonObj = ser.Deserialize(field.choices, typeof(object));
            foreach (dynamic choice in jsonObj)
            {
                foreach (dynamic element in choice.GetDictionary())
                {
                    // For example, an entry with key "a" and an empty value adds "a", and key "a"
                    // with value "Apple" adds "Apple".
                    choicesList.Add(string.IsNullOrEmpty(element.Value) ? element.Key : element.Value);
                }
            }

            return choicesList;
        }

        protected void IntializeSubServices()
        {
            // Replaces any earlier variable service, so it must run again if
            // _AttributeQueryParameters is reassigned.
            _VariableServices = new VariableService(_AttributeQueryParameters.VariableQueryParameters);
        }
    }
}
