using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// A step of a business process as the process designer defines it (BPMN): read from the step's definition JSON
    /// (cf_bp_steps.definition_json, whose "__type" member names the kind of step, as cf_bp_steps.step_type does: the
    /// data contract JSON serializer's type hint of the contracts below, whose namespace is empty).
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(StartEvent)), KnownType(typeof(IntermediateCatchEvent)), KnownType(typeof(BoundaryEvent)), KnownType(typeof(IntermediateThrowEvent))]
    [KnownType(typeof(EndEvent)), KnownType(typeof(UserTask)), KnownType(typeof(ServiceTask)), KnownType(typeof(Gateway))]
    public abstract partial class FlowObject : RoutingObject
    {
        /// <summary>The step's id (cf_bp_steps.step_id).</summary>
        [DataMember(Name = "stepId", EmitDefaultValue = false)]
        public int StepId { get; set; }

        /// <summary>The guid that names a step the process modeler drew anew, until it has its id.</summary>
        [DataMember(Name = "stepGuid", EmitDefaultValue = false)]
        public System.Guid StepGuid { get; set; }

        /// <summary>The application context the step works in (not part of its definition).</summary>
        [IgnoreDataMember]
        public IEntityContext _AppContext { get; set; }
    }

    /// <summary>An event that waits for something to happen (a start, a message, a timer).</summary>
    [DataContract(Namespace = "")]
    public abstract class CatchEvent : FlowObject
    {
    }

    /// <summary>The step a process starts with: the trigger form's submission, and what the submitter sees after it.</summary>
    [DataContract(Name = "startEvent", Namespace = "")]
    public partial class StartEvent : CatchEvent
    {
        /// <summary>What follows the submission: "url" (go to <see cref="UrlContent"/>) or a message (<see cref="MsgContent"/>).</summary>
        [DataMember(Name = "confirmationOpt", EmitDefaultValue = false)]
        public string ConfirmationOpt { get; set; }

        /// <summary>The address the submitter is sent to (may hold tokens).</summary>
        [DataMember(Name = "urlContent", EmitDefaultValue = false)]
        public string UrlContent { get; set; }

        /// <summary>The message the submitter is shown (may hold tokens).</summary>
        [DataMember(Name = "msgContent", EmitDefaultValue = false)]
        public string MsgContent { get; set; }

        /// <summary>Whether the submitter is shown the submitted form after the message.</summary>
        [DataMember(Name = "showFormSubmission", EmitDefaultValue = false)]
        public bool? ShowFormSubmission { get; set; }

        /// <summary>Whether the submitter may have a copy of the submission mailed.</summary>
        [DataMember(Name = "allowEmailSubmission", EmitDefaultValue = false)]
        public bool? AllowEmailSubmission { get; set; }

        /// <summary>Whether the submitter's next task opens after the submission.</summary>
        [DataMember(Name = "autoLoadNextForm", EmitDefaultValue = false)]
        public bool AutoLoadNextForm { get; set; }

        /// <summary>Whether the next task opens also when the form was not opened from the inbox.</summary>
        [DataMember(Name = "autoLoadNextFormOutsideInbox", EmitDefaultValue = false)]
        public bool AutoLoadNextFormOutsideInbox { get; set; }

        /// <summary>The text of the form's submit button.</summary>
        [DataMember(Name = "submitText", EmitDefaultValue = false)]
        public string SubmitText { get; set; }

        /// <summary>Whether the submitter may save the form as a draft.</summary>
        [DataMember(Name = "isDraftAllowed", EmitDefaultValue = false)]
        public bool IsDraftAllowed { get; set; }

        /// <summary>Whether an anonymous submitter who saves a draft is mailed a link to it.</summary>
        [DataMember(Name = "enableConfirmEmailForPublicDraft", EmitDefaultValue = false)]
        public bool EnableConfirmEmailForPublicDraft { get; set; }

        /// <summary>Whether the form asks for a reCAPTCHA.</summary>
        [DataMember(Name = "isReCaptchaNeeded", EmitDefaultValue = false)]
        public bool IsReCaptchaNeeded { get; set; }

        /// <summary>Whether the step's form takes a payment.</summary>
        [DataMember(Name = "isPaymentCollected", EmitDefaultValue = false)]
        public bool IsPaymentCollected { get; set; }

        /// <summary>The amount to pay (a number, or a token of the form's data).</summary>
        [DataMember(Name = "totalAmount", EmitDefaultValue = false)]
        public string TotalAmount { get; set; }

        /// <summary>The payment gateway account the payment goes to.</summary>
        [DataMember(Name = "paymentAccountId", EmitDefaultValue = false)]
        public string PaymentAccountId { get; set; }

        /// <summary>The gateway type of processes designed before gateway accounts ("0": Braintree, else Authorize.Net).</summary>
        [DataMember(Name = "paymentAccount", EmitDefaultValue = false)]
        public string PaymentAccount { get; set; }
    }

    /// <summary>An event in the middle of a process that waits (a message, a timer).</summary>
    [DataContract(Name = "catchEvent", Namespace = "")]
    public class IntermediateCatchEvent : CatchEvent
    {
    }

    /// <summary>An event attached to a step that interrupts or branches from it (a timer, an error).</summary>
    [DataContract(Name = "boundaryEvent", Namespace = "")]
    public class BoundaryEvent : FlowObject
    {
        /// <summary>The step the event is attached to.</summary>
        [DataMember(Name = "attachedToRef", EmitDefaultValue = false)]
        public int StepIdAttachedTo { get; set; }

        /// <summary>The guid of the step the event is attached to, while that step has no id yet.</summary>
        [DataMember(Name = "attachedToGuid", EmitDefaultValue = false)]
        public System.Guid StepGuidAttachedTo { get; set; }

        /// <summary>Stops the event's timer (cf_timers) for the task <paramref name="instance"/> waits in; saved at once.</summary>
        public void UnregisterTimer(QuaraZo.EntityModels.cf_bp_worker_instances instance)
        {
            var db = _AppContext.GetPersistenceContext();
            int stepId = StepId;
            db.cf_timers.RemoveRange(System.Linq.Enumerable.ToList(System.Linq.Queryable.Where(db.cf_timers, t => t.worker_instance_id == instance.instance_id && (stepId == 0 || t.step_id == stepId))));
            db.SaveChanges();
        }
    }

    /// <summary>An event in the middle of a process that sends something (a message, a signal).</summary>
    [DataContract(Name = "throwEvent", Namespace = "")]
    public class IntermediateThrowEvent : FlowObject
    {
    }

    /// <summary>The step a path of a process ends with.</summary>
    [DataContract(Name = "endEvent", Namespace = "")]
    public partial class EndEvent : FlowObject
    {
    }

    /// <summary>A task a participant does with a form.</summary>
    [DataContract(Name = "userTask", Namespace = "")]
    public partial class UserTask : FlowObject
    {
        /// <summary>Whether the participant's next task opens after this one is submitted.</summary>
        [DataMember(Name = "autoLoadNextForm", EmitDefaultValue = false)]
        public bool AutoLoadNextForm { get; set; }

        /// <summary>Whether the next task opens also when the task was not opened from the inbox.</summary>
        [DataMember(Name = "autoLoadNextFormOutsideInbox", EmitDefaultValue = false)]
        public bool AutoLoadNextFormOutsideInbox { get; set; }

        /// <summary>Whether the task's form offers "save draft" while it is reviewed.</summary>
        [DataMember(Name = "allowSaveDraftBtnForTaskReview", EmitDefaultValue = false)]
        public bool AllowSaveDraftBtnForTaskReview { get; set; }

        /// <summary>Whether the step's form takes a payment.</summary>
        [DataMember(Name = "isPaymentCollected", EmitDefaultValue = false)]
        public bool IsPaymentCollected { get; set; }

        /// <summary>The amount to pay (a number, or a token of the form's data).</summary>
        [DataMember(Name = "totalAmount", EmitDefaultValue = false)]
        public string TotalAmount { get; set; }

        /// <summary>The payment gateway account the payment goes to.</summary>
        [DataMember(Name = "paymentAccountId", EmitDefaultValue = false)]
        public string PaymentAccountId { get; set; }

        /// <summary>The gateway type of processes designed before gateway accounts ("0": Braintree, else Authorize.Net).</summary>
        [DataMember(Name = "paymentAccount", EmitDefaultValue = false)]
        public string PaymentAccount { get; set; }

        /// <summary>The text of the task's submit button (the action a submission of the task names).</summary>
        [DataMember(Name = "submitBtn", EmitDefaultValue = false)]
        public string SubmitButtonText { get; set; }

        /// <summary>The text of the task's approve button.</summary>
        [DataMember(Name = "approveBtn", EmitDefaultValue = false)]
        public string ApproveButtonText { get; set; }

        /// <summary>The text of the task's reject button.</summary>
        [DataMember(Name = "rejectBtn", EmitDefaultValue = false)]
        public string RejectButtonText { get; set; }
    }

    /// <summary>A task the engine does itself (mail, saving to the repository, a web request, a workflow).</summary>
    [DataContract(Name = "serviceTask", Namespace = "")]
    public partial class ServiceTask : FlowObject
    {
    }

    /// <summary>A step where the paths of a process split or join.</summary>
    [DataContract(Name = "gateway", Namespace = "")]
    public partial class Gateway : FlowObject
    {
    }
}
