/*
 * Gathers the users, groups, teams, sender addresses, external lookup databases, theme logos,
 * webhooks and payment gateways that a business process references, and compares them with what
 * already exists in the target database, returning what has no match there. Target rows are read
 * through raw SQL that GetDataFromDB materializes. Process content is read from step definition
 * JSON, which GetAllEmailTask, GetAllUserTask and GetAllTaskReminderEmail parse afresh on each
 * call. The compare methods return lists of unmatched or inaccessible items together with a count
 * of references that already resolve. Payment gateways and lookup databases are skipped entirely
 * when the license lacks the matching feature. The class holds only constant SQL text and keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using E_Forms.Controllers;
using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Persistence.EntityFramework.Repositories;
using FormsResource;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.DataContract.ProcessImport;
using PaymentGatewayDC = QuaraZo.Api.DataContract.ProcessImport.PaymentGatewayDC;
using QuaraZo.CommonUtils;
using static QuaraZo.CommonUtils.LicenseFeatures;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Team = FormsModel.Api.DataContract.Team;

namespace E_Forms.Handlers
{
    /// <summary>
    /// Every member is static, and the only fields are the read-only SQL strings below. Their
    /// column aliases must match the property names of the types that GetDataFromDB materializes
    /// them into.
    /// </summary>
    public static class BusinessProcessUtil
    {
        /// <summary>
        /// Selects active users only, and only rows with user_id above zero. The aliases sid, name
        /// and userType fill UserGroupInRole, and GetUserFromTargetDB then derives the account
        /// flags from userType.
        /// </summary>
        private static readonly string GetUserListSqlCommand = @"SELECT sid AS 'sid', username AS 'name', user_type AS 'userType' FROM [DBO].[CF_USERS] WHERE is_activated = 1 AND user_id > 0";

        /// <summary>
        /// Selects active groups keyed by sid, using the full group name as the display name.
        /// </summary>
        private static readonly string GetGroupListSqlCommand = @"SELECT full_group_name AS 'name', sid AS 'sid' FROM [DBO].[CF_USERGROUPS] WHERE is_activated = 1";

        /// <summary>
        /// Selects every column of the teams not flagged deleted; GetAllTeamsToUpdate matches
        /// process references against these rows by name.
        /// </summary>
        private static readonly string GetTeamsSqlCommand = @"SELECT * FROM dbo.teams where is_deleted = 0";

        /// <summary>
        /// Union of two row shapes: one row per external table, with storedProcedure null, and one
        /// row per stored procedure, with tableName null. Each row carries server, database,
        /// account, data source id and database id. UNION also drops rows that are identical across
        /// all selected columns. GetAllTablesSPsFromTargetDB turns the nulls into empty strings.
        /// </summary>
        private static readonly string GetAllTablesSPsSqlCommand = @"SELECT DB.sql_server AS 'server', DB.sql_database AS 'database', T.table_name AS 'tableName', null AS 'storedProcedure', DB.user_account AS 'user', DB.database_type AS 'isMsSql', T.datasource_id AS 'id', DB.database_id AS 'databaseId' FROM [DBO].[CF_EXTERNAL_DATABASES] DB JOIN [DBO].[CF_EXTERNAL_DBTABLES] T ON DB.database_id = T.database_id JOIN [DBO].[CF_EXTERNAL_DATASOURCES] S ON S.datasource_id = T.datasource_id UNION SELECT DB2.sql_server AS 'server', DB2.sql_database AS 'database', null AS 'tableName', SP.stored_procedure_name AS 'storedProcedure', DB2.user_account AS 'user', DB2.database_type AS 'isMsSql', SP.datasource_id AS 'id', DB2.database_id AS 'databaseId' FROM [DBO].[CF_EXTERNAL_DATABASES] DB2 JOIN [DBO].[CF_EXTERNAL_STORED_PROCEDURES] SP ON DB2.database_id = SP.database_id JOIN [DBO].[CF_EXTERNAL_DATASOURCES] S2 ON S2.datasource_id = SP.datasource_id";

        /// <summary>
        /// One row per external database, with the table and procedure columns forced to null so
        /// the rows fit the same DataSourceSetting shape as the table and procedure query.
        /// </summary>
        private static readonly string GetAllDBsSqlCommand = @"SELECT DB.sql_server AS 'server', DB.sql_database AS 'database', null AS 'tableName', null AS 'storedProcedure', DB.user_account AS 'user', DB.database_type AS 'isMsSql' FROM [DBO].[CF_EXTERNAL_DATABASES] DB";

        private static readonly string GetTablesSqlCommand = @"SELECT DB.sql_server AS 'server', DB.sql_database AS 'database', T.table_name AS 'tableName', null AS 'storedProcedure', DB.user_account AS 'user', DB.database_type AS 'isMsSql' FROM [DBO].[CF_EXTERNAL_DATABASES] DB JOIN [DBO].[CF_EXTERNAL_DBTABLES] T ON DB.database_id = T.database_id WHERE DB.sql_server = @server AND DB.sql_database = @db AND DB.user_account = @user";

        /// <summary>
        /// Uses the same filter as the table query but lists stored procedures, so only the
        /// storedProcedure column is populated.
        /// </summary>
        private static readonly string GetStoreProceduresSqlCommand = @"SELECT DB2.sql_server AS 'server', DB2.sql_database AS 'database', null AS 'tableName', SP.stored_procedure_name AS 'storedProcedure', DB2.user_account AS 'user', DB2.database_type AS 'isMsSql' FROM [DBO].[CF_EXTERNAL_DATABASES] DB2 JOIN [DBO].[CF_EXTERNAL_STORED_PROCEDURES] SP ON DB2.database_id = SP.database_id WHERE DB2.sql_server = @server AND DB2.sql_database = @db AND DB2.user_account = @user";

        /// <summary>
        /// Pairs each logo with its stored file name through the shared unique_id; the inner join
        /// leaves out any logo without a FILE_TABLE row.
        /// </summary>
        private static readonly string GetThemeLogosSqlCommand = @"SELECT LOGO.logo_id AS 'LogoId', LOGO.unique_id AS 'LogoUniqueId', FT.file_name AS 'LogoName' FROM [DBO].[LOGO] LOGO INNER JOIN [DBO].[FILE_TABLE] FT on LOGO.unique_id = FT.unique_id";

        /// <summary>
        /// Selects payment gateways not flagged deleted, with their id, name and gateway type.
        /// </summary>
        private static readonly string GetPaymentGatewaysSqlCommand = @"SELECT name as 'name', id AS 'id', gateway_type AS 'gatewayType' FROM [DBO].[PAYMENT_GATEWAY] WHERE is_deleted = 0";

        /// <summary>
        /// Maps a role id to its localized label for the access-rights used-place text. Only 0, 1,
        /// 3 and 7 have labels. Any other id gives an empty string, so the label then ends right
        /// after the colon and space.
        /// </summary>
        private static string GetRoleByRoleId(int id)
        {
            switch (id)
            {
                case 0:
                    return FormsResource.Properties.Resources.STR_NONE;
                case 1:
                    return FormsResource.Properties.Resources.STR_PROCESS_ADMIN;
                case 3:
                    return FormsResource.Properties.Resources.STR_SUBMITTER;
                case 7:
                    return FormsResource.Properties.Resources.STR_DATA_ADMIN;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Runs raw SQL through the Entity Framework object context and maps each result column
        /// onto a property of T by name. Parameters are passed through unchanged, so callers supply
        /// SqlParameter objects whose names match the @ placeholders.
        /// </summary>
        private static IQueryable<T> GetDataFromDB<T>(string query, params object[] parameters)
        {
            using (var entities = new LFFormsEntities())
            {
                var objContext = entities.ConvertToObjectContext();
                // ToList reads every row while the context is still open. The returned IQueryable
                // is only an in-memory view, so callers can enumerate it after the using block has
                // disposed the context.
                return objContext.ExecuteStoreQuery<T>(query, parameters).ToList().AsQueryable();
            }
        }

        public static List<UserGroupInRole> GetUserGroupsFromTargetDB()
        {
            // Users come first, then groups, all in one list; callers search this combined list by
            // Sid.
            var userFromDB = GetUserFromTargetDB();
            userFromDB.AddRange(GetGroupsFromTargetDB());
            return userFromDB;
        }

        public static List<UserGroupInRole> GetUserFromTargetDB()
        {
            List<UserGroupInRole> users = new List<UserGroupInRole>();
            var userInDB = GetDataFromDB<UserGroupInRole>(GetUserListSqlCommand);
            foreach (var user in userInDB)
            {
                // The user type is compared as text against each enum member's integer value. A
                // SqlServer type sets IsWinAccount, IsParticipant and IsLDAP all to true.
                // ActiveDirectory or Windows set only IsWinAccount, and Repository or Mobile set
                // only IsParticipant.
                user.IsWinAccount = user.UserType.ToString() == ((int)UserType.ActiveDirectory).ToString() || user.UserType.ToString() == ((int)UserType.Windows).ToString() || user.UserType.ToString() == ((int)UserType.SqlServer).ToString();
                user.IsParticipant = user.UserType.ToString() == ((int)UserType.Repository).ToString() || user.UserType.ToString() == ((int)UserType.SqlServer).ToString() || user.UserType.ToString() == ((int)UserType.Mobile).ToString();
                user.IsLDAP = user.UserType.ToString() == ((int)UserType.SqlServer).ToString();
                user.IsGroup = false;
                users.Add(user);
            }

            return users;
        }

        public static List<UserGroupInRole> GetGroupsFromTargetDB()
        {
            List<UserGroupInRole> groups = new List<UserGroupInRole>();
            var groupInDB = GetDataFromDB<UserGroupInRole>(GetGroupListSqlCommand);
            foreach (var group in groupInDB)
            {
                // Groups are never marked as Windows accounts here, and IsGroup lets callers tell
                // them apart from users in the combined list.
                group.IsWinAccount = false;
                group.IsGroup = true;
                groups.Add(group);
            }

            return groups;
        }

        public static List<Team> GetTeamsFromTargetDB()
        {
            List<Team> teams = GetDataFromDB<Team>(GetTeamsSqlCommand).ToList();

            return teams;
        }

        public static List<ThemeLogo> GetThemeLogoFromTargetDB()
        {
            List<ThemeLogo> logos = new List<ThemeLogo>();
            var logoInDBSql = GetDataFromDB<ThemeLogo>(GetThemeLogosSqlCommand);
            foreach (var logo in logoInDBSql)
            {
                // Null logo ids become -1 and null names become an empty string, so the theme logo
                // name checks never meet a null name on the target side.
                logo.LogoId = logo.LogoId ?? -1;
                logo.LogoName = logo.LogoName ?? "";
                logos.Add(logo);
            }

            return logos;
        }

        public static List<PaymentGatewayDC> GetPaymentGatewaysFromTargetDB()
        {
            // Without the payment gateway license feature, the target is treated as having no
            // gateways and nothing is queried.
            if (!StaticLicenseFeatures.GetLicenseFeatures().HasFeature(FeatureList.PaymentGateway))
            {
                return new List<PaymentGatewayDC>();
            }
            List<PaymentGatewayDC> pgs = new List<PaymentGatewayDC>();
            var pgInDBSql = GetDataFromDB<PaymentGatewayDC>(GetPaymentGatewaysSqlCommand);
            foreach (var pg in pgInDBSql)
            {
                pgs.Add(pg);
            }

            // Sorted by gateway name using the default string comparer.
            return pgs.OrderBy(pg => pg.Name).ToList();
        }

        public static List<DataSourceSetting> GetAllTablesSPsFromTargetDB()
        {
            List<DataSourceSetting> dss = new List<DataSourceSetting>();
            var dssInDB = GetDataFromDB<DataSourceSetting>(GetAllTablesSPsSqlCommand);
            foreach (var ds in dssInDB)
            {
                // Missing text columns become empty strings, and a missing account becomes the
                // literal text user. GetDataSourceNotInServerOrNoUserRightsToAccess compares the
                // lookup rules against these normalized rows.
                ds.Server = ds.Server ?? "";
                ds.Database = ds.Database ?? "";
                ds.TableName = ds.TableName ?? "";
                ds.StoredProcedure = ds.StoredProcedure ?? "";
                ds.User = ds.User ?? "user";
                dss.Add(ds);
            }

            return dss;
        }

        public static List<DataSourceSetting> GetAllDBsFromTargetDB()
        {
            List<DataSourceSetting> dbs = new List<DataSourceSetting>();
            var dbInDB = GetDataFromDB<DataSourceSetting>(GetAllDBsSqlCommand);
            foreach (var ds in dbInDB)
            {
                ds.Server = ds.Server ?? "";
                ds.Database = ds.Database ?? "";
                ds.TableName = ds.TableName ?? "";
                ds.StoredProcedure = ds.StoredProcedure ?? "";
                ds.User = ds.User ?? "user";
                dbs.Add(ds);
            }

            // Ordered by lower-cased server name. After the normalization above, Server is never
            // null, so the empty check only catches servers stored as empty text.
            return dbs.OrderBy(db => string.IsNullOrEmpty(db.Server) ? "" : db.Server.ToLower()).ToList();
        }

        public static List<string> GetTablesFromTargetDB(string server, string db, string user)
        {
            // All three arguments are required. An empty string is rejected the same way as null,
            // with an ArgumentNullException naming the argument.
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException(nameof(server));
            }
            if (string.IsNullOrEmpty(db))
            {
                throw new ArgumentNullException(nameof(db));
            }
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException(nameof(user));
            }

            List<string> tables = new List<string>();
            // The parameter names match the @server, @db and @user placeholders in the query text.
            var serverParam = new SqlParameter { ParameterName = "server", Value = server };
            var dbParam = new SqlParameter { ParameterName = "db", Value = db };
            var userParam = new SqlParameter { ParameterName = "user", Value = user };
            var tableInDB = GetDataFromDB<ExternalDatabase>(GetTablesSqlCommand, serverParam, dbParam, userParam);
            foreach (var table in tableInDB)
            {
                // This query only ever fills tableName, but empty names are still skipped before
                // the case-insensitive sort, which works by lower-casing each name.
                if (!string.IsNullOrEmpty(table.TableName))
                {
                    tables.Add(table.TableName);
                }
            }

            return tables.OrderBy(table => string.IsNullOrEmpty(table) ? "" : table.ToLower()).ToList();
        }

        /// <summary>
        /// Overload that reads the table names for one database id through the data source entity
        /// helpers. Unlike the server-based overload, it neither drops empty names nor sorts.
        /// </summary>
        public static List<string> GetTablesFromTargetDB(IEntityContext appContext, int databaseId)
        {
            return cf_external_datasources.GetDataSourceTablesByDbId(appContext, databaseId).Select(d => d.table_name).ToList();
        }

        public static List<string> GetStoredProceduresFromTargetDB(string server, string db, string user)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException(nameof(server));
            }
            if (string.IsNullOrEmpty(db))
            {
                throw new ArgumentNullException(nameof(db));
            }
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException(nameof(user));
            }

            List<string> sps = new List<string>();
            var serverParam = new SqlParameter { ParameterName = "server", Value = server };
            var dbParam = new SqlParameter { ParameterName = "db", Value = db };
            var userParam = new SqlParameter { ParameterName = "user", Value = user };
            var spInDB = GetDataFromDB<ExternalDatabase>(GetStoreProceduresSqlCommand, serverParam, dbParam, userParam);
            foreach (var sp in spInDB)
            {
                // Only the storedProcedure column is filled by this query, so each row with a
                // non-empty name adds one entry. The list is then sorted case-insensitively by
                // lower-casing each name.
                if (!string.IsNullOrEmpty(sp.StoredProcedure))
                {
                    sps.Add(sp.StoredProcedure);
                }
            }

            return sps.OrderBy(sp => string.IsNullOrEmpty(sp) ? "" : sp.ToLower()).ToList();
        }

        /// <summary>
        /// Overload by database id; it returns the procedure names in the order the helper yields
        /// them, without filtering or sorting.
        /// </summary>
        public static List<string> GetStoredProceduresFromTargetDB(IEntityContext appContext, int databaseId)
        {
            return cf_external_datasources.GetDataSourceSPByDbId(appContext, databaseId).Select(d => d.stored_procedure_name).ToList();
        }

        /// <summary>
        /// Collects every user and group a process references, each tagged with where it is used,
        /// and keeps only those whose Sid is absent from the target database. The tuple's second
        /// item is the number of distinct referenced Sids the target already knows. Example:
        /// referenced Sids A, A, B and C, with only A in the target, give a list of B and C and a
        /// count of 3 distinct minus 2 unmatched, which is 1.
        /// </summary>
        public static Tuple<List<UserGroupInRole>, int> GetAllUsersToUpdate(BusinessProcess bp)
        {
            List<UserGroupInRole> users = new List<UserGroupInRole>();
            // The order of collection sets the order of the used-place texts after merging: email
            // tasks, user tasks, reminders, access rights, reports, terminal and suspend
            // notifications, then dashboard views.
            users.AddRange(GetUserFromEmailTask(bp));
            users.AddRange(GetUserFromUserTask(bp));
            users.AddRange(GetUserFromReminder(bp));
            if (bp.UserGroupsInRoleList != null)
            {
                // Access-rights entries need both a name and a Sid. Each one becomes a new object,
                // so merging used places later leaves the process's own list unchanged.
                users.AddRange(bp.UserGroupsInRoleList.Where(it => !string.IsNullOrEmpty(it.Name) && !string.IsNullOrEmpty(it.Sid)).Select(it =>
                    new UserGroupInRole
                    {
                        Name = it.Name,
                        Sid = it.Sid,
                        usedPlace = new List<string> { $"{FormsResource.Properties.Resources.STR_ACCESS_RIGHTS}: {GetRoleByRoleId(it.RoleId)}" },
                        IsGroup = it.IsGroup
                    }));
            }

            foreach (var process in bp.Processes)
            {
                // Reports are read only from processes whose Type is null. Each report user with a
                // non-empty value is added, and a tp of g marks a group.
                if (process.Type == null && process.Reports != null)
                {
                    foreach (var view in process.Reports)
                    {
                        foreach (var user in view.Users)
                        {
                            if (!string.IsNullOrEmpty(user.vl))
                            {
                                users.Add(new UserGroupInRole
                                {
                                    Sid = user.vl,
                                    Name = user.dn,
                                    usedPlace = new List<string> { $"{FormsResource.Properties.Resources.STR_REPORT}: {view.Name}" },
                                    IsGroup = user.tp == "g"
                                });
                            }
                        }
                    }
                }
            }

            users.AddRange(GetUsersInNotificationObj(bp.TerminalNotification));
            users.AddRange(GetUsersInNotificationObj(bp.SuspendNotification));
            if (bp.DashboardViewAccessList != null)
            {
                foreach (var view in bp.DashboardViewAccessList)
                {
                    if (!string.IsNullOrEmpty(view.Sid))
                    {
                        // A dashboard view entry of Type 1 is treated as a group; any other type
                        // is treated as a user.
                        users.Add(new UserGroupInRole
                        {
                            Sid = view.Sid,
                            Name = view.Name,
                            usedPlace = new List<string> { FormsResource.Properties.Resources.STR_OPERATIONAL_REPORT },
                            IsGroup = view.Type == 1 ? true : false
                        });
                    }
                }
            }

            // The target lookup runs after all references are collected, and it compares Sids
            // exactly, case included.
            var userInTargetDB = GetUserGroupsFromTargetDB();

            var userinSourceDB = new List<UserGroupInRole>();
            foreach (var user in users)
            {
                // Duplicates are collapsed by Sid. The first occurrence is kept, and its usedPlace
                // list absorbs the places of later occurrences, so that first object is modified
                // in place.
                if (!userInTargetDB.Any(it => it.Sid == user.Sid))
                {
                    if (!userinSourceDB.Any(it => it.Sid == user.Sid))
                    {
                        userinSourceDB.Add(user);
                    }
                    else
                    {
                        for (var index = 0; index < userinSourceDB.Count(); index++)
                        {
                            if (user.Sid == userinSourceDB[index].Sid)
                            {
                                userinSourceDB[index].usedPlace.AddRange(user.usedPlace);
                            }
                        }
                    }
                }
            }

            // Every Sid collected above is non-empty, so grouping by Sid counts the distinct
            // referenced accounts. Subtracting the unmatched ones leaves the number found in the
            // target.
            var count = users.GroupBy(u => u.Sid).Select(x => x.First()).ToList().Count - userinSourceDB.Count;

            return Tuple.Create(userinSourceDB, count);
        }

        /// <summary>
        /// Extracts user entries of type u from a terminal or suspend notification: the sender,
        /// recipients, CC and BCC. Each entry needs a non-empty value, but unlike the JSON-based
        /// extraction it needs no display name. A null notification yields an empty list.
        /// </summary>
        private static List<UserGroupInRole> GetUsersInNotificationObj(BaseNotification notification)
        {
            List<UserGroupInRole> users = new List<UserGroupInRole>();
            // The is test is false for null, so this line runs harmlessly before the null check.
            // Any notification that is not a TerminalNotification gets the suspended label.
            bool isTerminalOrSuspend = notification is TerminalNotification;
            if (notification != null)
            {
                if (notification.From != null && !string.IsNullOrEmpty(notification.From.Value) && notification.From.Type == "u")
                {
                    string place = isTerminalOrSuspend ? FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_FROM : FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_FROM;
                    users.Add(new UserGroupInRole { Sid = notification.From.Value, Name = notification.From.DisplayName, usedPlace = new List<string> { place }, IsGroup = false });
                }

                if (notification.Recipients != null)
                {
                    foreach (var recipient in notification.Recipients)
                    {
                        if (!string.IsNullOrEmpty(recipient.Value) && recipient.Type == "u")
                        {
                            string place = isTerminalOrSuspend ? FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_RECIPIENT : FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_RECIPIENT;
                            users.Add(new UserGroupInRole { Sid = recipient.Value, Name = recipient.DisplayName, usedPlace = new List<string> { place }, IsGroup = false });
                        }
                    }
                }

                if (notification.CC != null)
                {
                    foreach (var cc in notification.CC)
                    {
                        if (!string.IsNullOrEmpty(cc.Value) && cc.Type == "u")
                        {
                            string place = isTerminalOrSuspend ? FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_CC : FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_CC;
                            users.Add(new UserGroupInRole { Sid = cc.Value, Name = cc.DisplayName, usedPlace = new List<string> { place }, IsGroup = false });
                        }
                    }
                }

                if (notification.BCC != null)
                {
                    foreach (var bcc in notification.BCC)
                    {
                        if (!string.IsNullOrEmpty(bcc.Value) && bcc.Type == "u")
                        {
                            string place = isTerminalOrSuspend ? FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_BCC : FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_BCC;
                            users.Add(new UserGroupInRole { Sid = bcc.Value, Name = bcc.DisplayName, usedPlace = new List<string> { place }, IsGroup = false });
                        }
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Extracts users from one email definition held as JSON: the sender, BCC, CC and
        /// recipients, in that order. An entry counts only when tp is u and both vl (used as the
        /// Sid) and dn (the display name) are non-empty. Each entry is expected to carry all three
        /// keys. A null email gives an empty list.
        /// </summary>
        private static List<UserGroupInRole> GetUserFromSingleEmailService(string taskName, JToken email)
        {
            List<UserGroupInRole> users = new List<UserGroupInRole>();
            if (email == null)
            {
                return users;
            }

            if (email["from"] != null)
            {
                var from = email["from"];
                if (from["tp"].ToString() == "u" && !string.IsNullOrEmpty(from["vl"].ToString()) && !string.IsNullOrEmpty(from["dn"].ToString()))
                {
                    users.Add(new UserGroupInRole { Sid = from["vl"].ToString(), IsGroup = false, Name = from["dn"].ToString(), usedPlace = new List<string> { FormatUsedPlaceForTaskAndReminder(taskName, FormsResource.Properties.Resources.STR_EMAIL_FROM, email) } });
                }
            }

            if (email["bcc"] != null)
            {
                foreach (var bcc in email["bcc"])
                {
                    if (bcc["tp"].ToString() == "u" && !string.IsNullOrEmpty(bcc["vl"].ToString()) && !string.IsNullOrEmpty(bcc["dn"].ToString()))
                    {
                        users.Add(new UserGroupInRole { Sid = bcc["vl"].ToString(), IsGroup = false, Name = bcc["dn"].ToString(), usedPlace = new List<string> { FormatUsedPlaceForTaskAndReminder(taskName, FormsResource.Properties.Resources.STR_EMAIL_BCC, email) } });
                    }
                }
            }

            if (email["cc"] != null)
            {
                foreach (var cc in email["cc"])
                {
                    if (cc["tp"].ToString() == "u" && !string.IsNullOrEmpty(cc["vl"].ToString()) && !string.IsNullOrEmpty(cc["dn"].ToString()))
                    {
                        users.Add(new UserGroupInRole { Sid = cc["vl"].ToString(), IsGroup = false, Name = cc["dn"].ToString(), usedPlace = new List<string> { FormatUsedPlaceForTaskAndReminder(taskName, FormsResource.Properties.Resources.STR_EMAIL_CC, email) } });
                    }
                }
            }

            if (email["recipient"] != null)
            {
                foreach (var recipient in email["recipient"])
                {
                    if (recipient["tp"].ToString() == "u" && !string.IsNullOrEmpty(recipient["vl"].ToString()) && !string.IsNullOrEmpty(recipient["dn"].ToString()))
                    {
                        users.Add(new UserGroupInRole { Sid = recipient["vl"].ToString(), IsGroup = false, Name = recipient["dn"].ToString(), usedPlace = new List<string> { FormatUsedPlaceForTaskAndReminder(taskName, FormsResource.Properties.Resources.STR_RECIPIENT, email) } });
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Builds the used-place label. Reminder emails arrive with an empty taskName and carry the
        /// taskName and reminderName keys added by GetAllTaskReminderEmail. They give text such as
        /// Approve: Reminder (Daily), with the reminder word taken from resources, and the place
        /// argument is ignored. Otherwise the result is taskName, a colon, then place; for example,
        /// Approve followed by the CC label.
        /// </summary>
        private static string FormatUsedPlaceForTaskAndReminder(string taskName, string place, JToken email)
        {
            if (string.IsNullOrEmpty(taskName) && email["taskName"] != null && email["reminderName"] != null)
            {
                return email["taskName"].ToString() + ": " + FormsResource.Properties.Resources.STR_REMINDER + " (" + email["reminderName"].ToString() + ")";
            }

            return taskName + ": " + place;
        }

        private static List<UserGroupInRole> GetUserFromEmailTask(BusinessProcess bp)
        {
            List<UserGroupInRole> users = new List<UserGroupInRole>();

            var emailTasks = GetAllEmailTask(bp);

            foreach (var emailTask in emailTasks)
            {
                // Each email task definition must have name and service keys; the task name
                // prefixes every used place.
                users.AddRange(GetUserFromSingleEmailService(emailTask["name"].ToString(), emailTask["service"]));
            }

            return users;
        }

        /// <summary>
        /// Parses the definition JSON of each non-deleted step in every process and keeps the
        /// service tasks whose service type is emailService. The JSON is parsed on every call, so
        /// each caller gets its own JObject copies. A caller may change them without affecting the
        /// steps or other callers.
        /// </summary>
        private static List<JObject> GetAllEmailTask(BusinessProcess bp)
        {
            List<JObject> emailTasks = new List<JObject>();
            foreach (var process in bp.Processes)
            {
                if (process.Steps != null)
                {
                    foreach (var step in process.Steps)
                    {
                        if (!step.IsDeleted)
                        {
                            JObject def = (JObject)JsonConvert.DeserializeObject(step.DefinitionJson);
                            // Every definition is expected to carry __type, and each serviceTask
                            // definition a service object with its own __type.
                            if (def["__type"].ToString() == "serviceTask" && def["service"]["__type"].ToString() == "emailService")
                            {
                                emailTasks.Add(def);
                            }
                        }
                    }
                }
            }

            return emailTasks;
        }

        /// <summary>
        /// Walks the steps the same way as GetAllEmailTask but keeps definitions whose __type is
        /// userTask. The results feed the approver, team assignment, notification recipient and
        /// sender address checks.
        /// </summary>
        private static List<JObject> GetAllUserTask(BusinessProcess bp)
        {
            List<JObject> userTasks = new List<JObject>();
            foreach (var process in bp.Processes)
            {
                if (process.Steps != null)
                {
                    foreach (var step in process.Steps)
                    {
                        if (!step.IsDeleted)
                        {
                            JObject def = (JObject)JsonConvert.DeserializeObject(step.DefinitionJson);
                            if (def["__type"].ToString() == "userTask")
                            {
                                userTasks.Add(def);
                            }
                        }
                    }
                }
            }

            return userTasks;
        }

        /// <summary>
        /// Collects the email definitions of non-deleted task reminders whose step id matches a
        /// step in the same process; reminders pointing at no step are skipped. The step name,
        /// reminder name and reminder id are written into each parsed JSON object.
        /// FormatUsedPlaceForTaskAndReminder and GetSenderEmail later use them to label and
        /// identify the reminder.
        /// </summary>
        private static List<JObject> GetAllTaskReminderEmail(BusinessProcess bp)
        {
            List<JObject> reminderEmails = new List<JObject>();
            foreach (var process in bp.Processes)
            {
                if (process.TaskReminders != null)
                {
                    foreach (var reminder in process.TaskReminders)
                    {
                        if (!reminder.IsDeleted)
                        {
                            var taskStep = process.Steps.FirstOrDefault(s => s.StepId == reminder.StepId);
                            if (taskStep != null)
                            {
                                JObject def = (JObject)JsonConvert.DeserializeObject(reminder.EmailDefinition);
                                def["taskName"] = taskStep.Name;
                                def["reminderName"] = reminder.Name;
                                def["reminderId"] = reminder.ReminderId;
                                reminderEmails.Add(def);
                            }
                        }
                    }
                }
            }

            return reminderEmails;
        }

        /// <summary>
        /// For each user task, approvers of type u with a non-empty value and name become users
        /// labelled with the task name plus the approver text. The task's emailNotification block,
        /// when present, is read like any other email.
        /// </summary>
        private static List<UserGroupInRole> GetUserFromUserTask(BusinessProcess bp)
        {
            List<UserGroupInRole> users = new List<UserGroupInRole>();

            var userTasks = GetAllUserTask(bp);

            foreach (var task in userTasks)
            {
                if (task["approver"] != null)
                {
                    foreach (var it in task["approver"])
                    {
                        if (it["tp"].ToString() == "u" && !string.IsNullOrEmpty(it["vl"].ToString()) && !string.IsNullOrEmpty(it["dn"].ToString()))
                        {
                            users.Add(new UserGroupInRole { Sid = it["vl"].ToString(), IsGroup = false, Name = it["dn"].ToString(), usedPlace = new List<string> { task["name"].ToString() + ": " + FormsResource.Properties.Resources.STR_APPROVER } });
                        }
                    }
                }

                if (task["emailNotification"] != null)
                {
                    users.AddRange(GetUserFromSingleEmailService(task["name"].ToString(), task["emailNotification"]));
                }
            }

            return users;
        }

        private static List<UserGroupInRole> GetUserFromReminder(BusinessProcess bp)
        {
            List<UserGroupInRole> users = new List<UserGroupInRole>();

            var reminderEmails = GetAllTaskReminderEmail(bp);

            foreach (var email in reminderEmails)
            {
                // An empty task name makes FormatUsedPlaceForTaskAndReminder build the reminder
                // form of the label from the keys injected by GetAllTaskReminderEmail.
                users.AddRange(GetUserFromSingleEmailService("", email));
            }

            return users;
        }

        /// <summary>
        /// Checks every team reference in the process against the teams in the target, matching by
        /// name without regard to case. It returns the teams with no name match, grouped by name
        /// with the places they are used, and the number of references whose name does match. It
        /// also returns all target teams and the matched teams. The count grows once per reference,
        /// so a matched team used in three places adds 3.
        /// </summary>
        public static (List<Team> fromBP, int, List<Team> fromDB, List<Team> fromFrontend) GetAllTeamsToUpdate(BusinessProcess bp)
        {
            List<Team> teamInTargetDB = GetTeamsFromTargetDB();
            List<Team> noNameMatchList = new List<Team>();
            List<Team> onlyNameMatchList = new List<Team>();
            int count = 0;

            var teamUsedList = bp.TeamUsedList;
            var allUserTask = GetAllUserTask(bp);
            foreach (var task in allUserTask)
            {
                // A statically assigned team needs teamEnabled to print as exactly True and a
                // teamId to be present. Dynamic assignment is skipped; it is detected when
                // teamDynamicEnabled reads TRUE, in any case.
                if (task["teamEnabled"] != null && task["teamEnabled"].ToString() == "True" && task["teamId"] != null)
                {
                    if (task["teamDynamicEnabled"] == null || (task["teamDynamicEnabled"] != null && task["teamDynamicEnabled"].ToString().ToUpper() != "TRUE"))
                    {
                        // The team's name comes from the process's TeamUsedList by id. When no
                        // entry has that id the lookup gives null, which AddInvalidTeam ignores.
                        // The used place in this case is the bare task name.
                        var teamIdCheck = teamUsedList.FirstOrDefault(it => it.Id.ToString() == task["teamId"].ToString());
                        AddInvalidTeam(teamIdCheck, teamInTargetDB, task["name"].ToString(), ref noNameMatchList, ref onlyNameMatchList, ref count);
                    }
                }

                if (task["emailNotification"] != null)
                {
                    GetTeamFromSingleEmailService(task["name"].ToString(), task["emailNotification"], teamInTargetDB, ref noNameMatchList, ref onlyNameMatchList, ref count);
                }
            }

            var emailTasks = GetAllEmailTask(bp);
            foreach (var emailTask in emailTasks)
            {
                if (emailTask["service"] != null)
                {
                    GetTeamFromSingleEmailService(emailTask["name"].ToString(), emailTask["service"], teamInTargetDB, ref noNameMatchList, ref onlyNameMatchList, ref count);
                }
            }

            var reminderEmails = GetAllTaskReminderEmail(bp);
            foreach (var email in reminderEmails)
            {
                // Reminder emails use an empty task name so that the reminder label is produced.
                GetTeamFromSingleEmailService("", email, teamInTargetDB, ref noNameMatchList, ref onlyNameMatchList, ref count);
            }

            // Unlike the user extraction, the team notification helper does not accept null, so
            // both notifications are checked here first.
            if (bp.TerminalNotification != null)
            {
                GetTeamInNotificationObj(bp.TerminalNotification, teamInTargetDB, ref noNameMatchList, ref onlyNameMatchList, ref count);
            }

            if (bp.SuspendNotification != null)
            {
                GetTeamInNotificationObj(bp.SuspendNotification, teamInTargetDB, ref noNameMatchList, ref onlyNameMatchList, ref count);
            }

            return (noNameMatchList, count, teamInTargetDB, onlyNameMatchList);
        }

        /// <summary>
        /// Handles team entries of type t in the recipients, CC and BCC of a terminal or suspend
        /// notification; the sender is not inspected. Both value and display name must be
        /// non-empty. The value must parse as an int, otherwise int.Parse throws a FormatException.
        /// </summary>
        private static void GetTeamInNotificationObj(BaseNotification notification, List<Team> teamInTargetDB, ref List<Team> teamsToUpdate, ref List<Team> onlyNameMatchTeamList, ref int count)
        {
            bool isTerminalOrSuspend = notification is TerminalNotification;

            if (notification.Recipients != null)
            {
                foreach (var recipient in notification.Recipients)
                {
                    if (recipient.Type == "t" && !string.IsNullOrEmpty(recipient.Value) && !string.IsNullOrEmpty(recipient.DisplayName))
                    {
                        var teamInfo = new Team();
                        teamInfo.Id = int.Parse(recipient.Value);
                        teamInfo.Name = recipient.DisplayName;
                        string place = isTerminalOrSuspend ? FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_RECIPIENT : FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_RECIPIENT;
                        AddInvalidTeam(teamInfo, teamInTargetDB, place, ref teamsToUpdate, ref onlyNameMatchTeamList, ref count);
                    }
                }
            }

            if (notification.CC != null)
            {
                foreach (var cc in notification.CC)
                {
                    if (cc.Type == "t" && !string.IsNullOrEmpty(cc.Value) && !string.IsNullOrEmpty(cc.DisplayName))
                    {
                        var teamInfo = new Team();
                        teamInfo.Id = int.Parse(cc.Value);
                        teamInfo.Name = cc.DisplayName;
                        string place = isTerminalOrSuspend ? FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_CC : FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_CC;
                        AddInvalidTeam(teamInfo, teamInTargetDB, place, ref teamsToUpdate, ref onlyNameMatchTeamList, ref count);
                    }
                }
            }

            if (notification.BCC != null)
            {
                foreach (var bcc in notification.BCC)
                {
                    if (bcc.Type == "t" && !string.IsNullOrEmpty(bcc.Value) && !string.IsNullOrEmpty(bcc.DisplayName))
                    {
                        var teamInfo = new Team();
                        teamInfo.Id = int.Parse(bcc.Value);
                        teamInfo.Name = bcc.DisplayName;
                        string place = isTerminalOrSuspend ? FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_BCC : FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL + ": " + FormsResource.Properties.Resources.STR_EMAIL_BCC;
                        AddInvalidTeam(teamInfo, teamInTargetDB, place, ref teamsToUpdate, ref onlyNameMatchTeamList, ref count);
                    }
                }
            }
        }

        /// <summary>
        /// Handles team entries in the BCC, CC and recipients of one JSON email definition. Each
        /// entry needs a tp of t and non-empty vl and dn. vl is parsed as the team id with
        /// int.Parse, which throws on non-numeric text. The sender field is not checked for teams.
        /// </summary>
        private static void GetTeamFromSingleEmailService(string taskName, JToken email, List<Team> teamInTargetDB, ref List<Team> teamsToUpdate, ref List<Team> onlyNameMatchTeamList, ref int count)
        {
            if (email["bcc"] != null)
            {
                foreach (var bcc in email["bcc"])
                {
                    if (bcc["tp"].ToString() == "t" && !string.IsNullOrEmpty(bcc["vl"].ToString()) && !string.IsNullOrEmpty(bcc["dn"].ToString()))
                    {
                        var teamInfo = new Team();
                        teamInfo.Id = int.Parse(bcc["vl"].ToString());
                        teamInfo.Name = bcc["dn"].ToString();
                        AddInvalidTeam(teamInfo, teamInTargetDB, FormatUsedPlaceForTaskAndReminder(taskName, FormsResource.Properties.Resources.STR_EMAIL_BCC, email), ref teamsToUpdate, ref onlyNameMatchTeamList, ref count);
                    }
                }
            }

            if (email["cc"] != null)
            {
                foreach (var cc in email["cc"])
                {
                    if (cc["tp"].ToString() == "t" && !string.IsNullOrEmpty(cc["vl"].ToString()) && !string.IsNullOrEmpty(cc["dn"].ToString()))
                    {
                        var teamInfo = new Team();
                        teamInfo.Id = int.Parse(cc["vl"].ToString());
                        teamInfo.Name = cc["dn"].ToString();
                        AddInvalidTeam(teamInfo, teamInTargetDB, FormatUsedPlaceForTaskAndReminder(taskName, FormsResource.Properties.Resources.STR_EMAIL_CC, email), ref teamsToUpdate, ref onlyNameMatchTeamList, ref count);
                    }
                }
            }

            if (email["recipient"] != null)
            {
                foreach (var recipient in email["recipient"])
                {
                    if (recipient["tp"].ToString() == "t" && !string.IsNullOrEmpty(recipient["vl"].ToString()) && !string.IsNullOrEmpty(recipient["dn"].ToString()))
                    {
                        var teamInfo = new Team();
                        teamInfo.Id = int.Parse(recipient["vl"].ToString());
                        teamInfo.Name = recipient["dn"].ToString();
                        AddInvalidTeam(teamInfo, teamInTargetDB, FormatUsedPlaceForTaskAndReminder(taskName, FormsResource.Properties.Resources.STR_RECIPIENT, email), ref teamsToUpdate, ref onlyNameMatchTeamList, ref count);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts one team reference into the output lists; the taskName argument holds the
        /// used-place text. If the target has a team of the same name, ignoring case, the reference
        /// is counted. That team also joins onlyNameMatchList unless an entry with its id is
        /// already there. Otherwise the reference is grouped by name in noNameMatchList. Example:
        /// team 5, Sales, used in tasks A and B with no sales team in the target, gives one entry
        /// with TaskNames A and B.
        /// </summary>
        private static void AddInvalidTeam(Team teamInfo, List<Team> teamInTargetDB, string taskName, ref List<Team> noNameMatchList, ref List<Team> onlyNameMatchList, ref int count)
        {
            if (teamInfo != null)
            {
                var teamIdCheck = teamInTargetDB.Find(it => string.Equals(it.Name, teamInfo.Name, StringComparison.OrdinalIgnoreCase));
                if (teamIdCheck == null)
                {
                    var teamCheck = noNameMatchList.Find(t => string.Equals(t.Name, teamInfo.Name, StringComparison.OrdinalIgnoreCase));
                    if (teamCheck != null)
                    {
                        teamCheck.TaskNames.Add(taskName.ToString());
                    }
                    else
                    {
                        // A new entry whose id already appears under a different name is dropped,
                        // along with its used place.
                        if (!noNameMatchList.Exists(item => item.Id == teamInfo.Id))
                        {
                            noNameMatchList.Add(new Team { Id = teamInfo.Id, Name = teamInfo.Name, TaskNames = new List<string> { taskName.ToString() } });
                        }
                    }
                }
                else
                {
                    if (!onlyNameMatchList.Exists(item => item.Id == teamInfo.Id))
                    {
                        onlyNameMatchList.Add(teamInfo);
                    }
                    count++;
                }
            }
        }

        /// <summary>
        /// Adds one sender address to the list. If the address is already listed, ignoring case,
        /// the task id and used place are appended to that entry instead. An empty address is
        /// ignored.
        /// </summary>
        private static void UpdateSenderEmailList(List<SenderEmail> emailList, string taskId, string usedPlace, string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return;
            }

            var emailSenderCheck = emailList.FirstOrDefault(item => string.Equals(email, item.Email, StringComparison.OrdinalIgnoreCase));
            if (emailSenderCheck != null)
            {
                emailSenderCheck.TaskId.Add(taskId);
                emailSenderCheck.UsedPlaces.Add(usedPlace);
            }
            else
            {
                SenderEmail senderInfo = new SenderEmail { TaskId = new List<string> { taskId }, UsedPlaces = new List<string> { usedPlace }, Email = email };
                emailList.Add(senderInfo);
            }
        }

        public static List<SenderEmail> GetSenderEmail(BusinessProcess bp)
        {
            string defaultEmailSender = GetDefaultSenderEmail();
            List<SenderEmail> emailList = new List<SenderEmail>();
            if (bp.TerminalNotification?.From?.Type == "e")
            {
                if (!string.Equals(bp.TerminalNotification.From?.Value, defaultEmailSender, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateSenderEmailList(emailList, "TerminalNotification", FormsResource.Properties.Resources.STR_TERMINATED_EMAIL_NOTIFICATION_LABEL, bp.TerminalNotification.From.Value);
                }
            }

            if (bp.SuspendNotification?.From?.Type == "e")
            {
                if (!string.Equals(bp.SuspendNotification.From?.Value, defaultEmailSender, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateSenderEmailList(emailList, "SuspendNotification", FormsResource.Properties.Resources.STR_SUSPENDED_EMAIL_NOTIFICATION_LABEL, bp.SuspendNotification.From.Value);
                }
            }

            var emailTasks = GetAllEmailTask(bp);
            foreach (var emailTask in emailTasks)
            {
                if (emailTask["service"]?["from"] != null)
                {
                    if (emailTask["service"]?["from"]?["tp"]?.ToString() == "e")
                    {
                        if (!string.Equals(emailTask["service"]?["from"]?["vl"]?.ToString(), defaultEmailSender, StringComparison.OrdinalIgnoreCase))
                        {
                            UpdateSenderEmailList(emailList, emailTask["id"].ToString(), emailTask["name"].ToString(), emailTask["service"]?["from"]?["vl"]?.ToString());
                            // An explicit from address wins, and continue skips the sender field
                            // for this task. The task's sender field is checked instead when from
                            // is absent, is not an address, or equals the default.
                            continue;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(emailTask["service"]?["sender"]?.ToString()))
                {
                    if (!string.Equals(emailTask["service"]?["sender"]?.ToString(), defaultEmailSender, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateSenderEmailList(emailList, emailTask["id"].ToString(), emailTask["name"].ToString(), emailTask["service"]["sender"].ToString());
                    }
                }
            }

            var userTasks = GetAllUserTask(bp);
            foreach (var task in userTasks)
            {
                // User task notifications are checked only through their from entry; there is no
                // fallback to a sender field here.
                if (task["emailNotification"]?["from"] != null)
                {
                    if (task["emailNotification"]?["from"]?["tp"]?.ToString() == "e")
                    {
                        if (!string.Equals(task["emailNotification"]?["from"]?["vl"]?.ToString(), defaultEmailSender, StringComparison.OrdinalIgnoreCase))
                        {
                            UpdateSenderEmailList(emailList, task["id"].ToString(), task["name"].ToString(), task["emailNotification"]?["from"]["vl"].ToString());
                        }
                    }
                }
            }

            var reminderEmails = GetAllTaskReminderEmail(bp);
            foreach (var email in reminderEmails)
            {
                if (email["from"] != null)
                {
                    if (email["from"]?["tp"]?.ToString() == "e")
                    {
                        if (!string.Equals(email["from"]?["vl"]?.ToString(), defaultEmailSender, StringComparison.OrdinalIgnoreCase))
                        {
                            // Reminders are identified as the word reminder followed by the
                            // reminder id, and labelled with the task and reminder names.
                            UpdateSenderEmailList(emailList, "reminder" + email["reminderId"].ToString(), FormatUsedPlaceForTaskAndReminder(string.Empty, string.Empty, email), email["from"]["vl"].ToString());
                        }
                    }
                }
            }

            return emailList;
        }

        /// <summary>
        /// Reads the email configuration row and returns its EmailSender. When there is no
        /// configuration the result is an empty string, so any non-empty address of type e then
        /// counts as non-default.
        /// </summary>
        public static string GetDefaultSenderEmail()
        {
            string defaultEmailSender = string.Empty;

            cf_settings currentEmailSettings = cf_settings.GetEmailConfig(FormsAppContext.Current);
            if (currentEmailSettings != null)
            {
                EmailParam emailSettings = EmailParam.Deserialize(currentEmailSettings.setting);
                defaultEmailSender = emailSettings.EmailSender;
            }

            return defaultEmailSender;
        }

        /// <summary>
        /// Lists the external lookup databases the process references that are absent from the
        /// target or not accessible to the current user. They are merged into one entry per server,
        /// database and account, with distinct table and procedure names; the second item counts
        /// references already usable. Without the lookup tables license feature it returns an empty
        /// list and 0. Example: tables T1 and T2 and procedure P on one server, database and
        /// account become one entry with TableNames T1, T2 and StoredProcedures P.
        /// </summary>
        public static Tuple<List<DataSourceSetting>, int> GetExternalDBs(BusinessProcess bp, int? overwriteBpId = null)
        {
            List<DataSourceSetting> externalDBs = new List<DataSourceSetting>();
            if (!StaticLicenseFeatures.GetLicenseFeatures().HasFeature(FeatureList.LookupTables))
            {
                return Tuple.Create(new List<DataSourceSetting>(), 0);
            }

            var lookupDBs = GetDataSourceNotInServerOrNoUserRightsToAccess(GetDBListFromBP(bp), overwriteBpId);

            foreach (var ds in lookupDBs.Item1)
            {
                bool alreadyExisted = false;
                for (int i = 0; i < externalDBs.Count(); i++)
                {
                    // Grouping here compares server, database and account exactly, case included,
                    // whereas matching against the target ignores case.
                    if (ds.Server == externalDBs[i].Server && ds.Database == externalDBs[i].Database && ds.User == externalDBs[i].User)
                    {
                        alreadyExisted = true;
                        if (!string.IsNullOrEmpty(ds.TableName))
                        {
                            externalDBs[i].TableNames.Add(ds.TableName);
                        }
                        if (!string.IsNullOrEmpty(ds.StoredProcedure))
                        {
                            externalDBs[i].StoredProcedures.Add(ds.StoredProcedure);
                        }

                        break;
                    }
                }

                if (!alreadyExisted)
                {
                    // A new group takes DatabaseId and ProcessRights from its first row.
                    // References absent from the target arrive with DatabaseId 0, and inaccessible
                    // ones arrive as the target row, with its database id and ProcessRights.
                    DataSourceSetting dataSetting = new DataSourceSetting { Server = ds.Server, Database = ds.Database, User = ds.User, DatabaseId = ds.DatabaseId, ProcessRights = ds.ProcessRights };
                    if (!string.IsNullOrEmpty(ds.TableName))
                    {
                        dataSetting.TableNames.Add(ds.TableName);
                    }

                    if (!string.IsNullOrEmpty(ds.StoredProcedure))
                    {
                        dataSetting.StoredProcedures.Add(ds.StoredProcedure);
                    }

                    externalDBs.Add(dataSetting);
                }
            }

            foreach (var ds in externalDBs)
            {
                ds.TableNames = ds.TableNames.Distinct().ToList();
                ds.StoredProcedures = ds.StoredProcedures.Distinct().ToList();
            }

            return Tuple.Create(externalDBs, lookupDBs.Item2);
        }

        /// <summary>
        /// Compares each referenced data source with the target's tables and procedures. A match
        /// needs equal server, database and account, ignoring case, plus an equal table name or an
        /// equal procedure name. Unmatched references get DatabaseId 0 and are returned. For a
        /// matched reference, the target row is returned when the current user lacks rights to that
        /// database; otherwise the reference is only counted. If the target has no data sources at
        /// all, the input list comes back unchanged with a count of 0.
        /// </summary>
        private static Tuple<List<DataSourceSetting>, int> GetDataSourceNotInServerOrNoUserRightsToAccess(List<DataSourceSetting> dbs, int? overwriteBpId)
        {
            var dataSources = GetAllTablesSPsFromTargetDB();
            List<DataSourceSetting> noMatchDbs = new List<DataSourceSetting>();
            int appCount = 0;
            if (dataSources.Count() == 0)
            {
                return Tuple.Create(dbs, appCount);
            }
            using (var lfFormsEntities = new LFFormsEntities())
            using (var entityContext = new GeneralEntityContext(lfFormsEntities))
            {
                DataSourceSecurityService ds = new DataSourceSecurityService(entityContext, LfFormsRoles.Current, null);
                foreach (var db in dbs)
                {
                    var notMatchFoundInTarget = dataSources.FirstOrDefault(it => string.Equals(it.Server, db.Server, StringComparison.OrdinalIgnoreCase) && string.Equals(it.Database, db.Database, StringComparison.OrdinalIgnoreCase) && string.Equals(db.User, it.User, StringComparison.OrdinalIgnoreCase) && (string.Equals(it.TableName, db.TableName, StringComparison.OrdinalIgnoreCase) || string.Equals(it.StoredProcedure, db.StoredProcedure, StringComparison.OrdinalIgnoreCase)));
                    if (notMatchFoundInTarget == null)
                    {
                        db.DatabaseId = 0;
                        noMatchDbs.Add(db);
                    }
                    else
                    {
                        // ProcessRights records whether the process being overwritten may use the
                        // database. With no process id to overwrite, it is always false.
                        if (!ds.CheckDataSourceSecurityByUser(notMatchFoundInTarget.DatabaseId))
                        { //no user rights to access
                            //check process rights to access
                            notMatchFoundInTarget.ProcessRights = overwriteBpId == null ? false : ds.CheckDataSourceSecurityByProcess((int)overwriteBpId, notMatchFoundInTarget.DatabaseId);
                            noMatchDbs.Add(notMatchFoundInTarget);
                        }
                        else
                        {
                            appCount++;
                        }
                    }
                }
            }

            return Tuple.Create(noMatchDbs, appCount);
        }

        /// <summary>
        /// Gathers the external database of every lookup rule, on every form, whose server is set.
        /// A rule is added when the list is empty, or when no entry shares its server, database and
        /// table, or when no entry shares its server, database and procedure. All of these
        /// comparisons ignore case. Only a rule that matches existing entries on both the table and
        /// the procedure checks is skipped.
        /// </summary>
        public static List<DataSourceSetting> GetDBListFromBP(BusinessProcess bp)
        {
            var dbList = new List<DataSourceSetting>();
            foreach (var process in bp.Processes)
            {
                foreach (var form in process.Forms)
                {
                    foreach (var lookupRule in form.LookupRuleList)
                    {
                        ExternalDatabase lookupDB = lookupRule.ExternalDatabase;
                        if (!string.IsNullOrEmpty(lookupDB.Server))
                        {
                            if (dbList.Count() == 0 || !dbList.Any(it => string.Equals(it.Server, lookupDB.Server, StringComparison.OrdinalIgnoreCase) && string.Equals(it.Database, lookupDB.Database, StringComparison.OrdinalIgnoreCase) && string.Equals(it.TableName, lookupDB.TableName, StringComparison.OrdinalIgnoreCase)) || !dbList.Any(it => string.Equals(it.Server, lookupDB.Server, StringComparison.OrdinalIgnoreCase) && string.Equals(it.Database, lookupDB.Database, StringComparison.OrdinalIgnoreCase) && string.Equals(it.StoredProcedure, lookupDB.StoredProcedure, StringComparison.OrdinalIgnoreCase)))
                            {
                                dbList.Add(new DataSourceSetting(lookupDB));
                            }
                        }
                    }
                }
            }

            return dbList;
        }

        public static VolumeInfoDCList GetVolumeList(IEntityContext context, ObnevioIdentity currentUser = null)
        {
            // Delegates to VolumeSecurityService for the current roles and the given user, which
            // may be null.
            VolumeSecurityService volumeService = new VolumeSecurityService(context, LfFormsRoles.Current, currentUser);
            return volumeService.GetVolumesWithDefault();
        }

        /// <summary>
        /// Checks the logos used by the process's forms against the logos in the target, by file
        /// name, ignoring case. Classic browser forms use their theme logo; every other form type
        /// is scanned for embedded images. It returns unmatched logos grouped by name with the
        /// forms that use them, the matched logos, all target logos, and a count that grows once
        /// per matched use.
        /// </summary>
        public static (List<ThemeLogo> fromBP, List<ThemeLogo>, List<ThemeLogo> fromDB, int) GetThemeLogoToUpdate(BusinessProcess bp)
        {

            List<ThemeLogo> noNameMath = new List<ThemeLogo>();
            List<ThemeLogo> onlyNameMath = new List<ThemeLogo>();
            List<ThemeLogo> logoInTargetDB = GetThemeLogoFromTargetDB();
            int count = 0;

            foreach (var process in bp.Processes)
            {
                foreach (var form in process.Forms)
                {
                    if (form.FormType == FormType.ClassicBrowserForm)
                    {
                        GetThemeLogoInClasicForm(form, noNameMath, onlyNameMath, logoInTargetDB, ref count);
                    }
                    else
                    {
                        GetThemeLogoInModernForm(form, noNameMath, onlyNameMath, logoInTargetDB, ref count);
                    }
                }
            }

            return (noNameMath, onlyNameMath, logoInTargetDB, count);
        }

        public static void GetThemeLogoInModernForm(Form modernForm, List<ThemeLogo> nameNoMatch, List<ThemeLogo> onlyNameMatch, List<ThemeLogo> logoInTargetDB, ref int count)
        {
            // A form with no component text has no images to check.
            if (string.IsNullOrEmpty(modernForm.Component))
            {
                return;
            }

            List<ModernFormImageInfo> images = ModernFormImageHelper.RetrieveModernFormImages(modernForm.Component);
            foreach (var img in images)
            {
                // Image names are matched against the target's file names, ignoring case; on the
                // target side, null names were already turned into empty strings.
                var logoInfoInTarget = logoInTargetDB.Find(logo => string.Equals(img.LogoName, logo.LogoName, StringComparison.OrdinalIgnoreCase));
                if (logoInfoInTarget == null)
                {
                    ThemeLogo checkNameList = nameNoMatch.Find(it => string.Equals(img.LogoName, it.LogoName, StringComparison.OrdinalIgnoreCase));
                    if (checkNameList == null)
                    {
                        nameNoMatch.Add(new ThemeLogo { LogoId = img.Id, LogoName = img.LogoName, FormName = new List<string> { modernForm.Name } });
                    }
                    else
                    {
                        // For a repeated unmatched name, the id is overwritten by the latest
                        // image's id, or by the default value when that id is null. The form name
                        // is appended, so one entry lists every form that uses the name.
                        checkNameList.LogoId = img.Id ?? default;
                        checkNameList.FormName.Add(modernForm.Name);
                    }
                }
                else
                {
                    // Matched images are kept once per logo id but counted on every occurrence;
                    // for example, one logo used on three forms gives one entry and adds 3.
                    if (!onlyNameMatch.Exists(item => item.LogoId == img.Id))
                    {
                        onlyNameMatch.Add(new ThemeLogo { LogoId = img.Id ?? default, LogoName = img.LogoName, FormName = new List<string> { modernForm.Name } });
                    }
                    count++;
                }
            }
        }

        public static void GetThemeLogoInClasicForm(Form classicForm, List<ThemeLogo> nameNoMatch, List<ThemeLogo> onlyNameMatch, List<ThemeLogo> logoInTargetDB, ref int count)
        {
            var theme = classicForm.Theme;

            // Only themes with a non-zero id and a logo name are checked.
            if (theme.ID != 0 && !string.IsNullOrEmpty(theme.LogoName))
            {
                var logoInfoInTarget = logoInTargetDB.Find(logo => string.Equals(theme.LogoName, logo.LogoName, StringComparison.OrdinalIgnoreCase));
                if (logoInfoInTarget == null)
                {
                    ThemeLogo checkNameList = nameNoMatch.Find(it => string.Equals(theme.LogoName, it.LogoName, StringComparison.OrdinalIgnoreCase));
                    if (checkNameList == null)
                    {
                        nameNoMatch.Add(new ThemeLogo { LogoId = theme.LogoID ?? default, LogoName = theme.LogoName, FormName = new List<string> { classicForm.Name } });
                    }
                    else
                    {
                        checkNameList.LogoId = theme.LogoID ?? default;
                        checkNameList.FormName.Add(classicForm.Name);
                    }
                }
                else
                {
                    // Matched theme logos are kept once per theme logo id, but the count rises for
                    // every form that uses one.
                    if (!onlyNameMatch.Exists(item => item.LogoId == theme.LogoID))
                    {
                        onlyNameMatch.Add(new ThemeLogo { LogoId = theme.LogoID ?? default, LogoName = theme.LogoName, FormName = new List<string> { classicForm.Name } });
                    }
                    count++;
                }
            }
        }
        /// <summary>
        /// Groups webhook steps by exact URL text, collecting their task ids and names. For each
        /// URL seen first, validateWH decides the outcome. If it returns false, the setting joins
        /// the returned list; otherwise only the count is raised. Accepted URLs never enter the
        /// list, so a repeated accepted URL is counted again. A repeated rejected URL adds its task
        /// to the existing entry. A webhook without a url gets an empty Url and never matches an
        /// existing entry.
        /// </summary>
        public static Tuple<List<WebhookSetting>, int> GetWebHook(BusinessProcess bp)
        {
            var webhooks = GetWebHookFromBP(bp);

            List<WebhookSetting> webhookSettings = new List<WebhookSetting>();
            int count = 0;

            foreach (var webhook in webhooks)
            {
                var alreadyExisted = false;
                for (int i = 0; i < webhookSettings.Count(); i++)
                {
                    // Entries enter the list only once per URL, so at most one entry matches here.
                    if (webhook["service"]["url"] != null && webhook["service"]["url"].ToString() == webhookSettings[i].Url)
                    {
                        alreadyExisted = true;
                        webhookSettings[i].TaskId.Add(webhook["id"].ToString());
                        webhookSettings[i].TaskNames.Add(webhook["name"].ToString());
                    }
                }
                if (!alreadyExisted)
                {
                    WebhookSetting webHookSetting = new WebhookSetting { TaskId = new List<string> { webhook["id"].ToString() }, TaskNames = new List<string> { webhook["name"].ToString() } };
                    webHookSetting.Url = webhook["service"]["url"] != null ? webhook["service"]["url"].ToString() : "";
                    //validate webhook url
                    if (!BusinessProcessController.validateWH(webHookSetting.Url))
                    {
                        webhookSettings.Add(webHookSetting);
                    }
                    else
                    {
                        count++;
                    }
                }
            }

            return Tuple.Create(webhookSettings, count);
        }

        /// <summary>
        /// Selects non-deleted steps by the step record's own StepType, serviceTask, and
        /// StepSubtype, webhook, and parses JSON only for those. Each definition is expected to
        /// hold id, name and a service object.
        /// </summary>
        private static List<JObject> GetWebHookFromBP(BusinessProcess bp)
        {
            List<JObject> webHooks = new List<JObject>();
            foreach (var process in bp.Processes)
            {
                if (process.Steps != null)
                {
                    foreach (var step in process.Steps)
                    {
                        if (!step.IsDeleted && step.StepType == "serviceTask" && step.StepSubtype == "webhook")
                        {
                            webHooks.Add((JObject)JsonConvert.DeserializeObject(step.DefinitionJson));
                        }
                    }
                }
            }

            return webHooks;
        }

        /// <summary>
        /// Collects the payment gateways referenced by non-deleted steps that collect payment. They
        /// are grouped by id plus lower-cased name, each with the type and name of every step that
        /// uses it, then sorted by name. Returns an empty list without the payment gateway license
        /// feature.
        /// </summary>
        public static List<PaymentGatewayDC> GetAllPaymentGatewaysToUpdate(BusinessProcess bp)
        {
            Dictionary<string, PaymentGatewayDC> pgs = new Dictionary<string, PaymentGatewayDC>();
            if (!StaticLicenseFeatures.GetLicenseFeatures().HasFeature(FeatureList.PaymentGateway))
            {
                return new List<PaymentGatewayDC>();
            }
            foreach (var process in bp.Processes)
            {
                if (process.Steps != null)
                {
                    foreach (var step in process.Steps)
                    {
                        if (!step.IsDeleted)
                        {
                            var def = (JObject)JsonConvert.DeserializeObject(step.DefinitionJson);
                            // isPaymentCollected must print as True or False for Boolean.Parse; a
                            // missing key means no payment is collected.
                            if (def["isPaymentCollected"] != null ? Boolean.Parse(def["isPaymentCollected"].ToString()) : false)
                            {
                                // A missing paymentAccountId becomes -2, which marks the
                                // step-based legacy case below. paymentAccountId must otherwise
                                // parse as an int, and an empty account name falls back to the
                                // no-current-value label.
                                var pvId = def["paymentAccountId"] != null ? Int32.Parse(def["paymentAccountId"].ToString()) : -2;
                                var pgName = def["paymentAccountName"] != null ? def["paymentAccountName"].ToString() : "";
                                pgName = pgName.Length == 0 ? FormsResource.Properties.Resources.STR_NO_CUR_VAL : pgName;
                                var pgType = def["paymentAccount"] != null ? def["paymentAccount"].ToString() : "";
                                int gatewayType = -1;

                                var stepType = def["__type"].ToString();
                                var stepName = def["name"].ToString();
                                var stepTuple = new Tuple<string, string>(stepType, stepName);

                                // When a paymentAccount type is stored, the name becomes the type
                                // 0 account label for 0 or the other account label for any other
                                // value, and the type is parsed as an int. Otherwise, a missing id
                                // gives type 0 with the type 0 label. In every other case the type
                                // stays -1.
                                if (pgType.Length > 0)
                                { //legacy process that payment gateway type was stored in bp
                                    pgName = pgType.Equals("0") ? FormsResource.Properties.Resources.STR_BRAINTREE_ACCOUNT : FormsResource.Properties.Resources.STR_AUTHORIZEDONET_ACCOUNT;
                                    gatewayType = Int32.Parse(pgType);
                                }
                                else if (pvId == -2)
                                { //legacy process that payment is step-based
                                    pgName = FormsResource.Properties.Resources.STR_BRAINTREE_ACCOUNT;
                                    gatewayType = 0;
                                }
                                // Key example: id 4 and name Main give 4main, so steps sharing
                                // both id and name, case aside, share one gateway entry.
                                string key = pvId.ToString() + pgName.ToLower();
                                if (pgs.ContainsKey(key))
                                {
                                    pgs[key].StepTuples.Add(stepTuple);
                                }
                                else
                                {
                                    pgs.Add(key, new PaymentGatewayDC() { Id = pvId, Name = pgName, GatewayType = (short)gatewayType, StepTuples = new List<Tuple<string, string>> { stepTuple } });
                                }
                            }
                        }
                    }
                }
            }

            return pgs.Values.OrderBy(pg => pg.Name).ToList();
        }

        public static List<RepoProfile> GetAvailableRepoProfilesForUpload(IEntityContext context, int? overwriteBpId)
        {
            // Builds the global profile repository and security service for the current roles.
            // GetRepoProfilesForUpload receives the id of the process being overwritten, which may
            // be null.
            var globalLfProfileRepo = new GlobalLfProfileRepository(context);
            var globalLfProfileService = new GlobalLfProfileSecurityService(context, globalLfProfileRepo, LfFormsRoles.Current, null);

            return globalLfProfileService.GetRepoProfilesForUpload(overwriteBpId);
        }
    }
}
