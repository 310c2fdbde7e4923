/*
 * Looks up one business process by id for a tenant and shapes it into a view: name, description,
 * the first trigger form among its processes, the id of its global process, and whether its id is
 * in a favourites list. Returns the first matching row, or null if none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.EntityViewModel
{
    public class available_process
    {
        public int BPId { get; set; }
        public string BPName { get; set; }
        public string BPDescription { get; set; }
        public int? TriggerFormId { get; set; }
        public string TriggerFormName { get; set; }
        public int? MainProcessId { get; set; }
        public bool IsStarred { get; set; }

        public cf_bp_processes MainProcess { get; set; }

        /// <summary>
        /// A null favList counts as empty, leaving IsStarred false; tenantId defaults to 0,
        /// matching only tenant_id 0.
        /// </summary>
        public static available_process GetAvailableProcessViewByBpId(IEntityContext appContext, int bpId, List<int> favList = null, int tenantId = 0)
        {
            var entityContext = EntityModelHelper.GetEntityContext(appContext);
            if (favList == null)
                favList = new List<int>();

            // Keeps the process only when is_deleted is not 1, is_archived is 0 and is_activated
            // is 1; the trigger form is the first with is_triggerform 1 across its processes.
            var bpWithTriggerForms = from bp in cf_business_processes._GetBusinessProcessByBpId(entityContext, bpId, bp => bp.is_deleted != 1 && bp.is_archived == 0 && bp.is_activated == 1 && bp.tenant_id == tenantId)
                                     select new
                                     {
                                         bp,
                                         triggerForm = bp.cf_bp_processes.SelectMany(t => t.cf_forms.Where(f => f.is_triggerform == 1)).FirstOrDefault()
                                     };

            return bpWithTriggerForms.Select(r => new available_process()
            {
                BPId = r.bp.bp_id,
                BPName = r.bp.name,
                BPDescription = r.bp.description,
                TriggerFormId = r.triggerForm.form_id,
                TriggerFormName = r.triggerForm.name,
                MainProcessId = r.bp.cf_bp_processes.Where(h => h.is_global == 1).FirstOrDefault().process_id,
                IsStarred = favList.Contains(r.bp.bp_id)
            }).FirstOrDefault();
        }
    }
}
