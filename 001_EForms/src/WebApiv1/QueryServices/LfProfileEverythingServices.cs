using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Obnevio.RepositoryAccess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// This class handles all the logic in the everything api
    /// </summary>
    public class LfProfileEverythingServices : Controllers.Repository.BaseRepository, ILfProfileEverythingServices
    {
        /// <summary>
        /// Static so that the static GetEverything can reach it. Every construction replaces the
        /// value seen by all instances.
        /// </summary>
        private static ILFConvertorFactory _ConvertorFactory;

        /// <summary>
        /// Upper bound on parallel workers when reading field and template display names.
        /// </summary>
        private const int MAX_CONCURRENCY = 16;

        public LfProfileEverythingServices(ILfFormsRoles lfFormsRoles, IEntityContext context, ILFConvertorFactory convertorFactory, IReportSchedulingRepository reportSchedulingRepository, IGlobalLfProfileSecurityService globalLfProfileSecurityService)
            : base(lfFormsRoles, context, reportSchedulingRepository, globalLfProfileSecurityService)
        {
            _ConvertorFactory = convertorFactory;
        }

        /// <summary>
        /// This function retrieves all the elements for the everything api
        /// </summary>
        /// <param name="profileId">Profile Id</param>
        /// <param name="bpId">Business Process Id</param>
        /// <param name="profileType">Profile Type</param>
        /// <param name="elementSelect">Comma separated elements to retrieve</param>
        /// <returns>Object containing all desired information</returns>
        public LfProfileEverythingDC GetEverything(int profileId, int bpId, LfProfileType profileType, String elementSelect)
        {
            using (Session conn = RetrieveConnectionFromProfileData(profileId, bpId, profileType))
            {
                return GetEverything(conn, elementSelect);
            }
        }

        /// <summary>
        /// This function retrieves all the elements for the everything api
        /// </summary>
        /// <param name="profile">Everything Api profile</param>
        /// <param name="elementSelect">Comma separated elements to retrieve</param>
        /// <returns>Object containing all desired information</returns>
        public LfProfileEverythingDC GetEverything(LfProfileDC profile, String elementSelect)
        {
            using (Session conn = RetrieveConnectionFromScheduleProfileData(profile))
            {
                return GetEverything(conn, elementSelect);
            }
        }

        /// <summary>
        /// This function retrieves all the elements for the everything api
        /// </summary>
        /// <param name="conn">Obnevio Repository Connection</param>
        /// <param name="elementSelect">Comma separated elements to retrieve</param>
        /// <returns>Object containing all desired information</returns>
        private static LfProfileEverythingDC GetEverything(Session conn, String elementSelect)
        {
            // Element names are matched exactly and case-sensitively, with no trimming. For
            // example, "volume, fields" selects volume but not " fields".
            string[] elements = elementSelect.Split(',');
            LfProfileEverythingDC everythingProfile = new LfProfileEverythingDC();

            // Both display-name maps are built before any section is loaded, because the field and
            // template sections are filled from them.
            ConcurrentDictionary<int, String> fieldDisplayNameDic = GetFieldDisplayNameDic(conn);
            ConcurrentDictionary<int, String> templateDisplayNameDic = GetTemplateDisplayNameDic(conn);

            if (elements.Contains("volume"))
            {
                everythingProfile.VolumeList.GetAllDataFromDb(_ConvertorFactory, conn);
            }
            if (elements.Contains("fields"))
            {
                everythingProfile.AllFieldList.GetAllDataFromDb(_ConvertorFactory, conn,
                    new string[] { "name", "displayName", "id", "required" },
                    fieldDisplayNameDic
                    );
            }
            if (elements.Contains("template"))
            {
                everythingProfile.TemplateList.GetAllDataFromDb(_ConvertorFactory, conn,
                    new string[] { "name", "displayName", "id", "fields", "required" }, templateDisplayNameDic, fieldDisplayNameDic);
            }
            if (elements.Contains("docRelation"))
            {
                everythingProfile.DocRelationList.GetAllDataFromDb(_ConvertorFactory, conn);
            }

            // Set on every call, whatever elements were requested.
            everythingProfile.ServerVersion = conn.ServerVersionNumber.ToString();

            return everythingProfile;
        }

        /// <summary>
        /// Gets Template Id to display name dictionary
        /// </summary>
        /// <param name="s">Obnevio repository connection</param>
        /// <returns>templateId->display name dictionary</returns>
        private static ConcurrentDictionary<int, string> GetTemplateDisplayNameDic(Session s)
        {
            // Builds templateId -> display name, reading template entries in parallel.
            TemplateInfoReader infoReader = Template.EnumAll(s);
            // A concurrent dictionary is required because the parallel loop body adds to it from
            // several threads.
            ConcurrentDictionary<int, String> templateDisplayNameDic = new ConcurrentDictionary<int, string>();
            Parallel.ForEach<ITemplateInfo>(infoReader, new ParallelOptions() { MaxDegreeOfParallelism = MAX_CONCURRENCY }, t =>
            {
                string templateDisplayName = t.Name;
                // Translated names are only read on servers reporting version 1030 or higher.
                // Older servers get the plain template name.
                if (s.ServerVersionNumber >= 1030)
                {
                    string translateName = LFHelper.Current.DeserializeLangFromString(Template.GetProperties(t.Id, s));
                    // The combined format is only used when a translation exists and differs from
                    // the name. Otherwise the plain name is kept.
                    if (translateName != null && translateName != t.Name)
                    {
                        templateDisplayName = String.Format(FormsResource.Properties.NoTranslate.FORMAT_FIELDTEMPLATE_DISPLAY_NAME, translateName, t.Name);
                    }
                }

                // On a duplicate id, TryAdd keeps the first value added and ignores later ones.
                templateDisplayNameDic.TryAdd(t.Id, templateDisplayName);
            });

            return templateDisplayNameDic;
        }

        /// <summary>
        /// Gets FieldId - DisplayName dictionary
        /// </summary>
        /// <param name="s">Obnevio repository connection</param>
        /// <returns>fieldId->display name dictionary</returns>
        private static ConcurrentDictionary<int, String> GetFieldDisplayNameDic(Session s)
        {
            // Builds fieldId -> display name, using the same version gate and naming rule as the
            // template map.
            FieldInfoReader infoReader = Field.EnumAll(s);
            ConcurrentDictionary<int, String> fieldDisplayNameDic = new ConcurrentDictionary<int, string>();
            Parallel.ForEach<IFieldInfo>(infoReader, new ParallelOptions() { MaxDegreeOfParallelism = MAX_CONCURRENCY }, f =>
            {
                string fieldDisplayName = f.Name;
                if (s.ServerVersionNumber >= 1030)
                {
                    string translateName = LFHelper.Current.DeserializeLangFromString(Field.GetProperties(f.Id, s));
                    if (translateName != null && translateName != f.Name)
                    {
                        fieldDisplayName = String.Format(FormsResource.Properties.NoTranslate.FORMAT_FIELDTEMPLATE_DISPLAY_NAME, translateName, f.Name);
                    }
                }

                // On a duplicate id, TryAdd keeps the first value added and ignores later ones.
                fieldDisplayNameDic.TryAdd(f.Id, fieldDisplayName);
            });

            return fieldDisplayNameDic;
        }
    }
}
