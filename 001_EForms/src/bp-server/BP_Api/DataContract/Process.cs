/*
 * Maps a business process between its cf_bp_processes database entity and the serialized process
 * contract, together with its datasets, dataset collections, transitions, steps and forms. Reading
 * goes through GetDataFromDb, which can load by id and honours an optional element selection from
 * the parameter options. It builds the child lists only when asked. WriteDataToDb copies the
 * scalar fields back and, when cascading, creates child entities in a fixed order: dataset
 * collections, attributes, transitions, then steps with their forms, while filling caller-supplied
 * dictionaries of steps, forms and datasets and cleaning step definitions of form ids and of
 * approvers who cannot be resolved.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.Api.InternalObject;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using E_Forms.Infrastructure;
using System.IO;
using QuaraZo.Api.Models.ParameterOptions;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "process", Namespace = "")]
    public partial class Process : BaseModel
    {
        /// <summary>
        /// gets or sets the process id
        /// </summary>
        [DataMember(Order = 0, Name = "processId", EmitDefaultValue = false)]
        public int ProcessId { get; set; }

        /// <summary>
        /// gets or sets the bp id for the process
        /// </summary>
        [DataMember(Order = 1, Name = "businessProcessId", EmitDefaultValue = false)]
        public Nullable<int> BusinessProcessId { get; set; }

        /// <summary>
        /// gets or sets the namespace for the process
        /// </summary>
        [DataMember(Order = 2, Name = "namespace", EmitDefaultValue = false)]
        public string Namespace { get; set; }

        /// <summary>
        /// gets or sets the process name for the process
        /// </summary>
        [DataMember(Order = 3, Name = "processName", EmitDefaultValue = false)]
        public string ProcessName { get; set; }

        /// <summary>
        /// gets or sets the full name
        /// </summary>
        [DataMember(Order = 4, Name = "fullName", EmitDefaultValue = false)]
        public string FullName { get; set; }

        /// <summary>
        /// gets or sets the description
        /// </summary>
        [DataMember(Order = 5, Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }

        /// <summary>
        /// gets or sets if this process is global
        /// </summary>
        [DataMember(Order = 6, Name = "isGlobal", EmitDefaultValue = false)]
        public bool IsGlobal { get; set; }

        /// <summary>
        /// gets or sets the parent process id
        /// </summary>
        [DataMember(Order = 7, Name = "parentProcessId", EmitDefaultValue = false)]
        public Nullable<int> ParentProcessId { get; set; }

        /// <summary>
        /// gets or sets the root process id
        /// </summary>
        [DataMember(Order = 8, Name = "rootProcessId", EmitDefaultValue = false)]
        public Nullable<int> RootProcessId { get; set; }

        /// <summary>
        /// gets or sets if this process is activated
        /// </summary>
        [DataMember(Order = 9, Name = "isActivated", EmitDefaultValue = false)]
        public bool IsActivated { get; set; }

        /// <summary>
        /// gets or sets if this process is deleted
        /// </summary>
        [DataMember(Order = 10, Name = "isDeleted", EmitDefaultValue = false)]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// gets or sets the process type
        /// </summary>
        [DataMember(Order = 11, Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        /// <summary>
        /// Steps, forms, transitions, dataset attributes and dataset collections stay null unless
        /// GetAllDataFromDb runs with PopulateInternal true, and a cascading WriteDataToDb iterates
        /// all of them, so they must be set before such a write.
        /// </summary>
        [DataMember(Order = 12, Name = "steps", EmitDefaultValue = false)]
        public Api.DataContract.StepList Steps { get; set; }

        [DataMember(Order = 13, Name = "forms", EmitDefaultValue = false)]
        public Api.DataContract.FormList Forms { get; set; }

        [DataMember(Order = 14, Name = "transitions", EmitDefaultValue = false)]
        public Api.DataContract.TransitionList Transitions { get; set; }

        /// <summary>
        /// Serialized under the name datasets although it holds dataset attributes; a group
        /// attribute appears here once, under its base name.
        /// </summary>
        [DataMember(Order = 15, Name = "datasets", EmitDefaultValue = false)]
        public Api.DataContract.DatasetAttributeList DatasetAttributes { get; set; }

        [DataMember(Order = 16, Name = "datasetcollections", EmitDefaultValue = false)]
        public Api.DataContract.DatasetCollectionList DatasetCollections { get; set; }

        [DataMember(Order = 17, Name = "styleJson", EmitDefaultValue = false)]
        public string StyleJson { get; set; }

        public Process() { }

        /// <summary>
        /// Populates this object from the cf_bp_processes Entity
        /// </summary>
        /// <param name="cf_p"></param>
        /// <param name="IncludeSteps"></param>
        /// <param name="CollectionofSteps"></param>
        public void GetDataFromDb(QuaraZo.EntityModels.cf_bp_processes cf_p, bool IncludeSteps, List<int> CollectionofSteps = null)
        {
            // A missing entity, for instance from an unknown id in the overload below, leaves
            // every property as it was.
            if (cf_p == null)
            {
                return;
            }
            // With parameter options of type FieldDefinitionOptions and a non-null
            // ElementSelected, only the named elements are filled; in any other case everything is
            // loaded.
            if (this.HasParameterOptions)
            {
                FieldDefinitionOptions f = this.parameterOptions as FieldDefinitionOptions;
                if (f.ElementSelected != null)
                {
                    this.GetAllDataFromDb(cf_p, f.ElementSelected, IncludeSteps, CollectionofSteps);
                    return;
                }
            }
            this.GetAllDataFromDb(cf_p, null, IncludeSteps, CollectionofSteps);
            return;
        }

        /// <summary>
        /// Populates this object with data from the database based on the process id.
        /// </summary>
        /// <param name="p_id"></param>
        /// <param name="IncludeSteps"></param>
        /// <param name="CollectionofSteps"></param>
        public void GetDataFromDb(int p_id, bool IncludeSteps, List<int> CollectionofSteps = null)
        {
            // The context is assigned to the inherited _DB field and disposed at the end of the
            // block, so the lookup and the whole population, child collections included, run while
            // it is open.
            using (_DB = new QuaraZo.EntityModels.FormsEntities())
            {
                // FirstOrDefault gives null when no process has the id, which the other overload
                // turns into a no-op.
                this.GetDataFromDb(_DB.cf_bp_processes.Where(p => p.process_id == p_id).FirstOrDefault(), IncludeSteps, CollectionofSteps);
            }
        }

        /// <summary>
        /// Populates this object from the cf_bp_process Entity. It returns all database information if elementsSelected is null, otherwise it will return the elements specified in this list.
        /// </summary>
        /// <param name="cf_p"></param>
        /// <param name="elementsSelected"></param>
        /// <param name="PopulateInternal"></param>
        /// <param name="CollectionofSteps"></param>
        public void GetAllDataFromDb(QuaraZo.EntityModels.cf_bp_processes cf_p, string[] elementsSelected, bool PopulateInternal, List<int> CollectionofSteps = null)
        {
            // Each property follows one pattern: with no selection the column is copied, and with
            // a selection IsSelected decides per property, giving 0, null or false when it is
            // unselected. For example, a selection naming only ProcessName leaves ProcessId 0 and
            // Description null.
            this.ProcessId = elementsSelected == null ? cf_p.process_id : this.IsSelected<Process, int>((f => f.ProcessId), elementsSelected) ? cf_p.process_id : 0;
            // Unselected nullable ids get 0, not null, so with EmitDefaultValue false they are
            // still serialized, whereas the 0, null and false placeholders of the other properties
            // are omitted.
            this.BusinessProcessId = elementsSelected == null ? cf_p.bp_id : this.IsSelected<Process, Nullable<int>>((f => f.BusinessProcessId), elementsSelected) ? cf_p.bp_id: 0;
            this.Namespace = elementsSelected == null ? cf_p.@namespace : this.IsSelected<Process, string>((f => f.Namespace), elementsSelected) ? cf_p.@namespace : null;
            this.ProcessName = elementsSelected == null ? cf_p.process_name : this.IsSelected<Process, string>((f => f.ProcessName), elementsSelected) ? cf_p.process_name : null;
            this.FullName = elementsSelected == null ? cf_p.full_name : this.IsSelected<Process, string>((f => f.FullName), elementsSelected) ? cf_p.full_name : null;
            this.Description = elementsSelected == null ? cf_p.description : this.IsSelected<Process, string>((f => f.Description), elementsSelected) ? cf_p.description : null;
            // Flag columns are short values, and only 1 maps to true.
            this.IsGlobal = elementsSelected == null ? cf_p.is_global == 1 : this.IsSelected<Process, bool>((f => f.IsGlobal), elementsSelected) ? cf_p.is_global == 1 : false;
            this.ParentProcessId = elementsSelected == null ? cf_p.parent_process_id : this.IsSelected<Process, Nullable<int>>((f => f.ParentProcessId), elementsSelected) ? cf_p.parent_process_id : 0;
            this.RootProcessId = elementsSelected == null ? cf_p.root_process_id : this.IsSelected<Process, Nullable<int>>((f => f.RootProcessId), elementsSelected) ? cf_p.root_process_id : 0;
            this.IsActivated = elementsSelected == null ? cf_p.is_activated == 1 : this.IsSelected<Process, bool>((f => f.IsActivated), elementsSelected) ? cf_p.is_activated == 1 : false;
            this.IsDeleted = elementsSelected == null ? cf_p.is_deleted == 1 : this.IsSelected<Process, bool>((f => f.IsDeleted), elementsSelected) ? cf_p.is_deleted == 1 : false;
            this.Type = elementsSelected == null ? cf_p.type : this.IsSelected<Process, string>((f => f.Type), elementsSelected) ? cf_p.type : null;
            this.StyleJson = elementsSelected == null ? cf_p.style_json : this.IsSelected<Process, string>((f => f.StyleJson), elementsSelected) ? cf_p.style_json : null;
            // Child lists are rebuilt from scratch, so any lists set before this call are
            // replaced.
            if (PopulateInternal)
            {
                this.Transitions = new TransitionList();
                this.Steps = new StepList();
                this.Forms = new FormList();
                this.DatasetAttributes = new DatasetAttributeList();
                this.DatasetCollections = new DatasetCollectionList();
                foreach (var ev in cf_p.cf_bp_dataset.ToList())
                {
                    QuaraZo.Api.DataContract.DatasetAttribute DBDatasetAttribute = new QuaraZo.Api.DataContract.DatasetAttribute();
                    DBDatasetAttribute.GetDataFromDb(ev);

                    // WriteDataToDb below stores a group attribute as one row per group item,
                    // named base_item. Only the row for the first item is kept and renamed back to
                    // the base, so the group shows up once.
                    if (QuaraZo.CommonUtils.DatasetGroup.IsDatasetGroup(DBDatasetAttribute.AttributeType))
                    {
                        // The postfix is the text after the last underscore, or the whole name
                        // when there is none; with a first group item named first, the row
                        // total_first yields postfix first.
                        string postfix = DBDatasetAttribute.AttributeName.Substring(DBDatasetAttribute.AttributeName.LastIndexOf('_') + 1);
                        // The comparison with the first group item ignores case, and rows for the
                        // other items are dropped.
                        if (String.Compare(QuaraZo.CommonUtils.DatasetGroup.DatasetItems(DBDatasetAttribute.AttributeType)[0], postfix, true) == 0)
                        {
                            // Continuing the example, total_first becomes total before it is
                            // added.
                            DBDatasetAttribute.AttributeName = DBDatasetAttribute.AttributeName.Substring(0, DBDatasetAttribute.AttributeName.LastIndexOf('_'));
                            this.DatasetAttributes.Add(DBDatasetAttribute);
                        }
                    }
                    else
                    {
                        // Non-group attributes are always added. One whose entity has exactly the
                        // runtime type cf_bp_dataset_collections is also added to
                        // DatasetCollections, so it appears in both lists.
                        this.DatasetAttributes.Add(DBDatasetAttribute);

                        // Dataset Collections
                        if (ev.GetType() == typeof(QuaraZo.EntityModels.cf_bp_dataset_collections))
                        {
                            QuaraZo.Api.DataContract.DatasetCollection DBDatasetCollection = new QuaraZo.Api.DataContract.DatasetCollection();
                            DBDatasetCollection.GetDataFromDb((QuaraZo.EntityModels.cf_bp_dataset_collections)ev);
                            this.DatasetCollections.Add(DBDatasetCollection);
                        }
                    }
                }

                // Transitions
                foreach (var ev in cf_p.cf_bp_transitions.ToList())
                {
                    QuaraZo.Api.DataContract.Transition DBTransition = new QuaraZo.Api.DataContract.Transition();
                    DBTransition.GetDataFromDb(ev);
                    this.Transitions.Add(DBTransition);
                }

                // Steps
                foreach (var ev in cf_p.cf_bp_steps.ToList())
                {
                    // A null CollectionofSteps loads every step; otherwise only steps whose
                    // step_id is in the list are included.
                    if (CollectionofSteps == null || CollectionofSteps.Contains(ev.step_id))
                    {
                        QuaraZo.Api.DataContract.Step DBStep = new QuaraZo.Api.DataContract.Step();
                        DBStep.GetDataFromDb(ev);
                        this.Steps.Add(DBStep);
                    }
                }

                // Forms
                foreach (var ev in cf_p.cf_forms)
                {
                    QuaraZo.Api.DataContract.Form DBForm = new QuaraZo.Api.DataContract.Form();
                    // Every form of the process is loaded, whether or not a loaded step refers to
                    // it.
                    DBForm.GetDataFromDb(ev,true);
                    this.Forms.Add(DBForm);
                }
                // Called only when PopulateInternal is true, after all child lists above have been
                // built.
                this.GetImportDataFromDb(cf_p);
            }
        }

        /// <summary>
        /// Removes Bad Users from JSON string
        /// </summary>
        /// <param name="JSON"></param>
        /// <returns></returns>
        public string RemoveBadJsonUsers(string JSON, Dictionary<string , bool> collectionUsers)
        {
            // The lazy pattern matches from a ,"approver": key up to the first ] after it, which
            // covers one approver array when that array holds no nested brackets.
            Regex regex = new Regex(",\"approver\":.+?]", RegexOptions.IgnoreCase);
            Match match = regex.Match(JSON);
            // Matches are handled one at a time and the search restarts from next, because each
            // replacement changes the string length and shifts every later position.
            while (match.Success)
            {
                string baseJson = match.ToString();
                int next = match.Index + match.Length;
                // The array text runs from the first [ to the ] that ends the match; a match with
                // no [ is left unchanged and the search moves past it.
                int index = baseJson.IndexOf("[");
                int index2 = baseJson.LastIndexOf("]");
                if (index != -1)
                {
                    baseJson = baseJson.Substring(index, index2 - index + 1);
                    // The array text is written to a memory stream so DataContractJsonSerializer
                    // can read it back as a list of routing participants.
                    MemoryStream stream = new MemoryStream();
                    StreamWriter writer = new StreamWriter(stream);
                    writer.Write(baseJson);
                    writer.Flush();
                    stream.Position = 0;
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<QuaraZo.Routing.RoutingParticipant>));

                    List<QuaraZo.Routing.RoutingParticipant> ReturnParticipants = new List<Routing.RoutingParticipant>();
                    foreach (var ev in (List<QuaraZo.Routing.RoutingParticipant>)ser.ReadObject(stream))
                    {
                        // collectionUsers records the outcome per participant Value across matches
                        // and across calls: true means keep and false means the user could not be
                        // created, so each value is checked at most once.
                        if (!collectionUsers.ContainsKey(ev.Value))
                        {
                            collectionUsers[ev.Value] = true;
                            // Values beginning with / are kept without a lookup. Other values not
                            // found in the users table are resolved as a trustee SID, and a user
                            // row is created from the trustee's SID and name.
                            if (ev.Value.Substring(0, 1) != "/" && !E_Forms.Infrastructure.Security.LfFormsAccount.IsUserExistingInDb(ev.Value))
                            {
                                try
                                {
                                    LFSO83Lib.ILFSecurableTrustee trustee = E_Forms.Infrastructure.Security.LfFormsAccount.GetTrusteeBySID(ev.Value);
                                    QuaraZo.EntityModels.cf_users.CreateUser(E_Forms.Infrastructure.FormsAppContext.Current, trustee.SID, trustee.Name);
                                }
                                catch (Exception)
                                {
                                    // Any exception while resolving or creating the user marks the
                                    // value false, which drops that participant from every
                                    // approver list handled later with the same dictionary.
                                    collectionUsers[ev.Value] = false;
                                }
                            }
                        }
                        // Kept participants stay in their original order, and repeated entries of
                        // a kept value all remain.
                        if (collectionUsers[ev.Value])
                        {
                            ReturnParticipants.Add(ev);
                        }
                    }
                    // The kept list is written by the same serializer, so the array comes back in
                    // the serializer's own JSON form rather than as the original text.
                    MemoryStream newStream = new MemoryStream();
                    ser.WriteObject(newStream, ReturnParticipants);
                    newStream.Position = 0;
                    StreamReader reader = new StreamReader(newStream);
                    string replacement = ",\"approver\":" + reader.ReadToEnd();
                    // The matched span is replaced by the rebuilt key and array; for three
                    // participants where one lookup failed, the new array holds the other two.
                    JSON = JSON.Substring(0, match.Index) + replacement + JSON.Substring(match.Index + match.Length);
                    // next points just past the inserted text, so the rewritten array is not
                    // matched again.
                    next = match.Index + replacement.Length;
                }
                match = regex.Match(JSON, next);
            }
            return JSON;
        }

        /// <summary>
        /// Writes the current object to the cf_process class parsed to this function
        /// </summary>
        /// <param name="cf_p"></param>
        /// <param name="cf_p_root"></param>
        /// <param name="StepCollection"></param>
        public void WriteDataToDb(QuaraZo.EntityModels.cf_bp_processes cf_p, QuaraZo.EntityModels.cf_bp_processes cf_p_root, QuaraZo.Api.DataContract.Process RootProcess, Dictionary<int,QuaraZo.EntityModels.cf_bp_steps> StepCollection, Dictionary<int, QuaraZo.EntityModels.cf_forms> FormsInSteps, Dictionary<string, QuaraZo.EntityModels.cf_bp_dataset> ListDatasets, bool cascade = false, Dictionary<string,string> Warnings = null)
        {
            // The scalars are always copied, ProcessId included; child entities are created only
            // when cascade is true.
            cf_p.process_id = this.ProcessId;
            cf_p.bp_id = this.BusinessProcessId;
            cf_p.@namespace = this.Namespace;
            cf_p.process_name = this.ProcessName;
            cf_p.full_name = this.FullName;
            cf_p.description = this.Description;
            // Flags are stored as short 1 or 0, matching the == 1 test used when reading.
            cf_p.is_global = (short)(this.IsGlobal ? 1 : 0);
            cf_p.parent_process_id = this.ParentProcessId;
            cf_p.root_process_id = this.RootProcessId;
            cf_p.is_activated = (short)(this.IsActivated ? 1 : 0);
            cf_p.is_deleted = (short)(this.IsDeleted ? 1 : 0);
            cf_p.style_json = this.StyleJson;
            cf_p.type = this.Type;
            if (cascade)
            {
                // Keyed by each collection's AttributeId so the attribute loop can link attributes
                // to their collection entity, which is why collections are written first.
                Dictionary<int, QuaraZo.EntityModels.cf_bp_dataset_collections> DatasetCollection = new Dictionary<int, QuaraZo.EntityModels.cf_bp_dataset_collections>();

                //Build the Dataset Collections first in order to assign datasets to them
                foreach (var ev in this.DatasetCollections)
                {
                    QuaraZo.EntityModels.cf_bp_dataset_collections db_dataset_colelction = new QuaraZo.EntityModels.cf_bp_dataset_collections();
                    ev.WriteDataToDb(db_dataset_colelction);
                    DatasetCollection.Add(ev.AttributeId, db_dataset_colelction);
                    // ListDatasets comes from the caller and may be shared; Dictionary.Add throws
                    // on a key already present, so collection and attribute ids must be unique
                    // across everything written into it.
                    ListDatasets.Add(ev.AttributeId.ToString(), db_dataset_colelction);
                }

                // Datasets
                foreach (var ev in this.DatasetAttributes)
                {
                    // DETokenID is this attribute's key in ListDatasets; each group item uses
                    // DETokenID plus _ and the item name.
                    string DETokenID = ev.AttributeId.ToString();
                    // An attribute with a CollectionId becomes a collection attribute. The
                    // dictionary lookup below throws KeyNotFoundException unless that id belongs
                    // to a collection in DatasetCollections.
                    if (ev.CollectionId != null)
                    {
                        QuaraZo.EntityModels.cf_bp_collection_attributes db_dataset = new QuaraZo.EntityModels.cf_bp_collection_attributes();
                        // This first entity is written only to learn attribute_type; in the group
                        // case it is not added, and one entity per item is built instead.
                        ev.WriteDataToDb(db_dataset);

                        if (QuaraZo.CommonUtils.DatasetGroup.IsDatasetGroup(db_dataset.attribute_type))
                        {
                            foreach (string item in QuaraZo.CommonUtils.DatasetGroup.DatasetItems(db_dataset.attribute_type))
                            {
                                QuaraZo.EntityModels.cf_bp_collection_attributes db_multipart = new QuaraZo.EntityModels.cf_bp_collection_attributes();

                                db_multipart.cf_bp_dataset_collections = DatasetCollection[(int)ev.CollectionId];
                                ev.WriteDataToDb(db_multipart);
                                // Each item row gets the attribute name plus _ and the item, so
                                // for a two-item group total becomes total_first and total_second.
                                // This is the naming that the reading side collapses back into one
                                // attribute.
                                db_multipart.attribute_name = db_multipart.attribute_name + "_" + item;
                                cf_p.cf_bp_dataset.Add(db_multipart);
                                ListDatasets.Add(DETokenID + "_" + item, db_multipart);
                            }
                        }
                        else
                        {
                            db_dataset.cf_bp_dataset_collections = DatasetCollection[(int)ev.CollectionId];
                            cf_p.cf_bp_dataset.Add(db_dataset);
                            ListDatasets.Add(DETokenID, db_dataset);
                        }
                    }
                    else if (!ListDatasets.ContainsKey(DETokenID))
                    {
                        // Attributes without a collection become section attributes, but only when
                        // their id is not yet a key of ListDatasets, so one already registered
                        // through the shared dictionary is skipped.
                        QuaraZo.EntityModels.cf_bp_section_attributes db_dataset = new QuaraZo.EntityModels.cf_bp_section_attributes();
                        ev.WriteDataToDb(db_dataset);
                        // Group handling matches the collection case, except that the item rows
                        // are not linked to any collection.
                        if (QuaraZo.CommonUtils.DatasetGroup.IsDatasetGroup(db_dataset.attribute_type))
                        {
                            foreach (string item in QuaraZo.CommonUtils.DatasetGroup.DatasetItems(db_dataset.attribute_type))
                            {
                                QuaraZo.EntityModels.cf_bp_section_attributes db_multipart = new QuaraZo.EntityModels.cf_bp_section_attributes();

                                ev.WriteDataToDb(db_multipart);
                                db_multipart.attribute_name = db_multipart.attribute_name + "_" + item;
                                cf_p.cf_bp_dataset.Add(db_multipart);
                                ListDatasets.Add(DETokenID + "_" + item, db_multipart);
                            }
                        }
                        else
                        {
                            cf_p.cf_bp_dataset.Add(db_dataset);
                            ListDatasets.Add(DETokenID, db_dataset);
                        }
                    }
                }

                // Transitions
                foreach (var ev in this.Transitions)
                {
                    // Each transition is written to a new entity and added to the process.
                    QuaraZo.EntityModels.cf_bp_transitions db_transition = new QuaraZo.EntityModels.cf_bp_transitions();
                    ev.WriteDataToDb(db_transition);
                    cf_p.cf_bp_transitions.Add(db_transition);
                }

                // One cache serves the whole write, so an approver named in several steps is
                // resolved or created only once.
                Dictionary<string, bool> collectionUsers = new Dictionary<string, bool>();
                // Steps
                QuaraZo.Api.DataContract.FormList formListToSearch = (RootProcess == null) ? this.Forms : RootProcess.Forms;
                // Forms are searched in RootProcess when one is passed, otherwise in this process,
                // so a step here can use a form defined on the root.
                foreach (var ev in Steps)
                {
                    QuaraZo.EntityModels.cf_bp_steps db_step = new QuaraZo.EntityModels.cf_bp_steps();
                    ev.WriteDataToDb(db_step);
                    // Every ,"formId":<digits> pair is stripped from the step definition before
                    // the approver cleanup runs on it.
                    Regex regex = new Regex(",\"formId\":(\\d+)", RegexOptions.IgnoreCase);
                    db_step.definition_json = regex.Replace(db_step.definition_json, "");
                    db_step.definition_json = RemoveBadJsonUsers(db_step.definition_json, collectionUsers);
                    // The indexer, unlike Add, lets a later step with the same StepId overwrite an
                    // earlier entry in the caller's StepCollection.
                    StepCollection[ev.StepId] = db_step;

                    // A step whose AssociatedForm matches no form in the searched list gets no
                    // form mapping.
                    QuaraZo.Api.DataContract.Form form = formListToSearch.Find(f => f.FormId == ev.AssociatedForm);
                    if (form != null)
                    {
                        db_step.cf_bp_step_form_mapping = new QuaraZo.EntityModels.cf_bp_step_form_mapping();
                        // Copies the step_id held by the new step entity after ev.WriteDataToDb.
                        db_step.cf_bp_step_form_mapping.step_id = db_step.step_id;
                        // FormsInSteps is keyed by form id and supplied by the caller, so a form
                        // used by several steps is written once and its entity reused.
                        if (FormsInSteps.ContainsKey(ev.AssociatedForm))
                        {
                            db_step.cf_bp_step_form_mapping.cf_forms = FormsInSteps[ev.AssociatedForm];
                        }
                        else
                        {
                            db_step.cf_bp_step_form_mapping.cf_forms = new QuaraZo.EntityModels.cf_forms();
                            // Writing the form uses ListDatasets, which is why datasets are
                            // written before steps in this method.
                            form.WriteDataToDb(db_step.cf_bp_step_form_mapping.cf_forms, true,ListDatasets,Warnings,true);
                            // A new form entity belongs to the root process entity when one is
                            // given, otherwise to this process.
                            if (cf_p_root == null)
                            {
                                cf_p.cf_forms.Add(db_step.cf_bp_step_form_mapping.cf_forms);
                            }
                            else
                            {
                                cf_p_root.cf_forms.Add(db_step.cf_bp_step_form_mapping.cf_forms);
                            }
                            FormsInSteps.Add(ev.AssociatedForm, db_step.cf_bp_step_form_mapping.cf_forms);
                        }

                    }
                    else
                    {
                        // A step without a matching form is left with a null mapping.
                        db_step.cf_bp_step_form_mapping = null;
                    }
                    // Every step is added to the process, whether or not it has a form mapping.
                    cf_p.cf_bp_steps.Add(db_step);
                }
            }
        }
    }
}
