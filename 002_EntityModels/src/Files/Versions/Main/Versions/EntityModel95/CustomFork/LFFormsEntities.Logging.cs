namespace QuaraZo.EntityModels
{
    public partial class LFFormsEntities
    {
        /// <summary>
        /// Over the configured database, its operations logged by <paramref name="logger"/>.
        /// </summary>
        public LFFormsEntities(OperationLogger logger) : this()
        {
            Database.Log = logger.Log;
        }
    }
}
