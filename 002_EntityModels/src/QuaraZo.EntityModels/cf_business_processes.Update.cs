using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.EntityModels
{
    public partial class cf_business_processes
    {
        /// <summary>
        /// Changes one setting of the business process, as the process settings (BusinessProcessServices.Update) ask:
        /// <paramref name="value"/> is the new value written as text (a name, a group, a number, true/false, a template);
        /// <paramref name="description"/> the new description; the switches given no value (activation, save to the
        /// repository, its XML and format, the retention switches) are turned over. Records the actioner and the change.
        /// The formulas read none of these settings: <paramref name="formulaRepository"/> has nothing to redo here.
        /// </summary>
        public void UpdateBpItem(IEntityContext appContext, UpdateOption opt, string value, string description, cf_users actioner, IFormulaRepository formulaRepository, string customErrorMsg = null)
        {
            switch (opt)
            {
                case UpdateOption.NAME: this.name = value; break;
                case UpdateOption.DESC: this.description = description; break;
                case UpdateOption.ACTIVATION:
                    this.is_activated = this.is_activated == 1 ? 0 : 1;
                    this.status_date_updated = DateTime.UtcNow;
                    if (actioner != null)
                    {
                        this.status_updated_by = actioner.username;
                        this.status_updater_snapshot = actioner.GetLatestSnapshot();
                    }
                    break;
                case UpdateOption.SAVE_TO_LF: this.is_savetolf = this.is_savetolf == 1 ? 0 : 1; break;
                case UpdateOption.SAVE_TO_LF_XML_INCLUDED: this.is_savetolf_xml_included = this.is_savetolf_xml_included == 1 ? 0 : 1; break;
                case UpdateOption.SAVE_TO_LF_FORMAT: this.savetolf_format = (short)(this.savetolf_format == 0 ? 1 : 0); break;
                case UpdateOption.FAQGROUP: this.faq_group_name = value; break;
                case UpdateOption.FAQGROUPID: this.faq_group_id = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); break;
                case UpdateOption.FAQOPTIONS: this.faq_options = (faq_options)int.Parse(value); break;
                case UpdateOption.CUSTOM_PROCESS_VALIDATION_MSG: this.custom_error_msg = customErrorMsg; break;
                case UpdateOption.TERMINAL_EMAIL: this.is_terminal_notification_enabled = (byte)(bool.Parse(value) ? 1 : 0); break;
                case UpdateOption.TERMINAL_EMAIL_SETTING: this.terminal_email_template = value; break;
                case UpdateOption.SUSPEND_EMAIL: this.is_suspend_notification_enabled = (byte)(bool.Parse(value) ? 1 : 0); break;
                case UpdateOption.SUSPEND_EMAIL_SETTING: this.suspend_email_template = value; break;
                case UpdateOption.INSTANCE_DATA_RETENTION: this.instance_data_retention_enabled = !this.instance_data_retention_enabled; break;
                case UpdateOption.INSTANCE_DATA_RETENTION_DAYS: this.instance_data_retention_days = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); break;
                case UpdateOption.INSTANCE_STATS_RETENTION: this.instance_stats_retention_enabled = !this.instance_stats_retention_enabled; break;
                case UpdateOption.INSTANCE_STATS_RETENTION_DAYS: this.instance_stats_retention_days = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); break;
                case UpdateOption.TRANSFER_SOURCE: this.storage_type = int.Parse(value); break;
                case UpdateOption.TRANSFER_SOURCE_VOLUME: this.volume_id = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); break;
            }
            UpdateBpItem(opt, actioner);
        }

        /// <summary>Records that the actioner (when known) changed the business process now, and what changed.</summary>
        public void UpdateBpItem(UpdateOption opt, cf_users actioner)
        {
            if (actioner != null)
            {
                UpdateBpMetaData(actioner, opt);
            }
            else
            {
                this.date_updated = DateTime.UtcNow;
                this.update_option = (short)opt;
            }
        }

        /// <summary>The top-level processes of the business process (not its subprocesses), those not deleted.</summary>
        public IEnumerable<cf_bp_processes> GetRootProccesses()
        {
            return this.cf_bp_processes.Where(p => p.parent_process_id == null && p.is_deleted != 1).ToList();
        }

        /// <summary>The attachment migration of the business process not finished yet (its last one when all are), or null.</summary>
        public static cf_volume_migration GetCurrentMigrationForBusinessProcess(IEntityContext appContext, int bpId)
        {
            var migrations = appContext.GetPersistenceContext().cf_volume_migration.Where(m => m.bp_id == bpId);
            return migrations.Where(m => m.finish_time == null).OrderByDescending(m => m.migration_id).FirstOrDefault()
                ?? migrations.OrderByDescending(m => m.migration_id).FirstOrDefault();
        }
    }
}
