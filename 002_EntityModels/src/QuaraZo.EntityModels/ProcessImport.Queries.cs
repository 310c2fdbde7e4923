using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    /// <summary>What the process import (BPXmlHelper) does to a business process it writes as a copy, and when it fails.</summary>
    public partial class cf_business_processes
    {
        /// <summary>
        /// Makes the written copy the user's new business process: the user created and last changed it now, and it is not
        /// published (no status change recorded).
        /// </summary>
        public void UpdateAfterDuplicate(IEntityContext appContext, cf_users user)
        {
            DateTime now = DateTime.UtcNow;
            created_by = user?.username;
            updated_by = user?.username;
            date_created = now;
            date_updated = now;
            pm_date_updated = now;
            is_activated = 0;
            status_date_updated = null;
            status_updated_by = null;
            if (user != null)
            {
                creator_snapshot = appContext.GetPersistenceContext().cf_user_snapshot.Where(s => s.user_id == user.user_id).OrderByDescending(s => s.id).FirstOrDefault();
                updater_snapshot = creator_snapshot;
            }
        }

        /// <summary>A copy does not take the FAQ group of the business process it was made from.</summary>
        public void RemoveFaqSettings()
        {
            faq_group_id = null;
            faq_group_name = null;
            faq_options = null;
        }

        /// <summary>What a written business process gets once it has its id: its performance dashboard (saved with the next commit).</summary>
        public void PostOperationsCopy(IEntityContext appContext)
        {
            new Forms.Persistence.EntityFramework.Repositories.DashboardRepository(appContext).CreatePerformanceDashboard(this);
        }

        /// <summary>Marks the business process and its processes deleted (an import that failed); saved with the next save.</summary>
        public void MarkAsDelete()
        {
            is_deleted = 1;
            foreach (var process in cf_bp_processes)
            {
                process.is_deleted = 1;
            }
        }
    }

    public partial class cf_forms
    {
        /// <summary>Has the submissions of the form <paramref name="oldFormId"/> belong to the form <paramref name="newFormId"/> that replaced it (saved with the next commit).</summary>
        public static void UpdateSubmissionsFormId(IEntityContext appContext, int oldFormId, int newFormId)
        {
            foreach (var submission in appContext.GetPersistenceContext().cf_submissions.OfType<cf_form_submissions>().Where(s => s.form_id == oldFormId).ToList())
            {
                submission.form_id = newFormId;
            }
        }

        /// <summary>
        /// Has the waiting tasks (cf_bp_worker_instnc_to_resume) of the step <paramref name="stepId"/> of the process show the form
        /// <paramref name="newFormId"/> (named <paramref name="newFormName"/>): those that showed <paramref name="oldFormId"/>, or
        /// all of them for 0. Saved with the next commit.
        /// </summary>
        public static void UpdateWorkerInstancesFormId(IEntityContext appContext, int processId, int stepId, int oldFormId, int newFormId, string newFormName)
        {
            var tasks = appContext.GetPersistenceContext().cf_bp_worker_instnc_to_resume
                .Where(r => r.step_id == stepId && r.cf_bp_worker_instances.current_process_id == processId && (oldFormId == 0 || r.form_id == oldFormId)).ToList();
            foreach (var task in tasks)
            {
                task.form_id = newFormId;
                task.form_name = newFormName;
            }
        }
    }

    public partial class cf_bp_processes
    {
        /// <summary>
        /// Forgets which branches of the running instances have reached a convergence gateway (steps of <paramref name="stepTypes"/>)
        /// of the processes: the branches that arrived there and wait for the others are let go, as the gateways' definitions
        /// were replaced. Saved at once.
        /// </summary>
        public static void ClearConvergenceInfo(IEntityContext appContext, ICollection<int> processIds, List<string> stepTypes)
        {
            var db = appContext.GetPersistenceContext();
            var arrived = db.cf_bp_worker_instances
                .Where(w => processIds.Contains(w.current_process_id) && stepTypes.Contains(w.cf_bp_steps.step_type) && w.status == RoutingInstanceStatus.Done)
                .ToList();
            foreach (var branch in arrived)
            {
                branch.ToBeDeleted = true;
            }
            db.SaveChanges();
        }
    }

    public partial class cf_view_profile_by_bp
    {
        /// <summary><paramref name="name"/>, or where a report not deleted holds it, the first of "name (1)", "name (2)" ... that none holds.</summary>
        public static string GetSuggestedNameFromDb(IEntityContext appContext, string name)
        {
            var names = new HashSet<string>(appContext.GetPersistenceContext().cf_view_profile_by_bp.Where(v => !v.is_deleted).Select(v => v.view_name).ToList(), StringComparer.OrdinalIgnoreCase);
            string suggested = name;
            for (int i = 1; names.Contains(suggested); i++)
            {
                suggested = string.Format("{0} ({1})", name, i);
            }
            return suggested;
        }
    }

    public partial class cf_bp_steps
    {
        /// <summary>The tasks (worker instances) that the boundary timer event of this step waits on (its pending timers in cf_timers).</summary>
        public List<cf_bp_worker_instances> GetWorkerInsPendingOnBoundaryTimer(IEntityContext appContext)
        {
            var db = appContext.GetPersistenceContext();
            int stepId = step_id;
            var tasks = db.cf_timers.Where(t => t.step_id == stepId && t.worker_instance_id != 0).Select(t => t.worker_instance_id).Distinct().ToList();
            return tasks.Count == 0 ? null : db.cf_bp_worker_instances.Where(w => tasks.Contains(w.instance_id)).ToList();
        }
    }

    /// <summary>The upgrades of the milestones of a process that process files of older versions need.</summary>
    public partial class FormsEntities
    {
        /// <summary>Numbers the milestones of the process in their order from 0.</summary>
        public void FixMilestoneIds(int processId)
        {
            int order = 0;
            foreach (var milestone in cf_bp_milestones.Where(m => m.process_id == processId && m.is_deleted == 0).OrderBy(m => m.m_order).ThenBy(m => m.milestone_id).ToList())
            {
                milestone.m_order = order++;
            }
            SaveChanges();
        }

        /// <summary>Makes a milestone that ends at a step the process no longer has (by step id) end nowhere.</summary>
        public void FixMilestoneEndsAt(int processId)
        {
            var stepIds = new HashSet<string>(cf_bp_steps.Where(s => s.process_id == processId && s.is_deleted == 0).Select(s => s.step_id).ToList().Select(id => id.ToString()));
            foreach (var milestone in cf_bp_milestones.Where(m => m.process_id == processId && m.ends_at != null).ToList())
            {
                if (!stepIds.Contains(milestone.ends_at))
                {
                    milestone.ends_at = null;
                }
            }
            SaveChanges();
        }

        /// <summary>Keeps one milestone of each name in the process (the first), the others marked deleted.</summary>
        public void FixMilestoneDuplicate(int processId)
        {
            foreach (var duplicates in cf_bp_milestones.Where(m => m.process_id == processId && m.is_deleted == 0).ToList().GroupBy(m => m.name).Where(g => g.Count() > 1))
            {
                foreach (var milestone in duplicates.OrderBy(m => m.milestone_id).Skip(1))
                {
                    milestone.is_deleted = 1;
                }
            }
            SaveChanges();
        }
    }
}
