namespace QuaraZo.EntityModels.QueryObjects.Views
{
    // This class is used to avoid large number of DB query when rendering the landing page table.
    public class cf_business_process_view
    {
        /// <summary>
        /// Instance counts travel with the process, so each table row needs no count query.
        /// </summary>
        public cf_business_processes BusinessProcess { get; set; }

        public int TotalInstanceCount { get; set; }

        public int InstanceInProgressCount { get; set; }
    }
}
