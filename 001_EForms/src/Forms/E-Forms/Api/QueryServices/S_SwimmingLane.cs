using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System;
using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Swimming Lane Rest Service Implementation class
    /// </summary>
    public class SwimmingLaneServices: ApiQueryServices
    {
        private ISwimmingLaneQueryParameters _SwimmingLaneQueryParameters;
        private IFieldsSelector _fieldSelector;

        /// <summary>
        /// The query parameters double as the field selector and are cached on first use. If the
        /// parameters are null this stays null, and ConvertToDataContract then throws on its first
        /// IsSelected call.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _SwimmingLaneQueryParameters != null)
                {
                    _fieldSelector = _SwimmingLaneQueryParameters;
                }
                return _fieldSelector;
            }
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="SwimmingLaneQueryParameters"></param>
        public SwimmingLaneServices(ISwimmingLaneQueryParameters SwimmingLaneQueryParameters)
        {
            _SwimmingLaneQueryParameters = SwimmingLaneQueryParameters;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="laneMode"></param>
        /// <param name="lane_fields"></param>
        public SwimmingLaneServices(string laneMode, string lane_fields)
        {
            _SwimmingLaneQueryParameters = new SwimmingLaneQueryParameters(laneMode, lane_fields);
        }

        /// <summary>
        /// True if no population(listing) is needed
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return _SwimmingLaneQueryParameters.SwimmingLanePopulationMode == SwimmingLaneListingMode.None;
            }
        }

        /// <summary>
        /// Convert from EntityModels Swimming Lane to DataContract
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="cf_s"></param>
        /// <returns></returns>
        public SwimmingLaneDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_swimming_lanes cf_s)
        {
            // Each field is copied only when selected. Unselected fields keep their default values
            // in the contract, except Name, which gets the "__NA" marker.
            var swimmingLane = new SwimmingLaneDC();
            if (_FieldSelector.IsSelected(() => swimmingLane.Id))
            {
                swimmingLane.Id = cf_s.swimming_lane_id;
            }

            if (_FieldSelector.IsSelected(() => swimmingLane.ProcessId))
            {
                swimmingLane.ProcessId = cf_s.process_id;
            }

            if (_FieldSelector.IsSelected(() => swimmingLane.IsDeleted))
            {
                // is_deleted is numeric here. Only 1 maps to true; any other value maps to false.
                swimmingLane.IsDeleted = cf_s.is_deleted == 1;
            }

            // Per LF-19769, name may depend on task GetMinStep number that is not included in the SwimmingLane Listing.
            // Skip obtaining  name if it is not in the fields.
            swimmingLane.Name = _FieldSelector.IsSelected(() => swimmingLane.Name) ? cf_s.name : "__NA";

            if (_FieldSelector.IsSelected(() => swimmingLane.BgColor))
            {
                swimmingLane.BgColor = cf_s.bg_color;
            }

            if (_FieldSelector.IsSelected(() => swimmingLane.SOrder))
            {
                swimmingLane.SOrder = cf_s.s_order;
            }

            if (_FieldSelector.IsSelected(() => swimmingLane.EndsAt))
            {
                swimmingLane.EndsAt = cf_s.ends_at;
            }

            return swimmingLane;
        }

        /// <summary>
        /// Get Swimming Lanes
        /// </summary>
        /// <param name="swimmingLaneList"></param>
        /// <returns></returns>
        public SwimmingLaneDCList Get(IEnumerable<cf_bp_swimming_lanes> swimmingLaneList)
        {
            // In None mode this returns null rather than an empty list, so callers must handle
            // null. IsPopulationNone exposes the same test.
            if (_SwimmingLaneQueryParameters.SwimmingLanePopulationMode == SwimmingLaneListingMode.None)
            {
                return null;
            }
            var result = new SwimmingLaneDCList();
            foreach (var cf in swimmingLaneList)
            {
                // The context argument is passed as null; ConvertToDataContract never reads it.
                result.Add(ConvertToDataContract(null, cf));
            }

            return result;
        }

        /// <summary>
        /// Get Swimming Lanes
        /// </summary>
        /// <returns></returns>
        public SwimmingLaneDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string filterByName, string lastQueryTime)
        {
            return new SwimmingLaneDCListResponse();
        }
    }

}
