/*
 * Holds a list of available processes for display, with its sort and order settings, an option,
 * all and starred process counts, and a mode that shows only one selected process. The
 * parameterless constructor leaves everything at its defaults. The three-argument constructor sets
 * paging to a single item on a single page, turns on OnlyShowSelectedBP and stores bpId.
 */
using System.Collections.Generic;
using QuaraZo.EntityModels.EntityViewModel;
using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels.Form
{
    public class AvailableProcesses : UserViewBase
    {
        public List<available_process> ListUA { get; private set; }
        public string SortBy { get; private set; }
        public string OrderColumn { get; private set; }
        public string Orientation { get; private set; }
        public string Option { get; private set; }
        public int AllBPCount { get; private set; }
        public int StarredBPCount { get; private set; }
        public bool OnlyShowSelectedBP { get; private set; }
        public int SelectedBPId { get; private set; }

        public AvailableProcesses()
            : base()
        {

        }

        public AvailableProcesses(int bpId, string userSID, int tenantId)
        {
            Option = null;
            PageSize = 1;
            PageIndex = 1;
            TotalItemCount = 1;
            TotalPageCount = 1;

            OnlyShowSelectedBP = true;
            SelectedBPId = bpId;
        }
    }
}
