using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_templates
    {
        /// <summary>The e-mail template of the given kind, or null.</summary>
        public static cf_templates GetEmailTemplate(IEntityContext appContext, EmailTemplateType type)
        {
            return appContext.BusinessProcessRepository.GetEmailTemplate(type);
        }
    }
}
