/*
 * Maps one business process row between the entity model and a serializable contract. Reading
 * starts at GetDataFromDb, which either takes a loaded row or opens a FormsEntities context to
 * fetch one by id. It then hands off to GetAllDataFromDb with the caller's selected element names,
 * if any, so that only those properties are filled. Child processes are loaded only on request,
 * while the external table list and GetImportDataFromDb always run. WriteDataToDb copies the
 * scalar values back and, with cascade, builds new entities for processes, steps and forms, links
 * them by id, and then attaches external data sources.
 */
using QuaraZo.EntityModels;
using QuaraZo.Api.InternalObject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "businessprocess", Namespace = "")]
    public partial class BusinessProcess : BaseModel
    {
        /// <summary>
        /// Every member of this contract has EmitDefaultValue = false. A property left at its
        /// default, such as an unselected field that GetAllDataFromDb set to 0, null or false, is
        /// therefore left out of the serialized output.
        /// </summary>
        [DataMember(Order = 0, Name = "id", EmitDefaultValue = false)]
        public int Id { get; set; }

        [DataMember(Order = 1, Name = "createdby", EmitDefaultValue = false)]
        public string CreatedBy { get; set; }

        [DataMember(Order = 2, Name = "dateCreated", EmitDefaultValue = false)]
        public DateTime? DateCreated { get; set; }

        [DataMember(Order = 3, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 4, Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(Order = 5, Name = "updatedby", EmitDefaultValue = false)]
        public string UpdatedBy { get; set; }

        [DataMember(Order = 6, Name = "dateUpdated", EmitDefaultValue = false)]
        public DateTime? DateUpdated { get; set; }

        /// <summary>
        /// Like the other flags, this is kept in the row as a short, which WriteDataToDb sets to 1
        /// or 0.
        /// </summary>
        [DataMember(Order = 7, Name = "isActivated", EmitDefaultValue = false)]
        public bool IsActivated { get; set; }

        [DataMember(Order = 8, Name = "isDeleted", EmitDefaultValue = false)]
        public bool IsDeleted { get; set; }

        [DataMember(Order = 9, Name = "isArchived", EmitDefaultValue = false)]
        public bool IsArchived { get; set; }

        /// <summary>
        /// Stays null unless GetAllDataFromDb runs with IncludeProcesses, and is then absent from
        /// the output. WriteDataToDb with cascade calls Find on it, so it must be filled there.
        /// </summary>
        [DataMember(Order = 10, Name = "Processes", EmitDefaultValue = false)]
        public ProcessList Processes { get; set; }

        [DataMember(Order = 11, Name = "statusupdatedby", EmitDefaultValue = false)]
        public string StatusUpdatedBy { get; set; }

        [DataMember(Order = 12, Name = "statusdateUpdated", EmitDefaultValue = false)]
        public DateTime? StatusDateUpdated { get; set; }

        [DataMember(Order = 13, Name = "UpdateOption", EmitDefaultValue = false)]
        public short? UpdateOption { get; set; }

        [DataMember(Order = 14, Name = "externalDatasource", EmitDefaultValue = false)]
        public ExternalDatabaseList ExternalDatabaseList { get; set; }

        [DataMember(Order = 15, Name = "isSaveToLF", EmitDefaultValue = false)]
        public bool IsSaveToLF { get; set; }

        [DataMember(Order = 16, Name = "isTriggerPublic", EmitDefaultValue = false)]
        public bool IsTriggerPublic { get; set; }

        [DataMember(Order = 17, Name = "saveToLFFormat", EmitDefaultValue = false)]
        public short SaveToLFFormat { get; set; }

        [DataMember(Order = 18, Name = "isSaveToLFIncluded", EmitDefaultValue = false)]
        public bool IsSaveToLFFormatIncluded { get; set; }

        [DataMember(Order = 19, Name = "styleJson", EmitDefaultValue = false)]
        public string StyleJson { get; set; }
        public BusinessProcess() { }

        /// <summary>
        /// This is the entry point when the row is already loaded. A null row returns with every
        /// property unchanged. When the parameter options carry a list of selected element names,
        /// only those properties are filled; otherwise every column is copied.
        /// </summary>
        public void GetDataFromDb(cf_business_processes cf_bp, bool IncludeProcesses, Dictionary<Int32, List<Int32>> CollectionofProcesses = null)
        {
            if (cf_bp == null)
                return;

            //get the element names selected by the user
            if (HasParameterOptions && (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected != null)
            {
                GetAllDataFromDb(cf_bp, (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected, IncludeProcesses, CollectionofProcesses);
                return;
            }

            GetAllDataFromDb(cf_bp, null, IncludeProcesses, CollectionofProcesses);
        }

        //get the data from the database
        public void GetDataFromDb(int bp_id, bool IncludeProcesses, Dictionary<Int32, List<Int32>> CollectionofProcesses = null)
        {
            // The context is stored in the inherited _DB field and disposed when the block ends.
            // The nested call walks the row's related collections, so it has to run while the
            // context is still open.
            using (_DB = new FormsEntities())
            {
                // FirstOrDefault yields null when no row has this id, and the overload above turns
                // that into a no-op.
                var cf_bp = (from bp in _DB.cf_business_processes where bp.bp_id == bp_id select bp).FirstOrDefault();
                GetDataFromDb(cf_bp, IncludeProcesses, CollectionofProcesses);
            }
        }

        /// <summary>
        /// Each assignment follows one pattern. With no selection list, the column is copied as is.
        /// With a list, PropertyHelper.IsSelected decides per property, and an unselected property
        /// gets its type's default. For example, if IsSelected reports only Name, then Name is read
        /// from the row, Id becomes 0 and CreatedBy becomes null.
        /// </summary>
        public void GetAllDataFromDb(cf_business_processes cf_bp, string[] elementsSelected, bool IncludeProcesses, Dictionary<Int32, List<Int32>> CollectionofProcesses = null)
        {
            Id = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, int>(this, f => f.Id, elementsSelected) ? cf_bp.bp_id : 0 : cf_bp.bp_id;
            CreatedBy = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, string>(this, f => f.CreatedBy, elementsSelected) ? cf_bp.created_by : null : cf_bp.created_by;
            DateCreated = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, DateTime?>(this, f => f.DateCreated, elementsSelected) ? cf_bp.date_created : null : cf_bp.date_created;
            Name = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, string>(this, f => f.Name, elementsSelected) ? cf_bp.name : null : cf_bp.name;
            Description = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, string>(this, f => f.Description, elementsSelected) ? cf_bp.description : null : cf_bp.description;
            UpdatedBy = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, string>(this, f => f.UpdatedBy, elementsSelected) ? cf_bp.updated_by : null : cf_bp.updated_by;
            DateUpdated = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, DateTime?>(this, f => f.DateUpdated, elementsSelected) ? cf_bp.date_updated : null : cf_bp.date_updated;
            IsActivated = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, bool>(this, f => f.IsActivated, elementsSelected) ? cf_bp.is_activated != 0 : false : cf_bp.is_activated == 1;
            IsDeleted = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, bool>(this, f => f.IsDeleted, elementsSelected) ? cf_bp.is_deleted != 0 : false : cf_bp.is_deleted == 1;
            IsArchived = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, bool>(this, f => f.IsArchived, elementsSelected) ? cf_bp.is_archived != 0 : false : cf_bp.is_archived == 1;
            StatusUpdatedBy = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, string>(this, f => f.StatusUpdatedBy, elementsSelected) ? cf_bp.status_updated_by : null : cf_bp.status_updated_by;
            StatusDateUpdated = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, DateTime?>(this, f => f.StatusDateUpdated, elementsSelected) ? cf_bp.status_date_updated : null : cf_bp.status_date_updated;
            UpdateOption = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, short?>(this, f => f.UpdateOption, elementsSelected) ? cf_bp.update_option : null : cf_bp.update_option;
            IsSaveToLF = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, bool>(this, f => f.IsSaveToLF, elementsSelected) ? cf_bp.is_savetolf != 0 : false : cf_bp.is_savetolf == 1;
            IsTriggerPublic = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, bool>(this, f => f.IsTriggerPublic, elementsSelected) ? cf_bp.is_triggerpublic != 0 : false : cf_bp.is_triggerpublic == 1;
            // The (short)0 cast keeps both branches of the inner conditional typed as short.
            SaveToLFFormat = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, short>(this, f => f.SaveToLFFormat, elementsSelected) ? cf_bp.savetolf_format : (short)0 : cf_bp.savetolf_format;
            IsSaveToLFFormatIncluded = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, bool>(this, f => f.IsSaveToLFFormatIncluded, elementsSelected) ? cf_bp.is_savetolf_xml_included != 0 : false : cf_bp.is_savetolf_xml_included == 1;
            StyleJson = elementsSelected != null ? PropertyHelper.IsSelected<BusinessProcess, string>(this, f => f.StyleJson, elementsSelected) ? cf_bp.style_json : null : cf_bp.style_json;

            
            // Without a map, every row in the entity's process collection whose bp_id matches is
            // loaded, passing true. With a map, each key is passed to Process.GetDataFromDb along
            // with its list of ids, in the dictionary's order, and no other process is read.
            if (IncludeProcesses)
            {
                Processes = new ProcessList();
                if (CollectionofProcesses == null)
                {
                    foreach (var p in cf_bp.cf_bp_processes.Where(p => p.bp_id == cf_bp.bp_id).ToList())
                    {
                        var process = new Process();
                        process.GetDataFromDb(p, true);
                        Processes.Add(process);
                    }
                }
                else
                {
                    foreach (var collectionOfProcessId in CollectionofProcesses)
                    {
                        var process = new Process();
                        process.GetDataFromDb(collectionOfProcessId.Key, true, collectionOfProcessId.Value);
                        Processes.Add(process);
                    }

                }
            }
            // These two calls run regardless of the selection list and of IncludeProcesses.
            ExternalDatabaseList = new ExternalDatabaseList(cf_bp);
            GetImportDataFromDb(cf_bp);

        }

        /// <summary>
        /// Without cascade, only the scalar columns are copied onto cf_bp, and its related
        /// collections are left as they are. Id is written too, so the entity takes whatever id the
        /// contract carries.
        /// </summary>
        public void WriteDataToDb(cf_business_processes cf_bp, bool cascade = false, Dictionary<String, String> Warnings = null)
        {
            cf_bp.bp_id = Id;
            cf_bp.created_by = CreatedBy;
            cf_bp.date_created = DateCreated;
            cf_bp.name = Name;
            cf_bp.description = Description;
            cf_bp.updated_by = UpdatedBy;
            cf_bp.date_updated = DateUpdated;
            cf_bp.update_option = UpdateOption;
            cf_bp.status_date_updated = StatusDateUpdated;
            cf_bp.status_updated_by = StatusUpdatedBy;
            cf_bp.update_option = UpdateOption;
            cf_bp.is_archived = (short)(IsArchived ? 1 : 0);
            cf_bp.is_activated = (short)(IsActivated ? 1 : 0);
            cf_bp.is_deleted = (short)(IsDeleted ? 1 : 0);
            cf_bp.is_savetolf = (short)(IsSaveToLF ? 1 : 0);
            cf_bp.is_triggerpublic = (short)(IsTriggerPublic ? 1 : 0);
            cf_bp.savetolf_format = SaveToLFFormat;
            cf_bp.is_savetolf_xml_included = (short)(IsSaveToLFFormatIncluded ? 1 : 0);
            cf_bp.style_json = StyleJson;

            // processes maps each contract ProcessId to its new entity so that ids can later
            // become navigation links. steps, forms and datasets start empty and nothing in this
            // method adds to them, so their contents come only from the Process and form writers
            // they are passed to.
            if (cascade)
            {
                var processes = new Dictionary<Nullable<Int32>, cf_bp_processes>();
                var steps = new Dictionary<Int32, cf_bp_steps>();
                var forms = new Dictionary<Int32, cf_forms>();
                var datasets = new Dictionary<String, cf_bp_dataset>();
                //find the root process
                var root_p = Processes.Find((i) => { return !i.RootProcessId.HasValue; });
                // Find returns the first process with no RootProcessId. That process is written
                // first, with no root entity, so that the sub processes below can be given both it
                // and its new entity. Any further process without a RootProcessId is neither the
                // root nor written by the loop below.
                var cf_rootP = new cf_bp_processes();
                root_p.WriteDataToDb(cf_rootP, null,
                    null,
                    steps,
                    forms,
                    datasets, 
                    cascade,
                    Warnings);

                // Dictionary.Add throws on a duplicate key, so each process in the list needs a
                // distinct ProcessId.
                processes.Add(root_p.ProcessId, cf_rootP);
                cf_bp.cf_bp_processes.Add(cf_rootP);

                //now let's do the sub processes
                foreach (var p in Processes)
                {
                    if (p.RootProcessId.HasValue)
                    {
                        var cf_p = new cf_bp_processes();
                        p.WriteDataToDb(cf_p, cf_rootP,
                            root_p,
                            steps,
                            forms,
                            datasets,
                            cascade,
                            Warnings);
                        processes.Add(p.ProcessId, cf_p);
                        cf_bp.cf_bp_processes.Add(cf_p);
                    }
                }

                //and finally, the forms
                foreach (var f in root_p.Forms)
                {
                    // Only the root process's forms are written here, and each is added to the
                    // root entity. A form whose FormId is already a key in forms is skipped; only
                    // the process writers above can have added such a key.
                    if (!forms.ContainsKey(f.FormId))
                    {
                        var cf_f = new cf_forms();
                        f.WriteDataToDb(cf_f, cascade, datasets, Warnings, true);
                        cf_rootP.cf_forms.Add(cf_f);
                    }
                }

                //and now set the parent and root processes
                foreach (var s in steps)
                {
                    // A step that calls a sub process gets its navigation property pointed at that
                    // process's new entity. A subprocess_id with no matching process is left
                    // unlinked.
                    if (s.Value.subprocess_id.HasValue && processes.ContainsKey(s.Value.subprocess_id))
                        s.Value.cf_bp_subprocesses_called = processes[s.Value.subprocess_id];
                }

                // Root and parent ids are resolved through the same map, but without the
                // ContainsKey check used for steps. Every such id must therefore belong to a
                // process in this list, or the indexer throws KeyNotFoundException.
                foreach (var p in processes)
                {
                    if (p.Value.root_process_id.HasValue)
                        p.Value.cf_bp_processes_root = processes[p.Value.root_process_id];

                    if (p.Value.parent_process_id.HasValue)
                        p.Value.cf_bp_processes_parent = processes[p.Value.parent_process_id];
                }

                //external database if admin

                if (QuaraZo.CommonUtils.LfFormsRoles.Current.IsUserInRole(E_Forms.Infrastructure.FormsAppContext.Current, QuaraZo.CommonUtils.FormsBusinessProcessRole.SYSTEM_ADMIN))
                {
                    // External data sources are attached only for a user in the system admin role.
                    // Each entry is looked up by server, database, table name and user, and
                    // entries with no match are dropped.
                    foreach (var ds in ExternalDatabaseList)
                    {
                        var cf_ds = cf_external_datasources.GetExternalDatasourceByParams(E_Forms.Infrastructure.FormsAppContext.Current, ds.Server, ds.Database, ds.TableName, ds.User);
                        if (cf_ds != null)
                            cf_bp.cf_external_datasources.Add(cf_ds);
                    }
                }
            }
        }

    }
}
