using System.Collections.Generic;
using Obnevio.RepositoryAccess;
using QuaraZo.Api.DataContract.Repository;

namespace E_Forms.WebApi.Version1.DataContracts
{
    // The lists as the everything API fills them: through a convertor factory, the display names looked up beforehand.

    public partial class LfVolumeDCList
    {
        /// <summary>
        /// Adds the volumes of the repository that the signed-in user may read.
        /// </summary>
        public void GetAllDataFromDb(ILFConvertorFactory convertorFactory, Session s)
        {
            foreach (var vi in Volume.EnumAll(VolumeReaderOptions.TrustWaiver, s))
            {
                if (vi.GetEffectiveRights().HasFlag(VolumeRights.Read))
                {
                    this.Add(convertorFactory.ToVolume(vi));
                }
            }
        }
    }

    public partial class LfFieldDCList
    {
        /// <summary>
        /// Adds the fields of the repository.
        /// </summary>
        public void GetAllDataFromDb(ILFConvertorFactory convertorFactory, Session s, string[] elementsSelected, IDictionary<int, string> fieldDisplayNames)
        {
            foreach (var fi in Field.EnumAll(s))
            {
                this.Add(convertorFactory.ToField(fi, elementsSelected, fieldDisplayNames));
            }
        }
    }

    public partial class LfTemplateDCList
    {
        /// <summary>
        /// Adds the templates of the repository, each with its fields.
        /// </summary>
        public void GetAllDataFromDb(ILFConvertorFactory convertorFactory, Session s, string[] elementsSelected,
            IDictionary<int, string> templateDisplayNames, IDictionary<int, string> fieldDisplayNames)
        {
            foreach (var ti in Template.EnumAll(s))
            {
                this.Add(convertorFactory.ToTemplate(ti, elementsSelected, templateDisplayNames, fieldDisplayNames));
            }
        }
    }

    public partial class LfDocLinkDCList
    {
        /// <summary>
        /// Adds the entry link types of the repository.
        /// </summary>
        public void GetAllDataFromDb(ILFConvertorFactory convertorFactory, Session s)
        {
            foreach (var el in EntryLinkType.EnumAll(s))
            {
                this.Add(convertorFactory.ToDocLink(el));
            }
        }
    }
}
