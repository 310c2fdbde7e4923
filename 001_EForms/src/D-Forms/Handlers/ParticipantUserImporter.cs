/*
 * Imports participant accounts from an uploaded CSV file. ProcessRequest finds the Username,
 * Email, Name and Password columns by header, case-insensitively, and builds one account per row,
 * truncating long fields. It drops rows with a blank username or a malformed email, then removes
 * usernames that repeat case-insensitively and saves the rest through SaveUsersInRole. The three
 * methods share instance counters for imported and ignored rows and a list of ignored name and
 * email pairs, which SaveUsersInRole uses to log a warning. Afterwards the handler records an
 * audit event and replies with JSON holding a message and both counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using Forms.Auditing.Event;
using E_Forms.Infrastructure.Security;
using E_Forms.Models.ViewModels;
using Newtonsoft.Json;
using Forms.Persistence.EntityFramework.Repositories;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    /// <summary>
    /// IRequiresSessionState gives the handler read-write access to session state during the
    /// request.
    /// </summary>
    public class ParticipantUserImporter : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// The lock object belongs to this instance, so it only serializes SaveUsersInRole calls
        /// made on the same handler object.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// These header names are compared after lowercasing and trimming, so "  USERNAME " in the
        /// header still matches.
        /// </summary>
        private const string Name = "Username";
        private const string Email = "Email";
        /// <summary>
        /// The column headed "Name" fills the account's RDN field, not its Name field.
        /// </summary>
        private const string FriendlyName = "Name";
        private const string Password = "Password";
        /// <summary>
        /// Requires a local part of allowed symbols, then "@" and dot-separated domain labels of 1
        /// to 63 characters that start and end alphanumeric. For example, "a.b@mail-x.org" matches
        /// but "a@-x.org" does not. It is static, so every instance shares it.
        /// </summary>
        private static Regex emailRegex
            = new Regex( @"^[a-zA-Z0-9.!#$%&'*+\/=?^_`{|}~-]+@[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?(?:\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*$" );
        /// <summary>
        /// These counters are reset at the start of ProcessRequest and reported in the JSON
        /// response.
        /// </summary>
        private int ignored;
        private int imported;
        /// <summary>
        /// Each entry is a pair of name and email. Rows rejected for a blank username are counted
        /// in ignored but never added here.
        /// </summary>
        private List<string[]> ignoredNames = new List<string[]>();

        /// <summary>
        /// Returns null when the caller is not an administrator or when the import throws.
        /// ProcessRequest uses null to decide whether to record an audit failure.
        /// </summary>
        private List<string> SaveUsersInRole( List<cf_v_user_group_in_role> accounts, ConflictOption option, string currentName )
        {
            lock ( locker )
            {
                try
                {
                    // The administrator check runs inside the lock and the try, before anything is
                    // imported.
                    if ( !LfFormsRoles.Current.IsUserInRole( FormsAppContext.Current, FormsSystemRole.Administrator ) )
                    {
                        return null;
                    }
                    AuthorizationViewModel serverAccount = new AuthorizationViewModel( -1 );
                    // ImportParticipants returns the accounts it did not process as string arrays;
                    // entries 0 and 1 are read as username and email in the report below.
                    IList<string[]> notProcessedAccounts = serverAccount.ImportParticipants( accounts );
                    // Rejections from the import are added to the counts already made during
                    // parsing and de-duplication, while imported is replaced by the view model's
                    // total.
                    ignored += notProcessedAccounts.Count;
                    ignoredNames.AddRange( notProcessedAccounts );
                    imported = serverAccount.ParticipantsImportCount;
                    // The warning covers the whole ignoredNames list, including rows dropped for
                    // bad emails or duplicates, so it is logged even when the import itself
                    // rejected nothing.
                    if ( ignoredNames.Count > 0 )
                    {
                        string report = LFFormsExceptionFactory.Current.GetErrorMessageFromCode( FormsErrorCode.ERR_IMPORT_USER_HAPPEN );
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine( report + "[Username, Email]:" );
                        sb.AppendLine( string.Format( FormsResource.Properties.Resources.WRN_IMPORT_IGNORE_COUNT, imported, ignored ) );
                        for ( int i = 0; i < ignoredNames.Count; i++ )
                        {
                            string[] item = ignoredNames[i];
                            sb.Append( item[0] + ", " + ( item[1] == null ? "" : item[1] ) );
                            if ( i != ignoredNames.Count - 1 )
                            {
                                sb.Append( ";\n" );
                            }
                        }
                        FormsLoggingService.Current.LogWarning( FormsAppContext.Current, sb.ToString(), "SaveUsersInRole" );
                    }
                    // ProcessRequest treats this list as account sids and looks each one up for
                    // the audit event.
                    return serverAccount.AccountsJustChanged;
                }
                catch ( Exception ex )
                {
                    // The error goes to the logging service, and null is returned, which
                    // ProcessRequest handles like a refused save.
                    FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, ex, LogPolicy.None, false );
                    return null;
                }
            }
        }

        /// <summary>
        /// Filter duplicated username from the import data.
        /// </summary>
        /// <param name="accounts">Import accounts.</param>
        /// <returns>Return filtered accounts.</returns>
        private List<cf_v_user_group_in_role> FilterDuplicatedUsers( List<cf_v_user_group_in_role> accounts )
        {
            // The first occurrence of each username is kept. Each account is checked against all
            // accounts kept so far, so the cost grows with the square of the row count.
            List<cf_v_user_group_in_role> result = new List<cf_v_user_group_in_role>();
            foreach ( cf_v_user_group_in_role account in accounts )
            {
                // The comparison ignores case, so "Bob" followed by "bob" keeps "Bob" and counts
                // and lists "bob" as ignored.
                if ( !result.Where( u => string.Compare( u.Name, account.Name, true ) == 0 ).Any() )
                {
                    result.Add( account );
                }
                else
                {
                    ignored++;
                    ignoredNames.Add( new string[] { account.Name, account.Email } );
                }
            }

            return result;
        }

        public void ProcessRequest( HttpContext context )
        {
            // This check runs before the try, so a failure here is not handled by the catch below.
            AntiForgeryHelper.ValidateAntiForgery( context.Request );

            // The counters are cleared for each request so the response reports only this upload.
            imported = ignored = 0;
            context.Response.Clear();
            try
            {
                string currentName = context.User.Identity.Name;
                List<cf_v_user_group_in_role> accounts = new List<cf_v_user_group_in_role>();
                // The list starts empty rather than null, so a request without exactly one file
                // still goes down the success audit path, with an empty account list.
                List<string> sidList = new List<string>();
                // Requests with no file or several files import nothing and reply with zero
                // counts.
                if ( context.Request.Files.Count == 1 )
                {
                    HttpPostedFile uploadFile = context.Request.Files[0];
                    // The stream is rewound so the reader starts at the first byte even if the
                    // stream was read before.
                    uploadFile.InputStream.Position = 0;
                    using ( CSVReader reader = new CSVReader( uploadFile.InputStream ) )
                    {
                        // CSV must have header
                        string[] columns = reader.GetCSVLine();
                        // A header with fewer than four cells is rejected before the names are
                        // looked up.
                        if ( columns == null || columns.Length < 4 ) // Username, Email, Name, Password
                        {
                            throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.MISSING_IMPORT_PARTICIPANTS_CSV_COLUMN );
                        }
                        List<string> lowercaseColumns = columns.Select( col => col.ToLower().Trim() ).ToList();
                        // Indices are in the order Username, Email, Name, Password; column order
                        // in the file is free and extra columns are ignored. For example, the
                        // header "Email,Password,Username,Name,Dept" gives [2, 0, 3, 1].
                        int[] indices = new int[]
                        {
                            lowercaseColumns.IndexOf(Name.ToLower()),
                            lowercaseColumns.IndexOf(Email.ToLower()),
                            lowercaseColumns.IndexOf(FriendlyName.ToLower()),
                            lowercaseColumns.IndexOf(Password.ToLower()),
                        };
                        // Some columns not found
                        if ( indices.Contains( -1 ) )
                        {
                            throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.MISSING_IMPORT_PARTICIPANTS_CSV_COLUMN );
                        }

                        // Rows are read until GetCSVLine returns null, which ends the loop.
                        string[] userAttributes = reader.GetCSVLine();
                        while ( userAttributes != null )
                        {
                            // A row shorter than a column's index leaves that field null instead
                            // of throwing; every account starts not activated.
                            cf_v_user_group_in_role account = new cf_v_user_group_in_role
                            {
                                Name = userAttributes.Length > indices[0] ? userAttributes[indices[0]].Trim() : null,
                                Email = userAttributes.Length > indices[1] ? userAttributes[indices[1]].Trim() : null,
                                RDN = userAttributes.Length > indices[2] ? userAttributes[indices[2]].Trim() : null,
                                Password = userAttributes.Length > indices[3] ? userAttributes[indices[3]].Trim() : null,
                                IsActivated = false
                            };

                            // Overlong values are cut silently instead of rejecting the row: 256
                            // characters for the username, 500 for the RDN and email, and 50 for
                            // the password.
                            if (account.Name != null && account.Name.Length > 256)
                            {
                                account.Name = account.Name.Substring(0,256);
                            }
                            if ( account.RDN != null && account.RDN.Length > 500 )
                            {
                                account.RDN = account.RDN.Substring( 0, 500 );
                            }
                            if ( account.Email != null && account.Email.Length > 500 )
                            {
                                account.Email = account.Email.Substring( 0, 500 );
                            }
                            if ( account.Password != null && account.Password.Length > 50 )
                            {
                                account.Password = account.Password.Substring( 0, 50 );
                            }

                            // A row with a username is kept if its email is empty or matches the
                            // pattern after lowercasing; a non-empty email that fails the pattern
                            // is counted and listed as ignored.
                            if ( !string.IsNullOrEmpty( account.Name ) )
                            {
                                if ( string.IsNullOrEmpty( account.Email )
                                     || ( !string.IsNullOrEmpty( account.Email ) && emailRegex.IsMatch( account.Email.ToLower() ) ) )
                                {
                                    accounts.Add( account );
                                }
                                else if ( !string.IsNullOrEmpty( account.Email ) )
                                {
                                    ignored++;
                                    ignoredNames.Add( new string[] { account.Name, account.Email } );
                                }
                                else
                                {
                                    ignored++;
                                }
                            }
                            else
                            {
                                ignored++;
                            }
                            userAttributes = reader.GetCSVLine();
                        }
                    }

                    // filter duplicated user
                    accounts = FilterDuplicatedUsers( accounts );

                    // save users
                    sidList = SaveUsersInRole( accounts, ConflictOption.Ignore, currentName );
                }

                // No audit event of either kind is written when the audit logger is disabled.
                if ( FormsAuditingService.Current.AuditEventLoggerEnabled )
                {
                    // A null list means the save was refused or threw; a failure is recorded only
                    // if the user is not an administrator, so a save that threw leaves no audit
                    // entry.
                    if ( sidList == null )
                    {
                        if ( !LfFormsRoles.Current.IsUserInRole( FormsAppContext.Current, FormsSystemRole.Administrator ) )
                        {
                            FormsAuditEventFactory.ParticipantAdd( HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, UploadCsvFile.True ).RecordFailure( FormsErrorCode.ONLY_ADMINISTRATOR_CAN_IMPORT_ACCOUNT );
                        }
                    }
                    else
                    {
                        List<AuditAccountInfoModel> accountsCreated = new List<AuditAccountInfoModel>();
                        foreach ( string accountSid in sidList )
                        {
                            // Each sid is looked up separately, and sids with no matching user are
                            // left out of the audit list.
                            cf_users userEntity = cf_users.GetSingleUser( FormsAppContext.Current, u => u.sid == accountSid );
                            if ( userEntity != null )
                            {
                                accountsCreated.Add( new AuditAccountInfoModel()
                                {
                                    Name = userEntity.username,
                                    DisplayName = userEntity.displayname,
                                    Email = userEntity.email,
                                    Sid = userEntity.sid
                                } );
                            }
                        }
                        FormsAuditEventFactory.ParticipantAddBulk( HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, accountsCreated, UploadCsvFile.True ).Record();
                    }
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                // The message is formatted with the imported and ignored counts, which are also
                // sent as separate fields.
                string responseData = serializer.Serialize( new
                {
                    Message = string.Format( FormsResource.Properties.Resources.STR_IMPORTED_MESSAGE, imported, ignored ),
                    Imported = imported,
                    Ignored = ignored
                } );
                context.Response.Write( responseData );
            }
            catch ( Exception ex )
            {
                // Header errors from the CSV, such as missing columns, end up here along with any
                // other exception.
                FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, ex );
            }
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new instance for each request, so the instance
        /// counters and list do not carry over between requests.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
