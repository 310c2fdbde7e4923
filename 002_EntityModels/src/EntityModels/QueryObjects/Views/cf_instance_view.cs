namespace QuaraZo.EntityModels.QueryObjects.Views
{
    // This is for avoiding large number of DB query when rendering instance table.
    public class cf_instance_view
    {
        /// <summary>
        /// Holds one instance per table row to spare a query per row.
        /// </summary>
        public cf_bp_main_instances MainInstance { get; set; }
    }
}
