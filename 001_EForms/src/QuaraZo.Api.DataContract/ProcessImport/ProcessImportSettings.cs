using System;
using System.Collections.Generic;

namespace QuaraZo.Api.DataContract.ProcessImport
{
    /// <summary>
    /// A logo that the themes of an uploaded process's forms show, by name, with the forms that show it; or a logo of this
    /// installation (LOGO with its file).
    /// </summary>
    public class ThemeLogo
    {
        public int? LogoId { get; set; }

        public Guid LogoUniqueId { get; set; }

        public string LogoName { get; set; }

        public List<string> FormName { get; set; } = new List<string>();

        /// <summary>The address of a logo that is not one of this installation's, and the size a classic theme shows it at.</summary>
        public string Logo { get; set; }

        public int LogoSize { get; set; }
    }

    /// <summary>
    /// An outside database (server, database, user) with a table or stored procedure of it, as a lookup rule of an uploaded
    /// process names it or as this installation registers it; grouped, with the tables and stored procedures the process uses.
    /// </summary>
    public class DataSourceSetting
    {
        public DataSourceSetting()
        {
        }

        /// <summary>The database, table and stored procedure of a lookup rule's data source.</summary>
        public DataSourceSetting(ExternalDatabase lookupDB)
        {
            Server = lookupDB.Server;
            Database = lookupDB.Database;
            TableName = lookupDB.TableName;
            StoredProcedure = lookupDB.StoredProcedure;
            User = lookupDB.User;
        }

        /// <summary>The data source's id (table or stored procedure).</summary>
        public int Id { get; set; }

        public int DatabaseId { get; set; }

        public string Server { get; set; }

        public string Database { get; set; }

        public string TableName { get; set; }

        public string StoredProcedure { get; set; }

        public string User { get; set; }

        /// <summary>The database's type (cf_external_databases.database_type: 1 SQL Server).</summary>
        public int IsMsSql { get; set; }

        /// <summary>Whether the process being overwritten may already read the data source.</summary>
        public bool ProcessRights { get; set; }

        public List<string> TableNames { get; set; } = new List<string>();

        public List<string> StoredProcedures { get; set; } = new List<string>();

        /// <summary>The data source as a lookup rule or a process names it.</summary>
        public ExternalDatabase ConvertToExternalDatabase()
        {
            return new ExternalDatabase { Server = Server, Database = Database, TableName = TableName, StoredProcedure = StoredProcedure, User = User };
        }
    }

    /// <summary>A payment account that steps of an uploaded process take payments through, with those steps (type, name).</summary>
    public class PaymentGatewayDC
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public short GatewayType { get; set; }

        public List<Tuple<string, string>> StepTuples { get; set; } = new List<Tuple<string, string>>();
    }

    /// <summary>A webhook address that service tasks of an uploaded process call, with those tasks.</summary>
    public class WebhookSetting
    {
        public string Url { get; set; }

        public List<string> TaskId { get; set; } = new List<string>();

        public List<string> TaskNames { get; set; } = new List<string>();
    }

    /// <summary>A sender address, other than this installation's default, that mails of an uploaded process are sent from.</summary>
    public class SenderEmail
    {
        public string Email { get; set; }

        public List<string> TaskId { get; set; } = new List<string>();

        public List<string> UsedPlaces { get; set; } = new List<string>();
    }

    /// <summary>A volume that business processes may keep their files in.</summary>
    public class VolumeInfoDC
    {
        public int VolumeId { get; set; }

        public string VolumeName { get; set; }

        public string Description { get; set; }
    }

    public class VolumeInfoDCList : List<VolumeInfoDC>
    {
    }

    /// <summary>Whether the volume an uploaded process keeps its files in is found here, and which one.</summary>
    public class VolumeSetting
    {
        public string VolumeName { get; set; }

        public bool IsMatched { get; set; }

        public int MatchedVolumeId { get; set; }
    }

    /// <summary>
    /// An instance of the process being overwritten that waits in a step the uploaded process no longer has.
    /// </summary>
    public class MissingSteps
    {
        public int InstanceId { get; set; }

        public string InstanceUrl { get; set; }

        public Guid StepGuid { get; set; }

        public string StepName { get; set; }

        public string StepType { get; set; }

        public string DefinitionJson { get; set; }
    }

    /// <summary>The workflows that workflow tasks of an uploaded process start on one workflow server.</summary>
    public class WorkflowSetting
    {
        public string ServerName { get; set; }

        public string NewServerName { get; set; }

        public bool IsAllWFMatched { get; set; }

        public Dictionary<string, WorkflowInfo> WorkflowDic { get; set; }
    }

    /// <summary>A workflow of a workflow server, whether it is found here, and the tasks that start it.</summary>
    public class WorkflowInfo
    {
        public string NewWorkflow { get; set; }

        public bool IsMatched { get; set; }

        public List<WorkflowTaskInfo> WorkflowTaskInfo { get; set; }
    }

    public class WorkflowTaskInfo
    {
        public string TaskId { get; set; }

        public string TaskNames { get; set; }
    }

    /// <summary>The workflow a workflow task of an imported process is to start, and the workflow server it runs on.</summary>
    public class LFWorkflowService
    {
        public string LFWorkflowName { get; set; }

        public string WorkflowHostName { get; set; }
    }

    /// <summary>A report of an uploaded process and, when the process being overwritten has it (same unique id), that one.</summary>
    public class ReportMatchInfo
    {
        public int ViewId { get; set; }

        public string Name { get; set; }

        public Guid UniqueId { get; set; }

        public bool HasMatch { get; set; }

        public int ViewIdInDb { get; set; }

        public string NameInDb { get; set; }
    }
}
