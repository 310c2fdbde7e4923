using System;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>What a bulk action's items are: the ids a <see cref="BulkActionResultDC"/> carries.</summary>
    public enum ScopeType
    {
        Task,       // a task, by its resume id
        Submission, // a submission (draft), by its id
        Variable    // a process variable, by its id
    }

    /// <summary>
    /// The outcome of a bulk action on one item (a task by its resume id, a submission or a variable by its id):
    /// success, or the error it failed with.
    /// </summary>
    [DataContract(Name = "result", Namespace = "")]
    public class BulkActionResultDC
    {
        /// <param name="resumeId">the task acted on</param>
        /// <param name="ex">the error the action failed with; null when it succeeded</param>
        /// <param name="isQueued">true when the action was queued to be done later (too many items to do at once)</param>
        public BulkActionResultDC(string resumeId, Exception ex = null, bool isQueued = false)
            : this(ScopeType.Task, ex)
        {
            this.resumeId = resumeId;
            this.isQueued = isQueued;
        }

        /// <param name="id">the submission (or, with <see cref="ScopeType.Variable"/>, the variable) acted on</param>
        /// <param name="ex">the error the action failed with; null when it succeeded</param>
        public BulkActionResultDC(int id, Exception ex = null, ScopeType scope = ScopeType.Submission)
            : this(scope, ex)
        {
            if (scope == ScopeType.Variable)
            {
                variableId = id;
            }
            else
            {
                submissionId = id;
            }
        }

        private BulkActionResultDC(ScopeType scope, Exception ex)
        {
            this.scope = scope;
            _Exception = ex;
            isSuccess = ex == null;
            errorMessage = ex?.Message;
            errorCode = ex is CommonUtils.Exceptions.LFFormsException formsEx ? (int?)formsEx.GetErrorCode() : null;
        }

        [DataMember]
        public ScopeType scope;

        [DataMember]
        public string resumeId;

        [DataMember]
        public int submissionId;

        [DataMember]
        public int variableId;

        [DataMember]
        public bool isSuccess;

        [DataMember]
        public bool isQueued;

        [DataMember]
        public int? errorCode;

        [DataMember]
        public string errorMessage;

        /// <summary>The error itself, for the callers (auditing, rethrowing a single failure); not sent.</summary>
        [ScriptIgnore, IgnoreDataMember]
        public Exception _Exception;
    }
}
