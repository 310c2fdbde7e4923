
/*
 * Works on main instances. It deletes a batch by id and chooses whether to keep analytics and
 * submission data. It also maps business-process ids to all instance ids or to running instance
 * ids.
 */
namespace QuaraZo.EntityModels.Repositories
{
    public interface IMainInstanceRepository : IEntityRepository<cf_bp_main_instances>
    {
        void DeleteMainInstances(int[] mainInstanceIds, bool keepAnalyticsData, bool keepSubmissionData);
        int[] GetMainInstanceIdsByBPIds(int[] bpIds);
        int[] GetRunningInstanceIdsByBPIds(int[] bpIds);
        cf_bp_main_instances GetFirstMainInstance(int bpId);
        int GetRunningInstanceCountByBpId(int bpId);
    }
}
