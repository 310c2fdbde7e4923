/*
 * Holds the chart settings plus the view, sub-view, authkey and tz needed to download a chart. The
 * constructor stores them and writes showDataMarker into the chart options, throwing if
 * chartConfig or its ChartOptions is null.
 */
namespace E_Forms.Models.ViewModels.Download
{
    using QuaraZo.Api.DataContract;

    public class DownloadSuRChart : BaseViewModel
    {
        public ChartConfig chartConfig { get; set; }

        public int viewId { get; set; }

        public int subViewId { get; set; }

        public string authkey { get; set; }

        public string tz { get; set; }

        public DownloadSuRChart(ChartConfig chartConfig, int viewId, int subViewId, string authkey, string tz, bool showDataMarker)
        {
            this.chartConfig = chartConfig;
            chartConfig.ChartOptions.ShowDataMarker = showDataMarker;
            this.viewId = viewId;
            this.subViewId = subViewId;
            this.authkey = authkey;
            this.tz = tz;
        }
    }
}
