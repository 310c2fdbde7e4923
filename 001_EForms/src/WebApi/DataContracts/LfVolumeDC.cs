using System.Collections.Generic;
using System.Runtime.Serialization;

using QuaraZo.Api.InternalObject;
using Obnevio.RepositoryAccess;

namespace E_Forms.WebApi.Version1.DataContracts {
    /// <summary>
    /// Base class for Volumes.
    /// </summary>
    [DataContract(Name = "lfvolume", Namespace = "")]
    public class LfVolumeDC {
        /// <summary>
        /// The name of the volume.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The ID of the volume.
        /// </summary>
        [DataMember(Name = "id")]
        public int ID { get; set; }

        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="vi">The volume info object.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        public void GetAllDataFromDb(VolumeInfo vi, string[] elementsSelected = null) {
            // A null selection fills both members. Unselected ones are reset to an empty name or
            // id 0.
            this.Name = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Name, elementsSelected) ? vi.Name : "";
            this.ID = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.ID, elementsSelected) ? vi.Id : 0;
        }
    }

    /// <summary>
    /// Wrapper class of List for Volume.
    /// </summary>
    [CollectionDataContract(Name = "lfvolumes", ItemName = "lfvolume", Namespace = "")]
    public partial class LfVolumeDCList : List<LfVolumeDC> {
        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class a wrapped in a list.
        /// </summary>
        /// <param name="s">The Session.</param>
        public void GetAllDataFromDb(Session s) {
            foreach (var vi in Volume.EnumAll(VolumeReaderOptions.TrustWaiver, s)) {
                // Volumes without the Read right are left out entirely, so the list can be shorter
                // than the enumeration, or empty.
                if (vi.GetEffectiveRights().HasFlag(VolumeRights.Read)) {
                    LfVolumeDC v = new LfVolumeDC();
                    v.GetAllDataFromDb(vi);
                    this.Add(v);
                }
            }
        }
    }
}
