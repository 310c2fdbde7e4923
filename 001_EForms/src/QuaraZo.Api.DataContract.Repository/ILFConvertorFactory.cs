using System.Collections.Generic;
using E_Forms.WebApi.Version1.DataContracts;
using Obnevio.RepositoryAccess;

namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// Makes the repository-profile data contracts from what a repository lists: its volumes, fields, templates and
    /// entry link types, with the display names of the fields and templates looked up beforehand (id to name).
    /// </summary>
    public interface ILFConvertorFactory
    {
        LfVolumeDC ToVolume(VolumeInfo volume);

        LfDocLinkDC ToDocLink(EntryLinkTypeInfo linkType);

        LfFieldDC ToField(FieldInfo field, string[] elementsSelected, IDictionary<int, string> fieldDisplayNames);

        LfTemplateDC ToTemplate(TemplateInfo template, string[] elementsSelected, IDictionary<int, string> templateDisplayNames, IDictionary<int, string> fieldDisplayNames);
    }
}
