using E_Forms.Infrastructure;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// This class handles the actions related to Obnevio Repository Profiles
    /// </summary>
    public class LfProfileServices : ILfProfileService
    {
        public LfProfileServices()
        {
        }

        /// <summary>
        /// Gets a LFProfileDCList from either a process or a scheduled query
        /// </summary>
        /// <param name="appContext">Application context</param>
        /// <param name="parentId">Either the process id or report id depending on the parent type</param>
        /// <param name="parentType">Either a process or report</param>
        public LfProfileDCList GetProfile(IEntityContext appContext, int parentId, LfProfileParentType parentType)
        {
            LfProfileDCList listNProfileItem = new LfProfileDCList();
            foreach (cf_bp_lfrepo_profiles lfProfiles in GetExistingProfiles(appContext, parentId, parentType))
            {
                // Every returned profile is typed API, and the stored password is never copied
                // into the result.
                listNProfileItem.Add(new LfProfileDC
                {
                    ID = lfProfiles.id,
                    Name = lfProfiles.name,
                    Server = lfProfiles.server,
                    Repository = lfProfiles.repository,
                    UserName = lfProfiles.username,
                    Ssl = lfProfiles.ssl,
                    Type = LfProfileType.API
                    // Note: Do not set Passowrd property except for Repository save profile
                    // business logic, set it as empty if necessrary.
                });
            }

            return listNProfileItem;
        }

        /// <summary>
        /// Gets  the profile by process ID or a scheduling id
        /// </summary>
        /// <param name="appContext">Application context</param>
        /// <param name="parentId">Either the process id or scheduling id</param>
        /// <param name="parentType">Either a process or a scheduled query</param>
        /// <returns>a list of EnityModels profiles</returns>
        private List<cf_bp_lfrepo_profiles> GetExistingProfiles(IEntityContext appContext, int? parentId, LfProfileParentType parentType)
        {
            List<cf_bp_lfrepo_profiles> profileList;
            // A missing parent id yields an empty list rather than a query, so callers can always
            // enumerate the result.
            if (!parentId.HasValue)
            {
                profileList = new List<cf_bp_lfrepo_profiles>();
                return profileList;
            }

            switch (parentType)
            {
                case LfProfileParentType.Process:
                    profileList = cf_bp_lfrepo_profiles.GetProfilesByPid(parentId.Value, appContext);
                    break;
                case LfProfileParentType.Schedule:
                    profileList = cf_bp_lfrepo_profiles.GetProfilesBySchedulingId(parentId.Value, appContext);
                    break;
                // Any parent type other than Schedule is looked up by process id.
                default: // Ideally, it should not run ot here.
                    profileList = cf_bp_lfrepo_profiles.GetProfilesByPid(parentId.Value, appContext);
                    break;
            }

            return profileList;
        }

        /// <summary>
        /// Creates a profile for a schedule or a process
        /// </summary>
        public LfProfileDC CreateProfile(LfProfileDC pToCreate)
        {
            try
            {
                // The name check runs first, so an empty name fails before any encryption or
                // connection attempt.
                if (string.IsNullOrWhiteSpace(pToCreate.Name))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.LF_PROFILE_NAME_EMPTY);
                }

                string dbPassword = LFEncryptionProvider.Encrypt(pToCreate.Password);
                // Opens and closes a real session with the plain password. Any failure here stops
                // creation before anything is written.
                ValidateRepositoryConnection(pToCreate, pToCreate.Password);

                var existingProfileList = GetExistingProfiles(FormsAppContext.Current, pToCreate.ParentId, pToCreate.ParentType);
                foreach (cf_bp_lfrepo_profiles unuseProfile in existingProfileList)
                {
                    // Names are compared case-insensitively. For example, "Main" and "main" count
                    // as duplicates within the same parent.
                    if (unuseProfile.name.ToLower() == pToCreate.Name.ToLower())
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.LF_PROFILE_NAME_DUPLICATE, pToCreate.Name);
                    }
                }
                var lfProfile = new cf_bp_lfrepo_profiles
                {
                    process_id = pToCreate.ProcessID,
                    scheduling_id = pToCreate.SchedulingID,
                    name = pToCreate.Name,
                    server = pToCreate.Server,
                    repository = pToCreate.Repository,
                    username = pToCreate.UserName,
                    password = dbPassword,
                    ssl = pToCreate.Ssl.Value
                };

                // Result convention: -1 means the profile already exists, 0 means an error (with
                // errMsg set), and anything else is the new profile id.
                if (lfProfile.CheckExist(FormsAppContext.Current))
                {
                    return new LfProfileDC { ID = -1 };
                }

                lfProfile.Add(FormsAppContext.Current);
                FormsAppContext.Current.Commit();
                return new LfProfileDC
                {
                    ID = lfProfile.id
                };
            }
            catch (Exception e)
            {
                // LFFormsException, such as an empty or duplicate name, goes to the caller. Any
                // other error is logged and reported through the returned object.
                if (e is LFFormsException)
                {
                    throw e;
                }

                // Error occurs on creating profile
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.LF_PROFILE_CREATE_ERROR));
                return new LfProfileDC
                {
                    ID = 0,
                    errMsg = e.Message
                };
            }
        }

        /// <summary>
        /// Validate whether the provided repo information can create connection with repo.
        /// Throw exception if the validation failed.
        /// </summary>
        /// <exception cref="LFFormsException"></exception>
        public void ValidateRepositoryConnection(LfProfileDC repositoryProfile, string password)
        {
            // Try connection to test the profile information.
            LFHelper.Current.CreateSession(repositoryProfile.Server, repositoryProfile.Repository, repositoryProfile.UserName,
                password, repositoryProfile.Ssl.Value, validateLicense: false).Close();
        }

        /// <summary>
        /// Updates the information for the profile with the profile ID
        /// </summary>
        public LfProfileDC UpdateProfile(LfProfileDC pToUpdate)
        {
            try
            {
                // A null name becomes null here and is rejected by the whitespace check below.
                var name = pToUpdate.Name?.ToLower();
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.LF_PROFILE_NAME_EMPTY);
                }
                var existingProfileList = GetExistingProfiles(FormsAppContext.Current, pToUpdate.ParentId, pToUpdate.ParentType);
                foreach (cf_bp_lfrepo_profiles item in existingProfileList)
                {
                    // The profile's own id is excluded, so saving a profile under its current name
                    // is not a duplicate.
                    if (item.name.ToLower() == name && item.id != pToUpdate.ID)
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.LF_PROFILE_NAME_DUPLICATE, pToUpdate.Name);
                    }
                }

                var lfProfile = cf_bp_lfrepo_profiles.GetById(pToUpdate.ID.Value, FormsAppContext.Current);

                string dbPassword;
                string plainPassword;
                // This placeholder means the password was not changed. The stored encrypted value
                // is kept, and it is decrypted only to test the connection.
                if (pToUpdate.Password == "######")
                {
                    dbPassword = lfProfile.password;
                    plainPassword = LFEncryptionProvider.Decrypt(lfProfile.password);
                }
                else
                {
                    dbPassword = LFEncryptionProvider.Encrypt(pToUpdate.Password);
                    plainPassword = pToUpdate.Password;
                }

                // Validation runs before any field is assigned, so a failed connection leaves the
                // loaded entity unchanged.
                ValidateRepositoryConnection(pToUpdate, plainPassword);

                lfProfile.repository = pToUpdate.Repository;
                lfProfile.server = pToUpdate.Server;
                lfProfile.username = pToUpdate.UserName;
                lfProfile.password = dbPassword;
                lfProfile.ssl = pToUpdate.Ssl.Value;
                // The process id is not changed on update, only the scheduling id.
                lfProfile.scheduling_id = pToUpdate.SchedulingID;
                lfProfile.name = pToUpdate.Name;

                FormsAppContext.Current.Commit();
                return new LfProfileDC
                {
                    ID = lfProfile.id
                };
            }
            catch (Exception e)
            {
                if (e is LFFormsException)
                {
                    throw e;
                }

                // Error occurs on editing profile
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.LF_PROFILE_CREATE_ERROR));
                return new LfProfileDC
                {
                    ID = 0,
                    errMsg = e.Message
                };
            }
        }

        /// <summary>
        /// Deletes the profile by ID
        /// </summary>
        /// <param name="id">id of the profile</param>
        public void DeleteProfile(int id)
        {
            // Has no catch, so lookup, remove or commit failures reach the caller directly.
            cf_bp_lfrepo_profiles lfRProfile = cf_bp_lfrepo_profiles.GetById(id, FormsAppContext.Current);
            lfRProfile.Remove(FormsAppContext.Current);
            FormsAppContext.Current.Commit();
        }
    }
}
