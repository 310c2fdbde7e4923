using System.Threading.Tasks;
using PuppeteerSharp;

namespace QuaraZo.CommonUtils
{
    /// <summary>Prints the page (an HTML file holding a screenshot) to the PDF file of the options, one page of the window's size.</summary>
    public class ScreenshotHtmlToPdfConverter : PuppeteerScreenshot
    {
        public ScreenshotHtmlToPdfConverter(PuppeteerOptions options) : base(options)
        {
        }

        public Task ConvertAsync()
        {
            return OnPage(async page =>
            {
                await Open(page).ConfigureAwait(false);
                await page.PdfAsync(_Options.OutputFilePath, new PdfOptions
                {
                    Width = _Options.Width + "px",
                    Height = _Options.Height + "px",
                    PrintBackground = true,
                    PageRanges = "1"
                }).ConfigureAwait(false);
                return true;
            });
        }
    }
}
