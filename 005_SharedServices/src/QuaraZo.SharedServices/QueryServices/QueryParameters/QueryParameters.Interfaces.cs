/*
 * Declares the query-parameter contracts. Each extends IApiQueryParameters and exposes a
 * listing-mode enum that chooses how much of one kind of entity is populated. Parameters for
 * nested entities are held as settable child parameter objects, so they form a tree that follows
 * the entity graph. A business process leads to a process, and a process to its form, attributes,
 * routing objects and others. A routing object leads to steps and transitions, a form to fields
 * and field rules, and an instance to its worker instances, their history and resume tasks.
 */
using BoundObject = QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public interface IDraftQueryParameters : IApiQueryParameters
    {
        DraftListingMode DraftPopulationMode { get; }
    }

    public interface IAttributeQueryParameters : IApiQueryParameters
    {
        AttributeListingMode AttributePopulationMode { get; }
        IVariableQueryParameters VariableQueryParameters { get; set; }
    }

    public interface IBusinessProcessQueryParameters : IApiQueryParameters
    {
        InstanceSummaryListingMode InstanceSummaryPopulationMode { get; }

        /// <summary>
        /// TotalCountListingMode has Hide = 0, so an unset value hides the total count.
        /// </summary>
        TotalCountListingMode TotalCountPopulationMode { get; }

        /// <summary>
        /// BPAccessRight.ALL is 0, so the default value sets no access-right level; Submitter is an
        /// alias of SUBMITTER (3).
        /// </summary>
        BPAccessRight BPSecurityLevel { get; }
        /// <summary>
        /// BOTH = 0 is the default; OnlyActivated and OnlyInActivated are aliases of TRUE and
        /// FALSE.
        /// </summary>
        BPIsActivatedFilter BPIsActivatedFilter { get; }
        BPOfflineFilter BPOfflineFilter { get; }

        IProcessQueryParameters ProcessQueryParameters { get; set; }

        /// <summary>
        /// A second process-parameter object beside ProcessQueryParameters; both have setters, so
        /// either can be attached to an existing business-process parameter object.
        /// </summary>
        IProcessQueryParameters ProcessQueryParametersOfLeastVisibility { get; set; }
        BusinessProcessPreLoadingComponents PreLoadingComponents { get; }
    }

    public interface IDataQueryParameters : IApiQueryParameters
    {
        int InstanceId
        {
            get;
        }

        int SubmissionId
        {
            get;
        }

        /// <summary>
        /// DataListingMode is not marked [Flags], but its named values are single bits (Variable 1,
        /// Instance 2, Submission 4, NullVariable 8), so they can be combined, e.g. Variable |
        /// Submission = 5; ALL = -1 sets every bit.
        /// </summary>
        DataListingMode DataPopulationMode { get; }

        bool OnlySummaryVariables { get; }

        /// <summary>Only what the submission itself wrote, not the instance's data as it stood then.</summary>
        bool OnlySingleSubmission { get; }

        /// <summary>What the data document tells beside the values.</summary>
        BoundObject.ExtendedDataInfo GetExtDataInfo { get; }

        /// <summary>The task (worker instance to resume) whose form's data is read.</summary>
        string ResumeId { get; }
    }

    public interface IFieldQueryParameters : IApiQueryParameters
    {
        FieldListingMode FieldPopulationMode { get; }
        ILookupPopulatedParentFieldQueryParameters LookupPopulatedParentFieldQueryParameters { get; }
    }

    public interface IFieldRuleQueryParameters : IApiQueryParameters
    {
        FieldRuleListingMode FieldRulePopulationMode { get; }
    }

    public interface IFormQueryParameters : IApiQueryParameters
    {
        FormListingMode FormPopulationMode { get; }

        IFieldQueryParameters FieldQueryParameters { get; set; }
        IFieldRuleQueryParameters FieldRuleQueryParameters { get;set;}
        IAttributeQueryParameters AttributeQueryParameters { get; set; }
        ILookupRuleQueryParameters LookupRuleQueryParameters { get; set; }
        IThemeQueryParameters ThemeQueryParameters { get; set; }

        FormPreLoadingComponents PreLoadingComponents { get; }
    }

    public interface IInstanceQueryParameters : IApiQueryParameters
    {
        /// <summary>
        /// QUICK = 1 is a middle level between NONE = 0 and ALL = -1.
        /// </summary>
        InstanceListingMode InstanceMode { get; }
        TotalCountListingMode TotalCountPopulationMode { get; }

        IWorkerInstanceQueryParameters WorkerInstanceQueryParameters { get; set; }

        /// <summary>
        /// These list filters are get-only, so a caller can read them but only the implementing
        /// type fills them.
        /// </summary>
        string[] StartedByList { get; }
        string[] AssignedToList { get; }
        string[] SubmissionByList { get; }
        int[] BpIdsList { get; }
        int[] Categories { get; }
       



    }

    public interface IProcessQueryParameters : IApiQueryParameters
    {
        ProcessListingMode ProcessPopulationMode { get; }

        IAttributeQueryParameters AttributeQueryParameters { get; set; }
        IRoutingObjectQueryParameters RoutingObjectQueryParameters { get; set; }
        IFormQueryParameters FormQueryParameters { get; set; }
        IMilestoneQueryParameters MilestoneQueryParameters { get; set; }
        ISwimmingLaneQueryParameters SwimmingLaneQueryParameters { get; set; }
        INonExecutableQueryParameters NonExecutableQueryParameters { get; set; }
        ProcessPreLoadingComponents PreLoadingComponents { get; }
    }

    public interface IRoutingObjectQueryParameters : IApiQueryParameters
    {
        /// <summary>
        /// RoutingObjectListingMode has STEP = 1 and TRANSITION = 2, and Stage1 and Stage2 are
        /// aliases of those two values.
        /// </summary>
        RoutingObjectListingMode RoutingObjectPopulationMode { get; }

        IStepQueryParameters StepQueryParameters { get; set; }
        ITransitionQueryParameters TransitionQueryParameters { get; set; }
    }

    public interface IStepQueryParameters : IApiQueryParameters
    {
        StepListingMode StepPopulationMode { get; }

    }

    public partial interface ISubmissionQueryParameters : IApiQueryParameters
    {
        /// <summary>
        /// SubmissionListingMode is [Flags]: START = 2 and USERTASK = 4 combine to 6 to take both
        /// kinds, and ALL = -1 contains every bit.
        /// </summary>
        SubmissionListingMode SubmissionPopulationMode { get; }

    }

    public interface ITransitionQueryParameters : IApiQueryParameters
    {
        TransitionListingMode TransitionPopulationMode { get; }

    }

    public partial interface IUserQueryParameters : IApiQueryParameters
    {
        /// <summary>
        /// Unlike most listing modes here, UserPopulationMode and DraftMode have setters, so they
        /// can be changed on an existing object; DraftQueryParameters stays get-only.
        /// </summary>
        UserListingMode UserPopulationMode { get; set; }
        IDraftQueryParameters DraftQueryParameters {get;}
        DraftListingMode DraftMode { get; set; }

    }

    public interface IVariableQueryParameters : IApiQueryParameters
    {
        VariableListingMode VariablePopulationMode { get; }
    }

    public interface IWorkerInstanceHistoryQueryParameters : IApiQueryParameters
    {
        /// <summary>
        /// A [Flags] enum: RUNNING | SUSPENDED gives 9, and ALL = -1 includes every status bit.
        /// </summary>
        WorkerInstanceHistoryListingMode WorkerInstanceHistoryListingMode { get; }
        IStepQueryParameters StepQueryParameters { get; set; }
        ISubmissionQueryParameters SubmissionQueryParameters { get; set; }
    }


    public interface IWorkerInstanceQueryParameters : IApiQueryParameters
    {
        WorkerInstanceListingMode WorkerInstancePopulationMode { get; }
        IStepQueryParameters StepQueryParameters { get; set; }
        IWorkerInstanceHistoryQueryParameters WorkerInstanceHistoryQueryParameters { get; set; }

        IWorkerResumeQueryParameters WorkerResumeQueryParameters { get; set; }
    }

    public partial interface IWorkerResumeQueryParameters : IApiQueryParameters
    {

        /// <summary>
        /// The instance and worker instance it reaches are controlled by their own listing modes
        /// here, not by child parameter objects.
        /// </summary>
        WorkerResumeListingMode WorkerResumeListingMode { get; }
        InstanceListingMode InstanceListingMode { get; }
        WorkerInstanceListingMode WorkerInstanceListingMode { get; }
        WorkerResumePreLoadingComponents PreLoadingComponents { get; }
        string[] ApprovalList { get; }
        /// <summary>
        /// Field selections and InstanceStatus are single strings, while WorkerResumeStatus is an
        /// array of WorkerInstanceToResumeStatus values.
        /// </summary>
        string InstanceFields { get; }
        string WorkerInstanceFields { get; }
        string InstanceStatus { get; }
        BoundObject.WorkerInstanceToResumeStatus[] WorkerResumeStatus { get; }

    }


}
