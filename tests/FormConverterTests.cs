/*
 * Converts a classic FormDC with ClassicToModernFormConverter and checks the result without
 * changing the input. A section gains a closing section-end whose Id is the section's Id negated,
 * and the form settings gain a component and a wrapper. The same input, reduced to one field with
 * no section, still yields that field.
 */
using E_Forms.Classes.FormConverter;
using E_Forms.WebApi.Version1.DataContracts;
using QuaraZo.SharedServices.DataContracts;
using Xunit;

namespace Tests
{
    public class FormConverterTests
    {
        [Fact]
        public void AClassicFormIsConvertedToAModernOneWithItsSectionsClosed()
        {
            var classic = new FormDC
            {
                Id = 3,
                Name = "leave",
                FormType = "classic",
                FormSettings = new FormSettingsDC { Name = "leave", Title = "Leave", FormWidth = 800, LabelPos = "left", LabelWidth = 20 },
                FieldDCList = new FieldDCList
                {
                    new FieldDC { Id = 5, Type = "section", Label = "Who", IsReadonly = false },
                    new FieldDC { Id = 6, Type = "text", Label = "Name", Position = 1, IsReadonly = false }
                },
                FormulaList = new FormulaDCList(),
                FieldRuleDCList = new FieldRuleDCList(),
                LookUpRulesList = new SharedServices.DataContracts.LookupRuleDCList()
            };

            FormDC modern = new ClassicToModernFormConverter().Convert(classic);

            Assert.Equal("Modern", modern.FormType);
            // The input keeps its classic FormType after Convert.
            Assert.Equal("classic", classic.FormType);
            // The section with Id 5 is closed by a section-end with Id -5.
            Assert.Contains(modern.FieldDCList, f => f.Type == "section-end" && f.Id == -5);
            Assert.False(string.IsNullOrEmpty(modern.FormSettings.Component));
            Assert.False(string.IsNullOrEmpty(modern.FormSettings.Wrapper));

            // a form with no section or page: its field stands right under the form, and its read-only flag may be unset
            classic.FieldDCList = new FieldDCList { new FieldDC { Id = 7, Type = "text", Label = "Name" } };
            // The field's IsReadonly is left unset here.
            Assert.Contains(new ClassicToModernFormConverter().Convert(classic).FieldDCList, f => f.Id == 7);
        }
    }
}
