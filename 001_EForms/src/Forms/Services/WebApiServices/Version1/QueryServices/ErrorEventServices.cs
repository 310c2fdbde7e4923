/*
 * Maps a business process's custom error events to data contracts, and creates, renames or deletes
 * them through the custom error event repository on the web API context. CreateOrUpdateErrorEvent
 * requires each trimmed error name to be non-empty and used by at most one error within its
 * business process before it inserts or renames.
 */
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.SharedServices.QueryServices;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class ErrorEventServices : ApiQueryServices
    {
        public ErrorEventServices(IWebApiContext webApiContext)
        {
            this._WebApiContext = webApiContext;
        }

        /// <summary>
        /// Reads the custom errors of the given process from the repository and wraps each as a
        /// contract; a process with no errors yields an empty list, not null.
        /// </summary>
        public SharedServices.DataContracts.BusinessProcessDefinition.ErrorDC GetAllErrorsByTypeAndBpId(int bpId)
        {
            IQueryable<cf_bp_custom_errors> customErrors = _WebApiContext.CustomErrorEventRepository.GetErrorsByBpId(bpId);
            SharedServices.DataContracts.BusinessProcessDefinition.ErrorDC errors = new SharedServices.DataContracts.BusinessProcessDefinition.ErrorDC();
            errors.customErrors = new List<SharedServices.DataContracts.BusinessProcessDefinition.CustomErrorEventDC>();
            foreach (cf_bp_custom_errors customError in customErrors)
            {
                errors.customErrors.Add(ConvertToDataContract(customError));
            }
            return errors;
        }

        /// <summary>
        /// Creates a new error event, or updates an existing one
        /// </summary>
        /// <param name="bpId">Id of business process</param>
        /// <param name="error_id">Id of error if exists</param>
        /// <param name="name">Name of error</param>
        /// <returns>A custom error object </returns>
        public cf_bp_custom_errors CreateOrUpdateErrorEvent(int bpId, int? error_id, string name)
        {
            // Error name cannot be empty and must be unique within the business process
            if (string.IsNullOrWhiteSpace(name))
            {
                throw LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.INVALID_BP_ERROR_NAME);
            }
            // Trimming before the lookup makes "  Timeout " and "Timeout" count as the same name.
            name = name.Trim();

            // Looked up before the id check, so both results are available to choose between
            // create, rename, returning unchanged and conflict.
            cf_bp_custom_errors allErrorsForBpWithName = _WebApiContext.CustomErrorEventRepository.GetErrorByBpIdAndName(bpId, name);
            cf_bp_custom_errors existingError = null;
            // A given id must belong to this process; otherwise NON_EXISTENT_BP_ERROR is thrown,
            // even if the name is free.
            if (error_id.HasValue)
            {
                existingError = _WebApiContext.CustomErrorEventRepository.GetErrorByBpIdAndErrorId(bpId, error_id.Value);
                if (existingError == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.NON_EXISTENT_BP_ERROR);
                }
            }

            // if there is no error with this name
            if (allErrorsForBpWithName == null)
            {
                // create a new error
                if (existingError == null)
                {
                    existingError = new cf_bp_custom_errors
                    {
                        bp_id = bpId,
                        error_name = name                       
                    };
                    // The name is free and no id was given, so a new error row is added for this
                    // process.
                    _WebApiContext.CustomErrorEventRepository.InsertGraph(existingError);
                               
                }
                // update the specified id
                else
                {
                    // The name is free and an id was given, so the fetched entity is renamed in
                    // place.
                    existingError.error_name = name;
                }
                return existingError;
            }

            // This request is updating the same entity as what is found in database
            if (existingError != null && existingError.error_id == allErrorsForBpWithName.error_id)
            {
                // The name already belongs to the error being updated, as when error 5 is saved
                // again under its own name, so it is returned unchanged.
                return existingError;
            }

            // Any other holder of the name is a conflict, whether a duplicate is being created or
            // error 5 is being renamed to the name held by error 7.
            throw LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.BP_ERROR_EXISTS);
        }


        /// <summary>
        /// A null error yields a contract with default values rather than null.
        /// </summary>
        public SharedServices.DataContracts.BusinessProcessDefinition.CustomErrorEventDC ConvertToDataContract(cf_bp_custom_errors error)
        {
            SharedServices.DataContracts.BusinessProcessDefinition.CustomErrorEventDC convertedError = new SharedServices.DataContracts.BusinessProcessDefinition.CustomErrorEventDC();
            if (error != null)
            {
                convertedError.bp_id = error.bp_id;
                convertedError.name = error.error_name;
                convertedError.error_id = error.error_id;
            }
            return convertedError;
        }

        /// <summary>
        /// Passes the process id and error id to the repository, which performs the deletion.
        /// </summary>
        public void Delete(int bpId, int error_id)
        {
            _WebApiContext.CustomErrorEventRepository.Delete(bpId, error_id);
        }
    }
}
