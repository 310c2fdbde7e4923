/*
 * Opens the forms database through Entity Framework and describes its model. A context is built
 * either from the configuration's FormsEntities entry or through Connect, which turns a name or a
 * raw connection string into a provider-specific connection. Connect caches each configured
 * entry's provider and string in a static dictionary that every context in the process shares.
 * OnModelCreating turns off table pluralizing and cascade deletes and declares the relationships
 * over the foreign key properties. The remaining methods expose the object context, switch change
 * detection off for bulk writes (it must be switched back on before saving), and begin
 * transactions.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Concurrent;
    using System.Configuration;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.ModelConfiguration.Conventions;

    /// <summary>
    /// The Entity Framework context over the forms database: one set for each table and view, mapped code-first
    /// to the tables and columns of the same names.
    /// </summary>
    public partial class FormsEntities : DbContext, IFormsEntities
    {
        /// <summary>
        /// Opens the database that the connection string named FormsEntities in the configuration points at.
        /// </summary>
        public FormsEntities()
            : base("name=FormsEntities")
        {
        }

        /// <summary>
        /// Opens the database of the given connection string (or name of one in the configuration) through the
        /// provider that the configuration names for it: a plain connection string goes through the provider of
        /// the configuration's FormsEntities connection string (SQL Server where it names none).
        /// </summary>
        public FormsEntities(string nameOrConnectionString)
            : base(Connect(nameOrConnectionString), true)
        {
        }

        /// <summary>Each configured connection string with its provider, once read.</summary>
        private static readonly ConcurrentDictionary<string, Tuple<DbProviderFactory, string>> Configured = new ConcurrentDictionary<string, Tuple<DbProviderFactory, string>>();

        /// <summary>
        /// Three inputs are told apart. "name=Reporting" and a bare "Reporting" (no '=') are names
        /// looked up in the configuration. "Data Source=srv;Initial Catalog=db" is used as given,
        /// with the provider of the FormsEntities entry. A null argument throws at the first call
        /// on it. The context owns the returned connection (the base call passes true), so
        /// disposing the context disposes the connection.
        /// </summary>
        private static DbConnection Connect(string nameOrConnectionString)
        {
            // The prefix check ignores case and the rest is trimmed, so "NAME= Reporting " gives
            // "Reporting". Any '=' without the prefix marks a whole connection string. An empty
            // string counts as a name.
            string name = nameOrConnectionString.StartsWith("name=", StringComparison.OrdinalIgnoreCase)
                ? nameOrConnectionString.Substring(5).Trim()
                : (nameOrConnectionString.Contains("=") ? null : nameOrConnectionString);
            // The configuration is read once per key for the life of the process, so connection
            // strings edited later are not picked up. Raw connection strings share the
            // FormsEntities key. If threads race, the factory may run more than once, which only
            // repeats the read. An exception thrown inside it is not cached, so a missing name
            // fails again on every call.
            Tuple<DbProviderFactory, string> configured = Configured.GetOrAdd(name ?? "FormsEntities", n =>
            {
                // Each key is looked up by the name it was cached under: the requested name, or
                // FormsEntities for a raw connection string.
                ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[n];
                // A missing entry is an error only for a requested name. For a raw connection
                // string only the provider is wanted, and without a FormsEntities entry the code
                // carries on with defaults.
                if (settings == null && name != null)
                {
                    // The message names the entry that was asked for, so a typo in a name shows up
                    // at the first context created with it.
                    throw new ConfigurationErrorsException("The connection string '" + n + "' is not in the configuration.");
                }
                // An entry with no provider name also falls back to System.Data.SqlClient, the
                // provider whose execution strategy FormsDbConfiguration sets. Item2 stays null
                // only when there is no entry. Only the raw-string path reaches that case, and
                // that path never reads Item2.
                return Tuple.Create(DbProviderFactories.GetFactory(settings == null || string.IsNullOrEmpty(settings.ProviderName)
                    ? "System.Data.SqlClient" : settings.ProviderName), settings == null ? null : settings.ConnectionString);
            });
            // Each call makes a new, unopened connection from the cached factory, so no two
            // contexts share a connection object.
            DbConnection connection = configured.Item1.CreateConnection();
            // A name takes the configured string. A raw string is used as passed: "Data
            // Source=srv;..." keeps its own server and only borrows the provider.
            connection.ConnectionString = name != null ? configured.Item2 : nameOrConnectionString;
            // The caller's base constructor hands this connection to the context, which opens and
            // closes it as it runs commands.
            return connection;
        }

        /// <summary>
        /// The Entity Framework object context under this context.
        /// </summary>
        public ObjectContext ConvertToObjectContext()
        {
            // DbContext exposes its ObjectContext only through this explicit interface. The object
            // context returned shares this context's change tracker and connection, so work done
            // through it is seen here.
            return ((IObjectContextAdapter)this).ObjectContext;
        }

        /// <summary>
        /// Stops detecting changes on every call into the context, for writing many rows at once.
        /// </summary>
        public void DisableAutoChangeTrack()
        {
            // Until EnableAutoChangeTrack runs, SaveChanges does not detect changes by itself, so
            // edits to tracked entities' properties can go unsaved. Pair each call with
            // EnableAutoChangeTrack before SaveChanges.
            this.Configuration.AutoDetectChangesEnabled = false;
        }

        /// <summary>
        /// Detects the changes made meanwhile and detects them on every call into the context again.
        /// </summary>
        public void EnableAutoChangeTrack()
        {
            // Detecting at once brings the tracker up to date now. Entry states read before the
            // next save then already reflect edits made while detection was off.
            this.ChangeTracker.DetectChanges();
            this.Configuration.AutoDetectChangesEnabled = true;
        }

        /// <summary>
        /// Starts a transaction on the database connection of this context.
        /// </summary>
        public DbContextTransaction BeginTransaction()
        {
            // The transaction binds this context's connection. The retrying
            // SqlAzureExecutionStrategy, which FormsDbConfiguration sets for SqlClient, rejects
            // transactions the caller opened. EntityModelHelper.SuspendExecutionStrategy therefore
            // needs to be true for the logical call before commands run inside this transaction.
            return this.Database.BeginTransaction();
        }

        /// <summary>
        /// Entity Framework runs this once, when it builds the model for this context type, not
        /// once per instance. Nothing here can vary by connection or by tenant.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tables keep the entity class names as they stand, so cf_users maps to the table
            // cf_users rather than to a pluralized name.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Entity Framework no longer cascades deletes along the required one-to-many
            // relationships below. Deleting a parent such as a cf_forms row while its cf_fields
            // are tracked makes SaveChanges fail. Remove the children first, unless the database
            // itself cascades.
            modelBuilder.Conventions.Remove<OneToManyCascadeDeleteConvention>();
            // The database's own functions that queries call (CustomDbFunctions).
            modelBuilder.Conventions.Add(new CustomDbFunctions.StoreFunctionsConvention());
            // Navigations over the foreign keys the code sets.
            modelBuilder.Entity<cf_bp_collection_attributes>().HasRequired(x => x.cf_bp_dataset_collections).WithMany().HasForeignKey(x => x.collection_id);
            // A required relationship keeps a non-nullable key, so every value names its dataset
            // attribute, and cf_bp_dataset.cf_bp_data lists the values of an attribute.
            modelBuilder.Entity<cf_bp_data>().HasRequired(x => x.cf_bp_dataset).WithMany(t => t.cf_bp_data).HasForeignKey(x => x.attribute_id);
            // The attachments of a value, through the mapping table the raw SQL joins (data retention, the attachment lists).
            modelBuilder.Entity<cf_bp_data>().HasMany(x => x.cf_bp_attachment_data).WithMany(t => t.cf_bp_data)
                .Map(m => m.ToTable("cf_bp_data_attachment_mapping").MapLeftKey("bp_data_id").MapRightKey("attachment_id"));
            // This is one-to-one by shared primary key. A thumbnail's key is its form's key, so a
            // thumbnail cannot exist without its form, while a form may have none.
            modelBuilder.Entity<cf_forms>().HasOptional(x => x.cf_thumbnails).WithRequired();
            // This link from a value to its submission is one step in the chain that
            // GetAttachmentIdListByMigrationId walks: attachment, value, submission, main
            // instance, process, bp_id.
            modelBuilder.Entity<cf_bp_data>().HasRequired(x => x.cf_submissions).WithMany(t => t.cf_bp_data).HasForeignKey(x => x.submission_id);
            // Both keys are nullable, so an approver row may name a user snapshot, a team, both or
            // neither. The model enforces no choice between them.
            modelBuilder.Entity<cf_bp_instance_approvers>().HasOptional(x => x.cf_user_snapshot).WithMany().HasForeignKey(x => x.user_snapshot_id);
            modelBuilder.Entity<cf_bp_instance_approvers>().HasOptional(x => x.team).WithMany().HasForeignKey(x => x.team_id);
            // Each main instance belongs to one process. This is the last link in the migration's
            // attachment query, and it is the navigation that
            // GetMainProcessInstanceByProcessMainInstanceId includes on request.
            modelBuilder.Entity<cf_bp_main_instances>().HasRequired(x => x.cf_bp_processes).WithMany(t => t.cf_bp_main_instances).HasForeignKey(x => x.process_id);
            // Every main instance names its initiator's snapshot. The navigation is one-way, so
            // snapshots do not list the instances they started.
            modelBuilder.Entity<cf_bp_main_instances>().HasRequired(x => x.cf_user_snapshot).WithMany().HasForeignKey(x => x.user_snapshot_id);
            // Parent and root are one-way self-references through nullable keys. When a parent is
            // deleted, Entity Framework sets the key of its tracked children to null instead of
            // deleting them.
            modelBuilder.Entity<cf_bp_processes>().HasOptional(x => x.cf_bp_processes_parent).WithMany().HasForeignKey(x => x.parent_process_id);
            modelBuilder.Entity<cf_bp_processes>().HasOptional(x => x.cf_bp_processes_root).WithMany().HasForeignKey(x => x.root_process_id);
            // A process's bp_id may be null. GetFirstStepMemoize filters on bp_id through this
            // navigation, so a process without a business process never matches.
            modelBuilder.Entity<cf_bp_processes>().HasOptional(x => x.cf_business_processes).WithMany(t => t.cf_bp_processes).HasForeignKey(x => x.bp_id);
            modelBuilder.Entity<cf_bp_processes>().HasOptional(x => x.starting_entity).WithMany().HasForeignKey(x => x.start_entity_id);
            modelBuilder.Entity<cf_bp_step_form_mapping>().HasOptional(x => x.cf_forms).WithMany().HasForeignKey(x => x.form_id);
            // Steps belong to exactly one process. GetFirstStep filters this collection on the
            // process object, whereas GetFirstStepMemoize queries the steps set in the database.
            modelBuilder.Entity<cf_bp_steps>().HasRequired(x => x.cf_bp_processes).WithMany(p => p.cf_bp_steps).HasForeignKey(x => x.process_id);
            modelBuilder.Entity<cf_bp_worker_instance_history>().HasOptional(x => x.cf_bp_steps).WithMany().HasForeignKey(x => x.step_id);
            // Each history row belongs to one worker instance, and
            // cf_bp_worker_instances.cf_bp_worker_instance_history lists them.
            modelBuilder.Entity<cf_bp_worker_instance_history>().HasRequired(x => x.cf_bp_worker_instances).WithMany(t => t.cf_bp_worker_instance_history).HasForeignKey(x => x.instance_id);
            // The history row's submission is optional, and worker_instance_history on the
            // submission lists the rows that name it.
            modelBuilder.Entity<cf_bp_worker_instance_history>().HasOptional(x => x.submission).WithMany(t => t.worker_instance_history).HasForeignKey(x => x.submission_id);
            modelBuilder.Entity<cf_bp_worker_instance_history>().HasOptional(x => x.team).WithMany().HasForeignKey(x => x.team_id);
            // A worker instance always belongs to a main instance. It also always has a current
            // step, because current_step_id is required on the next line.
            modelBuilder.Entity<cf_bp_worker_instances>().HasRequired(x => x.cf_bp_main_instances).WithMany(t => t.cf_bp_worker_instances).HasForeignKey(x => x.bp_instance_id);
            modelBuilder.Entity<cf_bp_worker_instances>().HasRequired(x => x.cf_bp_steps).WithMany().HasForeignKey(x => x.current_step_id);
            // Each resume row is tied to a worker instance. draft_id may name a submission, whose
            // cf_bp_worker_instnc_to_resume lists those rows.
            modelBuilder.Entity<cf_bp_worker_instnc_to_resume>().HasRequired(x => x.cf_bp_worker_instances).WithMany(t => t.cf_bp_worker_instnc_to_resume).HasForeignKey(x => x.worker_instance_id);
            modelBuilder.Entity<cf_bp_worker_instnc_to_resume>().HasOptional(x => x.cf_submissions).WithMany(t => t.cf_bp_worker_instnc_to_resume).HasForeignKey(x => x.draft_id);
            modelBuilder.Entity<cf_bp_worker_instnc_to_resume>().HasOptional(x => x.task_owner_snapshot).WithMany().HasForeignKey(x => x.owner_snapshot_id);
            modelBuilder.Entity<cf_bp_worker_instnc_to_resume>().HasOptional(x => x.team).WithMany().HasForeignKey(x => x.team_id);
            // Only the team is mapped for the archive rows, as a one-way optional navigation.
            modelBuilder.Entity<cf_bp_worker_instnc_to_resume_archive>().HasOptional(x => x.team).WithMany().HasForeignKey(x => x.team_id);
            // A business process may name no volume (a null volume_id).
            // cf_volumes.cf_business_processes lists the processes that do name it.
            modelBuilder.Entity<cf_business_processes>().HasOptional(x => x.cf_volumes).WithMany(t => t.cf_business_processes).HasForeignKey(x => x.volume_id);
            modelBuilder.Entity<cf_external_dbtables>().HasRequired(x => x.cf_external_databases).WithMany(t => t.cf_external_dbtables).HasForeignKey(x => x.database_id);
            modelBuilder.Entity<cf_external_stored_procedures>().HasRequired(x => x.cf_external_databases).WithMany(t => t.cf_external_stored_procedures).HasForeignKey(x => x.database_id);
            modelBuilder.Entity<cf_field_column_mapping>().HasRequired(x => x.cf_fields).WithMany(t => t.cf_field_column_mapping).HasForeignKey(x => x.field_id);
            // A mapping row joins one field and one lookup rule, and both are required.
            modelBuilder.Entity<cf_field_column_mapping>().HasRequired(x => x.cf_lookup_rules).WithMany(t => t.cf_field_column_mapping).HasForeignKey(x => x.lookup_rule_id);
            modelBuilder.Entity<cf_fields>().HasOptional(x => x.cf_bp_dataset).WithMany(t => t.cf_fields).HasForeignKey(x => x.attribute_id);
            modelBuilder.Entity<cf_fields>().HasRequired(x => x.cf_forms).WithMany(t => t.cf_fields).HasForeignKey(x => x.form_id);
            // A field may be populated by a typed formula, and the formula's populated_fields
            // lists those fields.
            modelBuilder.Entity<cf_fields>().HasOptional(x => x.field_typed_formula).WithMany(t => t.populated_fields).HasForeignKey(x => x.field_typed_formula_id);
            // Each dataset attribute rests on one member of an entity, and member.cf_bp_dataset
            // lists the attributes built on it.
            modelBuilder.Entity<cf_bp_dataset>().HasRequired(x => x.member).WithMany(t => t.cf_bp_dataset).HasForeignKey(x => x.member_id);
            modelBuilder.Entity<cf_data_submissions>().HasRequired(x => x.cf_bp_steps).WithMany().HasForeignKey(x => x.step_id);
            // step_id points at the step form mapping, whose key is the step's own key (see the
            // shared-key mapping at the end).
            modelBuilder.Entity<cf_form_submissions>().HasOptional(x => x.cf_bp_step_form_mapping).WithMany().HasForeignKey(x => x.step_id);
            modelBuilder.Entity<cf_forms_updated_info>().HasRequired(x => x.cf_forms).WithMany(t => t.cf_forms_updated_info).HasForeignKey(x => x.form_id);
            modelBuilder.Entity<cf_lookup_rules>().HasRequired(x => x.cf_external_datasources).WithMany().HasForeignKey(x => x.external_datasource_id);
            modelBuilder.Entity<cf_lookup_tokens>().HasRequired(x => x.cf_lookup_rules).WithMany(t => t.cf_lookup_tokens).HasForeignKey(x => x.lookup_rule_id);
            modelBuilder.Entity<cf_rules>().HasRequired(x => x.cf_forms).WithMany(t => t.cf_rules).HasForeignKey(x => x.form_id);
            // bp_instance_id is nullable, so a submission can exist without a main instance.
            // GetSubmissionById's ALL mode includes this navigation, and it loads as null when the
            // key is empty.
            modelBuilder.Entity<cf_submissions>().HasOptional(x => x.cf_bp_main_instances).WithMany(t => t.cf_submissions).HasForeignKey(x => x.bp_instance_id);
            modelBuilder.Entity<cf_submissions>().HasRequired(x => x.cf_user_snapshot).WithMany().HasForeignKey(x => x.user_snapshot_id);
            modelBuilder.Entity<cf_tenant_group_mapping>().HasRequired(x => x.cf_usergroups).WithMany(t => t.cf_tenant_group_mapping).HasForeignKey(x => x.group_id);
            modelBuilder.Entity<cf_tenant_user_mapping>().HasRequired(x => x.cf_tenants).WithMany(t => t.cf_tenant_user_mapping).HasForeignKey(x => x.tenant_id);
            // A tenant-user mapping may have a null user_id, so the cf_users navigation can be
            // null.
            modelBuilder.Entity<cf_tenant_user_mapping>().HasOptional(x => x.cf_users).WithMany(t => t.cf_tenant_user_mapping).HasForeignKey(x => x.user_id);
            modelBuilder.Entity<cf_theme>().HasOptional(x => x.logo).WithMany(l => l.cf_theme).HasForeignKey(x => x.logo_id);
            // A snapshot may name no user, and cf_users.cf_user_snapshot lists the snapshots that
            // do name one.
            modelBuilder.Entity<cf_user_snapshot>().HasOptional(x => x.cf_users).WithMany(t => t.cf_user_snapshot).HasForeignKey(x => x.user_id);
            modelBuilder.Entity<cf_usergroups_in_role>().HasOptional(x => x.cf_roles).WithMany().HasForeignKey(x => x.role_id);
            modelBuilder.Entity<cf_usergroups_in_role>().HasRequired(x => x.cf_usergroups).WithMany(t => t.cf_usergroups_in_role).HasForeignKey(x => x.group_id);
            modelBuilder.Entity<cf_users_in_role>().HasRequired(x => x.cf_roles).WithMany().HasForeignKey(x => x.role_id);
            modelBuilder.Entity<cf_users_in_role>().HasRequired(x => x.cf_users).WithMany(t => t.cf_users_in_role).HasForeignKey(x => x.user_id);
            modelBuilder.Entity<dashboard>().HasRequired(x => x.cf_business_processes).WithMany(t => t.dashboard).HasForeignKey(x => x.bp_id);
            modelBuilder.Entity<dashboard_security>().HasRequired(x => x.dashboard).WithMany(t => t.dashboard_security).HasForeignKey(x => x.dash_id);
            // A member has two links to entity. entity_associated is optional: it is the entity a
            // complex member holds, and its inverse is references. parent_entity, on the next
            // line, is required, and its inverse is members. MemberFactory sets parent_entity.
            modelBuilder.Entity<member>().HasOptional(x => x.entity_associated).WithMany(t => t.references).HasForeignKey(x => x.entity_associated_id);
            modelBuilder.Entity<member>().HasRequired(x => x.parent_entity).WithMany(t => t.members).HasForeignKey(x => x.parent_entity_id);
            // Each schedule requires a subview. The navigation is one-way, so a subview does not
            // list its schedules.
            modelBuilder.Entity<report_email_scheduling>().HasRequired(x => x.report_subview).WithMany().HasForeignKey(x => x.subview_id);
            // the view's subviews are the report's (report_subview.view_id names the view profile, not a row of the view)
            modelBuilder.Entity<cf_v_reports_with_fav>().Ignore(x => x.subviews);
            // A team always belongs to a tenant. The navigation is one-way, so tenants do not list
            // their teams.
            modelBuilder.Entity<team>().HasRequired(x => x.cf_tenants).WithMany().HasForeignKey(x => x.tenant_id);
            modelBuilder.Entity<team>().HasOptional(x => x.cf_updated_by_usersnapshot).WithMany().HasForeignKey(x => x.updated_by_snapshotid);
            // A team_member row joins one user and one team, and both are required. Each side
            // lists its rows as team_member.
            modelBuilder.Entity<team_member>().HasRequired(x => x.cf_users).WithMany(t => t.team_member).HasForeignKey(x => x.user_id);
            modelBuilder.Entity<team_member>().HasRequired(x => x.team).WithMany(t => t.team_member).HasForeignKey(x => x.team_id);
            // A team role's team may be null, and team.team_role lists the roles that name a team.
            modelBuilder.Entity<team_role>().HasOptional(x => x.team).WithMany(t => t.team_role).HasForeignKey(x => x.team_id);
            // A step's form mapping shares the step's key.
            modelBuilder.Entity<cf_bp_steps>().HasOptional(s => s.cf_bp_step_form_mapping).WithRequired(m => m.cf_bp_steps);
            // An API session shares the key of the web session it was signed in with (sess_id is the session's id).
            modelBuilder.Entity<cf_api_session>().HasRequired(a => a.cf_sessions).WithOptional();
            // A worker instance points at its parent and at the instance it came from.
            modelBuilder.Entity<cf_bp_worker_instances>().HasOptional(w => w.cf_bp_worker_instances_prev).WithMany(w => w.cf_bp_worker_instances_next).Map(m => m.MapKey("prev_instance_id"));
        }

        /// <summary>
        /// Each set below maps to the table or view of the same name as its type, because
        /// pluralizing is off. cf_security_changes is declared in another part of this class.
        /// </summary>
        public virtual DbSet<attributes_grouping_key> attributes_grouping_key { get; set; }
        public virtual DbSet<attributes_grouping_map> attributes_grouping_map { get; set; }
        public virtual DbSet<bp_instance_error> bp_instance_error { get; set; }
        public virtual DbSet<business_rule> business_rule { get; set; }
        /// <summary>
        /// Each API session row shares the key of its cf_sessions row, as configured at the end of
        /// OnModelCreating.
        /// </summary>
        public virtual DbSet<cf_api_session> cf_api_session { get; set; }
        public virtual DbSet<cf_api_basic_auth> cf_api_basic_auth { get; set; }
        public virtual DbSet<cf_api_oauth> cf_api_oauth { get; set; }
        public virtual DbSet<cf_api_query_string_auth> cf_api_query_string_auth { get; set; }
        public virtual DbSet<cf_authorization_objects> cf_authorization_objects { get; set; }
        public virtual DbSet<cf_blobcache> cf_blobcache { get; set; }
        /// <summary>
        /// Attachments link to values through the cf_bp_data_attachment_mapping table, which has no
        /// set of its own. The link is read and written through the navigations on both sides.
        /// </summary>
        public virtual DbSet<cf_bp_attachment_data> cf_bp_attachment_data { get; set; }
        public virtual DbSet<cf_bp_chart_config> cf_bp_chart_config { get; set; }
        public virtual DbSet<cf_bp_collection_attributes> cf_bp_collection_attributes { get; set; }
        public virtual DbSet<cf_bp_custom_errors> cf_bp_custom_errors { get; set; }
        public virtual DbSet<cf_bp_data> cf_bp_data { get; set; }
        public virtual DbSet<cf_bp_dataset> cf_bp_dataset { get; set; }
        public virtual DbSet<cf_bp_dataset_collections> cf_bp_dataset_collections { get; set; }
        public virtual DbSet<cf_bp_section_attributes> cf_bp_section_attributes { get; set; }
        public virtual DbSet<cf_bp_instance_approvers> cf_bp_instance_approvers { get; set; }
        public virtual DbSet<cf_bp_lfrepo_profiles> cf_bp_lfrepo_profiles { get; set; }
        public virtual DbSet<cf_bp_main_instances> cf_bp_main_instances { get; set; }
        public virtual DbSet<cf_bp_milestones> cf_bp_milestones { get; set; }
        public virtual DbSet<cf_bp_non_executables> cf_bp_non_executables { get; set; }
        public virtual DbSet<cf_bp_processes> cf_bp_processes { get; set; }
        public virtual DbSet<cf_bp_signals> cf_bp_signals { get; set; }
        public virtual DbSet<cf_bp_static_reports> cf_bp_static_reports { get; set; }
        /// <summary>
        /// Each step form mapping row shares the key of its step, so it is found by the step id.
        /// </summary>
        public virtual DbSet<cf_bp_step_form_mapping> cf_bp_step_form_mapping { get; set; }
        public virtual DbSet<cf_bp_steps> cf_bp_steps { get; set; }
        public virtual DbSet<cf_bp_swimming_lanes> cf_bp_swimming_lanes { get; set; }
        public virtual DbSet<cf_bp_task_reminders> cf_bp_task_reminders { get; set; }
        public virtual DbSet<cf_bp_transitions> cf_bp_transitions { get; set; }
        public virtual DbSet<cf_bp_worker_instance_history> cf_bp_worker_instance_history { get; set; }
        public virtual DbSet<cf_bp_worker_instances> cf_bp_worker_instances { get; set; }
        public virtual DbSet<cf_bp_worker_instnc_to_resume> cf_bp_worker_instnc_to_resume { get; set; }
        public virtual DbSet<cf_bp_worker_instnc_to_resume_archive> cf_bp_worker_instnc_to_resume_archive { get; set; }
        public virtual DbSet<cf_business_processes> cf_business_processes { get; set; }
        public virtual DbSet<cf_external_databases> cf_external_databases { get; set; }
        public virtual DbSet<cf_external_database_security> cf_external_database_security { get; set; }
        public virtual DbSet<cf_external_datasources> cf_external_datasources { get; set; }
        public virtual DbSet<cf_field_column_mapping> cf_field_column_mapping { get; set; }
        public virtual DbSet<cf_fields> cf_fields { get; set; }
        public virtual DbSet<cf_form_submissions> cf_form_submissions { get; set; }
        public virtual DbSet<cf_forms> cf_forms { get; set; }
        public virtual DbSet<cf_lfdb> cf_lfdb { get; set; }
        public virtual DbSet<cf_download_authkey> cf_download_authkey { get; set; }
        public virtual DbSet<cf_ldap_server_profiles> cf_ldap_server_profiles { get; set; }
        public virtual DbSet<cf_lookup_parent_fields> cf_lookup_parent_fields { get; set; }
        public virtual DbSet<cf_lookup_populated_fields> cf_lookup_populated_fields { get; set; }
        public virtual DbSet<cf_lookup_rules> cf_lookup_rules { get; set; }
        public virtual DbSet<cf_forms_updated_info> cf_forms_updated_info { get; set; }
        public virtual DbSet<cf_lookup_tokens> cf_lookup_tokens { get; set; }
        public virtual DbSet<cf_options> cf_options { get; set; }
        public virtual DbSet<cf_roles> cf_roles { get; set; }
        public virtual DbSet<cf_rule_criterion> cf_rule_criterion { get; set; }
        public virtual DbSet<cf_rule_target> cf_rule_target { get; set; }
        public virtual DbSet<cf_rules> cf_rules { get; set; }
        public virtual DbSet<cf_sessions> cf_sessions { get; set; }
        public virtual DbSet<cf_session_variables> cf_session_variables { get; set; }
        public virtual DbSet<cf_settings> cf_settings { get; set; }
        public virtual DbSet<cf_stl_access_tokens> cf_stl_access_tokens { get; set; }
        public virtual DbSet<cf_submissions> cf_submissions { get; set; }
        public virtual DbSet<cf_templates> cf_templates { get; set; }
        public virtual DbSet<cf_tenant_group_mapping> cf_tenant_group_mapping { get; set; }
        public virtual DbSet<cf_tenant_user_mapping> cf_tenant_user_mapping { get; set; }
        public virtual DbSet<cf_tenants> cf_tenants { get; set; }
        public virtual DbSet<cf_theme> cf_theme { get; set; }
        public virtual DbSet<cf_thumbnails> cf_thumbnails { get; set; }
        public virtual DbSet<cf_timers> cf_timers { get; set; }
        public virtual DbSet<task_reminder_timers> task_reminder_timers { get; set; }
        public virtual DbSet<cf_user_profile> cf_user_profile { get; set; }
        public virtual DbSet<cf_user_snapshot> cf_user_snapshot { get; set; }
        public virtual DbSet<cf_usergroups> cf_usergroups { get; set; }
        public virtual DbSet<cf_usergroups_in_role> cf_usergroups_in_role { get; set; }
        public virtual DbSet<cf_users> cf_users { get; set; }
        public virtual DbSet<cf_users_in_role> cf_users_in_role { get; set; }
        public virtual DbSet<cf_users_sign_up> cf_users_sign_up { get; set; }
        public virtual DbSet<cf_v_milestone_totals> cf_v_milestone_totals { get; set; }
        public virtual DbSet<cf_v_operational_approver_totals> cf_v_operational_approver_totals { get; set; }
        public virtual DbSet<cf_v_operational_tasks> cf_v_operational_tasks { get; set; }
        /// <summary>
        /// This type's subviews property is not mapped, so rows load without it.
        /// </summary>
        public virtual DbSet<cf_v_reports_with_fav> cf_v_reports_with_fav { get; set; }
        public virtual DbSet<cf_v_signup_user_in_role> cf_v_signup_user_in_role { get; set; }
        public virtual DbSet<cf_v_user_performance> cf_v_user_performance { get; set; }
        public virtual DbSet<cf_view_profile_by_bp> cf_view_profile_by_bp { get; set; }
        public virtual DbSet<cf_view_security> cf_view_security { get; set; }
        /// <summary>
        /// PrepareEntriesForFileMigration adds rows here, and GetAttachmentIdListByMigrationId
        /// reads a row's bp_id to find the attachments to move.
        /// </summary>
        public virtual DbSet<cf_volume_migration> cf_volume_migration { get; set; }
        public virtual DbSet<cf_volumes> cf_volumes { get; set; }
        public virtual DbSet<dashboard> dashboard { get; set; }
        public virtual DbSet<dashboard_favorite> dashboard_favorite { get; set; }
        public virtual DbSet<cf_user_profile_by_bp> cf_user_profile_by_bp { get; set; }
        public virtual DbSet<dashboard_security> dashboard_security { get; set; }
        public virtual DbSet<dataset_typed_formula> dataset_typed_formula { get; set; }
        public virtual DbSet<draft_lockout_data> draft_lockout_data { get; set; }
        public virtual DbSet<email_approval_to_resume> email_approval_to_resume { get; set; }
        public virtual DbSet<email_report_timer> email_report_timer { get; set; }
        public virtual DbSet<entity> entity { get; set; }
        public virtual DbSet<field_typed_formula> field_typed_formula { get; set; }
        public virtual DbSet<file_table> file_table { get; set; }
        public virtual DbSet<formula> formula { get; set; }
        public virtual DbSet<global_lfrepo_profiles> global_lfrepo_profiles { get; set; }
        public virtual DbSet<global_lfrepo_profile_security> global_lfrepo_profile_security { get; set; }
        public virtual DbSet<landing> landing { get; set; }
        public virtual DbSet<list> list { get; set; }
        public virtual DbSet<list_option> list_option { get; set; }
        public virtual DbSet<logo> logo { get; set; }
        public virtual DbSet<member> member { get; set; }
        public virtual DbSet<payment_gateway> payment_gateway { get; set; }
        public virtual DbSet<prediction_engine_security> prediction_engine_security { get; set; }
        public virtual DbSet<prediction_engines> prediction_engines { get; set; }
        public virtual DbSet<report_email_scheduling> report_email_scheduling { get; set; }
        public virtual DbSet<report_email_scheduling_favorite> report_email_scheduling_favorite { get; set; }
        public virtual DbSet<report_subview> report_subview { get; set; }
        public virtual DbSet<round_robin_distribution> round_robin_distribution { get; set; }
        public virtual DbSet<simulation_beta_distribution> simulation_beta_distribution { get; set; }
        public virtual DbSet<simulation_bp_definition> simulation_bp_definition { get; set; }
        public virtual DbSet<simulation_configuration> simulation_configuration { get; set; }
        public virtual DbSet<simulation_task> simulation_task { get; set; }
        public virtual DbSet<static_report_data> static_report_data { get; set; }
        public virtual DbSet<static_report_favorite> static_report_favorite { get; set; }
        public virtual DbSet<static_report_generation_progress> static_report_generation_progress { get; set; }
        public virtual DbSet<static_report_process_mapping> static_report_process_mapping { get; set; }
        public virtual DbSet<static_report_security> static_report_security { get; set; }
        public virtual DbSet<submission_extended_data> submission_extended_data { get; set; }
        public virtual DbSet<submission_recovery> submission_recovery { get; set; }
        public virtual DbSet<team> team { get; set; }
        public virtual DbSet<team_member> team_member { get; set; }
        public virtual DbSet<team_role> team_role { get; set; }
        public virtual DbSet<v_dashboard> v_dashboard { get; set; }
        public virtual DbSet<v_total_cycle_by_milestone> v_total_cycle_by_milestone { get; set; }
        public virtual DbSet<wfcallback_recovery> wfcallback_recovery { get; set; }
        public virtual DbSet<workflow_server> workflow_server { get; set; }
    }
}
