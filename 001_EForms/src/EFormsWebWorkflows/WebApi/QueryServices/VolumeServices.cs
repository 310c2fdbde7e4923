/*
 * Builds volume data contracts for the web API: a built-in database volume with id 0 plus one
 * contract per stored volume record, filling only the fields the request's field selector picks.
 * Only the three-argument constructor creates the query parameters, which supply both the listing
 * mode and the field selector. GetAll and Get return null when the listing mode is None. Otherwise
 * each contract comes from GetVolumeForDbVolume or ConvertToVolumeDataContract, which share the
 * same per-field pattern and the same attachment total queries.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System;
using System.Linq;
using static FormsResource.Properties.Resources;
using static QuaraZo.CommonUtils.Exceptions.FormsErrorCode;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class VolumeServices : ApiQueryServices
    {
        private IVolumeQueryParameters _VolumeQueryParameters;
        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// The query parameters object doubles as the field selector; it is copied here on first
        /// read and stays null while no parameters were set.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (null == _fieldSelector && null != _VolumeQueryParameters)
                    _fieldSelector = _VolumeQueryParameters;
                return _fieldSelector;
            }
        }

        public VolumeServices(IWebApiContext webApiContext)
            : base(webApiContext)
        { }

        public VolumeServices(IWebApiContext webApiContext, string volumeMode, string volume_fields)
            : this(webApiContext)
        {
            _VolumeQueryParameters = new VolumeQueryParameters(volumeMode, volume_fields);
        }

        public override bool IsPopulationNone
        {
            get
            {
                return _VolumeQueryParameters.VolumeListingMode == VolumeListingMode.None;
            }
        }

        /// <summary>
        ///     Gets all volumes.
        /// </summary>
        /// <returns>The volume information.</returns>
        public VolumeDCList GetAll()
        {
            // With listing mode None no database work is done and callers get null rather than an
            // empty list.
            if (_VolumeQueryParameters.VolumeListingMode == VolumeListingMode.None) return null;

            // Adds the builtin volume for all modes
            VolumeDCList dcList = new VolumeDCList
            {
                GetVolumeForDbVolume()
            };

            // Adds the on-disk volumes
            foreach (cf_volumes volume in cf_volumes.GetVolumes(_WebApiContext.AppContext))
                dcList.Add(ConvertToVolumeDataContract(volume));

            // The list starts with the built-in volume at index 0, followed by the stored volumes
            // in the order GetVolumes returns them.
            return dcList;
        }

        /// <summary>
        ///     Gets a volume of a specific id.
        /// </summary>
        /// <param name="id">The volume id.</param>
        /// <returns>The volume information.</returns>
        public VolumeDC Get(int id)
        {
            if (_VolumeQueryParameters.VolumeListingMode == VolumeListingMode.None) return null;

            // Id 0 is reserved for the built-in database volume, which has no cf_volumes row, so
            // it is answered without a lookup.
            if (id == 0)
                return GetVolumeForDbVolume();

            cf_volumes session = cf_volumes.GetVolume(_WebApiContext.AppContext, id);
            // An unknown id raises a forms exception with the volume-does-not-exist message,
            // unlike the None mode case, which returns null.
            if (session == null)
                throw LFFormsExceptionFactory.Current.NewException(ErrorMessage_VolumeDoesNotExist);

            return ConvertToVolumeDataContract(session);
        }

        /// <summary>
        /// Converts a cf_volume database object to the data contract.
        /// </summary>
        /// <param name="cf_volume">The cf_volume db entity.</param>
        /// <returns>The VolumeDC.</returns>
        public VolumeDC ConvertToVolumeDataContract(cf_volumes cf_volume)
        {
            VolumeDC dc = new VolumeDC();
            // The persistence context is used only by the FileSize and FileNumber queries below.
            IFormsEntities dbEntities = _WebApiContext.AppContext.GetPersistenceContext();

            // Each property is set only when selected, so unselected ones keep their defaults; for
            // a selection of just Id and Name, none of the attachment or process counts are
            // queried.
            if (_FieldSelector.IsSelected(() => dc.Id))
                dc.Id = cf_volume.volume_id;

            if (_FieldSelector.IsSelected(() => dc.Name))
                dc.Name = cf_volume.volume_name;

            if (_FieldSelector.IsSelected(() => dc.Description))
                dc.Description = cf_volume.description;

            if (_FieldSelector.IsSelected(() => dc.FileSize))
                dc.FileSize = cf_bp_attachment_data.SumAttachmentSizeByVolume(dbEntities, cf_volume.volume_id);

            if (_FieldSelector.IsSelected(() => dc.FileNumber))
                dc.FileNumber = cf_bp_attachment_data.GetAttachmentCountByVolume(dbEntities, cf_volume.volume_id);

            // Counts only business processes whose is_deleted flag is 0, read through the volume's
            // navigation collection.
            if (_FieldSelector.IsSelected(() => dc.BpCount))
                dc.BpCount = cf_volume.cf_business_processes.Where(x => x.is_deleted == 0).Count();
            return dc;
        }

        /// <summary>
        /// Gets a volume dv transfer object with for all applicable fields.
        /// </summary>
        /// <returns>The built in database-volume data contract.</returns>
        private VolumeDC GetVolumeForDbVolume()
        {
            VolumeDC dc = new VolumeDC();
            IFormsEntities dbEntities = _WebApiContext.AppContext.GetPersistenceContext();

            // Id 0 marks the built-in volume and matches the id check in Get.
            if (_FieldSelector.IsSelected(() => dc.Id))
                dc.Id = 0;

            if (_FieldSelector.IsSelected(() => dc.Name))
                dc.Name = STR_DEFAULT_SAVE_TO_DATABASE;

            if (_FieldSelector.IsSelected(() => dc.Description))
                dc.Description = STR_BUILT_IN_STORAGE_TYPE;

            // Null takes the place of a volume id here, as in the process count below, which
            // selects rows whose volume_id is null.
            if (_FieldSelector.IsSelected(() => dc.FileSize))
                dc.FileSize = cf_bp_attachment_data.SumAttachmentSizeByVolume(dbEntities, null);

            if (_FieldSelector.IsSelected(() => dc.FileNumber))
                dc.FileNumber = cf_bp_attachment_data.GetAttachmentCountByVolume(dbEntities, null);

            // This path queries all business processes directly for a null volume_id, since there
            // is no volume entity to navigate from.
            if (_FieldSelector.IsSelected(() => dc.BpCount))
                dc.BpCount = dbEntities.cf_business_processes.Where(x => x.volume_id == null && x.is_deleted == 0).Count();

            return dc;
        }
    }
}
