/*
 * Entity context whose constructor gives FormsEntities the string returned by
 * ClandestineConfigItem.DecryptConnectionString, passing it the static ConnectionString field by
 * reference.
 */
using WebCommonCtrls;

namespace QuaraZo.EntityModels
{
    public partial class LFFormsEntities : FormsEntities
    {
        private static string ConnectionString;

    // Call the base class
    public LFFormsEntities()
            : base(ClandestineConfigItem.DecryptConnectionString(
				ref ConnectionString,"FormsEntities","ConnectionStringSettings"))
        {
        }
    }
}
