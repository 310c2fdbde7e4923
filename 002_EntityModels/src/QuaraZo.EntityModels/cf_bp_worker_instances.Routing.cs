namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instances
    {
        /// <summary>
        /// Writes the worker instance back with the routing's changes (saved with the context's next commit): a new one is
        /// added; one of an instance that was terminated meanwhile (<paramref name="isTerminated"/>) and that has not
        /// ended is marked terminated.
        /// </summary>
        public void Update(IEntityContext appContext, bool isTerminated)
        {
            if (this.instance_id == 0)
            {
                Add(appContext);
            }
            if (isTerminated && this.status != RoutingInstanceStatus.Done && this.status != RoutingInstanceStatus.UserCanceled)
            {
                this.status = RoutingInstanceStatus.TERMINATED;
            }
            this.update_date = System.DateTime.UtcNow;
        }
    }
}
