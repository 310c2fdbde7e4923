using System;
using System.Collections.Generic;

namespace Forms.Auditing.Model
{
    /// <summary>Which business processes a listing shows: all of them, one, or a process's subprocesses.</summary>
    public enum AuditListingAllProcess
    {
        all,
        SingleProcess,
        subprocess
    }

    /// <summary>The insights report that was viewed.</summary>
    public enum AuditReportType
    {
        BpOverview,
        OverallScorecard,
        FormAndProcessScorecard,
        TaskProcessingTime,
        TaskTimeHeatmap
    }

    /// <summary>Whether the members of all groups or of one group were synchronized (the names of both spellings the callers use).</summary>
    public enum AuditSynchronizeGroupType
    {
        AllGroups,
        SpecificGroup,
        All = AllGroups,
        Single = SpecificGroup
    }

    /// <summary>An account (user or group) that was given or lost an access right.</summary>
    public class AuditAccessRightModel
    {
        public string Name { get; set; }
        public string SID { get; set; }
        public AuditAccountType AccountType { get; set; }
        /// <summary>The business processes of what the right is on (a report schedule's report).</summary>
        public List<int> ProcessIDs { get; set; }
        public List<string> ProcessNames { get; set; }
        /// <summary>The role the right gives on a business process.</summary>
        public AuditRoleType? RoleType { get; set; }
        /// <summary>The role on a business process before and after it was changed.</summary>
        public (AuditRoleType? OldRole, AuditRoleType? NewRole) ChangedRole { get; set; }
    }

    /// <summary>A custom report or snapshot: its id and name, and the business processes it reports on.</summary>
    public class AuditReportModel
    {
        public AuditReportModel()
        {
        }

        public AuditReportModel(int? reportId, string reportName, List<int> processIdList, List<string> processNameList)
        {
            ReportId = reportId;
            ReportName = reportName;
            ProcessIdList = processIdList;
            ProcessNameList = processNameList;
        }

        public int? ReportId { get; set; }
        public string ReportName { get; set; }
        public List<int> ProcessIdList { get; set; }
        public List<string> ProcessNameList { get; set; }
    }

    /// <summary>A report schedule: its id and name, and the business processes of its report.</summary>
    public class AuditScheduleModel
    {
        public AuditScheduleModel(int scheduleId, string scheduleName, List<int> processIds, List<string> processNames)
        {
            ScheduleId = scheduleId;
            ScheduleName = scheduleName;
            ProcessIds = processIds;
            ProcessNames = processNames;
        }

        public int ScheduleId { get; set; }
        public string ScheduleName { get; set; }
        public List<int> ProcessIds { get; set; }
        public List<string> ProcessNames { get; set; }
    }

    /// <summary>A repository profile's settings.</summary>
    public class AuditRepoProfileModel
    {
        /// <summary>An empty model: the settings are not recorded (auditing is off).</summary>
        public AuditRepoProfileModel()
        {
        }

        public AuditRepoProfileModel(int? profileId, string profileName, string server, string repository, string userName, bool? ssl)
            : this(profileId, profileName, server, repository, userName, ssl?.ToString())
        {
        }

        public AuditRepoProfileModel(int? profileId, string profileName, string server, string repository, string userName, string ssl)
        {
            ProfileId = profileId;
            ProfileName = profileName;
            Server = server;
            Repository = repository;
            UserName = userName;
            Ssl = ssl;
        }

        public int? ProfileId { get; set; }
        public string ProfileName { get; set; }
        public string Server { get; set; }
        public string Repository { get; set; }
        public string UserName { get; set; }
        /// <summary>Whether the repository is reached over SSL.</summary>
        public string Ssl { get; set; }
    }

    /// <summary>A data source's connection settings.</summary>
    public class AuditDataSourceInfo
    {
        public AuditDataSourceInfo()
        {
        }

        public AuditDataSourceInfo(string displayName, string server, string database, string user)
        {
            DisplayName = displayName;
            Server = server;
            Database = database;
            User = user;
        }

        public string DisplayName { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string User { get; set; }

        /// <summary>The names the data source pages use for the same settings.</summary>
        public string DataSourceName { get { return DisplayName; } set { DisplayName = value; } }
        public string DataSourceServer { get { return Server; } set { Server = value; } }
        public string DataSourceDatabase { get { return Database; } set { Database = value; } }
        public string DataSourceAccount { get { return User; } set { User = value; } }
    }

    /// <summary>A landing page filter: its names, template, business processes and forms.</summary>
    public class AuditLandingFilterModel
    {
        public AuditLandingFilterModel(string name, string friendlyName, int templateType, List<string> processNames, List<int> formIds)
        {
            Name = name;
            FriendlyName = friendlyName;
            TemplateType = templateType;
            ProcessNames = processNames;
            FormIds = formIds;
        }

        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public int TemplateType { get; set; }
        public List<string> ProcessNames { get; set; }
        public List<int> FormIds { get; set; }
    }

    /// <summary>A user task: its resume id and name, its instance and business process.</summary>
    public class AuditTaskModel
    {
        public Guid? ResumeId { get; set; }
        public string TaskName { get; set; }
        public int? BpId { get; set; }
        public string BpName { get; set; }
        public int? InstanceId { get; set; }
        public string InstanceName { get; set; }
    }

    /// <summary>A completed user task: the task, its step and the action it was completed with.</summary>
    public class AuditTaskCompleteModel : AuditTaskModel
    {
        public int? StepId { get; set; }
        public string StepName { get; set; }
        public string Action { get; set; }
    }

    /// <summary>An instance of a business process that an administrator acted on (stop).</summary>
    public class AuditInstanceModel
    {
        public AuditInstanceModel(int? instanceId, string instanceName, int? processId, string processName)
        {
            InstanceId = instanceId;
            InstanceName = instanceName;
            ProcessId = processId;
            ProcessName = processName;
        }

        public int? InstanceId { get; set; }
        public string InstanceName { get; set; }
        public int? ProcessId { get; set; }
        public string ProcessName { get; set; }
    }

    /// <summary>A step of an instance that an administrator acted on (stop, retry, skip, interrupt, restart).</summary>
    public class AuditInstanceStepModel
    {
        public int? InstanceId { get; set; }
        public string InstanceName { get; set; }
        public int? StepId { get; set; }
        public string StepName { get; set; }
    }
}
