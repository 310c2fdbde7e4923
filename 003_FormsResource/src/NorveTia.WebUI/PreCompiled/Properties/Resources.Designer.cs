namespace FormsResource.Properties {
    
    
    public partial class Resources {
        
        /// <summary>
        ///   Looks up a localized string similar to There are no groups found matching your search criteria..
        /// </summary>
        public static string STR_ANSWERS_NO_GROUPS_SEARCH {
            get {
                return ResourceManager.GetString("STR_ANSWERS_NO_GROUPS_SEARCH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search service endpoints by name.
        /// </summary>
        public static string STR_ANSWERS_SERVICE {
            get {
                return ResourceManager.GetString("STR_ANSWERS_SERVICE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search for service endpoints by name.
        /// </summary>
        public static string STR_ANSWERS_SERVICE_PLACEHOLDER {
            get {
                return ResourceManager.GetString("STR_ANSWERS_SERVICE_PLACEHOLDER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answers Service Settings.
        /// </summary>
        public static string STR_ANSWERS_SETTINGS {
            get {
                return ResourceManager.GetString("STR_ANSWERS_SETTINGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to any.
        /// </summary>
        public static string STR_ANY {
            get {
                return ResourceManager.GetString("STR_ANY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to API Access.
        /// </summary>
        public static string STR_API_ACCESS {
            get {
                return ResourceManager.GetString("STR_API_ACCESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Append Choices.
        /// </summary>
        public static string STR_APPEND_CHOICES {
            get {
                return ResourceManager.GetString("STR_APPEND_CHOICES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Apply.
        /// </summary>
        public static string STR_APPLY {
            get {
                return ResourceManager.GetString("STR_APPLY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Approval.
        /// </summary>
        public static string STR_APPROVAL {
            get {
                return ResourceManager.GetString("STR_APPROVAL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Approval Email address you entered is a Shared Mail address, which can lead to security risk. It is recommended that you set up and use a unique Approval Email account to receive approval emails..
        /// </summary>
        public static string STR_APPROVAL_EMAIL_USED_AS_SHARED_MAIL {
            get {
                return ResourceManager.GetString("STR_APPROVAL_EMAIL_USED_AS_SHARED_MAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Approver.
        /// </summary>
        public static string STR_APPROVER {
            get {
                return ResourceManager.GetString("STR_APPROVER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Approvers.
        /// </summary>
        public static string STR_APPROVERS {
            get {
                return ResourceManager.GetString("STR_APPROVERS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to April.
        /// </summary>
        public static string STR_APRIL {
            get {
                return ResourceManager.GetString("STR_APRIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Archive as PDF.
        /// </summary>
        public static string STR_ARCHIVE_AS_PDF {
            get {
                return ResourceManager.GetString("STR_ARCHIVE_AS_PDF", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Archive as TIFF.
        /// </summary>
        public static string STR_ARCHIVE_AS_TIFF {
            get {
                return ResourceManager.GetString("STR_ARCHIVE_AS_TIFF", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to are.
        /// </summary>
        public static string STR_ARE {
            get {
                return ResourceManager.GetString("STR_ARE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Area.
        /// </summary>
        public static string STR_AREA {
            get {
                return ResourceManager.GetString("STR_AREA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to with LU-.
        /// </summary>
        public static string STR_AS_LOOKUP {
            get {
                return ResourceManager.GetString("STR_AS_LOOKUP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ascending.
        /// </summary>
        public static string STR_ASCENDING {
            get {
                return ResourceManager.GetString("STR_ASCENDING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assign Signature To.
        /// </summary>
        public static string STR_ASSIGN_SIG_TO {
            get {
                return ResourceManager.GetString("STR_ASSIGN_SIG_TO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assign to.
        /// </summary>
        public static string STR_ASSIGN_TO {
            get {
                return ResourceManager.GetString("STR_ASSIGN_TO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assign to team.
        /// </summary>
        public static string STR_ASSIGN_TO_TEAM {
            get {
                return ResourceManager.GetString("STR_ASSIGN_TO_TEAM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assign value to Choices.
        /// </summary>
        public static string STR_ASSIGN_VALUES_TO_CHOICES {
            get {
                return ResourceManager.GetString("STR_ASSIGN_VALUES_TO_CHOICES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned.
        /// </summary>
        public static string STR_ASSIGNED {
            get {
                return ResourceManager.GetString("STR_ASSIGNED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned.
        /// </summary>
        public static string STR_ASSIGNED_LOWERCASE {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_LOWERCASE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned or Reassigned.
        /// </summary>
        public static string STR_ASSIGNED_OR_REASSIGNED {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_OR_REASSIGNED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned - Round Robin.
        /// </summary>
        public static string STR_ASSIGNED_ROUND_ROBIN {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_ROUND_ROBIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned Tasks.
        /// </summary>
        public static string STR_ASSIGNED_TASKS {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_TASKS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Browse groups and users.
        /// </summary>
        public static string STR_ASSIGNED_TEAM_SEARCH_PLACEHOLDER {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_TEAM_SEARCH_PLACEHOLDER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned to.
        /// </summary>
        public static string STR_ASSIGNED_TO {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_TO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned To.
        /// </summary>
        public static string STR_ASSIGNED_TO_LABEL {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_TO_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned, Reassigned, Completed and Claimed by others.
        /// </summary>
        public static string STR_ASSIGNED_TO_OTHERS {
            get {
                return ResourceManager.GetString("STR_ASSIGNED_TO_OTHERS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assignment Options.
        /// </summary>
        public static string STR_ASSIGNMENT_OPTIONS {
            get {
                return ResourceManager.GetString("STR_ASSIGNMENT_OPTIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some changes were unsaved. Please retry..
        /// </summary>
        public static string STR_ASSO_ERROR {
            get {
                return ResourceManager.GetString("STR_ASSO_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to At Risk.
        /// </summary>
        public static string STR_AT_RISK {
            get {
                return ResourceManager.GetString("STR_AT_RISK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attach Current.
        /// </summary>
        public static string STR_ATTACH_CURRENT {
            get {
                return ResourceManager.GetString("STR_ATTACH_CURRENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attach Error Event.
        /// </summary>
        public static string STR_ATTACH_ERROR_EVT {
            get {
                return ResourceManager.GetString("STR_ATTACH_ERROR_EVT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attach Log In For Email Action Service.
        /// </summary>
        public static string STR_ATTACH_ERROR_LOG_IN_EMAIL {
            get {
                return ResourceManager.GetString("STR_ATTACH_ERROR_LOG_IN_EMAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attach Form.
        /// </summary>
        public static string STR_ATTACH_FORM {
            get {
                return ResourceManager.GetString("STR_ATTACH_FORM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attach Signal Event.
        /// </summary>
        public static string STR_ATTACH_SIGNAL_EVT {
            get {
                return ResourceManager.GetString("STR_ATTACH_SIGNAL_EVT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attach Timer.
        /// </summary>
        public static string STR_ATTACH_TIMER {
            get {
                return ResourceManager.GetString("STR_ATTACH_TIMER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachments.
        /// </summary>
        public static string STR_ATTACHMENT {
            get {
                return ResourceManager.GetString("STR_ATTACHMENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachment Location.
        /// </summary>
        public static string STR_ATTACHMENT_LOCATION {
            get {
                return ResourceManager.GetString("STR_ATTACHMENT_LOCATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachment Migration Status.
        /// </summary>
        public static string STR_ATTACHMENT_MIGRATION_STATUS {
            get {
                return ResourceManager.GetString("STR_ATTACHMENT_MIGRATION_STATUS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachment Table.
        /// </summary>
        public static string STR_ATTACHMENT_TABLE {
            get {
                return ResourceManager.GetString("STR_ATTACHMENT_TABLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some attachments are already in Azure SharedKey volume. Cannot Migrate..
        /// </summary>
        public static string STR_ATTACHMENTS_ALREADY_IN_VOLUME_CANNOT_MIGRATE {
            get {
                return ResourceManager.GetString("STR_ATTACHMENTS_ALREADY_IN_VOLUME_CANNOT_MIGRATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to for Input/Output collection.
        /// </summary>
        public static string STR_ATTRIBUTE_INOUT_COLLECTION {
            get {
                return ResourceManager.GetString("STR_ATTRIBUTE_INOUT_COLLECTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to for inputs and outputs collection.
        /// </summary>
        public static string STR_ATTRIBUTE_INOUT_COLLECTION_MULTIPLE {
            get {
                return ResourceManager.GetString("STR_ATTRIBUTE_INOUT_COLLECTION_MULTIPLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Attributes .
        /// </summary>
        public static string STR_ATTRIBUTE_REFERENCE_NOTICE {
            get {
                return ResourceManager.GetString("STR_ATTRIBUTE_REFERENCE_NOTICE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  All Attributes :.
        /// </summary>
        public static string STR_ATTRIBUTE_REFERENCE_NOTICE_LIST_TITLE {
            get {
                return ResourceManager.GetString("STR_ATTRIBUTE_REFERENCE_NOTICE_LIST_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Attributes are found from selected Activities/Gateways.
        ///Please select at least one Activity/Gateway..
        /// </summary>
        public static string STR_ATTRIBUTE_REFERENCE_NOTICE_NONE {
            get {
                return ResourceManager.GetString("STR_ATTRIBUTE_REFERENCE_NOTICE_NONE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to for Attribute update.
        /// </summary>
        public static string STR_ATTRIBUTE_UPDATE {
            get {
                return ResourceManager.GetString("STR_ATTRIBUTE_UPDATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attributes.
        /// </summary>
        public static string STR_ATTRIBUTES {
            get {
                return ResourceManager.GetString("STR_ATTRIBUTES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process was changed. Diagram was also modified.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CHANGE_DIAGRAM {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CHANGE_DIAGRAM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process error messages changed.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CHANGE_ERROR_MESSAGES {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CHANGE_ERROR_MESSAGES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process name and description changed.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CHANGE_NAME_AND_DESCRIPTION {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CHANGE_NAME_AND_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process options changed.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CHANGE_OPTIONS {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CHANGE_OPTIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process was changed. Status was also modified.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CHANGE_STATUS {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CHANGE_STATUS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process Storage Location changed.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CHANGE_STORAGE_LOCATION {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CHANGE_STORAGE_LOCATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process variables changed.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CHANGE_VARIABLES {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CHANGE_VARIABLES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process was copied.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_COPY {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_COPY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process was created.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_CREATE {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_CREATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process was deleted.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_DELETE {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_DELETE", resourceCulture);
            }
        }
        
        public static string STR_AUDIT_BUSINESS_PROCESS_DOWNLOAD {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_DOWNLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process diagram downloaded.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_DOWNLOAD_DIAGRAM {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_DOWNLOAD_DIAGRAM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process error messages downloaded.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_DOWNLOAD_ERROR_MESSAGES {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_DOWNLOAD_ERROR_MESSAGES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process solution template created.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_SOLUTION_TEMPLATE_CREATE {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_SOLUTION_TEMPLATE_CREATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process audit event: Process was uploaded.
        /// </summary>
        public static string STR_AUDIT_BUSINESS_PROCESS_UPLOAD {
            get {
                return ResourceManager.GetString("STR_AUDIT_BUSINESS_PROCESS_UPLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report was changed.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_CHANGE {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_CHANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report was copied.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_COPY {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_COPY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report was created.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_CREATE {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_CREATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report was deleted.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_DELETE {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_DELETE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report instances downloaded.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_DOWNLOAD {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_DOWNLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report drilldown instances downloaded.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_DRILLDOWN_DOWNLOAD {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_DRILLDOWN_DOWNLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report drilldown was viewed.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_DRILLDOWN_VIEW {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_DRILLDOWN_VIEW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom report audit event: Report instances were viewed.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_REPORT_VIEW {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_REPORT_VIEW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom Theme audit event: Theme was added.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_THEME_ADD {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_THEME_ADD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom Theme audit event: Theme was deleted.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_THEME_DELETE {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_THEME_DELETE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom Theme audit event: Theme was overwritten.
        /// </summary>
        public static string STR_AUDIT_CUSTOM_THEME_OVERWRITE {
            get {
                return ResourceManager.GetString("STR_AUDIT_CUSTOM_THEME_OVERWRITE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft audit event: Draft was deleted.
        /// </summary>
        public static string STR_AUDIT_DRAFT_DELETE {
            get {
                return ResourceManager.GetString("STR_AUDIT_DRAFT_DELETE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft audit event: Draft was saved.
        /// </summary>
        public static string STR_AUDIT_DRAFT_SAVE {
            get {
                return ResourceManager.GetString("STR_AUDIT_DRAFT_SAVE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft audit event: Draft was updated.
        /// </summary>
        public static string STR_AUDIT_DRAFT_UPDATE_EMAIL {
            get {
                return ResourceManager.GetString("STR_AUDIT_DRAFT_UPDATE_EMAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft audit event: Draft details were viewed.
        /// </summary>
        public static string STR_AUDIT_DRAFT_VIEW_DETAIL {
            get {
                return ResourceManager.GetString("STR_AUDIT_DRAFT_VIEW_DETAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft audit event: Draft list was viewed.
        /// </summary>
        public static string STR_AUDIT_DRAFT_VIEW_LIST {
            get {
                return ResourceManager.GetString("STR_AUDIT_DRAFT_VIEW_LIST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event Source Resource Id.
        /// </summary>
        public static string STR_AUDIT_EVENT_SOURCE_RESOURCE_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_EVENT_SOURCE_RESOURCE_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event Source Resource Id.
        /// </summary>
        public static string STR_AUDIT_EVENT_SOURCE_RESOURCE_ID_TOOLTIP {
            get {
                return ResourceManager.GetString("STR_AUDIT_EVENT_SOURCE_RESOURCE_ID_TOOLTIP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The following event detail string(s) was invalid and is ignored: [{0}]..
        /// </summary>
        public static string STR_AUDIT_EVENTS {
            get {
                return ResourceManager.GetString("STR_AUDIT_EVENTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form audit event: Form was changed.
        /// </summary>
        public static string STR_AUDIT_FORM_CHANGE {
            get {
                return ResourceManager.GetString("STR_AUDIT_FORM_CHANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form audit event: Form was converted.
        /// </summary>
        public static string STR_AUDIT_FORM_CONVERT {
            get {
                return ResourceManager.GetString("STR_AUDIT_FORM_CONVERT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form audit event: Form was copied.
        /// </summary>
        public static string STR_AUDIT_FORM_COPY {
            get {
                return ResourceManager.GetString("STR_AUDIT_FORM_COPY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form audit event: Form was created.
        /// </summary>
        public static string STR_AUDIT_FORM_CREATE {
            get {
                return ResourceManager.GetString("STR_AUDIT_FORM_CREATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form audit event: Form was deleted.
        /// </summary>
        public static string STR_AUDIT_FORM_DELETE {
            get {
                return ResourceManager.GetString("STR_AUDIT_FORM_DELETE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insights report audit event: Report instances downloaded. Type={0}.
        /// </summary>
        public static string STR_AUDIT_INSIGHTS_REPORT_INSTANCES_DOWNLOAD {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSIGHTS_REPORT_INSTANCES_DOWNLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insights report audit event: Report instances were viewed. Type={0}.
        /// </summary>
        public static string STR_AUDIT_INSIGHTS_REPORT_INSTANCES_VIEW {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSIGHTS_REPORT_INSTANCES_VIEW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insights report audit event: Report tasks downloaded. Type={0}.
        /// </summary>
        public static string STR_AUDIT_INSIGHTS_REPORT_TASKS_DOWNLOAD {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSIGHTS_REPORT_TASKS_DOWNLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insights report audit event: Report tasks were viewed. Type={0}.
        /// </summary>
        public static string STR_AUDIT_INSIGHTS_REPORT_TASKS_VIEW {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSIGHTS_REPORT_TASKS_VIEW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insights report audit event: Report was viewed. Type={0}.
        /// </summary>
        public static string STR_AUDIT_INSIGHTS_REPORT_VIEW {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSIGHTS_REPORT_VIEW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Instance was deleted.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_DELETE {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_DELETE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Instance process audit downloaded.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_DOWNLOAD_LIST {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_DOWNLOAD_LIST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Step was interrupted.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_INTERRUPT_STEP {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_INTERRUPT_STEP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Step was restarted.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_RESTART_STEP {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_RESTART_STEP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Step was retried.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_RETRY_STEP {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_RETRY_STEP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Step was skipped.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_SKIP_STEP {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_SKIP_STEP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Instance was started.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_START {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_START", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Instance was stopped.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_STOP {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_STOP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Instance variable was updated.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_UPDATE_VARIABLE_VALUE {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_UPDATE_VARIABLE_VALUE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Instance details were viewed.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_VIEW_DETAIL {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_VIEW_DETAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance audit event: Instance list was viewed.
        /// </summary>
        public static string STR_AUDIT_INSTANCE_VIEW_LIST {
            get {
                return ResourceManager.GetString("STR_AUDIT_INSTANCE_VIEW_LIST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process overview report audit event: Report data downloaded.
        /// </summary>
        public static string STR_AUDIT_PROCESS_OVERVIEW_REPORT_DOWNLOAD {
            get {
                return ResourceManager.GetString("STR_AUDIT_PROCESS_OVERVIEW_REPORT_DOWNLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report schedule audit event: Report schedule was changed.
        /// </summary>
        public static string STR_AUDIT_REPORT_SCHEDULE_CHANGE {
            get {
                return ResourceManager.GetString("STR_AUDIT_REPORT_SCHEDULE_CHANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report schedule audit event: Report schedule was created.
        /// </summary>
        public static string STR_AUDIT_REPORT_SCHEDULE_CREATE {
            get {
                return ResourceManager.GetString("STR_AUDIT_REPORT_SCHEDULE_CREATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report schedule audit event: Report schedule was deleted.
        /// </summary>
        public static string STR_AUDIT_REPORT_SCHEDULE_DELETE {
            get {
                return ResourceManager.GetString("STR_AUDIT_REPORT_SCHEDULE_DELETE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session audit event: User logged in.
        /// </summary>
        public static string STR_AUDIT_SESSION_LOGIN {
            get {
                return ResourceManager.GetString("STR_AUDIT_SESSION_LOGIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Session audit event: User logged off.
        /// </summary>
        public static string STR_AUDIT_SESSION_LOGOUT {
            get {
                return ResourceManager.GetString("STR_AUDIT_SESSION_LOGOUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared Links audit event: Shared Key record action.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_ACTION {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_ACTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Processes.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_ALL_PROCESSES {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_ALL_PROCESSES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared Links audit event (Not supported in the on-premises version): Assigned team in One time sharing setting.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_ASSIGNED_TEAM {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_ASSIGNED_TEAM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared Links audit event: Assigned users in One time sharing setting.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_ASSIGNED_USERS {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_ASSIGNED_USERS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared Links audit event: Comment in One time sharing setting.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_COMMENT {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_COMMENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Converted form ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_CONVERTED_FORM_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_CONVERTED_FORM_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Converted form name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_CONVERTED_FORM_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_CONVERTED_FORM_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copied form ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_COPIED_FORM_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_COPIED_FORM_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copied form name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_COPIED_FORM_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_COPIED_FORM_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copied process ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_COPIED_PROCESS_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_COPIED_PROCESS_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copied process name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_COPIED_PROCESS_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_COPIED_PROCESS_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleted variable IDs.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_DELETED_VARIABLES_IDS {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_DELETED_VARIABLES_IDS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleted variable names.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_DELETED_VARIABLES_NAMES {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_DELETED_VARIABLES_NAMES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_DRAFT_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_DRAFT_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Draft type (0=Email, 1=Instance).
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_DRAFT_TYPE {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_DRAFT_TYPE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Due date.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_DUE_DATE {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_DUE_DATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email Address.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_EMAIL_ADDRESS {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_EMAIL_ADDRESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_FORM_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_FORM_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_FORM_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_FORM_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form submitted time.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_FORM_SUBMITTED_TIME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_FORM_SUBMITTED_TIME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_INSTANCE_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_INSTANCE_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_INSTANCE_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_INSTANCE_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to IP address.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_IP_ADDRESS {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_IP_ADDRESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Location ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_LOCATION_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_LOCATION_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Location name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_LOCATION_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_LOCATION_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Priority.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_PRIORITY {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_PRIORITY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process description.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_PROCESS_DESCRIPTION {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_PROCESS_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_PROCESS_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_PROCESS_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process IDs.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_PROCESS_IDS {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_PROCESS_IDS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_PROCESS_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_PROCESS_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process Name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_PROCESS_NAMES {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_PROCESS_NAMES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process status.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_PROCESS_STATUS {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_PROCESS_STATUS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_REPORT_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_REPORT_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report Name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_REPORT_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_REPORT_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report Type.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_REPORT_TYPE {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_REPORT_TYPE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared Links audit event (Not supported in the on-premises version): Snapshot name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_SNAPSHOT_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_SNAPSHOT_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Solution template name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_SOLUTION_TEMPLATE_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_SOLUTION_TEMPLATE_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Step ID.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_STEP_ID {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_STEP_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Step name.
        /// </summary>
        public static string STR_AUDIT_SHARED_KEY_STEP_NAME {
            get {
                return ResourceManager.GetString("STR_AUDIT_SHARED_KEY_STEP_NAME", resourceCulture);
            }
        }
    }
}
