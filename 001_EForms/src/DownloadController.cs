/*
 * Renders chart pages for download, for either a report subview chart or a static report chart,
 * and only when the request carries a recognised authkey. Each action loads its chart source,
 * checks the query-string authkey with cf_download_authkey.Get, builds a ChartConfig data contract
 * and passes it to a named view. If any lookup or check fails, the action returns null instead of
 * a view.
 */
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels.Download;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.Api.DataContract;
using QuaraZo.EntityModels;
using Newtonsoft.Json;
using System.Linq;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public class DownloadController : _MasterController
    {
        #region View chart download authkey flow
        #region View sur chart
        /// <summary>
        /// Produces a view only when the view profile and subview both exist, the subview type is
        /// at least 1, the subview has a chart config and the authkey matches a stored key. The tz
        /// and sdm values are passed to the view model unchanged.
        /// </summary>
        public ViewResult Chart_SuR(int viewId, int subViewId, string tz, bool sdm)
        {
            cf_view_profile_by_bp viewProfile = cf_view_profile_by_bp.GetViewProfile(FormsAppContext.Current, viewId);

            report_subview subView = report_subview.GetReportSubView(FormsAppContext.Current, subViewId);

            if (viewProfile != null && subView != null && subView.type >= 1)
            {
                cf_bp_chart_config chartConfig = subView.cf_bp_chart_config.FirstOrDefault();
                if (chartConfig != null)
                {
                    // The authkey comes from the query string rather than an action parameter, and
                    // the same string is handed on to the view model.
                    string authkey = Request.QueryString["authkey"];
                    cf_download_authkey key = cf_download_authkey.Get(FormsAppContext.Current, authkey);
                    if (key != null)
                    {

                        ChartConfig chartConfigDC = ChartConfig.ConvertDbModelToDC(chartConfig);
                        // ChartDataInfo starts with only the category and series column names
                        // copied from the converted config.
                        chartConfigDC.ChartDataInfo = new ChartDataInfo()
                        {
                            CategoryCol = chartConfigDC.CategoryCol,
                            SeriesCol = chartConfigDC.SeriesCol
                        };

                        return View("DownloadSuRChart", new DownloadSuRChart(chartConfigDC, viewProfile.view_id, subView.subview_id, authkey, tz, sdm));
                    }
                }
            }

            return null;
        }
        #endregion

        #region View str chart

        /// <summary>
        /// The repository is disposed when this action returns.
        /// </summary>
        public ViewResult Chart_StR(int srId, bool sdm) {
            using (StaticReportRepository _srRepo = new StaticReportRepository(FormsAppContext.Current))
            {
                cf_bp_static_reports srInstance = _srRepo.GetStaticReportInstance(srId);
                if (srInstance != null && srInstance.chart_config != null)
                {
                    string authkey = Request.QueryString["authkey"];
                    cf_download_authkey key = cf_download_authkey.Get(FormsAppContext.Current, authkey);
                    if (key != null)
                    {
                        // This chart config comes from JSON stored on the static report instance,
                        // not from converting a database model as Chart_SuR does.
                        ChartConfig chartConfigDC = JsonConvert.DeserializeObject<ChartConfig>(srInstance.chart_config);
                        chartConfigDC.ChartDataInfo = new ChartDataInfo()
                        {
                            CategoryCol = chartConfigDC.CategoryCol,
                            SeriesCol = chartConfigDC.SeriesCol
                        };

                        return View("DownloadStRChart", new DownloadStRChart(chartConfigDC, srInstance.sr_id, authkey, sdm));
                    }
                }
            }

            return null;
        }

        #endregion

        #endregion
    }
}
