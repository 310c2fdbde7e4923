using System.Runtime.Serialization;
using Newtonsoft.Json;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>A report's chart: the columns of its categories and series, and how it is drawn.</summary>
    [DataContract]
    public class ChartConfig : BaseModel
    {
        [DataMember]
        public string CategoryCol { get; set; }

        [DataMember]
        public string SeriesCol { get; set; }

        [DataMember]
        public ChartOptions ChartOptions { get; set; } = new ChartOptions();

        /// <summary>The columns the chart's data is read from, as the chart page asks for them.</summary>
        [DataMember]
        public ChartDataInfo ChartDataInfo { get; set; }

        /// <summary>The chart as the database holds it for a report's subview.</summary>
        public static ChartConfig ConvertDbModelToDC(cf_bp_chart_config chartConfig)
        {
            return new ChartConfig()
            {
                CategoryCol = chartConfig.category_col,
                SeriesCol = chartConfig.series_col,
                ChartOptions = string.IsNullOrEmpty(chartConfig.chart_options) ? new ChartOptions() : JsonConvert.DeserializeObject<ChartOptions>(chartConfig.chart_options)
            };
        }
    }

    /// <summary>How a chart is drawn.</summary>
    [DataContract]
    public class ChartOptions
    {
        /// <summary>Whether each data point shows a marker.</summary>
        [DataMember]
        public bool ShowDataMarker { get; set; }
    }

    /// <summary>The columns a chart's data is read from.</summary>
    [DataContract]
    public class ChartDataInfo
    {
        [DataMember]
        public string CategoryCol { get; set; }

        [DataMember]
        public string SeriesCol { get; set; }
    }
}
