/*
 * Maps business process milestone entities to MilestoneDC contracts, following the stage mode and
 * field selection in the milestone query parameters. The parameters are either passed in or built
 * from a mode string and a field list string. Get returns null when the stage mode is NONE.
 * Otherwise it converts each milestone in input order through ConvertToDataContract, which copies
 * each selected column.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class MilestoneServices : ApiQueryServices
    {
        private IMilestoneQueryParameters _MilestoneQueryParameters;

        /// <summary>
        /// Cache for the selector, taken on first use from the milestone parameters object, which
        /// also acts as the IFieldsSelector.
        /// </summary>
        IFieldsSelector _fieldSelector = null;
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _MilestoneQueryParameters != null)
                {
                    _fieldSelector = _MilestoneQueryParameters;
                }

                return _fieldSelector;
            }
        }

        public MilestoneServices(IMilestoneQueryParameters MilestoneQueryParameters)
        {
            _MilestoneQueryParameters = MilestoneQueryParameters;

        }

        /// <summary>
        /// Builds the parameters from the raw stage mode and stage field list strings.
        /// </summary>
        public MilestoneServices(
             string stageMode,
             string stage_fields)
        {
            _MilestoneQueryParameters = new MilestoneQueryParameters(
                stageMode, 
                stage_fields);
        }

        /// <summary>
        /// True when the stage population mode is NONE, which is the same test Get uses to return
        /// null.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return _MilestoneQueryParameters.StagePopulationMode == StageListingMode.NONE;
            }
        }

        #region Convert SQLEntity to Data Contract

        public MilestoneDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_milestones cf_m)
        {
            MilestoneDC milestone = new MilestoneDC();

            if (_FieldSelector.IsSelected(() => milestone.Id)) milestone.Id = cf_m.milestone_id;
            if (_FieldSelector.IsSelected(() => milestone.ProcessId)) milestone.ProcessId = cf_m.process_id;
            // Only a stored value of exactly 1 counts as deleted. A value of 0, or any other
            // number, gives false.
            if (_FieldSelector.IsSelected(() => milestone.IsDeleted)) milestone.IsDeleted = cf_m.is_deleted == 1;

            // Name is always set. If it is not selected it becomes the literal "__NA" instead of
            // staying null, unlike every other property here.
            milestone.Name = _FieldSelector.IsSelected(() => milestone.Name) ? cf_m.name : "__NA";

            if (_FieldSelector.IsSelected(() => milestone.BgColor)) milestone.BgColor = cf_m.bg_color;
            if (_FieldSelector.IsSelected(() => milestone.MOrder)) milestone.MOrder = cf_m.m_order;
            if (_FieldSelector.IsSelected(() => milestone.EndsAt)) milestone.EndsAt = cf_m.ends_at;
            return milestone;
        }
        #endregion
        /// <summary>
        /// No sorting is applied here, so the result follows the order of milestoneList, and a null
        /// is returned only for mode NONE.
        /// </summary>
        public MilestoneDCList Get(IEnumerable<cf_bp_milestones> milestoneList)
        {
            if (_MilestoneQueryParameters.StagePopulationMode == StageListingMode.NONE)
            {
                return null;
            }
            MilestoneDCList dcs = new MilestoneDCList();
            foreach (var cf_m in milestoneList)
            {
                dcs.Add(ConvertToDataContract(null, cf_m));
            }
            return dcs;
        }

        public MilestoneDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string filterByName, string lastQueryTime)
        {
            MilestoneDCListResponse dto = new MilestoneDCListResponse();

            return dto;
        }
    }
}
