/*
 * Carries the chart settings, id and authkey needed to download a chart. The constructor stores
 * them and writes showDataMarker into the chart options, so a null chartConfig or ChartOptions
 * throws.
 */
namespace E_Forms.Models.ViewModels.Download
{
    using QuaraZo.Api.DataContract;

    public class DownloadStRChart : BaseViewModel
    {
        public ChartConfig chartConfig { get; set; }

        public int srId { get; set; }

        public string authkey { get; set; }

        public DownloadStRChart(ChartConfig chartConfig, int srId, string authkey, bool showDataMarker)
        {
            this.chartConfig = chartConfig;
            chartConfig.ChartOptions.ShowDataMarker = showDataMarker;
            this.srId = srId;
            this.authkey = authkey;
        }
    }
}
