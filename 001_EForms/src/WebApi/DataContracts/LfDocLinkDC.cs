using System.Linq;
using System.Runtime.Serialization;

using QuaraZo.Api.InternalObject;
using Obnevio.RepositoryAccess;

namespace E_Forms.WebApi.Version1.DataContracts {
    /// <summary>
    /// Base class for Document Links
    /// </summary>
    [DataContract(Name = "lfdoclink", Namespace = "")]
    public class LfDocLinkDC : QuaraZo.SharedServices.DataContracts.BaseModel {
        /// <summary>
        /// Name for the source of the document link.
        /// </summary>
        [DataMember(Name = "source")]
        public string Source { get; set; }

        /// <summary>
        /// Name for the target of the document link.
        /// </summary>
        [DataMember(Name = "target")]
        public string Target { get; set; }

        /// <summary>
        /// Id for the document link.
        /// </summary>
        [DataMember(Name = "id")]
        public int ID { get; set; }

        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="el">The document link object.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        public void GetAllDataFromDb(EntryLinkTypeInfo el, string[] elementsSelected = null) {
            // A null selection fills every member. Otherwise each unselected member is reset to 0
            // or an empty string rather than keeping its previous value.
            this.ID = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.ID, elementsSelected) ? el.Id : 0;
            this.Target = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Target, elementsSelected) ? el.TargetLabel : "";
            this.Source = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Source, elementsSelected) ? el.SourceLabel : "";
        }
    }

    /// <summary>
    /// Wrapper class of List for Document Link
    /// </summary>
    [CollectionDataContract(Name = "lfdocrels", ItemName = "lfdoclink", Namespace = "")]
    public partial class LfDocLinkDCList : System.Collections.Generic.List<LfDocLinkDC> {
        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="s">The Session.</param>
        public void GetAllDataFromDb(Session s) {
            // No selection is passed, so every link gets its id and both labels. Items are
            // appended, so calling this twice lists each link twice.
            foreach (var el in EntryLinkType.EnumAll(s)) {
                LfDocLinkDC dl = new LfDocLinkDC();
                dl.GetAllDataFromDb(el);
                this.Add(dl);
            }
        }
    }
}
