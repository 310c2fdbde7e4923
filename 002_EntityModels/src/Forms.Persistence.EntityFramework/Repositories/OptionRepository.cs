/*
 * Stores the server's and the tenants' settings as text rows and turns them into typed values.
 * Every read goes through Row, which looks first among the rows the context already tracks and
 * then in the database. The typed helpers GetBool, GetInt, GetEnum and GetTimeOfDay parse that
 * text and fall back to their default. Writes go through SetFormsOptions, which drops the server
 * value from the static cache and, unless told otherwise, saves at once; SetOption writes
 * invariant-culture text that the typed helpers read back. Payment gateways and notification
 * templates come from their own tables, and gateway changes wait for the caller's Save.
 */
using Newtonsoft.Json;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using WebCommonCtrls;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The server's settings: one cf_options row for each key (OptionKeys, by name) and tenant (0: the server's own),
    /// its value as text. The typed getters read a value and fall back to the default when it is missing or unreadable.
    /// </summary>
    public class OptionRepository : BaseRepository<cf_options>, IOptionRepository
    {
        /// <summary>Values read through the cache, shared by every request of the process until set again.</summary>
        private static readonly ConcurrentDictionary<OptionKeys, string> Cache = new ConcurrentDictionary<OptionKeys, string>();

        /// <summary>
        /// The tenant id that a null tenantID maps to, in reads, writes and payment gateways alike.
        /// </summary>
        private const int SERVER_TENANT = 0;

        public OptionRepository(IEntityContext appContext) : base(appContext)
        {
        }

        private cf_options Row(OptionKeys option, int? tenantID)
        {
            // Rows are matched by the enum member's name, so renaming an OptionKeys member leaves
            // its stored row unread.
            var name = option.ToString();
            var tenant = tenantID ?? SERVER_TENANT;
            // Set.Local holds the entities this context tracks, added ones included. A row added
            // by GetFormsOptions with AddIfNull, and not yet saved, is therefore found again
            // rather than added twice. The database is queried only when no tracked row matches.
            return Set.Local.FirstOrDefault(o => o.option_name == name && o.tenant_id == tenant)
                ?? All.FirstOrDefault(o => o.option_name == name && o.tenant_id == tenant);
        }

        /// <summary>The value of the option; when it has none, the default (stored as its value when asked to).</summary>
        public string GetFormsOptions(OptionKeys option, bool AddIfNull = false, string DefaultValue = null, int? tenantID = null)
        {
            var row = Row(option, tenantID);
            if (row == null)
            {
                if (AddIfNull)
                {
                    // The default is added with commitChange false, so it is stored only by the
                    // caller's next Save.
                    SetFormsOptions(option, DefaultValue, false, tenantID);
                }
                return DefaultValue;
            }
            // A row whose value is null still yields the default, but the row itself is left as it
            // is.
            return row.option_value ?? DefaultValue;
        }

        public string GetFormsOptionsMemoize(OptionKeys option, bool AddIfNull = false, string DefaultValue = null, int? tenantID = null)
        {
            // The method name and all four arguments are passed to Memoize together with the call.
            return Memoize(() => GetFormsOptions(option, AddIfNull, DefaultValue, tenantID), nameof(GetFormsOptions), option, AddIfNull, DefaultValue, tenantID);
        }

        /// <summary>Sets the option's value (adding it when new), saved at once unless told not to.</summary>
        public void SetFormsOptions(OptionKeys option, string value, bool commitChange = true, int? tenantID = null)
        {
            var row = Row(option, tenantID);
            if (row == null)
            {
                // A new row takes the server tenant when tenantID is null, matching the lookup in
                // Row.
                Set.Add(new cf_options { option_name = option.ToString(), option_value = value, tenant_id = tenantID ?? SERVER_TENANT });
            }
            else
            {
                row.option_value = value;
            }
            // Only server values are cached, since GetFormsOptionsFromCache reads with no tenant.
            // So only a server write drops the cached entry, and the next cached read loads the
            // new value.
            if (tenantID == null || tenantID == SERVER_TENANT)
            {
                string dropped;
                // The entry is dropped even when commitChange is false; a later read through this
                // same context then finds the unsaved row through Set.Local.
                Cache.TryRemove(option, out dropped);
            }
            // With commitChange false the change waits for a later Save.
            if (commitChange)
            {
                Save();
            }
        }

        /// <summary>The server's value of the option, read once and then kept for the whole process.</summary>
        public string GetFormsOptionsFromCache(OptionKeys option)
        {
            // The cache is static, so a value stays for the life of the process, shared by every
            // instance, until SetFormsOptions drops it. A missing option is cached as null too.
            // Under concurrent first reads, GetOrAdd may run the factory more than once, though
            // only one value is kept.
            return Cache.GetOrAdd(option, o => GetFormsOptions(o));
        }

        private bool GetBool(OptionKeys option, bool defaultValue, int? tenantId = null)
        {
            // No default is passed to GetFormsOptions, so a missing row reaches ToBool as null and
            // gives defaultValue.
            return ToBool(GetFormsOptions(option, false, null, tenantId), defaultValue);
        }

        private static bool ToBool(string value, bool defaultValue)
        {
            bool result;
            // bool.TryParse accepts "true" or "false" in any case and with surrounding white
            // space, which covers what SetOption writes for a bool ("True", "False").
            if (bool.TryParse(value, out result))
            {
                return result;
            }
            // Otherwise "1" is true, "0" is false and anything else, null included, gives the
            // default. For example, "yes" gives false with default false and true with default
            // true.
            return value == "1" || (value != "0" && defaultValue);
        }

        private int GetInt(OptionKeys option, int defaultValue)
        {
            int result;
            // Integer style with the invariant culture allows surrounding white space and a
            // leading sign, so " -3 " reads as -3. Text such as "1,000", "2.5" or a number beyond
            // int's range fails and gives the default.
            return int.TryParse(GetFormsOptions(option), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        private TEnum GetEnum<TEnum>(OptionKeys option, TEnum defaultValue) where TEnum : struct
        {
            TEnum result;
            // Parsing ignores case, and Enum.TryParse also accepts a numeric string, even one that
            // no member has; SetOption stores an enum as its member name.
            return Enum.TryParse(GetFormsOptions(option), true, out result) ? result : defaultValue;
        }

        private void SetOption(OptionKeys option, object value, int? tenantId = null)
        {
            // Convert.ToString with the invariant culture turns a bool into "True" or "False", a
            // number into digits with no group separators, and an enum into its name, each of
            // which the matching getter parses back. A string passes through unchanged, and null
            // is stored as an empty string.
            SetFormsOptions(option, Convert.ToString(value, CultureInfo.InvariantCulture), true, tenantId);
        }

        /// <summary>
        /// False when the option is missing or unreadable, as for every GetBool getter with a false
        /// default.
        /// </summary>
        public bool GetFormsServerSSL() { return GetBool(OptionKeys.FormsServerSSL, false); }

        /// <summary>The Answers server (host and path) whose group suggestions the forms embed; none when empty.</summary>
        public string GetAnswersServerURL() { return GetFormsOptions(OptionKeys.AnswersServerURL); }

        public bool GetAnswersSSL() { return GetBool(OptionKeys.AnswersSSL, false); }

        /// <summary>
        /// The stored text is returned unparsed; "50" replaces only a missing row or a null value,
        /// so an empty stored string comes back empty.
        /// </summary>
        public string GetMaxSecondsWaitForRoutingEngineToProcessForm() { return GetFormsOptions(OptionKeys.MaxSecondsWaitForRoutingEngineToProcessForm) ?? "50"; }

        /// <summary>How many times (of about 4 checks) a submitted form waits for the next task assigned to its submitter (5 when not set).</summary>
        public int GetGetNextAssignedTaskRetries() { return GetInt(OptionKeys.GetNextAssignedTaskRetries, 5); }

        /// <summary>
        /// This is a cached read: a change made by another process, or written straight to the
        /// table, is not seen until this process's cache entry is dropped.
        /// </summary>
        public bool GetRedirectAllToSSL() { return ToBool(GetFormsOptionsFromCache(OptionKeys.RedirectAllToSSL), false); }

        /// <summary>
        /// Reads the same option uncached, querying on every call, for code that needs the value as
        /// currently stored.
        /// </summary>
        public bool GetNoCacheRedirectAllToSSL() { return GetBool(OptionKeys.RedirectAllToSSL, false); }

        /// <summary>
        /// Stores "True" or "False" and drops the cached entry, so the next GetRedirectAllToSSL
        /// reads the option again.
        /// </summary>
        public void SetRedirectAllToSSL(bool val) { SetOption(OptionKeys.RedirectAllToSSL, val); }

        public long GetAttachmentCounter()
        {
            long result;
            // long.TryParse here uses the current culture's rules; a missing or unreadable value
            // gives 0.
            return long.TryParse(GetFormsOptions(OptionKeys.AttachmentCounter), out result) ? result : 0;
        }

        /// <summary>
        /// Saved at once through SetOption, as invariant digits.
        /// </summary>
        public void SetAttachmentCounterAndCommit(long counterValue) { SetOption(OptionKeys.AttachmentCounter, counterValue); }

        public bool IsDashboardCacheEnabled() { return GetBool(OptionKeys.DashboardCacheEnabled, false); }

        /// <summary>How long (milliseconds) the caching service waits between two refreshes of the dashboard caches; 15 minutes when not set.</summary>
        public int GetCacheRefreshInterval() { return GetInt(OptionKeys.CacheRefreshInterval, 15 * 60 * 1000); }

        /// <summary>How many instances a business process needs before the caching service keeps its dashboards cached; 1000 when not set.</summary>
        public int GetMinInstancesToCacheDashboard() { return GetInt(OptionKeys.MinInstancesToCacheDashboard, 1000); }

        /// <summary>Whether the routing engine service predicts the processes' cycle times; off when not set.</summary>
        public bool ArePredictionsEnabled() { return GetBool(OptionKeys.PredictionsEnabled, false); }

        /// <summary>How long (milliseconds) the prediction job waits between two runs; a day when not set.</summary>
        public int GetPredictionRefreshInterval() { return GetInt(OptionKeys.PredictionRefreshInterval, 24 * 60 * 60 * 1000); }

        /// <summary>When the accounts were last synchronized with the directory (UTC; the earliest time when never).</summary>
        public DateTime GetLastSyncAccountTimeUTC()
        {
            DateTime result;
            // Reads the round-trip ("o") text that SetLastSyncAccountTime writes. AssumeUniversal
            // treats text with no offset as UTC, and AdjustToUniversal returns a UTC-kind value,
            // so text carrying +02:00 is shifted back two hours.
            return DateTime.TryParse(GetFormsOptions(OptionKeys.LastSyncAccountTime), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result) ? result : DateTime.MinValue;
        }

        /// <summary>The format a new process saves its forms to the repository in (0: PDF, 1: TIFF); PDF when not set.</summary>
        public short GetDefaultSaveToLFFormat() { return (short)GetInt(OptionKeys.DefaultSaveToLFFormat, 0); }

        /// <summary>
        /// The time is formatted before SetOption, which passes a string through unchanged.
        /// </summary>
        public void SetLastSyncAccountTime() { SetOption(OptionKeys.LastSyncAccountTime, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)); }

        /// <summary>
        /// The string getters for the LFDS options return the stored text as is, null when missing;
        /// the flag getters among them read false unless "true" or "1" is stored.
        /// </summary>
        public string GetLFDSUserName() { return GetFormsOptions(OptionKeys.LFDSUserName); }

        public string GetLFDSServer() { return GetFormsOptions(OptionKeys.LFDSServer); }

        public string GetLFDSDb() { return GetFormsOptions(OptionKeys.LFDSDb); }

        public bool IsLFDSOneTimeEnabled() { return GetBool(OptionKeys.LFDSOneTimeEnabled, false); }

        public string GetLFDSAdminSid() { return GetFormsOptions(OptionKeys.LFDSAdminSid); }

        public bool IsLFDSMigrationAttempted() { return GetBool(OptionKeys.LFDSMigrationAttempted, false); }

        public string GetAnonymousSessionTimeout() { return GetFormsOptions(OptionKeys.AnonymousSessionTimeout); }

        public bool IsLFDSChoice() { return GetBool(OptionKeys.LFDSChoice, false); }

        public bool validateNonReadonlyDropdown() { return GetBool(OptionKeys.ValidateNonReadonlyDropdown, false); }

        public bool GetIsLfdsSSL() { return GetBool(OptionKeys.LFDSSSL, false); }

        public bool GetLFDSGroupAuthAllowAll() { return GetBool(OptionKeys.LFDSGroupAuthAllowAll, false); }

        /// <summary>
        /// Saved at once; GetLFDSGroupAuthAllowAll reads it back, false when not stored.
        /// </summary>
        public void SetLFDSGroupAuthOption(bool groupAuthAllowAll) { SetOption(OptionKeys.LFDSGroupAuthAllowAll, groupAuthAllowAll); }

        /// <summary>
        /// Defaults to the machine's logical processor count when missing or unreadable; a stored 0
        /// or negative number is returned as stored.
        /// </summary>
        public int GetAllowedAsyncThreads() { return GetInt(OptionKeys.AllowedAsyncThreads, Environment.ProcessorCount); }

        public bool GetRATracing() { return GetBool(OptionKeys.RATracing, false); }

        /// <summary>
        /// LogPolicy.None when the option is missing or unparsable.
        /// </summary>
        public LogPolicy GetLogPolicyThreshold() { return GetEnum(OptionKeys.LogPolicyThreshold, LogPolicy.None); }

        public string GetRATracingPath() { return GetFormsOptions(OptionKeys.RATracingPath); }

        /// <summary>
        /// Stored as the member's name, which GetLogPolicyThreshold parses back ignoring case.
        /// </summary>
        public void SetLogPolicyThreshold(LogPolicy policy) { SetOption(OptionKeys.LogPolicyThreshold, policy); }

        public void SetRATracing(bool RATracingEnabled) { SetOption(OptionKeys.RATracing, RATracingEnabled); }

        public void SetRATracingPath(string RATracingPath) { SetOption(OptionKeys.RATracingPath, RATracingPath); }

        /// <summary>
        /// These throttle values read 0 when missing or unreadable; what 0 means is left to their
        /// callers.
        /// </summary>
        public int GetThrottleInterval() { return GetInt(OptionKeys.ThrottleInterval, 0); }

        public int GetThrottleThreshold() { return GetInt(OptionKeys.ThrottleThreshold, 0); }

        public int GetThrottleMaxCount() { return GetInt(OptionKeys.ThrottleMaxCount, 0); }

        /// <summary>The tenant's daily digest of notifications (kept as XML); off when never set.</summary>
        public AggregateMailNotificationConfig GetAggregateNotificationSettings(int? tenantId = null)
        {
            // A null tenantId reads the server's row, as everywhere in this class.
            var xml = GetFormsOptions(OptionKeys.AggregateNotificationSettings, false, null, tenantId);
            if (string.IsNullOrEmpty(xml))
            {
                return new AggregateMailNotificationConfig();
            }
            using (var reader = new StringReader(xml))
            {
                // Malformed XML makes XmlSerializer throw an InvalidOperationException, which is
                // not caught here.
                return (AggregateMailNotificationConfig)new XmlSerializer(typeof(AggregateMailNotificationConfig)).Deserialize(reader);
            }
        }

        public void SetAggregateNotificationSettings(AggregateMailNotificationConfig config, int? tenantId = null)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                // StringWriter reports UTF-16, so the stored XML declares utf-16; the getter reads
                // it through a StringReader, where that declaration does not get in the way.
                new XmlSerializer(typeof(AggregateMailNotificationConfig)).Serialize(writer, config);
                // Saved at once for the given tenant; a null tenantId writes the server's row.
                SetFormsOptions(OptionKeys.AggregateNotificationSettings, writer.ToString(), true, tenantId);
            }
        }

        /// <summary>
        /// Copies the arguments onto a gateway entity for both SetPaymentGateway and
        /// CreatePaymentGateway; it leaves gateway_type and id untouched.
        /// </summary>
        private static void Fill(payment_gateway gateway, string name, string merchantId, string privateKey, string publicKey, string apiLoginKey, string transactionKey, PaymentCurrency currency, short isSandbox, short optCardCode, short optZipCode, short optFullName, short optBillingCompany, short optBillingAddress, short optBillingCity, short optBillingState, short optBillingCountry, short optBillingPhone, short optBillingFax, short optBillingEmail, short optBillingCustomerId, int? tenantId)
        {
            gateway.name = name;
            gateway.merchant_id = merchantId;
            gateway.private_key = privateKey;
            gateway.public_key = publicKey;
            gateway.api_login_key = apiLoginKey;
            gateway.transaction_key = transactionKey;
            // The currency is stored as its enum member's name.
            gateway.currency = currency.ToString();
            // Each short flag becomes true when non-zero: 1, 2 or -1 all give true, and only 0
            // gives false.
            gateway.is_sandbox = isSandbox != 0;
            gateway.opt_card_code = optCardCode != 0;
            gateway.opt_zip_code = optZipCode != 0;
            gateway.opt_full_name = optFullName != 0;
            gateway.opt_b_company = optBillingCompany != 0;
            gateway.opt_b_address = optBillingAddress != 0;
            gateway.opt_b_city = optBillingCity != 0;
            gateway.opt_b_state = optBillingState != 0;
            gateway.opt_b_country = optBillingCountry != 0;
            gateway.opt_b_phone = optBillingPhone != 0;
            gateway.opt_b_fax = optBillingFax != 0;
            gateway.opt_b_email = optBillingEmail != 0;
            gateway.opt_b_customer_id = optBillingCustomerId != 0;
            // A null tenant becomes the server tenant, so the gateway matches what
            // GetPaymentGateway looks up.
            gateway.tenant_id = tenantId ?? SERVER_TENANT;
        }

        /// <summary>Changes the tenant's payment gateway (nothing when it has none of that id).</summary>
        public void SetPaymentGateway(int id, string name, string merchantId, string privateKey, string publicKey, string apiLoginKey, string transactionKey, PaymentCurrency currency, short isSandbox, short optCardCode, short optZipCode, short optFullName, short optBillingCompany, short optBillingAddress, short optBillingCity, short optBillingState, short optBillingCountry, short optBillingPhone, short optBillingFax, short optBillingEmail, short optBillingCustomerId, int? tenantId = null)
        {
            // Matching on both id and tenant means another tenant's gateway with this id is left
            // unchanged.
            var gateway = GetPaymentGateway(id, tenantId);
            if (gateway != null)
            {
                // Nothing is saved here; the changes wait for the caller's Save.
                Fill(gateway, name, merchantId, privateKey, publicKey, apiLoginKey, transactionKey, currency, isSandbox, optCardCode, optZipCode, optFullName, optBillingCompany, optBillingAddress, optBillingCity, optBillingState, optBillingCountry, optBillingPhone, optBillingFax, optBillingEmail, optBillingCustomerId, tenantId);
            }
        }

        public payment_gateway GetPaymentGateway(int id, int? tenantId = null)
        {
            var tenant = tenantId ?? SERVER_TENANT;
            // Null when no gateway has both the id and the tenant.
            return Context.payment_gateway.FirstOrDefault(g => g.id == id && g.tenant_id == tenant);
        }

        public void CreatePaymentGateway(payment_gateway newPaymentGateway, string name, PaymentGateway paymentGatewayType, string merchantId, string privateKey, string publicKey, string apiLoginKey, string transactionKey, PaymentCurrency currency, short isSandbox, short optCardCode, short optZipCode, short optFullName, short optBillingCompany, short optBillingAddress, short optBillingCity, short optBillingState, short optBillingCountry, short optBillingPhone, short optBillingFax, short optBillingEmail, short optBillingCustomerId, int? tenantId = null)
        {
            // Only creation sets the gateway type; later SetPaymentGateway calls keep it.
            newPaymentGateway.gateway_type = paymentGatewayType;
            Fill(newPaymentGateway, name, merchantId, privateKey, publicKey, apiLoginKey, transactionKey, currency, isSandbox, optCardCode, optZipCode, optFullName, optBillingCompany, optBillingAddress, optBillingCity, optBillingState, optBillingCountry, optBillingPhone, optBillingFax, optBillingEmail, optBillingCustomerId, tenantId);
            // Added to the context only, so it gets its row on the next Save.
            Context.payment_gateway.Add(newPaymentGateway);
        }

        public void DeletePaymentGateway(int id, int? tenantId = null)
        {
            var gateway = GetPaymentGateway(id, tenantId);
            if (gateway != null)
            {
                // Removal is not saved here either.
                Context.payment_gateway.Remove(gateway);
            }
        }

        public IEnumerable<payment_gateway> GetPaymentGateways(int? tenantId = null)
        {
            var tenant = tenantId ?? SERVER_TENANT;
            // ToList runs the query at once and returns the tenant's gateways as a list.
            return Context.payment_gateway.Where(g => g.tenant_id == tenant).ToList();
        }

        /// <summary>
        /// Read for the given tenant, unlike most getters here, which read only the server's value.
        /// </summary>
        public bool IsEmailPriorityFollowingUsertaskPriority(int? tenantId = null) { return GetBool(OptionKeys.EmailPriorityFollowingUsertaskPriority, false, tenantId); }

        public cf_templates GetTerminationNotificationTemplate()
        {
            // Null when no template of that type exists; the query sets no order among several.
            return Context.cf_templates.FirstOrDefault(t => t.templates_type == (int)EmailTemplateType.TerminalNotification);
        }

        public cf_templates GetSuspendNotificationTemplate()
        {
            return Context.cf_templates.FirstOrDefault(t => t.templates_type == (int)EmailTemplateType.SuspendNotification);
        }

        /// <summary>How many times one step may run in a process instance before the routing engine takes it for a loop (100 when not set).</summary>
        public int GetProcessLoopThreshold() { return GetInt(OptionKeys.ProcessLoopThreshold, 100); }

        /// <summary>
        /// How many locks the routing engine spreads the process instances over (instances sharing a lock are routed one
        /// at a time); at least one.
        /// </summary>
        public int GetRoutingThreads() { return Math.Max(1, GetInt(OptionKeys.RoutingThreads, DefaultRoutingThreads)); }

        /// <summary>The routing engine's locks when none are set.</summary>
        private const int DefaultRoutingThreads = 10;

        public bool GetAsyncSessionStorageCache() { return GetBool(OptionKeys.AsyncSessionStorageCache, false); }

        /// <summary>The server's time zone, or the one given when none is set.</summary>
        public string GetFormsServerTimeZone(string formsServDefTz) { return GetFormsOptions(OptionKeys.FormsServerTimeZone, false, formsServDefTz); }

        /// <summary>
        /// Both return the stored text as is, null when missing.
        /// </summary>
        public string GetFormsServerForEmail() { return GetFormsOptions(OptionKeys.FormsServerForEmail); }
        public string GetFormsHostEmailOverride() { return GetFormsOptions(OptionKeys.FormsHostEmailOverride); }

        public bool GetAutoRetryExcludeWorkFlow() { return GetBool(OptionKeys.AutoRetryExcludeWorkFlow, false); }

        public bool GetLogNotifErrors() { return GetBool(OptionKeys.LogNotifErrors, false); }

        public void SetUsePredictionServer(bool usePredictionServer) { SetOption(OptionKeys.UsePredictionServer, usePredictionServer); }

        /// <summary>
        /// The setter stores "True" or "False", but this getter returns that text unparsed, so
        /// callers compare strings.
        /// </summary>
        public string GetUsePredictionServer() { return GetFormsOptions(OptionKeys.UsePredictionServer); }

        public void SetDateTimePrecision(DateTimePrecision dateTimePrecision) { SetOption(OptionKeys.DateTimePrecision, dateTimePrecision); }

        /// <summary>
        /// The enum's zero value when the option is missing or unreadable.
        /// </summary>
        public DateTimePrecision GetDateTimePrecision() { return GetEnum(OptionKeys.DateTimePrecision, default(DateTimePrecision)); }

        /// <summary>
        /// The general precision is read first on every call, as the fallback argument, even when
        /// the monitor option is set.
        /// </summary>
        public DateTimePrecision GetMonitorDateTimePrecision() { return GetEnum(OptionKeys.MonitorDateTimePrecision, GetDateTimePrecision()); }

        /// <summary>The id that tells this database from others, made (and saved) the first time it is asked for.</summary>
        public string GetUniqueDatabaseId()
        {
            var id = GetFormsOptions(OptionKeys.Guid);
            // An empty stored value counts as missing too.
            if (string.IsNullOrEmpty(id))
            {
                id = System.Guid.NewGuid().ToString();
                // The new id is saved at once, so later calls return the same id.
                SetFormsOptions(OptionKeys.Guid, id);
            }
            return id;
        }

        /// <summary>Minutes of inactivity after which a session ends (20 unless set; stored when asked to).</summary>
        public int GetTimeoutInMinutes(bool SaveDefault = false)
        {
            const int defaultTimeout = 20;
            int result;
            // int.TryParse here uses the current culture. Zero, negative and unreadable values all
            // give 20, and with SaveDefault a missing row is added as "20" without saving.
            if (int.TryParse(GetFormsOptions(OptionKeys.TimeoutInMinutes, SaveDefault, defaultTimeout.ToString(CultureInfo.InvariantCulture)), out result) && result > 0)
            {
                return result;
            }
            return defaultTimeout;
        }

        public int GetRemainingTimeoutInSeconds(DateTime lastActivity)
        {
            // The expiry minus UtcNow, in whole seconds (the cast drops the fraction), never below
            // 0. With a 20-minute timeout, activity 15 minutes ago leaves 300 seconds and activity
            // 25 minutes ago gives 0. lastActivity must be UTC for this to hold.
            return Math.Max(0, (int)(GetSessionExpiredStampedTime(lastActivity) - DateTime.UtcNow).TotalSeconds);
        }

        /// <summary>
        /// Reads the timeout on every call, without saving a default.
        /// </summary>
        public DateTime GetSessionExpiredStampedTime(DateTime lastActivity) { return lastActivity.AddMinutes(GetTimeoutInMinutes()); }

        /// <summary>
        /// 2 when missing or unreadable, with no check for positive values, unlike
        /// GetTimeoutInMinutes.
        /// </summary>
        public int GetTimeoutWarningInMinutes() { return GetInt(OptionKeys.TimeoutWarningInMinutes, 2); }

        public bool GetTimeoutAutoSaveDraft() { return GetBool(OptionKeys.TimeoutAutoSaveDraft, false); }

        public LdapMigrationStatus GetLdapMigrationStatus() { return GetEnum(OptionKeys.LdapMigrationStatus, LdapMigrationStatus.NotConfigured); }

        /// <summary>
        /// Stored as the member's name and saved at once.
        /// </summary>
        public void SetLdapMigrationStatus(LdapMigrationStatus status) { SetOption(OptionKeys.LdapMigrationStatus, status); }

        public bool GetRetainADSids() { return GetBool(OptionKeys.RetainADSids, false); }

        public void SetRetainADSids(bool retainADSids) { SetOption(OptionKeys.RetainADSids, retainADSids); }

        public bool GetDraftLockoutEnabled() { return GetBool(OptionKeys.DraftLockoutEnabled, false); }

        public void SetDraftLockoutEnabled(bool value) { SetOption(OptionKeys.DraftLockoutEnabled, value); }

        /// <summary>
        /// Defaults: 5 attempts here and 300 seconds in GetDraftLockedInSecond.
        /// </summary>
        public int GetDraftMaxFailureAttempt() { return GetInt(OptionKeys.DraftMaxFailureAttempt, 5); }

        public void SetDraftMaxFailureAttempt(int value) { SetOption(OptionKeys.DraftMaxFailureAttempt, value); }

        public int GetDraftLockedInSecond() { return GetInt(OptionKeys.DraftLockedInSecond, 300); }

        /// <summary>
        /// 1000 when missing or unreadable.
        /// </summary>
        public int GetGridLoadLimit() { return GetInt(OptionKeys.GridLoadLimit, 1000); }

        public void SetDraftLockedInSecond(int value) { SetOption(OptionKeys.DraftLockedInSecond, value); }

        public bool GetDisableInboxExpensiveSearch() { return GetBool(OptionKeys.DisableInboxExpensiveSearch, false); }

        /// <summary>
        /// 20 when missing or unreadable.
        /// </summary>
        public int GetDirectApprovalQueueLimit() { return GetInt(OptionKeys.DirectApprovalQueueLimit, 20); }

        public void SetDisableInboxExpensiveSearch(bool value) { SetOption(OptionKeys.DisableInboxExpensiveSearch, value); }

        public bool GetDisableMonitorExpensiveSearch() { return GetBool(OptionKeys.DisableMonitorExpensiveSearch, false); }

        public void SetDisableMonitorExpensiveSearch(bool value) { SetOption(OptionKeys.DisableMonitorExpensiveSearch, value); }

        public bool GetLegacyRoutingErrorCleared() { return GetBool(OptionKeys.LegacyRoutingErrorCleared, false); }

        public void SetLegacyRoutingErrorCleared(bool value) { SetOption(OptionKeys.LegacyRoutingErrorCleared, value); }

        /// <summary>
        /// 0 when missing or unreadable.
        /// </summary>
        public int GetPublicUserDownloadTimeoutInMinutes() { return GetInt(OptionKeys.PublicUserDownloadTimeoutInMinutes, 0); }

        public bool GetPublicUserDownloadEnabled() { return GetBool(OptionKeys.PublicUserDownloadEnabled, false); }

        public bool GetFileExtensionBlockingEnabled() { return GetBool(OptionKeys.FileExtensionBlockingEnabled, false); }

        public void SetFileExtensionBlockingEnabled(bool value) { SetOption(OptionKeys.FileExtensionBlockingEnabled, value); }

        /// <summary>
        /// Gives an empty string rather than null when the row is missing or its value is null, so
        /// the list getters below never return null for a missing row.
        /// </summary>
        public string GetFileExtensionBlockingValue() { return GetFormsOptions(OptionKeys.FileExtensionBlockingValue, false, ""); }

        public string GetFileExtensionAllowingValue() { return GetFormsOptions(OptionKeys.FileExtensionAllowingValue, false, ""); }

        public void SetFileExtensionBlockingValue(string value) { SetOption(OptionKeys.FileExtensionBlockingValue, value); }

        public void SetFileExtensionAllowingValue(string value) { SetOption(OptionKeys.FileExtensionAllowingValue, value); }

        /// <summary>The extensions refused on upload: the blocking list while blocking is on, else none.</summary>
        public string GetFileExtensionBlockingList() { return GetFileExtensionBlockingEnabled() ? GetFileExtensionBlockingValue() : ""; }

        /// <summary>The extensions accepted on upload: the allowing list while blocking is on, else none (all are).</summary>
        public string GetFileExtensionAllowingList() { return GetFileExtensionBlockingEnabled() ? GetFileExtensionAllowingValue() : ""; }

        public bool GetUnreferencedFileRetentionEnabled() { return GetBool(OptionKeys.UnreferencedFileRetentionEnabled, false); }

        /// <summary>
        /// The retention day counts and limits below read 0 when missing or unreadable; what 0
        /// means is left to their callers.
        /// </summary>
        public int GetUnreferencedFileRetentionDays() { return GetInt(OptionKeys.UnreferencedFileRetentionDays, 0); }

        public int GetUnreferencedAttachmentRetentionLimits() { return GetInt(OptionKeys.UnreferencedAttachmentRetentionLimits, 0); }

        public int GetTimerThrottleMaxCount() { return GetInt(OptionKeys.TimerThrottleMaxCount, 0); }

        public int GetTimerThrottleDelayMin() { return GetInt(OptionKeys.TimerThrottleDelayMin, 0); }

        public int GetTimerThrottleDelayMax() { return GetInt(OptionKeys.TimerThrottleDelayMax, 0); }

        /// <summary>
        /// Gives 1 rather than 0 when missing, unlike the other timer throttle values.
        /// </summary>
        public int GetTimerThrottleDelayMaxFactor() { return GetInt(OptionKeys.TimerThrottleDelayMaxFactor, 1); }

        public int GetTimerThrottleTriggerLimitPerFiveSecond() { return GetInt(OptionKeys.TimerThrottleTriggerLimitPerFiveSecond, 0); }

        public bool GetAnonymousDraftsRetentionEnabled() { return GetBool(OptionKeys.AnonymousDraftsRetentionEnabled, false); }

        public int GetAnonymousDraftsRetentionDays() { return GetInt(OptionKeys.AnonymousDraftsRetentionDays, 0); }

        public int GetReferencedFileRetentionTotalLimit() { return GetInt(OptionKeys.ReferencedFileRetentionTotalLimit, 0); }

        public int GetInstanceRetentionTotalLimit() { return GetInt(OptionKeys.InstanceRetentionTotalLimit, 0); }

        public int GetWorkflowCallbackThrottleMaxCount() { return GetInt(OptionKeys.WorkflowCallbackThrottleMaxCount, 0); }

        public bool GetAuthenticatedDraftsRetentionEnabled() { return GetBool(OptionKeys.AuthenticatedDraftsRetentionEnabled, false); }

        public int GetAuthenticatedDraftsRetentionDays() { return GetInt(OptionKeys.AuthenticatedDraftsRetentionDays, 0); }

        /// <summary>The time of day (UTC) the data maintenance starts (the option holds a TimeSpan, as the retention page saves it).</summary>
        public TimeSpan GetDataRetentionScheduledTime() { return GetTimeOfDay(OptionKeys.DataRetentionScheduledTime); }

        /// <summary>The time of day (UTC) the data maintenance stops when <see cref="GetDataRetentionScheduledEndTimeEnabled"/>.</summary>
        public TimeSpan GetDataRetentionScheduledEndTime() { return GetTimeOfDay(OptionKeys.DataRetentionScheduledEndTime); }

        public bool GetDataRetentionScheduledEndTimeEnabled() { return GetBool(OptionKeys.DataRetentionScheduledEndTimeEnabled, false); }

        /// <summary><see cref="GetDataRetentionScheduledTime"/> as today's date at that time, for the retention page to show.</summary>
        public DateTime GetDataRetentionScheduledTimeDateTime() { return DateTime.Today.Add(GetDataRetentionScheduledTime()); }

        /// <summary><see cref="GetDataRetentionScheduledEndTime"/> as today's date at that time, for the retention page to show.</summary>
        public DateTime GetDataRetentionScheduledEndTimeDateTime() { return DateTime.Today.Add(GetDataRetentionScheduledEndTime()); }

        /// <summary>Whether the attachments of ended instances are removed after <see cref="GetAttachmentRetentionDays"/> days.</summary>
        public bool GetAttachmentRetentionEnabled() { return GetBool(OptionKeys.FileRetentionEnabled, false); }

        /// <summary>
        /// Reads the FileRetentionDays option; 0 when missing.
        /// </summary>
        public int GetAttachmentRetentionDays() { return GetInt(OptionKeys.FileRetentionDays, 0); }

        /// <summary>How many data rows' attachments the data maintenance removes in one batch.</summary>
        public int GetAttachmentRetentionLimits() { return GetInt(OptionKeys.AttachmentRetentionLimits, DefaultRetentionBatch); }

        /// <summary>Whether the global attachment setting applies to every variable (the variables' own settings are not used).</summary>
        public bool GetGlobalFileRetentionLocked() { return GetBool(OptionKeys.LockFileUploads, false); }

        /// <summary>Whether the submission data of ended instances is removed after <see cref="GetInstanceDataRetentionDays"/> days.</summary>
        public bool GetInstanceDataRetentionEnabled() { return GetBool(OptionKeys.DataRetentionEnabled, false); }

        /// <summary>
        /// Reads the DataRetentionDays option; 0 when missing.
        /// </summary>
        public int GetInstanceDataRetentionDays() { return GetInt(OptionKeys.DataRetentionDays, 0); }

        /// <summary>Whether ended instances with their statistics are removed after <see cref="GetInstanceStatsRetentionDays"/> days.</summary>
        public bool GetInstanceStatsRetentionEnabled() { return GetBool(OptionKeys.DataRetentionIncludeStatsEnabled, false); }

        /// <summary>
        /// Reads the DataRetentionIncludeStatsDays option; 0 when missing.
        /// </summary>
        public int GetInstanceStatsRetentionDays() { return GetInt(OptionKeys.DataRetentionIncludeStatsDays, 0); }

        /// <summary>Whether the global instance data setting applies to every process (the processes' own settings are not used).</summary>
        public bool GetGlobalInstanceDataRetentionLocked() { return GetBool(OptionKeys.LockInstanceData, false); }

        /// <summary>Whether the global instance statistics setting applies to every process.</summary>
        public bool GetGlobalInstanceStatsRetentionLocked() { return GetBool(OptionKeys.LockInstanceStats, false); }

        /// <summary>How many instances the data maintenance removes in one batch.</summary>
        public int GetInstanceRetentionLimits() { return GetInt(OptionKeys.InstanceRetentionLimits, DefaultRetentionBatch); }

        /// <summary>The batch size of the data maintenance when none is set.</summary>
        private const int DefaultRetentionBatch = 1000;

        private TimeSpan GetTimeOfDay(OptionKeys option)
        {
            TimeSpan result;
            // Invariant TimeSpan text such as "02:30:00" gives two and a half hours; missing or
            // unreadable text gives TimeSpan.Zero, which is midnight.
            return TimeSpan.TryParse(GetFormsOptions(option), CultureInfo.InvariantCulture, out result) ? result : TimeSpan.Zero;
        }

        /// <summary>
        /// 0 when missing or unreadable; no unit is fixed here.
        /// </summary>
        public int GetFileMaxSize() { return GetInt(OptionKeys.FileMaxSize, 0); }

        public void SetFileMaxSize(int value) { SetOption(OptionKeys.FileMaxSize, value); }

        public int GetSMTPClientMaxAttachmentSizePerMail() { return GetInt(OptionKeys.SMTPClientMaxAttachmentSizePerMail, 0); }

        public bool GetEnableAntiForgery() { return GetBool(OptionKeys.EnableAntiForgery, false); }

        public void SetEnableAntiForgery(bool value) { SetOption(OptionKeys.EnableAntiForgery, value); }

        public bool GetEmailApprovalEnabled() { return GetBool(OptionKeys.EmailApprovalEnabled, false); }

        /// <summary>
        /// EmailApprovalSetting.Link when missing or unreadable.
        /// </summary>
        public EmailApprovalSetting GetEmailApprovalSetting() { return GetEnum(OptionKeys.EmailApprovalSetting, EmailApprovalSetting.Link); }

        public bool GetFormsAuditingEnabled() { return GetBool(OptionKeys.FormsAuditingEnabled, false); }

        public void SetAuditTrailURL(string auditTrailURL) { SetOption(OptionKeys.AuditTrailURL, auditTrailURL); }

        public string GetAuditTrailURL() { return GetFormsOptions(OptionKeys.AuditTrailURL); }

        /// <summary>
        /// Serialized to JSON first; SetOption then passes the string through unchanged.
        /// </summary>
        public void SetEventTypeSettings(EventTypeSettings eventTypeSettings) { SetOption(OptionKeys.EventTypeSettings, JsonConvert.SerializeObject(eventTypeSettings)); }

        /// <summary>The audited event types from their settings text (the stored one when none is given).</summary>
        public EventTypeSettings GetEventTypeSettings(string settingStr)
        {
            // A non-empty argument wins over the stored value; an empty or null one falls back to
            // the stored value.
            var json = string.IsNullOrEmpty(settingStr) ? GetFormsOptions(OptionKeys.EventTypeSettings) : settingStr;
            // When both are empty, a new EventTypeSettings is returned rather than null.
            return string.IsNullOrEmpty(json) ? new EventTypeSettings() : JsonConvert.DeserializeObject<EventTypeSettings>(json);
        }

        public void SetAuditZeroMQConfig(string auditZeroMQConfig) { SetOption(OptionKeys.AuditZeroMQConfig, auditZeroMQConfig); }

        public string GetAuditZeroMQConfig() { return GetFormsOptions(OptionKeys.AuditZeroMQConfig); }

        /// <summary>
        /// 0 when missing or unreadable.
        /// </summary>
        public int GetSearchBoxDebounceTime() { return GetInt(OptionKeys.SearchBoxDebounceTime, 0); }

        /// <summary>
        /// The cookie and security values from here on are kept and returned as plain text, null
        /// when missing; nothing here checks their format, and each setter saves at once.
        /// </summary>
        public string GetSameSiteCookie() { return GetFormsOptions(OptionKeys.SameSiteCookie); }

        public void SetSameSiteCookie(string sameSiteCookie) { SetOption(OptionKeys.SameSiteCookie, sameSiteCookie); }

        public string GetSecurityXFrameOptions() { return GetFormsOptions(OptionKeys.SecurityXFrameOptions); }

        public void SetXFrameOptions(string xFrameOptions) { SetOption(OptionKeys.SecurityXFrameOptions, xFrameOptions); }

        /// <summary>
        /// This getter and its setter read and write the SecurityStrictTransportSecurity key.
        /// </summary>
        public string GetSecruityStrictTransportSecurity() { return GetFormsOptions(OptionKeys.SecurityStrictTransportSecurity); }

        public void SetSecruityStrictTransportSecurity(string value) { SetOption(OptionKeys.SecurityStrictTransportSecurity, value); }

        public string GetSecurityContentSecurityPolicy() { return GetFormsOptions(OptionKeys.SecurityContentSecurityPolicy); }

        public void SetSecurityContentSecurityPolicy(string value) { SetOption(OptionKeys.SecurityContentSecurityPolicy, value); }

        public string GetSecurityXXSSProtection() { return GetFormsOptions(OptionKeys.SecurityXXSSProtection); }

        public void SetSecurityXXSSProtection(string value) { SetOption(OptionKeys.SecurityXXSSProtection, value); }

        public string GetSecurityXContentTypeOptions() { return GetFormsOptions(OptionKeys.SecurityXContentTypeOptions); }

        public void SetSecurityXContentTypeOptions(string value) { SetOption(OptionKeys.SecurityXContentTypeOptions, value); }
    }
}
