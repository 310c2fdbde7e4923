/*
 * Converts an archived worker-resume record into its data contract, filling only the fields the
 * archive parameters select. The parameters are parsed once in the constructor. In NONE listing
 * mode nothing is converted. A team service is created on the first team conversion and reused by
 * later calls on the same instance.
 */
using System;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The archived task of a worker instance history entry (the task as it was when its step was left), with the fields
    /// the parameters select.
    /// </summary>
    public class WorkerInstanceHistoryResumeService : ApiQueryServices
    {
        private readonly WorkerResumeArchiveQueryParameters _ArchiveQueryParameters;
        private TeamServices _TeamServices;

        /// <param name="archiveMode">"all" or "none".</param>
        /// <param name="archive_fields">Fields of the archived task ("all" or a list of its data member names).</param>
        public WorkerInstanceHistoryResumeService(string archiveMode, string archive_fields)
        {
            _ArchiveQueryParameters = new WorkerResumeArchiveQueryParameters(archiveMode, archive_fields);
        }

        public override bool IsPopulationNone
        {
            get
            {
                return _ArchiveQueryParameters.WorkerResumeListingMode == WorkerResumeListingMode.NONE;
            }
        }

        public WorkerResumeArchiveDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_worker_instnc_to_resume_archive archive)
        {
            // A null archive and NONE mode both give null rather than an empty contract, so
            // callers must handle null.
            if (archive == null || IsPopulationNone)
            {
                return null;
            }

            // ResumeId and StepName start as "__NA", so an unselected one carries that marker
            // instead of null. The other fields keep their defaults when unselected.
            var dc = new WorkerResumeArchiveDC { ResumeId = "__NA", StepName = "__NA" };
            if (_ArchiveQueryParameters.IsSelected(() => dc.ResumeId))
            {
                dc.ResumeId = archive.resume_id;
            }
            if (_ArchiveQueryParameters.IsSelected(() => dc.StepName))
            {
                dc.StepName = archive.step_name;
            }
            // When the archive has no team, Team stays unset even if it is selected.
            if (_ArchiveQueryParameters.IsSelected(() => dc.Team) && archive.team != null)
            {
                // The team service is kept in a field, so converting many archives with one
                // instance builds it only once.
                if (_TeamServices == null)
                {
                    _TeamServices = new TeamServices(webApiContext, "id,name", "none", "none", "none");
                }
                dc.Team = _TeamServices.ConvertToDataContract(archive.team, -1, 0, "");
            }
            if (_ArchiveQueryParameters.IsSelected(() => dc.DueDate) && archive.due_date.HasValue)
            {
                // Dates are localized for the current logon user. DueDate is set only when the
                // archive has one.
                dc.DueDate = webApiContext.CurrentLogonUserStub.LocalizeDateForDC(archive.due_date.Value);
            }
            if (_ArchiveQueryParameters.IsSelected(() => dc.Priority))
            {
                dc.Priority = archive.current_priority;
            }
            if (_ArchiveQueryParameters.IsSelected(() => dc.Status))
            {
                // Status is sent as the enum's integer value.
                dc.Status = (int)archive.status;
            }
            if (_ArchiveQueryParameters.IsSelected(() => dc.ArchiveDate))
            {
                dc.ArchiveDate = webApiContext.CurrentLogonUserStub.LocalizeDateForDC(archive.archive_date);
            }
            if (_ArchiveQueryParameters.IsSelected(() => dc.ArchiveReason))
            {
                dc.ArchiveReason = archive.archive_reason;
            }
            return dc;
        }
    }
}
