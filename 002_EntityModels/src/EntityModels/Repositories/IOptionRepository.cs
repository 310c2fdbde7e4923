/*
 * Declares typed access to system options stored as cf_options rows and keyed by OptionKeys.
 * GetFormsOptions and SetFormsOptions read and write an option's string value, optionally for a
 * tenant. The named members below return typed bool, int, long, DateTime or enum values. Some
 * settings pair a getter with a setter, while others are only read here. Payment gateways and
 * aggregate notification settings have their own methods, scoped by an optional tenant id.
 */
using System.Collections.Generic;
using QuaraZo.DataObjects;
using WebCommonCtrls;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IOptionRepository : IEntityRepository<cf_options>
    {
        /// <summary>
        /// AddIfNull defaults to false, DefaultValue to null and tenantID to null. The Memoize twin
        /// takes the same arguments.
        /// </summary>
        string GetFormsOptions(OptionKeys option, bool AddIfNull = false, string DefaultValue=null, int? tenantID=null);
        string GetFormsOptionsMemoize(OptionKeys option, bool AddIfNull = false, string DefaultValue = null, int? tenantID = null);
        /// <summary>
        /// commitChange is optional and defaults to true, and tenantID defaults to null.
        /// </summary>
        void SetFormsOptions(OptionKeys option, string value, bool commitChange = true,  int? tenantID = null);
        /// <summary>
        /// The redirect-to-SSL setting has two getters, one of them named NoCache, and it is
        /// written through SetRedirectAllToSSL.
        /// </summary>
        bool GetFormsServerSSL();
        bool GetRedirectAllToSSL();
        bool GetNoCacheRedirectAllToSSL();
        void SetRedirectAllToSSL(bool val);
        /// <summary>
        /// The attachment counter is a long, and SetAttachmentCounterAndCommit writes it.
        /// </summary>
        long GetAttachmentCounter();
        string GetFormsOptionsFromCache(OptionKeys option);
        /// <summary>
        /// Dashboard caching and predictions are read as one bool switch each, plus int intervals
        /// and a minimum instance count.
        /// </summary>
        bool IsDashboardCacheEnabled();
        int GetCacheRefreshInterval();
        int GetMinInstancesToCacheDashboard();
        bool ArePredictionsEnabled();
        int GetPredictionRefreshInterval();
        /// <summary>
        /// SetLastSyncAccountTime takes no argument, while the getter returns a DateTime.
        /// </summary>
        System.DateTime GetLastSyncAccountTimeUTC();
        void SetAttachmentCounterAndCommit(long counterValue);
        void SetLastSyncAccountTime();

        /// <summary>The format a new process saves its forms to the repository in (0: PDF, 1: TIFF, as cf_business_processes.savetolf_format).</summary>
        short GetDefaultSaveToLFFormat();
        /// <summary>
        /// LFDS settings are read as strings and bools. Only the group authorization option has a
        /// setter, SetLFDSGroupAuthOption.
        /// </summary>
        string GetLFDSUserName();
        string GetLFDSServer();
        string GetLFDSDb();
        bool IsLFDSOneTimeEnabled();
        string GetLFDSAdminSid();
        bool IsLFDSMigrationAttempted();
        string GetAnonymousSessionTimeout();
        bool IsLFDSChoice();
        bool validateNonReadonlyDropdown();
        bool GetIsLfdsSSL();
        bool GetLFDSGroupAuthAllowAll();
        void SetLFDSGroupAuthOption(bool groupAuthAllowAll);
        /// <summary>
        /// The tracing and log-policy getters are paired with setters of the same types: bool, a
        /// string path and LogPolicy.
        /// </summary>
        int GetAllowedAsyncThreads();
        bool GetRATracing();
        LogPolicy GetLogPolicyThreshold();
        string GetRATracingPath();
        void SetLogPolicyThreshold(LogPolicy policy);
        void SetRATracing(bool RATracingEnabled);
        void SetRATracingPath(string RATracingPath);
        /// <summary>
        /// The throttle interval, threshold and maximum count are ints and have no setters here.
        /// </summary>
        int GetThrottleInterval();
        int GetThrottleThreshold();
        int GetThrottleMaxCount();
        /// <summary>
        /// Aggregate notification settings are read and written as one
        /// AggregateMailNotificationConfig object, with an optional tenantId.
        /// </summary>
        AggregateMailNotificationConfig GetAggregateNotificationSettings(int? tenantId = null);
        void SetAggregateNotificationSettings(AggregateMailNotificationConfig config, int? tenantId = null);

        // payment gateway credential settings
        void SetPaymentGateway(int id, string name, string merchantId, string privateKey, string publicKey, string apiLoginKey, string transactionKey, PaymentCurrency currency, short isSandbox, short optCardCode, short optZipCode, short optFullName, short optBillingCompany, short optBillingAddress, short optBillingCity, short optBillingState, short optBillingCountry, short optBillingPhone, short optBillingFax, short optBillingEmail, short optBillingCustomerId, int? tenantId = null);
        /// <summary>
        /// Gateways are addressed by an int id, and every gateway method takes an optional
        /// tenantId. isSandbox and the opt* flags are passed as short values, not bool.
        /// </summary>
        payment_gateway GetPaymentGateway(int id, int? tenantId = null);
        /// <summary>
        /// Receives a payment_gateway instance plus the gateway type and the same credential,
        /// currency and option fields that SetPaymentGateway takes.
        /// </summary>
        void CreatePaymentGateway(payment_gateway newPaymentGateway, string name, PaymentGateway paymentGatewayType, string merchantId, string privateKey, string publicKey, string apiLoginKey, string transactionKey, PaymentCurrency currency, short isSandbox, short optCardCode, short optZipCode, short optFullName, short optBillingCompany, short optBillingAddress, short optBillingCity, short optBillingState, short optBillingCountry, short optBillingPhone, short optBillingFax, short optBillingEmail, short optBillingCustomerId, int? tenantId = null);
        void DeletePaymentGateway(int id, int? tenantId = null);
        IEnumerable<payment_gateway> GetPaymentGateways(int? tenantId = null);
        bool IsEmailPriorityFollowingUsertaskPriority(int? tenantId = null);
        cf_templates GetTerminationNotificationTemplate();
        cf_templates GetSuspendNotificationTemplate();
        int GetProcessLoopThreshold();
        int GetRoutingThreads();
        bool GetAsyncSessionStorageCache();
        /// <summary>
        /// Takes a string argument, formsServDefTz, from the caller.
        /// </summary>
        string GetFormsServerTimeZone(string formsServDefTz);
        string GetFormsServerForEmail();
        /// <summary>The address the links of the forms' e-mails start with, where it is not the host the request came to (none: that host).</summary>
        string GetFormsHostEmailOverride();
        string GetAnswersServerURL();
        bool GetAnswersSSL();
        /// <summary>How long (seconds) a submitted form's page waits for the routing engine to record the submission (text; 50 when not a number).</summary>
        string GetMaxSecondsWaitForRoutingEngineToProcessForm();
        bool GetAutoRetryExcludeWorkFlow();  
        bool GetLogNotifErrors();
        void SetUsePredictionServer(bool usePredictionServer);
        string GetUsePredictionServer();
        /// <summary>
        /// Date-time precision has one setter and two getters, one of them named for the monitor.
        /// </summary>
        void SetDateTimePrecision(DateTimePrecision dateTimePrecision);
        DateTimePrecision GetDateTimePrecision();
        DateTimePrecision GetMonitorDateTimePrecision();
        string GetUniqueDatabaseId();
        /// <summary>
        /// SaveDefault defaults to false. The remaining-seconds and expiry methods that follow
        /// compute from the last-activity DateTime that the caller passes.
        /// </summary>
        int GetTimeoutInMinutes(bool SaveDefault = false);
        int GetRemainingTimeoutInSeconds(System.DateTime lastActivity);
        System.DateTime GetSessionExpiredStampedTime(System.DateTime lastActivity);
        int GetTimeoutWarningInMinutes();
        bool GetTimeoutAutoSaveDraft();
        /// <summary>
        /// The LDAP migration status and the retain-AD-SIDs flag each have a matching setter.
        /// </summary>
        LdapMigrationStatus GetLdapMigrationStatus();
        void SetLdapMigrationStatus(LdapMigrationStatus status);
        bool GetRetainADSids();
        void SetRetainADSids(bool retainADSids);
        /// <summary>
        /// Draft lockout is set by an enable flag, a maximum failure count and a lockout length in
        /// seconds, and each of the three has a setter.
        /// </summary>
        bool GetDraftLockoutEnabled();
        void SetDraftLockoutEnabled(bool value);
        int GetDraftMaxFailureAttempt();
        void SetDraftMaxFailureAttempt(int value);
        int GetDraftLockedInSecond();
        /// <summary>How many rows the task list (inbox) grid loads at most (option GridLoadLimit, 1000 when unset).</summary>
        int GetGridLoadLimit();
        void SetDraftLockedInSecond(int value);
        bool GetDisableInboxExpensiveSearch();

        /// <summary>How many tasks a direct approval from the task list completes at once; more are queued (the client sends them again).</summary>
        int GetDirectApprovalQueueLimit();
        void SetDisableInboxExpensiveSearch(bool value);
        bool GetDisableMonitorExpensiveSearch();
        void SetDisableMonitorExpensiveSearch(bool value);
        bool GetLegacyRoutingErrorCleared();
        void SetLegacyRoutingErrorCleared(bool value);
        int GetPublicUserDownloadTimeoutInMinutes();
        bool GetPublicUserDownloadEnabled();
        /// <summary>
        /// Blocking and allowing extensions each have a Value getter and setter, plus a List getter
        /// that has no setter.
        /// </summary>
        bool GetFileExtensionBlockingEnabled();
        void SetFileExtensionBlockingEnabled(bool value);
        string GetFileExtensionBlockingValue();
        string GetFileExtensionAllowingValue();
        void SetFileExtensionBlockingValue(string value);
        void SetFileExtensionAllowingValue(string value);
        string GetFileExtensionBlockingList();
        string GetFileExtensionAllowingList();
        /// <summary>
        /// The retention settings are read-only here: enable flags, day counts, limits, and
        /// scheduled start and end times as DateTime.
        /// </summary>
        bool GetUnreferencedFileRetentionEnabled();
        int GetUnreferencedFileRetentionDays();
        System.DateTime GetDataRetentionScheduledTimeDateTime();
        System.DateTime GetDataRetentionScheduledEndTimeDateTime();
        int GetUnreferencedAttachmentRetentionLimits();
        /// <summary>
        /// The timer throttle uses five ints: a maximum count, minimum and maximum delays, a delay
        /// factor and a trigger limit per five seconds.
        /// </summary>
        int GetTimerThrottleMaxCount();
        int GetTimerThrottleDelayMin();
        int GetTimerThrottleDelayMax();
        int GetTimerThrottleDelayMaxFactor();
        int GetTimerThrottleTriggerLimitPerFiveSecond();
        bool GetAnonymousDraftsRetentionEnabled();
        int GetAnonymousDraftsRetentionDays();
        int GetReferencedFileRetentionTotalLimit();
        int GetInstanceRetentionTotalLimit();
        int GetWorkflowCallbackThrottleMaxCount();
        bool GetAuthenticatedDraftsRetentionEnabled();
        int GetAuthenticatedDraftsRetentionDays();
        /// <summary>
        /// The maximum file size has a setter; the SMTP attachment size per mail has none.
        /// </summary>
        int GetFileMaxSize();
        void SetFileMaxSize(int value);
        int GetSMTPClientMaxAttachmentSizePerMail();
        bool GetEnableAntiForgery();
        void SetEnableAntiForgery(bool value);
        bool GetEmailApprovalEnabled();
        EmailApprovalSetting GetEmailApprovalSetting();
        bool GetFormsAuditingEnabled();
        void SetAuditTrailURL(string auditTrailURL);
        string GetAuditTrailURL();
        /// <summary>
        /// Event type settings are written as an EventTypeSettings object but read from a string
        /// argument, settingStr.
        /// </summary>
        void SetEventTypeSettings(QuaraZo.DataObjects.EventTypeSettings eventTypeSettings);
        QuaraZo.DataObjects.EventTypeSettings GetEventTypeSettings(string settingStr);
        void SetAuditZeroMQConfig(string auditZeroMQConfig);
        string GetAuditZeroMQConfig();
        int GetSearchBoxDebounceTime();
        /// <summary>
        /// The security header options are strings, each with a setter. The strict-transport getter
        /// and setter are spelled Secruity, and callers must use that spelling as written.
        /// </summary>
        string GetSameSiteCookie();
        void SetSameSiteCookie(string sameSiteCookie);
        string GetSecurityXFrameOptions();
        void SetXFrameOptions(string xFrameOptions);
        string GetSecruityStrictTransportSecurity();
        void SetSecruityStrictTransportSecurity(string value);
        string GetSecurityContentSecurityPolicy();
        void SetSecurityContentSecurityPolicy(string value);
        string GetSecurityXXSSProtection();
        void SetSecurityXXSSProtection(string value);
        string GetSecurityXContentTypeOptions();
        void SetSecurityXContentTypeOptions(string value);
    }
}
