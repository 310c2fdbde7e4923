/*
 * Lists, as bit flags, what an update of a business process changed. Each member except None and
 * the alias AddForm takes its own bit, so several changes can be OR-ed into one value and tested
 * with HasFlag or a bitwise and. UpdateBpItem picks the field to change by an exact member.
 */
using System;

namespace QuaraZo.EntityModels
{
    public partial class cf_business_processes
    {
        /// <summary>
        /// What an update of a business process changed; the repository records and audits these.
        /// </summary>
        [Flags]
        public enum UpdateOption : long
        {
            /// <summary>
            /// None is zero, the value with no change set; HasFlag(None) is true for every value.
            /// </summary>
            None = 0,
            NAME = 1L << 0,
            DESC = 1L << 1,
            FRIENDLYNAME = 1L << 2,
            ACTIVATION = 1L << 3,
            AccessRights = 1L << 4,
            SaveSecuritySettings = 1L << 5,
            ACCESS_CONTROL_UPDATE = 1L << 6,
            DASHBOARD_SECURITY_UPDATE = 1L << 7,
            Variables = 1L << 8,
            ATTRIBUTE_UPDATE = 1L << 9,
            TOP_LEVEL_ATTRIBUTE_UPDATE = 1L << 10,
            ADD_FORM = 1L << 11,
            /// <summary>
            /// AddForm shares bit 11 (2048) with ADD_FORM, so the two names give equal values.
            /// </summary>
            AddForm = ADD_FORM,
            DELETE_FORM = 1L << 12,
            NEW_FORM_CREATED = 1L << 13,
            ADD_VIEW = 1L << 14,
            MODIFY_VIEW = 1L << 15,
            Delete_VIEW = 1L << 16,
            /// <summary>
            /// UpdateBpItem's switch matches single members only: a combination such as NAME | DESC
            /// (3) changes no field there and is only recorded.
            /// </summary>
            FAQGROUP = 1L << 17,
            FAQGROUPID = 1L << 18,
            FAQOPTIONS = 1L << 19,
            SAVE_TO_LF = 1L << 20,
            SAVE_TO_LF_FORMAT = 1L << 21,
            SAVE_TO_LF_XML_INCLUDED = 1L << 22,
            SUSPEND_EMAIL = 1L << 23,
            SUSPEND_EMAIL_SETTING = 1L << 24,
            TERMINAL_EMAIL = 1L << 25,
            TERMINAL_EMAIL_SETTING = 1L << 26,
            CUSTOM_PROCESS_VALIDATION_MSG = 1L << 27,
            INSTANCE_DATA_RETENTION = 1L << 28,
            INSTANCE_DATA_RETENTION_DAYS = 1L << 29,
            INSTANCE_STATS_RETENTION = 1L << 30,
            /// <summary>
            /// From bit 31 up the values pass an int's range (1L &lt;&lt; 31 is 2147483648), hence
            /// the long base type and the 1L shifts.
            /// </summary>
            INSTANCE_STATS_RETENTION_DAYS = 1L << 31,
            PROCESS_OPTION_UPDATE = 1L << 32,
            ROOT_PROCESS_NAME = 1L << 33,
            ROOT_PROCESS_TIMEZONE = 1L << 34,
            ROUTING_EXPLICITLY_UPDATED = 1L << 35,
            ROUTING_IMPLICITLY_UPDATED = 1L << 36,
            TRANSFER_SOURCE = 1L << 37,
            TRANSFER_SOURCE_VOLUME = 1L << 38,
            IsForceSecurityUpdate = 1L << 39,
            IsForceDashboardTransaction = 1L << 40
        }
    }
}
