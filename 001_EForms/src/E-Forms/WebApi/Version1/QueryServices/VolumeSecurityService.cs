using System.Linq;
using QuaraZo.Api.DataContract.ProcessImport;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>The volumes a business process may keep its files in.</summary>
    public class VolumeSecurityService : ApiSecurityService
    {
        public VolumeSecurityService(IEntityContext appContext, ILfFormsRoles lfFormsRoles, ObnevioIdentity currentUser = null)
            : base(appContext, lfFormsRoles, currentUser)
        {
        }

        /// <summary>The default storage, the database (volume id 0), first, then every volume by name.</summary>
        public VolumeInfoDCList GetVolumesWithDefault()
        {
            var volumes = new VolumeInfoDCList();
            volumes.Add(new VolumeInfoDC { VolumeId = 0, VolumeName = FormsResource.Properties.Resources.STR_DEFAULT });
            volumes.AddRange(cf_volumes.GetVolumes(_appContext).OrderBy(v => v.volume_name)
                .Select(v => new VolumeInfoDC { VolumeId = v.volume_id, VolumeName = v.volume_name, Description = v.description }));
            return volumes;
        }
    }
}
