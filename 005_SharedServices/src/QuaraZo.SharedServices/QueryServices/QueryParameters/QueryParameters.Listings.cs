using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{

    public enum UserListingMode
    {
        ALL = -1,
        NONE = 0
    }


    [Flags]
    public enum InstanceCategory
    {
        RUNNING = 0x01,
        COMPLETED = 0x02,
        CANCELLED = 0x04,
        TERMINATED = 0x8,
        ARCHIVED = 0x10,
        ALL = RUNNING | COMPLETED | CANCELLED | TERMINATED // all cats, excluding null cat (Instances)
    }

    public enum InstanceListingMode
    {
        ALL = -1,
        NONE = 0,
        QUICK = 0x01        // the instance's own columns only (QuickConvertToDataContract)
    }

    public enum InstanceSummaryListingMode
    {
        None = 0,
        ALL = 1,
        Show = ALL
    }

    public enum WorkerInstanceListingMode
    {
        ALL = -1,
        NONE = 0,
        UNASSIGNED = 0x01
    }

    public enum WorkerResumeListingMode
    {
        ALL = -1,
        NONE = 0
    }

    [Flags]
    public enum WorkerInstanceHistoryListingMode
    {
        ALL = -1,
        NONE = 0,
        RUNNING = 0x0001,
        COMPLETE = 0x0002,
        TERMINATED = 0x0004,
        SUSPENDED = 0x0008,
        INTERRUPTED = 0x0010
    }


    public enum StepListingMode
    {
        ALL = -1,
        NONE = 0,
        UNASSIGNED = 0x01
    }

    public enum TransitionListingMode
    {
        NONE = 0,
        ALL = 1,
        UNASSIGNED = 2,
        None = NONE,
        All = ALL
    }

    public enum VariableListingMode
    {
        ALL = -1,
        NONE = 0,
        // the names VariableService uses: no variables, or each variable with the variables of its group (entity)
        Off = NONE,
        Group = 1
    }

    public enum DataListingMode
    {
        ALL = -1,
        NONE = 0,
        // the name the data service uses
        None = NONE,
        Variable = 0x01,
        Instance = 0x02,
        Submission = 0x04,
        NullVariable = 0x08
    }

    public enum FieldListingMode
    {
        ALL = -1,
        NONE = 0,
        // the names the newer services use
        None = NONE,
        All = ALL
    }

    public enum FormListingMode
    {
        ALL = -1,
        NONE = 0,
        None = NONE,
        All = ALL
    }

    public enum AttributeListingMode
    {
        ALL = -1,
        NONE = 0,
        UNASSIGNED = 0x01,
        ASSIGNED = 0x02,
        None = NONE,
        All = ALL,
        Global = UNASSIGNED,  // the attributes no field is assigned to
        Local = ASSIGNED      // the attributes fields are assigned to
    }

    public enum BPAccessRight
    {
        ALL = 0,
        ADMIN = 1,
        DATA_ADMIN = 2,
        SUBMITTER = 3,
        Submitter = SUBMITTER,
        Viewer = 4,
        ReportingAccess = 5
    }

    public enum BPIsActivatedFilter
    {
        BOTH = 0,
        TRUE = 1,
        FALSE = 2,
        OnlyActivated = TRUE,
        OnlyInActivated = FALSE
    }

    [Flags]
    public enum BusinessProcessCategory
    {
        ALL = -1,
        PUBLISHED = 0x01,
        NONPUBLISHED = 0x02,
        FAVORITE = 0x04,
        NONFAVORITE = 0x08,
        NON_FAVORITE = NONFAVORITE,
        SUPPORT_MULTIPLE_START = 0x10,  // those whose main process has a start event a user can start (none or message)
        FAVORITEPUBLISHED = FAVORITE | PUBLISHED
    }

    public enum DraftListingMode
    {
        ALL = -1,
        NONE = 0,
        UNASSIGNED = 0x01
    }

    public enum FieldRuleListingMode
    {
        All = -1,
        NONE = 0,
        None = NONE
    }

    public enum ProcessListingMode
    {
        ALL = -1,
        NONE = 0,
        TOPLEVEL = 0x01,
        None = NONE,
        All = ALL,
        TopLevel = TOPLEVEL
    }

    public enum RoutingObjectListingMode
    {
        ALL = -1,
        NONE = 0,
        STEP = 0x01,
        TRANSITION = 0x02,
        None = NONE,
        All = ALL,
        Stage1 = STEP,
        Stage2 = TRANSITION
    }

    [Flags]
    public enum SubmissionListingMode
    {
        ALL = -1,
        NONE = 0,
        UNASSIGNED = 0x01,
        START = 0x02,       // the submissions of start events
        USERTASK = 0x04     // the submissions of user tasks
    }

    public enum TotalCountListingMode
    {
        Hide = 0,
        Show = 1
    }

}
