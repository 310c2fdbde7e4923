/*
 * Plain field container for a bulk action: a due date string, an approver list, a priority byte, a
 * comment, a keep-draft flag and a time zone string.
 */
using QuaraZo.SharedServices.DataContracts;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class BulkActionParams
    {
        public string dueDate;
        public ApproverDCList approversDC;
        public byte priority;
        public string comment;
        public bool keepDraft;
        public string timeZone;
    }
}
