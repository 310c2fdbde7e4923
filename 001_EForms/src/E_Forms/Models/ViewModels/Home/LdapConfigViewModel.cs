/*
 * Reads, validates and removes the application's LDAP server settings, all through
 * FormsAppContext.Current. GetLdapConfigSettings merges every stored server profile into one
 * LdapSettings object and adds the migration-status and retain-SIDs options from the option
 * repository. SetLdapConfigSettings tries a connection for each base DN before it saves the
 * profile and the retain-SIDs option, so invalid settings are rejected before anything is written.
 * DeleteLdapConfig clears the user links and the profiles, then restores the default options.
 */
using QuaraZo.Api.DataContract;
using E_Forms.Classes;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Forms.Persistence.EntityFramework.Repositories;
using E_Forms.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;
using System;

namespace E_Forms.Models.ViewModels.Home
{
    public class LdapConfigViewModel : BaseViewModel
    {
        public LdapSettings GetLdapConfigSettings()
        {
            LdapSettings ldapSetting = new LdapSettings();

            // When no profiles exist, the method returns null rather than an empty settings
            // object, so callers must handle null.
            IEnumerable<cf_ldap_server_profiles> profiles = cf_ldap_server_profiles.GetAllLdapSettingsConfig(FormsAppContext.Current);
            if (profiles.Count() == 0)
            {
                return null;
            }

            // Only the first profile supplies the server, schema, SSL, port, account and auth
            // type. The other profiles add only their base DN.
            cf_ldap_server_profiles profile = profiles.FirstOrDefault();
            ldapSetting.ldapServer = profile.server_name;
            ldapSetting.schemaType = (int)profile.schema_type;
            ldapSetting.isSSL = profile.is_ssl;
            ldapSetting.port = profile.port;
            ldapSetting.account = profile.username;
            ldapSetting.authType = (int)profile.auth_type;

            List<string> distNames = new List<string>();

            // Every profile adds its dn_base in order, so three stored profiles give a
            // three-element distinguishName array.
            foreach (cf_ldap_server_profiles p in profiles)
            {
                distNames.Add(p.dn_base);
            }

            ldapSetting.distinguishName = distNames.ToArray();
            using (OptionRepository optionRepo = new OptionRepository(FormsAppContext.Current))
            {
                ldapSetting.migrationStatus = optionRepo.GetLdapMigrationStatus();
                ldapSetting.retainADSids = optionRepo.GetRetainADSids();
            }

            return ldapSetting;
        }

        public void SetLdapConfigSettings(string server, string[] distNameList, int type, int authType, bool isSSL, string account, string password, bool authChanged, bool retainADSids)
        {
            try
            {
                // The user is not changing the username/password
                // use the stored password to verify the connection.
                bool atLeastOneConnectionSuccess = false;
                // With unchanged credentials, the stored profile's username and decrypted
                // auth_data are tried against each base DN.
                if (!authChanged)
                {
                    cf_ldap_server_profiles profile = cf_ldap_server_profiles.GetLdapSettingsConfig(FormsAppContext.Current, 0);
                    if (profile != null)
                    {
                        foreach (string dn in distNameList)
                        {
                            string trimDn = (dn ?? "").Trim();
                            using (FormsLDAPHelper helper = GetLdapProfileHelper.Get(FormsAppContext.Current, server, 0, trimDn, type, authType, isSSL, profile.username, LFEncryptionProvider.Decrypt(profile.auth_data)))
                            {
                                helper.Connect();
                                // The flag is set after a Connect succeeds. A Connect that throws
                                // jumps straight to the catch, so the new credentials are not
                                // tried after a failure.
                                atLeastOneConnectionSuccess = true;
                            }
                        }
                    }
                }

                // This loop runs when credentials changed, when no stored profile was found, or
                // when distNameList is empty. An empty list makes no connection at all, and the
                // settings are saved without a test.
                if (!atLeastOneConnectionSuccess)
                {
                    foreach (string dn in distNameList)
                    {
                        string trimDn = (dn ?? "").Trim();
                        // verify the new profile here, make sure the settings are valid before saving to database
                        using (FormsLDAPHelper helper = GetLdapProfileHelper.Get(FormsAppContext.Current, server, 0, trimDn, type, authType, isSSL, account, password))
                        {
                            helper.Connect();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // For NoSuchObject, InvalidDNSyntax or OperationsError results, the error carries
                // e.Data["InvalidBaseDN"] instead of the exception message.
                if (e is DirectoryOperationException && (e as DirectoryOperationException).Response != null)
                {
                    if ((e as DirectoryOperationException).Response.ResultCode == ResultCode.NoSuchObject
                        || (e as DirectoryOperationException).Response.ResultCode == ResultCode.InvalidDNSyntax
                        || (e as DirectoryOperationException).Response.ResultCode == ResultCode.OperationsError)
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.LdapServerSettingsError, e.Data["InvalidBaseDN"]);
                    }
                }

                throw LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.LdapServerSettingsError, e.Message);
            }

            // This point is reached only when no connection attempt threw. The supplied password
            // is encrypted before it is stored.
            cf_ldap_server_profiles.SetLdapSettingsConfig(FormsAppContext.Current, "LfForms", server, distNameList, type, authType, isSSL, account, LFEncryptionProvider.Encrypt(password), authChanged);

            using (OptionRepository workflowDesignerProvider = new OptionRepository(FormsAppContext.Current))
            {
                workflowDesignerProvider.SetRetainADSids(retainADSids);
            }
        }

        public void DeleteLdapConfig()
        {
            // Distinguished names are reset first, then the profiles and LDAP participants are
            // deleted. After that, retain-SIDs goes back to true and migration status to
            // NotConfigured.
            cf_users.ResetDistinguishedName(FormsAppContext.Current);
            cf_ldap_server_profiles.DeleteLdapSettingsConfig(FormsAppContext.Current);
            cf_users.DeleteAllLdapParticipants(FormsAppContext.Current);

            using (OptionRepository workflowDesignerProvider = new OptionRepository(FormsAppContext.Current))
            {
                workflowDesignerProvider.SetRetainADSids(true);
                workflowDesignerProvider.SetLdapMigrationStatus(LdapMigrationStatus.NotConfigured);
            }
        }
    }
}
