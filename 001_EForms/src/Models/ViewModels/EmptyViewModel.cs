/*
 * Defines a view model that adds no members to BaseViewModel.
 */
namespace E_Forms.Models.ViewModels
{
    public class EmptyViewModel : BaseViewModel
    {
        public EmptyViewModel()
        {

        }
    }
}
