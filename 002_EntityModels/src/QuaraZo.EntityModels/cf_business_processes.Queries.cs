using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels
{
    public partial class cf_business_processes
    {
        /// <summary>
        /// The business process with the given id that meets the condition (when one is given), as a query
        /// the caller can go on composing.
        /// </summary>
        public static IQueryable<cf_business_processes> _GetBusinessProcessByBpId(IFormsEntities entityContext, int bpId,
            Expression<Func<cf_business_processes, bool>> condition = null)
        {
            var query = entityContext.cf_business_processes.Where(bp => bp.bp_id == bpId);
            return condition == null ? query : query.Where(condition);
        }

        /// <summary>The business process with the given id that meets the condition (when one is given), or null.</summary>
        public static cf_business_processes GetBusinessProcessByBpId(IEntityContext appContext, int bpId,
            Expression<Func<cf_business_processes, bool>> condition = null)
        {
            return _GetBusinessProcessByBpId(appContext.GetPersistenceContext(), bpId, condition).FirstOrDefault();
        }

        /// <summary>The name of the business process with the given id, or null.</summary>
        public static string GetBusinessProcessNameByBpId(IEntityContext appContext, int bpId)
        {
            return _GetBusinessProcessByBpId(appContext.GetPersistenceContext(), bpId).Select(bp => bp.name).FirstOrDefault();
        }

        /// <summary>The business process that holds the form, or null.</summary>
        public static cf_business_processes GetBusinessProcessByFormId(IEntityContext appContext, int formId)
        {
            return appContext.BusinessProcessRepository.GetBusinessProcessByFormId(formId);
        }

        /// <summary>The business process that holds the process and meets the condition (when one is given), or null.</summary>
        public static cf_business_processes GetBusinessProcessByProcessId(IEntityContext appContext, int processId,
            Expression<Func<cf_business_processes, bool>> condition = null)
        {
            return appContext.BusinessProcessRepository.GetBusinessProcessByProcessId(processId, condition);
        }

        /// <summary>The groups that have a role on the business process (<paramref name="option"/> as the repository reads it).</summary>
        public static List<cf_v_user_group_in_role> GetAuthorizedGroups(IEntityContext appContext, int bpId, int option = 0)
        {
            return appContext.BusinessProcessRepository.GetAuthorizedGroups(bpId, option);
        }

        /// <summary>Records that the user updated the business process now, and what the update changed.</summary>
        public void UpdateBpMetaData(cf_users user, UpdateOption opt)
        {
            this.date_updated = DateTime.UtcNow;
            this.updated_by = user.username;
            this.updater_snapshot = user.GetLatestSnapshot();
            this.update_option = (short)opt;
        }
    }
}
