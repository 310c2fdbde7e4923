/*
 * Describes the forms database context as an interface. It offers the Entity Framework 6 members
 * the code needs from a DbContext: raw database access, change tracking, configuration, entries,
 * generic sets and saving. It adds operations for milestone upgrades, change-tracking switches and
 * transactions, and one typed DbSet property per mapped type. Callers read and change entities
 * through the sets, and SaveChanges persists those changes. Because it extends IDisposable, its
 * owner ends its life, and entities it tracks should not be used through it after that.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;

    /// <summary>
    /// The forms database as the code sees it: its sets, saving, and the object context underneath.
    /// </summary>
    public interface IFormsEntities : IDisposable
    {
        /// <summary>
        /// Database gives SQL and connection access outside the sets; SQL run through it bypasses
        /// the change tracker, so tracked entities keep their old values until they are reloaded.
        /// </summary>
        Database Database { get; }
        /// <summary>
        /// The change tracker lists every entry this context tracks together with its state, so
        /// code can see what SaveChanges is about to write.
        /// </summary>
        DbChangeTracker ChangeTracker { get; }
        /// <summary>
        /// Configuration holds switches such as lazy loading, proxy creation and automatic change
        /// detection, and they apply to this context instance alone.
        /// </summary>
        DbContextConfiguration Configuration { get; }
        /// <summary>
        /// Through the returned entry a caller reads or sets an entity's state, compares original
        /// and current values, or calls Reload to take the database's values, which is how a row
        /// that another writer changed first can be refreshed.
        /// </summary>
        DbEntityEntry Entry(object entity);
        /// <summary>
        /// The generic form returns the same entry, with typed access to the entity's properties
        /// and collections.
        /// </summary>
        DbEntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
        /// <summary>
        /// Set reaches the set of a mapped type by its type, for code written over a type parameter
        /// instead of the named properties below; in EF6 a type that is not part of the model makes
        /// the set throw when it is used.
        /// </summary>
        DbSet<TEntity> Set<TEntity>() where TEntity : class;
        /// <summary>
        /// SaveChanges writes the pending inserts, updates and deletes and returns the number of
        /// state entries written; a failed concurrency check throws, which is the conflict that the
        /// Commit and TryCommit members of IEntityContext retry or report.
        /// </summary>
        int SaveChanges();

        /// <summary>The upgrades of a process's milestones that older process files need (order, ends, duplicates); each saves.</summary>
        void FixMilestoneIds(int processId);
        void FixMilestoneEndsAt(int processId);
        void FixMilestoneDuplicate(int processId);
        /// <summary>
        /// Exposes the object context beneath, for EF6 features the DbContext surface lacks, such
        /// as merge options or refreshing with a RefreshMode.
        /// </summary>
        ObjectContext ConvertToObjectContext();
        /// <summary>
        /// Disable and enable come as a pair and the interface does not check that they are
        /// balanced, so code that disables should enable again, also on failure, or later work on
        /// the same context may run with the setting still off.
        /// </summary>
        void DisableAutoChangeTrack();
        void EnableAutoChangeTrack();
        /// <summary>
        /// Returns an EF6 DbContextTransaction, which rolls back when it is disposed without
        /// Commit; wrap it in using and call Commit after the last SaveChanges that belongs to it.
        /// </summary>
        DbContextTransaction BeginTransaction();

        /// <summary>
        /// From here on there is one typed set per mapped type, named as the type; each is declared
        /// with both get and set, so an implementation can replace a set, for example with an
        /// in-memory fake.
        /// </summary>
        DbSet<attributes_grouping_key> attributes_grouping_key { get; set; }
        DbSet<attributes_grouping_map> attributes_grouping_map { get; set; }
        DbSet<bp_instance_error> bp_instance_error { get; set; }
        DbSet<business_rule> business_rule { get; set; }
        DbSet<cf_api_session> cf_api_session { get; set; }
        DbSet<cf_api_basic_auth> cf_api_basic_auth { get; set; }
        DbSet<cf_api_oauth> cf_api_oauth { get; set; }
        DbSet<cf_api_query_string_auth> cf_api_query_string_auth { get; set; }
        DbSet<cf_authorization_objects> cf_authorization_objects { get; set; }
        DbSet<cf_blobcache> cf_blobcache { get; set; }
        DbSet<cf_bp_attachment_data> cf_bp_attachment_data { get; set; }
        DbSet<cf_bp_chart_config> cf_bp_chart_config { get; set; }
        DbSet<cf_bp_collection_attributes> cf_bp_collection_attributes { get; set; }
        DbSet<cf_bp_custom_errors> cf_bp_custom_errors { get; set; }
        DbSet<cf_bp_data> cf_bp_data { get; set; }
        DbSet<cf_bp_dataset> cf_bp_dataset { get; set; }
        DbSet<cf_bp_dataset_collections> cf_bp_dataset_collections { get; set; }
        DbSet<cf_bp_section_attributes> cf_bp_section_attributes { get; set; }
        DbSet<cf_bp_instance_approvers> cf_bp_instance_approvers { get; set; }
        DbSet<cf_bp_lfrepo_profiles> cf_bp_lfrepo_profiles { get; set; }
        DbSet<cf_bp_main_instances> cf_bp_main_instances { get; set; }
        DbSet<cf_bp_milestones> cf_bp_milestones { get; set; }
        DbSet<cf_bp_non_executables> cf_bp_non_executables { get; set; }
        DbSet<cf_bp_processes> cf_bp_processes { get; set; }
        DbSet<cf_bp_signals> cf_bp_signals { get; set; }
        DbSet<cf_bp_static_reports> cf_bp_static_reports { get; set; }
        DbSet<cf_bp_step_form_mapping> cf_bp_step_form_mapping { get; set; }
        DbSet<cf_bp_steps> cf_bp_steps { get; set; }
        DbSet<cf_bp_swimming_lanes> cf_bp_swimming_lanes { get; set; }
        DbSet<cf_bp_task_reminders> cf_bp_task_reminders { get; set; }
        DbSet<cf_bp_transitions> cf_bp_transitions { get; set; }
        DbSet<cf_bp_worker_instance_history> cf_bp_worker_instance_history { get; set; }
        /// <summary>
        /// Rows here carry the status values that FormsWorkerStatus maps onto
        /// RoutingInstanceStatus; Delayed, WaitUser, WaitApproval, WaitSignalThrown and WaitPayment
        /// all equal Waiting, so the stored status alone does not tell which kind of wait a worker
        /// is in.
        /// </summary>
        DbSet<cf_bp_worker_instances> cf_bp_worker_instances { get; set; }
        DbSet<cf_bp_worker_instnc_to_resume> cf_bp_worker_instnc_to_resume { get; set; }
        DbSet<cf_bp_worker_instnc_to_resume_archive> cf_bp_worker_instnc_to_resume_archive { get; set; }
        DbSet<cf_business_processes> cf_business_processes { get; set; }
        DbSet<cf_external_databases> cf_external_databases { get; set; }
        DbSet<cf_external_database_security> cf_external_database_security { get; set; }
        DbSet<cf_external_datasources> cf_external_datasources { get; set; }
        DbSet<cf_field_column_mapping> cf_field_column_mapping { get; set; }
        DbSet<cf_fields> cf_fields { get; set; }
        DbSet<cf_form_submissions> cf_form_submissions { get; set; }
        DbSet<cf_forms> cf_forms { get; set; }
        DbSet<cf_lfdb> cf_lfdb { get; set; }
        DbSet<cf_download_authkey> cf_download_authkey { get; set; }
        DbSet<cf_ldap_server_profiles> cf_ldap_server_profiles { get; set; }
        DbSet<cf_lookup_parent_fields> cf_lookup_parent_fields { get; set; }
        DbSet<cf_lookup_populated_fields> cf_lookup_populated_fields { get; set; }
        DbSet<cf_lookup_rules> cf_lookup_rules { get; set; }
        DbSet<cf_lookup_tokens> cf_lookup_tokens { get; set; }
        DbSet<cf_options> cf_options { get; set; }
        DbSet<cf_roles> cf_roles { get; set; }
        DbSet<cf_rule_criterion> cf_rule_criterion { get; set; }
        DbSet<cf_rule_target> cf_rule_target { get; set; }
        DbSet<cf_rules> cf_rules { get; set; }
        DbSet<cf_sessions> cf_sessions { get; set; }
        DbSet<cf_settings> cf_settings { get; set; }
        DbSet<cf_stl_access_tokens> cf_stl_access_tokens { get; set; }
        DbSet<cf_submissions> cf_submissions { get; set; }
        DbSet<cf_templates> cf_templates { get; set; }
        DbSet<cf_tenant_group_mapping> cf_tenant_group_mapping { get; set; }
        DbSet<cf_tenant_user_mapping> cf_tenant_user_mapping { get; set; }
        DbSet<cf_tenants> cf_tenants { get; set; }
        DbSet<cf_theme> cf_theme { get; set; }
        DbSet<cf_timers> cf_timers { get; set; }
        DbSet<task_reminder_timers> task_reminder_timers { get; set; }
        DbSet<cf_user_profile> cf_user_profile { get; set; }
        DbSet<cf_user_snapshot> cf_user_snapshot { get; set; }
        DbSet<cf_usergroups> cf_usergroups { get; set; }
        DbSet<cf_usergroups_in_role> cf_usergroups_in_role { get; set; }
        DbSet<cf_users> cf_users { get; set; }
        DbSet<cf_users_in_role> cf_users_in_role { get; set; }
        DbSet<cf_users_sign_up> cf_users_sign_up { get; set; }
        DbSet<cf_v_milestone_totals> cf_v_milestone_totals { get; set; }
        DbSet<cf_v_operational_approver_totals> cf_v_operational_approver_totals { get; set; }
        DbSet<cf_v_operational_tasks> cf_v_operational_tasks { get; set; }
        DbSet<cf_v_reports_with_fav> cf_v_reports_with_fav { get; set; }
        DbSet<cf_v_signup_user_in_role> cf_v_signup_user_in_role { get; set; }
        DbSet<cf_v_user_performance> cf_v_user_performance { get; set; }
        DbSet<cf_view_profile_by_bp> cf_view_profile_by_bp { get; set; }
        DbSet<cf_view_security> cf_view_security { get; set; }
        DbSet<cf_volume_migration> cf_volume_migration { get; set; }
        DbSet<cf_volumes> cf_volumes { get; set; }
        DbSet<dashboard> dashboard { get; set; }
        DbSet<dashboard_favorite> dashboard_favorite { get; set; }
        DbSet<cf_user_profile_by_bp> cf_user_profile_by_bp { get; set; }
        DbSet<dashboard_security> dashboard_security { get; set; }
        DbSet<dataset_typed_formula> dataset_typed_formula { get; set; }
        DbSet<draft_lockout_data> draft_lockout_data { get; set; }
        DbSet<email_approval_to_resume> email_approval_to_resume { get; set; }
        DbSet<email_report_timer> email_report_timer { get; set; }
        DbSet<entity> entity { get; set; }
        DbSet<field_typed_formula> field_typed_formula { get; set; }
        DbSet<file_table> file_table { get; set; }
        DbSet<formula> formula { get; set; }
        DbSet<global_lfrepo_profiles> global_lfrepo_profiles { get; set; }
        DbSet<global_lfrepo_profile_security> global_lfrepo_profile_security { get; set; }
        DbSet<landing> landing { get; set; }
        DbSet<list> list { get; set; }
        DbSet<list_option> list_option { get; set; }
        DbSet<logo> logo { get; set; }
        DbSet<member> member { get; set; }
        DbSet<payment_gateway> payment_gateway { get; set; }
        DbSet<prediction_engine_security> prediction_engine_security { get; set; }
        DbSet<prediction_engines> prediction_engines { get; set; }
        DbSet<report_email_scheduling> report_email_scheduling { get; set; }
        DbSet<report_email_scheduling_favorite> report_email_scheduling_favorite { get; set; }
        DbSet<report_subview> report_subview { get; set; }
        DbSet<round_robin_distribution> round_robin_distribution { get; set; }
        DbSet<simulation_beta_distribution> simulation_beta_distribution { get; set; }
        DbSet<simulation_bp_definition> simulation_bp_definition { get; set; }
        DbSet<simulation_configuration> simulation_configuration { get; set; }
        DbSet<simulation_task> simulation_task { get; set; }
        DbSet<static_report_data> static_report_data { get; set; }
        DbSet<static_report_favorite> static_report_favorite { get; set; }
        DbSet<static_report_generation_progress> static_report_generation_progress { get; set; }
        DbSet<static_report_process_mapping> static_report_process_mapping { get; set; }
        DbSet<static_report_security> static_report_security { get; set; }
        DbSet<submission_extended_data> submission_extended_data { get; set; }
        DbSet<submission_recovery> submission_recovery { get; set; }
        DbSet<team> team { get; set; }
        DbSet<team_member> team_member { get; set; }
        DbSet<team_role> team_role { get; set; }
        DbSet<v_dashboard> v_dashboard { get; set; }
        DbSet<v_total_cycle_by_milestone> v_total_cycle_by_milestone { get; set; }
        DbSet<wfcallback_recovery> wfcallback_recovery { get; set; }
        /// <summary>
        /// Every class that implements this interface must supply each of these members, so a type
        /// added to the model needs its property both here and in each implementer.
        /// </summary>
        DbSet<workflow_server> workflow_server { get; set; }
    }
}
