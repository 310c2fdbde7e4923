/*
 * Holds a business_process_id and a name as public fields.
 */
namespace E_Forms.Models.ViewModels.BusinessProcess
{
    public class BPInstanceItem
    {
        public int business_process_id;
        public string name;
    }
}
