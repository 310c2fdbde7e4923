/*
 * Turns repository listings into profile data contracts, filling only the members that
 * elementsSelected names (a null array fills them all) and taking display names from id-to-name
 * maps the caller supplies. ToTemplate builds each template field through ToField with a fixed
 * selection, so the field rules below also apply inside templates.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using E_Forms.WebApi.Version1.DataContracts;
using Obnevio.RepositoryAccess;
using QuaraZo.Api.InternalObject;

namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// Makes the repository-profile data contracts from what a repository lists. An element not in
    /// elementsSelected is left empty; a display name not looked up is the element's name.
    /// </summary>
    public class LFConvertorFactory : ILFConvertorFactory
    {
        public LfVolumeDC ToVolume(VolumeInfo volume)
        {
            var dc = new LfVolumeDC();
            dc.GetAllDataFromDb(volume);
            return dc;
        }

        public LfDocLinkDC ToDocLink(EntryLinkTypeInfo linkType)
        {
            var dc = new LfDocLinkDC();
            dc.GetAllDataFromDb(linkType);
            return dc;
        }

        public LfFieldDC ToField(FieldInfo field, string[] elementsSelected, IDictionary<int, string> fieldDisplayNames)
        {
            var dc = new LfFieldDC();
            // With fieldDisplayNames {7: "Invoice No"}, field 7 gets "Invoice No"; a field with no
            // entry gets its own name.
            dc.DisplayName = IsSelected(dc, x => x.DisplayName, elementsSelected) ? DisplayName(fieldDisplayNames, field.Id, field.Name) : "";
            dc.Name = IsSelected(dc, x => x.Name, elementsSelected) ? field.Name : "";
            dc.ID = IsSelected(dc, x => x.ID, elementsSelected) ? field.Id : 0;
            // HasEdit is true only when it is selected and the field's effective rights include
            // Edit.
            dc.HasEdit = IsSelected(dc, x => x.HasEdit, elementsSelected) && field.GetEffectiveRights().HasFlag(FieldRights.Edit);
            // Unlike the other members, a null elementsSelected leaves Required false, because the
            // selection is checked through PropertyHelper directly rather than through IsSelected.
            dc.Required = elementsSelected != null && PropertyHelper.IsSelected(dc, x => x.Required, elementsSelected) && field.IsRequired;
            return dc;
        }

        public LfTemplateDC ToTemplate(TemplateInfo template, string[] elementsSelected, IDictionary<int, string> templateDisplayNames, IDictionary<int, string> fieldDisplayNames)
        {
            var dc = new LfTemplateDC();
            dc.DisplayName = IsSelected(dc, x => x.DisplayName, elementsSelected) ? DisplayName(templateDisplayNames, template.Id, template.Name) : "";
            dc.Name = IsSelected(dc, x => x.Name, elementsSelected) ? template.Name : "";
            dc.ID = IsSelected(dc, x => x.ID, elementsSelected) ? template.Id : 0;
            if (IsSelected(dc, x => x.Fields, elementsSelected))
            {
                dc.Fields = new LfFieldDCList();
                foreach (var fi in template.Fields)
                {
                    // a field the template requires is required in it
                    var f = ToField(fi, new[] { "name", "displayName", "id", "required" }, fieldDisplayNames);
                    // A field counts as required when it is required itself or when the template
                    // requires it by name.
                    f.Required = f.Required || template.IsFieldRequiredForTemplate(fi.Name);
                    dc.Fields.Add(f);
                }
            }
            return dc;
        }

        private static bool IsSelected<T, TValue>(T dc, Expression<Func<T, TValue>> member, string[] elementsSelected)
        {
            // A null selection counts as selecting every member.
            return elementsSelected == null || PropertyHelper.IsSelected(dc, member, elementsSelected);
        }

        private static string DisplayName(IDictionary<int, string> displayNames, int id, string name)
        {
            string displayName;
            // A null map, or one without the id, falls back to the element's own name.
            return displayNames != null && displayNames.TryGetValue(id, out displayName) ? displayName : name;
        }
    }
}
