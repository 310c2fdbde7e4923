using System.Collections.Generic;
using System.Runtime.Serialization;

using QuaraZo.Api.InternalObject;
using Obnevio.RepositoryAccess;

namespace E_Forms.WebApi.Version1.DataContracts {
    /// <summary>
    /// Base class for Repository
    /// </summary>
    [DataContract(Name = "lfrepository", Namespace = "")]
    public class LfRepositoryDC : QuaraZo.SharedServices.DataContracts.BaseModel {
        /// <summary>
        /// The repository name.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets all data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="rr">The repository registration to get the data from.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        public void GetAllDataFromDb(RepositoryRegistration rr, string[] elementsSelected = null) {
            // With a null selection the name is always filled. When a selection omits it, the name
            // becomes an empty string.
            this.Name = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Name, elementsSelected) ? rr.Name : "";
        }
    }

    /// <summary>
    /// Wrapper class of List for Repository.
    /// </summary>
    [CollectionDataContract(Name = "lfrepositories", ItemName = "lfrepository", Namespace = "")]
    public class LfRepositoryDCList : List<LfRepositoryDC> {

        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class a wrapped in a list.
        /// </summary>
        /// <param name="s">The Server.</param>
        public void GetAllDataFromDb(Server s) {
            // No selection is passed, so every repository name is included. Entries are appended
            // in the order the server returns them, so repeated calls duplicate them.
            foreach (RepositoryRegistration rr in s.GetRepositories()) {
                LfRepositoryDC r = new LfRepositoryDC();
                r.GetAllDataFromDb(rr);
                this.Add(r);
            }
        }
    }
}
