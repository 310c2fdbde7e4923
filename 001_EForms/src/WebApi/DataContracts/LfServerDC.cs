using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaraZo.Api.InternalObject;

namespace E_Forms.WebApi.Version1.DataContracts {
    /// <summary>
    /// Base class for Obnevio Servers
    /// </summary>
    [DataContract(Name = "lfserver", Namespace = "")]
    public class LfServerDC : QuaraZo.SharedServices.DataContracts.BaseModel {
        /// <summary>
        /// The server name.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets all data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="s">A server to get data from.</param>
        public void GetAllDataFromDb(Obnevio.RepositoryAccess.Server s, string[] elementsSelected = null) {
            // A null selection fills the name. A selection without it leaves an empty string.
            this.Name = elementsSelected == null || PropertyHelper.IsSelected(this, e => e.Name, elementsSelected) ? s.Name : "";
        }
    }

    /// <summary>
    /// Wrapper class of List for Servers.
    /// </summary>
    [CollectionDataContract(Name = "reposervers", ItemName = "reposerver", Namespace = "")]
    public class LfServerDCList : List<LfServerDC> {
        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class a wrapped in a list.
        /// </summary>
        public void GetAllDataFromDb() {
            // This uses the static server list, so no session is needed. Each call appends, so
            // repeated calls duplicate entries.
            foreach (var s in Obnevio.RepositoryAccess.Server.GetAllServers()) {
                var newSDC = new LfServerDC();
                newSDC.GetAllDataFromDb(s);
                this.Add(newSDC);
            }
        }
    }
}
