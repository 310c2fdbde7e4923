/*
 * Plain data holders for a user's submissions. Each MySubmission is one process instance with its
 * start date, process name and numeric main status, plus per-step status entries that may list
 * several approvers.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace E_Forms.Models.ViewModels.Form
{
    public class MySubmissionStatus
    {
        public IEnumerable<string> Approver { get; set; }  //approver can be more than 1
        public string Step { get; set; }
        public DateTime? DateUpdated { get; set; }
        public string ResumeID { get; set; }
    }
    public class MySubmission
    {
        public DateTime? DateStarted { get; set; }
        public int InstanceID { get; set; }
        public string ProcessName { get; set; }
        public IEnumerable<MySubmissionStatus> Status { get; set; }
        public int MainStatus { get; set; }
    }
}
