using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels
{
    public partial class cf_users
    {
        /// <summary>The first user that meets the filter, or null.</summary>
        public static cf_users GetSingleUser(IEntityContext appContext, Expression<Func<cf_users, bool>> filter)
        {
            return appContext.GetPersistenceContext().cf_users.Where(filter).FirstOrDefault();
        }

        /// <summary>The activated user with the given user name, or null.</summary>
        public static cf_users GetActiveUser(IEntityContext appContext, string userName)
        {
            return GetSingleUser(appContext, u => u.username == userName && u.is_activated == 1);
        }
    }

    public partial class cf_view_profile_by_bp
    {
        /// <summary>The view (report) with the given id, or null.</summary>
        public static cf_view_profile_by_bp GetViewProfile(IEntityContext appContext, int viewId)
        {
            return appContext.GetPersistenceContext().cf_view_profile_by_bp.FirstOrDefault(v => v.view_id == viewId);
        }

        /// <summary>Throws BPMonitorNotExist when no report (view profile) has the id, or it is deleted.</summary>
        public static void CheckViewProfileExists(IEntityContext appContext, int viewId)
        {
            if (!appContext.GetPersistenceContext().cf_view_profile_by_bp.Any(v => v.view_id == viewId && !v.is_deleted))
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.BPMonitorNotExist);
            }
        }
    }

    public partial class report_subview
    {
        /// <summary>The subview with the given id, or null.</summary>
        public static report_subview GetReportSubView(IEntityContext appContext, int subViewId)
        {
            return appContext.GetPersistenceContext().report_subview.FirstOrDefault(v => v.subview_id == subViewId);
        }
    }

    public partial class cf_bp_processes
    {
        /// <summary>The process the form with the given id belongs to, or null.</summary>
        public static cf_bp_processes GetProcessByFormId(IEntityContext appContext, int formId)
        {
            return appContext.GetPersistenceContext().cf_bp_processes.FirstOrDefault(p => p.cf_forms.Any(f => f.form_id == formId));
        }

        /// <summary>The process the form with the given id belongs to, with its forms, fields, rules and tokens when <paramref name="preLoadForms"/>, or null.</summary>
        public static cf_bp_processes GetProcessByFormId(IEntityContext appContext, int formId, bool preLoadForms)
        {
            return appContext.BusinessProcessRepository.GetProcessByFormId(formId,
                preLoadForms ? Repositories.ProcessPreLoading.FormsAndFieldRulesAndTokens : Repositories.ProcessPreLoading.None);
        }
    }

    public partial class cf_business_processes
    {
        /// <summary>The business process with the given unique id, or null.</summary>
        public static cf_business_processes GetBusinessProcessByUniqueId(IEntityContext appContext, Guid uniqueId)
        {
            return appContext.GetPersistenceContext().cf_business_processes.FirstOrDefault(bp => bp.unique_id == uniqueId);
        }
    }

    public partial class cf_submissions
    {
        /// <summary>The submission with the given id, with the related rows the preloading mode names, or null.</summary>
        public static cf_submissions GetSubmissionById(IEntityContext appContext, int submissionId, SubmissionPreLoading preLoading = SubmissionPreLoading.None)
        {
            IQueryable<cf_submissions> query = appContext.GetPersistenceContext().cf_submissions;
            if (preLoading == SubmissionPreLoading.ALL)
            {
                query = query.Include(s => s.cf_bp_data).Include(s => s.cf_user_snapshot).Include(s => s.cf_bp_main_instances);
            }
            return query.FirstOrDefault(s => s.submission_id == submissionId);
        }
    }

    public partial class cf_bp_main_instances
    {
        /// <summary>The main instance with the given id, with the related rows the preloading mode names, or null.</summary>
        public static cf_bp_main_instances GetMainProcessInstanceByProcessMainInstanceId(IEntityContext appContext, int mainInstanceId,
            MainInstancePreLoading preLoading = MainInstancePreLoading.None)
        {
            IQueryable<cf_bp_main_instances> query = appContext.GetPersistenceContext().cf_bp_main_instances;
            if (preLoading == MainInstancePreLoading.cf_bp_processes)
            {
                query = query.Include(m => m.cf_bp_processes);
            }
            return query.FirstOrDefault(m => m.bp_instance_id == mainInstanceId);
        }
    }

    public partial class cf_bp_steps
    {
        /// <summary>The process's first step (the one marked first and not deleted), or null.</summary>
        public static cf_bp_steps GetFirstStep(cf_bp_processes process)
        {
            return process.cf_bp_steps.FirstOrDefault(s => s.is_firststep == 1 && s.is_deleted == 0);
        }

        /// <summary>
        /// The first step of business process <paramref name="bpId"/>'s main (global) process, or null; with
        /// <see cref="BpStepPreLoading.DefinitionJson"/> its definition is read with it.
        /// </summary>
        public static cf_bp_steps GetFirstStepMemoize(IEntityContext appContext, int bpId, BpStepPreLoading preLoading)
        {
            return appContext.GetPersistenceContext().cf_bp_steps
                .FirstOrDefault(s => s.is_firststep == 1 && s.is_deleted == 0 && s.cf_bp_processes.bp_id == bpId && s.cf_bp_processes.is_global == 1);
        }
    }

    public partial class cf_bp_attachment_data
    {
        /// <summary>The attachment with the given id, or null.</summary>
        public static cf_bp_attachment_data GetAttachmentById(IEntityContext appContext, int attachmentId)
        {
            return appContext.GetPersistenceContext().cf_bp_attachment_data.FirstOrDefault(a => a.attachment_id == attachmentId);
        }

        /// <summary>The attachments with the given ids.</summary>
        public static System.Collections.Generic.List<cf_bp_attachment_data> GetAttachmentsByIdList(IEntityContext appContext, int[] attachmentIds)
        {
            return appContext.GetPersistenceContext().cf_bp_attachment_data.Where(a => attachmentIds.Contains(a.attachment_id)).ToList();
        }

        /// <summary>
        /// The ids of the attachments that the migration still has to move: those of its business process's submissions
        /// that are not deleted and not yet stored in the destination volume's file system, in id order.
        /// </summary>
        public static System.Collections.Generic.List<int> GetAttachmentIdListByMigrationId(IEntityContext appContext, int migrationId, int? destVolumeId)
        {
            IFormsEntities context = appContext.GetPersistenceContext();
            int bpId = context.cf_volume_migration.Where(m => m.migration_id == migrationId).Select(m => m.bp_id).FirstOrDefault();
            byte fileSystem = (byte)QuaraZo.CommonUtils.Attachments.StorageType.FileSystem;
            return context.cf_bp_attachment_data
                .Where(a => !a.is_deleted && (a.storage_type != fileSystem || a.volume_id != destVolumeId)
                    && a.cf_bp_data.Any(d => d.cf_submissions.cf_bp_main_instances.cf_bp_processes.bp_id == bpId))
                .OrderBy(a => a.attachment_id).Select(a => a.attachment_id).ToList();
        }

        /// <summary>A detached copy of the attachment's row (its content copied too), which keeps where it was stored.</summary>
        public cf_bp_attachment_data DeepClone()
        {
            return new cf_bp_attachment_data
            {
                attachment_id = attachment_id,
                attachment = attachment == null ? null : (byte[])attachment.Clone(),
                deleted_on = deleted_on,
                file_name = file_name,
                file_unique_id = file_unique_id,
                is_deleted = is_deleted,
                length = length,
                storage_type = storage_type,
                volume_id = volume_id
            };
        }
    }

    public partial class cf_bp_dataset
    {
        /// <summary>The variable with the given id, or null.</summary>
        public static cf_bp_dataset GetDatasetById(IEntityContext appContext, int attributeId)
        {
            return appContext.GetPersistenceContext().cf_bp_dataset.FirstOrDefault(d => d.attribute_id == attributeId);
        }
    }

    /// <summary>What of a step is read with it.</summary>
    public enum BpStepPreLoading
    {
        NoLoad,
        DefinitionJson
    }
}
