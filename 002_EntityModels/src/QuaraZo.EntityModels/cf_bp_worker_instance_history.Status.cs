namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instance_history
    {
        /// <summary>
        /// Whether the step execution is in <paramref name="status"/> ("running", "waiting", "complete", "suspended",
        /// "terminate", "interrupte": the column is a fixed-width word, so it is compared without its padding).
        /// </summary>
        public bool IsStatus(string status)
        {
            return this.status != null && this.status.Trim() == status;
        }
    }
}
