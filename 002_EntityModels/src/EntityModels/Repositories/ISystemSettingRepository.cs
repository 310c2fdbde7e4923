
/*
 * A narrower contract over cf_options that reads and writes option strings by OptionKeys, without
 * tenant or commit parameters.
 */
namespace QuaraZo.EntityModels.Repositories
{
    public interface ISystemSettingRepository : IEntityRepository<cf_options>
    {
        string GetFormsOptions(OptionKeys option, bool AddIfNull = false, string DefaultValue = null);
        void SetFormsOptions(OptionKeys option, string value);
    }
}
