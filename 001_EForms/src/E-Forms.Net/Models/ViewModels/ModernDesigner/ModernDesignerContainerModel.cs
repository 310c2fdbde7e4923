/*
 * View model for the modern designer container that only carries the form id it is given, stored
 * in the FormId property inherited from BaseViewModel.
 */
using System.Web;
using QuaraZo.CommonUtils;
using FormsResource;
using E_Forms.Infrastructure;

namespace E_Forms.Models.ViewModels.ModernDesigner
{
    public class ModernDesignerContainerModel : BaseViewModel
    {
        public ModernDesignerContainerModel(int formId)
        {
            FormId = formId;
        }
    }
}
