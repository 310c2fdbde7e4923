/*
 * Holds shared string constants: key names for submission and workflow metadata fields, labels for
 * pending and completed process tasks, two fixed authentication codes, and claim type URIs with
 * related format tokens. These are const fields, so their values are copied into any code that
 * uses them, and changing one requires rebuilding that code.
 */
namespace E_Forms.Classes
{
    public class FormConstant
    {
        public const string SUBMISSION_ID = "submissionId";

        /// <summary>
        /// Each value is the key name under which that piece of metadata is stored or read, not the
        /// data itself.
        /// </summary>
        public const string CREATED = "created"; // upload date
        public const string CREATED_BY = "createdBy";
        public const string UPDATED = "updated"; // last update (date)
        public const string UPDATED_BY = "updatedBy";
        public const string ROUTING_STATUS = "routingStatus";
        public const string WF_STEP_NO = "currentStepNo";
        public const string WF_STEP_NAME = "currentStep";
        public const string WF_LAST_STEP_NO = "lastStepNo";
        public const string WF_LAST_STEP_NAME = "lastStep";
        public const string WF_LAST_STATUS = "lastStatus";
        public const string WF_APPROVED = "actionDate";
        public const string WF_APPROVED_BY = "actionedBy";
        public const string WF_COMMENT = "actionComment";

        /// <summary>
        /// The two task-type labels: "Pending" and "Completed".
        /// </summary>
        public const string BPINSTANCE_TASK_TYPE_PENDING = "Pending";
        public const string BPINSTANCE_TASK_TYPE_COMPLETED = "Completed";

        /// <summary>
        /// Two fixed codes in GUID text form, one named for hosted users and one for participant
        /// users.
        /// </summary>
        public const string FORMS_HOSTED_USER_AUTHENTICAION_CODE = "6DF3C1E1-53D6-415A-8262-5073039BC457";
        public const string FORMS_PARTICIPANT_USER_AUTHENTICAION_CODE = "81F8F3D7-37B0-4DE2-A626-6269D2030B27";

        /// <summary>
        /// Claim type URIs from the 2005/05 identity claims namespace. Claim lookups match them as
        /// whole strings, so they must stay exactly as written.
        /// </summary>
        public const string CLAIM_NAME_IDENTIFIER = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
        public const string CLAIM_NAME = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        public const string CLAIM_SID = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid";
        public const string CLAIM_EMAIL_ADDRESS = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
        public const string CLAIM_PROPERTIES_FORMAT = "http://schemas.xmlsoap.org/ws/2005/05/identity/claimproperties/format";


        /// <summary>
        /// Claim type URIs under a separate, non-standard namespace for groups, authenticated
        /// submitter and display name.
        /// </summary>
        public const string CLAIM_TYPE_GROUP = "http://obnevio.com/identity/claims/groups";
        public const string CLAIM_AUTHENTICATED_SUBMITTER = "http://obnevio.com/identity/claims/authenticatedsubmitter";
        public const string CLAIM_DISPLAY_NAME = "http://obnevio.com/identity/claims/displayname";
        /// <summary>
        /// Plain tokens rather than URIs, held for use alongside the claim types above.
        /// </summary>
        public const string CLAIM_FORMAT_IDENTIFIER = "nameid-format";
        public const string CLAIM_FORMAT_DOMAIN_USER = "WindowsDomainQualifiedName";
        public const string CLAIM_FORMAT_GLOBAL_USER = "ObnevioUser";
    }
}
