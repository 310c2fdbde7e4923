/*
 * Forwards reading and writing of option values by key to an OptionRepository built on the same
 * context, so both repositories stage their changes together.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The server's own settings (tenant 0) by key, as the option repository keeps them.
    /// </summary>
    public class SystemSettingRepository : BaseRepository<cf_options>, ISystemSettingRepository
    {
        private readonly OptionRepository _options;

        public SystemSettingRepository(IEntityContext appContext) : base(appContext)
        {
            _options = new OptionRepository(appContext);
        }

        /// <summary>
        /// AddIfNull and DefaultValue pass through unchanged; what they do is up to the option
        /// repository.
        /// </summary>
        public string GetFormsOptions(OptionKeys option, bool AddIfNull = false, string DefaultValue = null)
        {
            return _options.GetFormsOptions(option, AddIfNull, DefaultValue);
        }

        public void SetFormsOptions(OptionKeys option, string value)
        {
            _options.SetFormsOptions(option, value);
        }
    }
}
