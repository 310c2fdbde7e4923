using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.RoutingModels.FlowObjects;
using Newtonsoft.Json.Linq;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// What the routing engine does with a step (RoutingDispatcher, RoutingContext). Each step a worker instance
    /// (cf_bp_worker_instances) is at runs once in it and leaves a step execution (cf_bp_worker_instance_history);
    /// moving on, the worker instance is done and a new one (its "next", with it as "prev") is made at each following step.
    /// </summary>
    public abstract partial class FlowObject
    {
        /// <summary>
        /// Runs the step for the worker instance <paramref name="instanceId"/> of the routing: by default the step is
        /// done at once and the routing goes on to the steps after it.
        /// </summary>
        public virtual void Execute(int instanceId, IRoutingContext routingContext)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            // The step is ended before AllowedToGetSubsequentStep is set, so the execution is
            // recorded as complete when the routing moves on.
            UpdateEndStatus(procInst, routingContext, "complete");
            procInst.AllowedToGetSubsequentStep = true;
        }

        /// <summary>Skips the step (an administrator's action): it is recorded as done with the comment and the routing goes on.</summary>
        public virtual void Skip(int instanceId, IRoutingContext routingContext, string comment)
        {
            EndByAction(instanceId, routingContext, "complete", "skip", comment);
        }

        /// <summary>Interrupts the step (an administrator's action): it is recorded as interrupted with the comment and the routing goes on.</summary>
        public virtual void Interrupt(int instanceId, IRoutingContext routingContext, string comment)
        {
            EndByAction(instanceId, routingContext, "interrupte", "interrupt", comment);
        }

        /// <summary>
        /// Readies the worker instance to run the step again (an administrator's retry): its open step execution is
        /// ended with the comment and the worker instance is active again.
        /// </summary>
        public virtual void UpdateWorkerInstanceForRetry(int instanceId, string comment, IRoutingContext routingContext)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            cf_bp_worker_instance_history history = GetOpenHistory(procInst);
            if (history != null)
            {
                // The open execution is closed as "terminate" with a finish date. GetOpenHistory
                // then no longer returns it, and the next Execute works from a fresh state.
                history.external_op = "retry";
                history.external_op_data1 = comment;
                history.status = "terminate";
                history.finish_date = DateTime.UtcNow;
            }
            procInst.status = RoutingInstanceStatus.Active;
            procInst.update_date = DateTime.UtcNow;
        }

        /// <summary>
        /// Ends the step's execution in the worker instance with <paramref name="status"/> ("complete", "waiting" ...):
        /// its open execution, else its last one (e.g. one that a terminate ended), else a new one. Nothing when there is
        /// no worker instance.
        /// </summary>
        public virtual void UpdateEndStatus(cf_bp_worker_instances procInst, IRoutingContext routingContext, string status)
        {
            if (procInst == null)
            {
                return;
            }
            // Never null after this line: the open execution first, then the latest one for this
            // step, then a new one.
            cf_bp_worker_instance_history history = GetOpenHistory(procInst)
                ?? procInst.cf_bp_worker_instance_history.Where(h => h.step_id == StepId).OrderByDescending(h => h.start_date).FirstOrDefault()
                ?? StartHistory(procInst, routingContext, status);
            history.status = status;
            // "waiting" and "running" keep finish_date null, so the execution stays open for
            // GetOpenHistory.
            if (status != "waiting" && status != "running")
            {
                history.finish_date = DateTime.UtcNow;
            }
            procInst.update_date = DateTime.UtcNow;
            // Set so the routing saves this change.
            routingContext.WriteBackToDb = true;
        }

        /// <summary>
        /// Moves the worker instance on (it has run the step): one new worker instance at each following step
        /// (<see cref="GetNextSteps"/>), which the routing saves and runs next; the worker instance itself is done.
        /// </summary>
        public virtual void GetAllSubsequentSteps(int instanceId, IRoutingContext routingContext)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            // When no transition is taken, no new worker instance is added, but this one is still
            // marked done below, so the path stops here.
            foreach (cf_bp_steps nextStep in GetNextSteps(instanceId, routingContext))
            {
                routingContext.NewInstanceList.Add(new cf_bp_worker_instances()
                {
                    instance_type = procInst.instance_type,
                    status = RoutingInstanceStatus.Active,
                    bp_instance_id = procInst.bp_instance_id,
                    cf_bp_main_instances = procInst.cf_bp_main_instances,
                    current_process_id = procInst.current_process_id,
                    current_step_id = nextStep.step_id,
                    cf_bp_steps = nextStep,
                    cf_bp_worker_instances_prev = procInst,
                    ref_instance_id = procInst.instance_id, // a join reads the step each path came from through it
                    cf_bp_worker_instances_parent = procInst.cf_bp_worker_instances_parent,
                    parent_instance_id = procInst.parent_instance_id,
                    current_priority = procInst.current_priority,
                    update_date = DateTime.UtcNow,
                    AttachToPersistentLayer = true
                });
            }
            // The worker instance is done and marked for deletion in every case, whatever was
            // added above.
            procInst.status = RoutingInstanceStatus.Done;
            procInst.update_date = DateTime.UtcNow;
            procInst.ToBeDeleted = true;
        }

        /// <summary>The steps the routing goes on to: the targets of all the step's outgoing transitions whose condition holds.</summary>
        protected virtual IEnumerable<cf_bp_steps> GetNextSteps(int instanceId, IRoutingContext routingContext)
        {
            // ToList evaluates every condition once, now, against the data as it stands.
            return GetOutgoingTransitions(routingContext).Where(t => ConditionHolds(t, instanceId, routingContext)).Select(t => GetStep(t.target_step_id, routingContext)).ToList();
        }

        /// <summary>The step's outgoing transitions in the worker instance's process, by their priority.</summary>
        protected List<cf_bp_transitions> GetOutgoingTransitions(IRoutingContext routingContext)
        {
            // The query runs first, and the sorting is done in memory. Priorities compare as
            // strings, so "10" comes before "2", and a null priority counts as "" and sorts first.
            // The id breaks ties.
            return Context.GetPersistenceContext().cf_bp_transitions.Where(t => t.process_id == routingContext.ProcessId && t.source_step_id == StepId).ToList()
                .OrderBy(t => t.priority ?? "").ThenBy(t => t.id).ToList();
        }

        /// <summary>
        /// Whether the transition's condition holds: its definition's "conditionExpression", an XPath over the instance's
        /// data; a transition without one is always taken.
        /// </summary>
        protected bool ConditionHolds(cf_bp_transitions transition, int instanceId, IRoutingContext routingContext)
        {
            // definition_json must be a JSON object, or JObject.Parse throws. A missing key casts
            // to null and the transition is taken.
            string condition = string.IsNullOrEmpty(transition.definition_json) ? null : (string)JObject.Parse(transition.definition_json)["conditionExpression"];
            if (string.IsNullOrWhiteSpace(condition))
            {
                return true;
            }
            XmlDocument data = routingContext.GetDataSetInXml(instanceId);
            // boolean() turns any XPath result into a bool: a non-empty node set, a non-zero
            // number or a non-empty string is true. An invalid expression throws.
            return (bool)data.CreateNavigator().Evaluate("boolean(" + condition + ")");
        }

        protected cf_bp_steps GetStep(int stepId, IRoutingContext routingContext)
        {
            // First throws InvalidOperationException when no such step exists.
            return Context.GetPersistenceContext().cf_bp_steps.First(s => s.step_id == stepId);
        }

        /// <summary>The context the step works in (the routing's: RoutingStep reads the step with it).</summary>
        protected IEntityContext Context
        {
            get { return _AppContext; }
        }

        /// <summary>The step's execution in the worker instance that has not ended yet, or null.</summary>
        protected cf_bp_worker_instance_history GetOpenHistory(cf_bp_worker_instances procInst)
        {
            // When several executions are open, the most recently started one is returned.
            return procInst.cf_bp_worker_instance_history.Where(h => h.step_id == StepId && h.finish_date == null).OrderByDescending(h => h.start_date).FirstOrDefault();
        }

        /// <summary>A new execution of the step in the worker instance, with the routing's submission.</summary>
        protected cf_bp_worker_instance_history StartHistory(cf_bp_worker_instances procInst, IRoutingContext routingContext, string status)
        {
            var history = new cf_bp_worker_instance_history()
            {
                cf_bp_worker_instances = procInst,
                step_id = StepId,
                process_id = procInst.current_process_id,
                start_date = DateTime.UtcNow,
                task_first_assigned_date = DateTime.UtcNow,
                status = status,
                current_priority = procInst.current_priority,
                submission_id = routingContext.LastSubmissionId > 0 ? routingContext.LastSubmissionId : (int?)null
            };
            // Added to the worker instance's own collection, so GetOpenHistory finds it in this
            // same run before anything is saved.
            procInst.cf_bp_worker_instance_history.Add(history);
            return history;
        }

        private void EndByAction(int instanceId, IRoutingContext routingContext, string status, string action, string comment)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            // A new execution is left open (no finish date), so UpdateEndStatus finds it and ends
            // it.
            cf_bp_worker_instance_history history = GetOpenHistory(procInst) ?? StartHistory(procInst, routingContext, status);
            history.external_op = action;
            history.external_op_data1 = comment;
            UpdateEndStatus(procInst, routingContext, status);
            RemoveTasks(procInst);
            // The worker instance is made active and allowed to move on, so the routing leaves the
            // step after the action.
            procInst.status = RoutingInstanceStatus.Active;
            procInst.AllowedToGetSubsequentStep = true;
        }
    }

    public partial class StartEvent
    {
        /// <summary>The process starts: the trigger form's submission is the instance's first (its data and its payment).</summary>
        public override void Execute(int instanceId, IRoutingContext routingContext)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            // The submission is stored first, so LastSubmissionId is known when it is checked
            // next.
            StoreSubmission(procInst, routingContext, procInst.cf_bp_main_instances.cf_user_snapshot);
            if (routingContext.LastSubmissionId > 0)
            {
                cf_submissions submission = Context.GetPersistenceContext().cf_submissions.FirstOrDefault(s => s.submission_id == routingContext.LastSubmissionId);
                if (submission != null)
                {
                    // The submission is linked to the instance even when it was stored before this
                    // step.
                    submission.bp_instance_id = procInst.bp_instance_id;
                    if (routingContext.paymentParams != null)
                    {
                        // cf_payment_history holds a JSON array. Each payment adds one entry and
                        // earlier entries are kept. Text that is not a JSON array throws.
                        JArray payments = string.IsNullOrEmpty(submission.cf_payment_history) ? new JArray() : JArray.Parse(submission.cf_payment_history);
                        PaymentParams payment = routingContext.paymentParams;
                        payments.Add(new JObject(new JProperty("transactionId", payment.TransactionId), new JProperty("amount", payment.Amount), new JProperty("currency", payment.Currency),
                            new JProperty("status", payment.Status), new JProperty("gateway", payment.Gateway), new JProperty("date", DateTime.UtcNow)));
                        submission.cf_payment_history = payments.ToString(Newtonsoft.Json.Formatting.None);
                    }
                }
            }
            base.Execute(instanceId, routingContext);
        }
    }

    public abstract partial class FlowObject
    {
        /// <summary>
        /// Keeps the submission that the routing is handed, once (the trigger form's that starts the instance, a task's that
        /// resumes it), as the web application handed it over: the submission of the step's form in the instance by
        /// <paramref name="submitter"/>, and its values (a file field's, its attachments); a draft that the header names becomes
        /// it. It is the routing's last submission then (the step's execution and the next task name it).
        /// </summary>
        protected void StoreSubmission(cf_bp_worker_instances procInst, IRoutingContext routingContext, cf_user_snapshot submitter)
        {
            SubmissionDataSet data = routingContext.InputData;
            // Nothing is stored when the routing already has a submission or there is no header,
            // so a submission is stored at most once per routing.
            if (routingContext.LastSubmissionId > 0 || routingContext.IsSubmissionDataStored || data?.HeaderData == null)
            {
                return;
            }
            FormsEntities db = Context.GetPersistenceContext();
            Guid uniqueId;
            // The submission named in the header (such as a draft) is reused. An unknown id, or
            // one that is not a form submission, gets a new one.
            cf_form_submissions submission = db.cf_submissions.OfType<cf_form_submissions>().FirstOrDefault(s => s.submission_id == data.HeaderData.SubmissionId)
                ?? (cf_form_submissions)db.cf_submissions.Add(new cf_form_submissions());
            new SubmissionRepository(Context).ConvertDraftTypeToBpData(submission);
            db.cf_bp_data.RemoveRange(submission.cf_bp_data.ToList()); // a draft's values give way to those submitted
            submission.bp_instance_id = procInst.bp_instance_id;
            submission.process_id = procInst.cf_bp_main_instances.process_id;
            submission.step_id = StepId;
            // Gives 0 when the step has no form mapping.
            submission.form_id = db.cf_bp_step_form_mapping.Where(m => m.step_id == StepId).Select(m => m.form_id).FirstOrDefault();
            submission.status = (int)QuaraZo.SharedServices.DataContracts.SubmissionStatus.SUBMITTED;
            submission.action = data.HeaderData.Action ?? "Submit";
            submission.comment = data.HeaderData.Comment;
            submission.ip_address = data.HeaderData.IpAddress;
            submission.created_by = submitter?.username;
            submission.cf_user_snapshot = submitter;
            // A header value of 0 or less keeps the submission's existing previous id.
            submission.prev_submission_id = data.HeaderData.PrevSubmissionId > 0 ? data.HeaderData.PrevSubmissionId : submission.prev_submission_id;
            // default(DateTime) in the header means no date was given, so the current UTC time is
            // used.
            submission.date_created = data.HeaderData.CreationDate == default(DateTime) ? DateTime.UtcNow : data.HeaderData.CreationDate;
            // A missing or unreadable unique id gets a new Guid.
            submission.unique_id = Guid.TryParse(data.HeaderData.SubmissionUniqueId, out uniqueId) ? uniqueId : Guid.NewGuid();
            // Values marked as ignored and values without a positive attribute id are not stored.
            foreach (SubmissionAttributeData value in (data.AttributeDataSet ?? new SubmissionAttributeData[0]).Where(v => !v.IgnoredInsertData && v.AttributeId > 0))
            {
                var row = db.cf_bp_data.Add(new cf_bp_data { attribute_id = value.AttributeId, member_path = value.MemberPath, repeat_id = value.RepeatId, cf_submissions = submission });
                if (value.Type == "doc") // a file field's value: its attachments (as a draft's are kept)
                {
                    // "12,,15" gives [12, 15]. A non-integer entry throws FormatException.
                    var ids = (value.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                    // Only attachments that exist are linked. Unknown ids add nothing.
                    db.cf_bp_attachment_data.Where(a => ids.Contains(a.attachment_id)).ToList().ForEach(a => row.cf_bp_attachment_data.Add(a));
                }
                else
                {
                    row.value = value.Value;
                }
            }
            // Saved here so the database assigns submission_id before the next line reads it.
            db.SaveChanges();
            routingContext.LastSubmissionId = submission.submission_id;
            routingContext.IsSubmissionDataStored = true;
        }
    }

    public partial class EndEvent
    {
        /// <summary>
        /// The path ends: the worker instance is done, and the instance completes when no other worker instance of it is
        /// still under way.
        /// </summary>
        public override void Execute(int instanceId, IRoutingContext routingContext)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            UpdateEndStatus(procInst, routingContext, "complete");
            procInst.status = RoutingInstanceStatus.Done;
            procInst.ToBeDeleted = true;
            // Saved worker instances plus the ones added in this run but not yet saved. Those
            // already marked for deletion in this run are not counted.
            bool othersUnderWay = Context.GetPersistenceContext().cf_bp_worker_instances
                .Where(w => w.bp_instance_id == procInst.bp_instance_id && w.instance_id != instanceId).ToList()
                .Concat(routingContext.NewInstanceList)
                .Any(w => w != procInst && !w.ToBeDeleted && IsUnderWay(w.status));
            // The last path to end completes the instance. Any other path still under way leaves
            // it running.
            if (!othersUnderWay)
            {
                cf_bp_main_instances main = procInst.cf_bp_main_instances;
                main.status = (int)MainInstanceStatus.Completed;
                main.end_date = DateTime.UtcNow;
                main.lastacted_date = main.end_date;
            }
        }

        /// <summary>
        /// The statuses checked here are the ones that count as finished. Any other status keeps an
        /// instance open.
        /// </summary>
        internal static bool IsUnderWay(RoutingInstanceStatus status)
        {
            return status != RoutingInstanceStatus.Done && status != RoutingInstanceStatus.UserCanceled && status != RoutingInstanceStatus.TERMINATED
                && status != RoutingInstanceStatus.PresetCompleted;
        }
    }

    public partial class UserTask
    {
        /// <summary>
        /// Reached, the task is given to its participants (a task to resume, cf_bp_worker_instnc_to_resume) and the
        /// worker instance waits for their submission (approval pending); resumed with the submission, the task is done
        /// and the routing goes on.
        /// </summary>
        public override void Execute(int instanceId, IRoutingContext routingContext)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            cf_bp_worker_instance_history waiting = GetOpenHistory(procInst);
            // Two phases: a first arrival (no open execution, or an open one that is not waiting)
            // assigns the task, and a call on a waiting execution is the resume.
            if (waiting == null || !waiting.IsStatus("waiting"))
            {
                if (waiting == null)
                {
                    // Started only when none is open. UpdateEndStatus then turns any open
                    // execution into a waiting one without a finish date.
                    StartHistory(procInst, routingContext, "waiting");
                }
                UpdateEndStatus(procInst, routingContext, "waiting");
                cf_bp_steps step = procInst.cf_bp_steps ?? GetStep(StepId, routingContext);
                cf_bp_step_form_mapping mapping = Context.GetPersistenceContext().cf_bp_step_form_mapping.FirstOrDefault(m => m.step_id == StepId);
                var task = new cf_bp_worker_instnc_to_resume()
                {
                    resume_id = Guid.NewGuid().ToString(),
                    cf_bp_worker_instances = procInst,
                    step_id = StepId,
                    step_name = Name ?? step?.name,
                    form_id = mapping?.form_id,
                    form_name = mapping?.cf_forms?.name,
                    date_created = DateTime.UtcNow,
                    assign_date = DateTime.UtcNow,
                    status = WorkerInstanceToResumeStatus.ASSIGNED,
                    current_priority = procInst.current_priority,
                    last_submission_id = routingContext.LastSubmissionId > 0 ? routingContext.LastSubmissionId : (int?)null
                };
                AssignApprovers(task);
                procInst.cf_bp_worker_instnc_to_resume.Add(task);
                procInst.status = RoutingInstanceStatus.ApprovalPending;
                return;
            }
            // The submitter is the header's user. A missing or unknown user gives a null snapshot,
            // so the submission has no creator.
            StoreSubmission(procInst, routingContext, cf_users.GetSingleUserById(Context, routingContext.InputData?.HeaderData?.UserId ?? 0)?.GetLatestSnapshot());
            // Keeps the execution's earlier submission when nothing new was stored.
            waiting.submission_id = routingContext.LastSubmissionId > 0 ? routingContext.LastSubmissionId : waiting.submission_id;
            RemoveTasks(procInst);
            procInst.status = RoutingInstanceStatus.Active;
            // base.Execute finds the waiting execution still open and ends it as complete.
            base.Execute(instanceId, routingContext);
        }
    }

    public partial class ServiceTask
    {
        /// <summary>The kinds of service the routing engine can run, by their definition's "__type" (the engine registers its own).</summary>
        public static readonly ConcurrentDictionary<string, Type> ServiceTypes = new ConcurrentDictionary<string, Type>();

        /// <summary>The definition of the service the task runs (its "__type" names the kind: "emailService", "saveToLF" ...).</summary>
        [DataMember(Name = "service", EmitDefaultValue = false)]
        public JObject ServiceDefinition { get; set; }

        /// <summary>The service the task runs, read from its definition as its registered kind; null for a kind the engine does not know.</summary>
        [IgnoreDataMember]
        public object Service
        {
            get
            {
                Type serviceType;
                // A missing "__type", or one that is not registered, gives null. Each read builds
                // a new object from the definition.
                return ServiceDefinition != null && ServiceTypes.TryGetValue((string)ServiceDefinition["__type"] ?? "", out serviceType) ? ServiceDefinition.ToObject(serviceType) : null;
            }
        }

        /// <summary>Runs the task's service (an <see cref="IRoutingService"/>); the routing goes on when it has run.</summary>
        public override void Execute(int instanceId, IRoutingContext routingContext)
        {
            IRoutingService service = Service as IRoutingService;
            if (service == null)
            {
                // Only registered kinds that implement IRoutingService can run. Any other kind
                // throws, and the step is not completed.
                throw new NotSupportedException(string.Format("The routing engine cannot run the service \"{0}\" of the step {1}.", (string)ServiceDefinition?["__type"], StepId));
            }
            // The service runs before the step is completed, so a service that throws leaves the
            // step open.
            service.Run(this, instanceId, routingContext);
            base.Execute(instanceId, routingContext);
        }
    }

    /// <summary>The work a service task does (its <see cref="ServiceTask.Service"/>).</summary>
    public interface IRoutingService
    {
        void Run(ServiceTask task, int instanceId, IRoutingContext routingContext);
    }

    public partial class Gateway : IMergeSupportingFlow
    {
        /// <summary>"exclusive" (one path), "parallel" (all paths) or "inclusive" (every path whose condition holds).</summary>
        [DataMember(Name = "gatewayType", EmitDefaultValue = false)]
        public string GatewayType { get; set; }

        /// <summary>"splitting" or "joining".</summary>
        [DataMember(Name = "direction", EmitDefaultValue = false)]
        public string Direction { get; set; }

        [IgnoreDataMember]
        public GatewayDirection GatewayDirection
        {
            get
            {
                GatewayDirection direction;
                // Read case-insensitively. A null or unknown direction gives Unspecified.
                return Enum.TryParse(Direction, true, out direction) ? direction : GatewayDirection.Unspecified;
            }
        }

        [IgnoreDataMember]
        public int PreviousStepId { get; set; }

        /// <summary>
        /// A joining parallel or inclusive gateway waits until no other path of the instance is under way but those
        /// waiting at it: then the waiting ones are done and this worker instance goes on.
        /// </summary>
        public override void Execute(int instanceId, IRoutingContext routingContext)
        {
            cf_bp_worker_instances procInst = routingContext.RoutingProcessInstanceList[instanceId];
            // Splitting gateways and exclusive joins pass straight through to base.Execute.
            if (GatewayDirection == GatewayDirection.Joining && GatewayType != "exclusive")
            {
                List<cf_bp_worker_instances> others = Context.GetPersistenceContext().cf_bp_worker_instances
                    .Where(w => w.bp_instance_id == procInst.bp_instance_id && w.instance_id != instanceId).ToList()
                    .Concat(routingContext.NewInstanceList)
                    .Where(w => w != procInst && !w.ToBeDeleted && EndEvent.IsUnderWay(w.status)).ToList();
                // For example, with three paths, two waiting here and the third still at a task,
                // this one waits. When the third arrives, the other two are done and only this
                // worker instance goes on, so one path leaves the join.
                if (others.Any(w => w.current_step_id != StepId || w.status != RoutingInstanceStatus.Waiting))
                {
                    UpdateEndStatus(procInst, routingContext, "waiting");
                    procInst.status = RoutingInstanceStatus.Waiting;
                    return;
                }
                foreach (cf_bp_worker_instances arrived in others)
                {
                    UpdateEndStatus(arrived, routingContext, "complete");
                    arrived.status = RoutingInstanceStatus.Done;
                }
            }
            base.Execute(instanceId, routingContext);
        }

        /// <summary>An exclusive gateway takes its first transition whose condition holds, the others every such one; with none, the default transition.</summary>
        protected override IEnumerable<cf_bp_steps> GetNextSteps(int instanceId, IRoutingContext routingContext)
        {
            List<cf_bp_transitions> transitions = GetOutgoingTransitions(routingContext);
            // A parallel gateway takes every transition, default ones included. For an exclusive
            // gateway, Take(1) follows the priority order and stops evaluating conditions after
            // the first that holds.
            List<cf_bp_transitions> taken = GatewayType == "parallel" ? transitions
                : transitions.Where(t => !t.IsDefault && ConditionHolds(t, instanceId, routingContext)).Take(GatewayType == "exclusive" ? 1 : int.MaxValue).ToList();
            // When no condition holds and no default transition exists, the list stays empty and
            // the path stops here.
            if (taken.Count == 0)
            {
                taken = transitions.Where(t => t.IsDefault).ToList();
            }
            return taken.Select(t => GetStep(t.target_step_id, routingContext)).ToList();
        }
    }
}
