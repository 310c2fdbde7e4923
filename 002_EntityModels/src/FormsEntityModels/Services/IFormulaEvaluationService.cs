using QuaraZo.CommonUtils.Exceptions;
using System;
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Services
{
    /// <summary>
    /// Represents a service that evaluates the formula of one field.
    /// </summary>
    public interface IFormulaEvaluationService 
    {
        /// <summary>
        /// Evaluate the value of the specific row (by repeat ID) of the calling field.
        /// </summary>
        /// <param name="callingField"></param>
        /// <param name="callingRepeatId"></param>
        /// <param name="fieldListOfForm"></param>
        /// <returns></returns>
        EvaluationResult Evaluate(cf_fields callingField, int callingRepeatId, IEnumerable<cf_fields> fieldListOfForm);

        /// <summary>
        /// Convert backend error code to frontend-friendly error message
        /// </summary>
        /// <param name="backendError"></param>
        /// <returns></returns>
        string ConvertBackendErrorToFrontendError(LFFormsException backendError);
    }
}
