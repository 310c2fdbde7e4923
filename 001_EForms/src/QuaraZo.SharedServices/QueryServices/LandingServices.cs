using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>The landing pages (landing filters): listed, created, changed and deleted through the Web API.</summary>
    public class LandingServices : ApiQueryServices
    {
        public LandingServices(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        /// <summary>The landing pages, sorted by "name" or "friendlyName" ("_asc"/"_desc"), from <paramref name="offset"/>, at most <paramref name="limit"/> (-1: all).</summary>
        public LandingDCListResponse Get(int limit, int offset, string sort)
        {
            IQueryable<landing> query = _WebApiContext.AppContext.GetPersistenceContext().landing;
            bool descending = sort != null && sort.EndsWith("_desc", StringComparison.OrdinalIgnoreCase);
            bool byName = sort != null && sort.StartsWith("name", StringComparison.OrdinalIgnoreCase);
            query = byName ? (descending ? query.OrderByDescending(l => l.name) : query.OrderBy(l => l.name))
                           : (descending ? query.OrderByDescending(l => l.friendly_name) : query.OrderBy(l => l.friendly_name));
            int total = query.Count();
            query = query.Skip(Math.Max(offset, 0));
            if (limit >= 0)
            {
                query = query.Take(limit);
            }
            var list = new LandingDCList();
            list.AddRange(query.ToList().Select(ConvertToDataContract));
            return new LandingDCListResponse { TotalCount = total, LandingDCList = list };
        }

        public landing GetLandingById(int id)
        {
            landing landing = _WebApiContext.AppContext.GetPersistenceContext().landing.FirstOrDefault(l => l.landing_id == id);
            if (landing == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoPermissionOrResourceNotFound);
            }
            return landing;
        }

        /// <summary>A new landing page (saved with the context's commit); its friendly name must not be taken.</summary>
        public landing Create(LandingDC landingDC)
        {
            if (string.IsNullOrWhiteSpace(landingDC.FriendlyName) || _WebApiContext.LandingRepository.FriendlyNameAlreadyExist(landingDC.FriendlyName))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidFriendlyName);
            }
            var landing = new landing();
            WriteToEntity(landingDC, landing);
            _WebApiContext.AppContext.GetPersistenceContext().landing.Add(landing);
            return landing;
        }

        /// <summary>Changes the landing page <paramref name="id"/> (saved with the context's commit); a new friendly name must not be taken.</summary>
        public landing Update(int id, LandingDC landingDC)
        {
            landing landing = GetLandingById(id);
            if (!string.IsNullOrWhiteSpace(landingDC.FriendlyName) && landingDC.FriendlyName != landing.friendly_name
                && _WebApiContext.LandingRepository.FriendlyNameAlreadyExist(landingDC.FriendlyName))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidFriendlyName);
            }
            WriteToEntity(landingDC, landing);
            return landing;
        }

        /// <summary>Deletes the landing page <paramref name="id"/> (with the context's commit); the deleted row.</summary>
        public landing DeleteLanding(int id)
        {
            landing landing = GetLandingById(id);
            _WebApiContext.AppContext.GetPersistenceContext().landing.Remove(landing);
            return landing;
        }

        public LandingDC ConvertToDataContract(landing landing)
        {
            return new LandingDC { Id = landing.landing_id, Name = landing.name, FriendlyName = landing.friendly_name, BpListJson = landing.json_data };
        }

        /// <summary>
        /// The type of the landing page whose JSON is <paramref name="landingJsonData"/> (a LandingType), with the names of the
        /// business processes it selects and the trigger forms of their main processes.
        /// </summary>
        public int GetLandingTypeAndBpNamesById(string landingJsonData, List<string> bpNameList, List<int> formIdList)
        {
            landingJson json = string.IsNullOrEmpty(landingJsonData) ? null : new JavaScriptSerializer().Deserialize<landingJson>(landingJsonData);
            if (json == null)
            {
                return (int)LandingType.NONE;
            }
            List<int> bpIds = (json.bpList ?? new List<landingSelectedBP>()).Select(b => b.id).ToList();
            var processes = _WebApiContext.AppContext.GetPersistenceContext().cf_business_processes.Where(b => bpIds.Contains(b.bp_id)).ToList();
            foreach (cf_business_processes bp in processes)
            {
                bpNameList.Add(bp.name);
                formIdList.AddRange(bp.cf_bp_processes.Where(p => p.is_global == 1).SelectMany(p => p.cf_forms).Where(f => f.IsTriggerForm).Select(f => f.form_id));
            }
            return json.type;
        }

        private static void WriteToEntity(LandingDC landingDC, landing landing)
        {
            landing.name = landingDC.Name;
            landing.friendly_name = string.IsNullOrWhiteSpace(landingDC.FriendlyName) ? landing.friendly_name : landingDC.FriendlyName;
            landing.json_data = landingDC.BpListJson;
        }
    }
}
