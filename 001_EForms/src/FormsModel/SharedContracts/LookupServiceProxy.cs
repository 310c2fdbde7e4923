using System;
using System.Collections.Generic;
using System.ServiceModel;
using E_Forms.Classes;

namespace FormsModel.SharedContracts
{
    /// <summary>The lookups of a form's rules, as a service runs them for the form pages (GlobalVariables.EnableRoutingLookupProxy).</summary>
    [ServiceContract]
    public interface ILookupService
    {
        /// <summary>What rule <paramref name="ruleId"/> of form <paramref name="formId"/> gives for the values posted (by field id), run as <paramref name="userName"/>.</summary>
        [OperationContract]
        List<FieldPopulation> GetLookupResult(int formId, int ruleId, Dictionary<string, string> postedFormData, string userName, bool enableEditMode);

        /// <summary>The choices field <paramref name="fieldId"/> of form <paramref name="formId"/> is filled with when the form opens (JSON).</summary>
        [OperationContract]
        string PrePopulate(int formId, int fieldId);

        /// <summary>What the form's rules without trigger fields give when the form opens, run as <paramref name="userName"/>.</summary>
        [OperationContract]
        List<FieldPopulation> AutoPopulate(int formId, string userName, bool isEditing);
    }

    /// <summary>
    /// A client of the lookup service (the client endpoint "LookupServiceProxy" of the configuration), one channel per
    /// call. Where the configuration names no such endpoint, the call fails as an unreachable service does.
    /// </summary>
    public class LookupServiceProxy : ILookupService
    {
        public List<FieldPopulation> GetLookupResult(int formId, int ruleId, Dictionary<string, string> postedFormData, string userName, bool enableEditMode)
        {
            return Call(service => service.GetLookupResult(formId, ruleId, postedFormData, userName, enableEditMode));
        }

        public string PrePopulate(int formId, int fieldId)
        {
            return Call(service => service.PrePopulate(formId, fieldId));
        }

        public List<FieldPopulation> AutoPopulate(int formId, string userName, bool isEditing)
        {
            return Call(service => service.AutoPopulate(formId, userName, isEditing));
        }

        private static T Call<T>(Func<ILookupService, T> operation)
        {
            var factory = new ChannelFactory<ILookupService>("LookupServiceProxy");
            ILookupService channel = factory.CreateChannel();
            try
            {
                return operation(channel);
            }
            finally
            {
                if (((IClientChannel)channel).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)channel).Abort();
                }
                else
                {
                    ((IClientChannel)channel).Close();
                }
                factory.Abort();
            }
        }
    }
}
