/*
 * Base for paged user views. Subclasses set the page index, page size, totals and filter, and the
 * getters report page values of at least 1.
 */
using QuaraZo.Api.DataContract;

namespace E_Forms.Models.ViewModels.Form
{
    public class UserViewBase : BaseViewModel
    {
        protected int _pageIndex;
        protected int _pageSize;

        public int PageIndex
        {
            // A stored 0 or negative value reads back as 1, e.g. _pageIndex = 0 gives PageIndex 1,
            // while the field itself stays 0.
            get { return _pageIndex >= 1 ? _pageIndex : 1; }
            protected set { _pageIndex = value; }
        }

        public int PageSize
        {
            get { return _pageSize >= 1 ? _pageSize : 1; }
            protected set { _pageSize = value; }
        }

        public int TotalPageCount { get; protected set; }

        public int TotalItemCount { get; protected set; }

        public string Filter { get; protected set; }
    }
}
