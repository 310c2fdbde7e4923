/*
 * Implements the classic-to-modern converter interface, but Convert throws NotSupportedException
 * for every form.
 */
using QuaraZo.SharedServices.DataContracts;

namespace E_Forms.Classes.FormConverter
{
    public class TestToolClassicToModernFormConverter : IClassicToModernFormConverter
    {
        public FormDC Convert(FormDC classicForm)
        {
            throw new System.NotSupportedException();
        }
    }
}
