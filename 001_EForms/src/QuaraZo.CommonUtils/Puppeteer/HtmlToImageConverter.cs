using System.Threading.Tasks;
using PuppeteerSharp;

namespace QuaraZo.CommonUtils
{
    /// <summary>The PNG image of a page: of the process diagram's canvas when the options name a process, else of the page.</summary>
    public class HtmlToImageConverter : PuppeteerScreenshot
    {
        public HtmlToImageConverter(PuppeteerImageOptions options) : base(options)
        {
        }

        public Task<byte[]> ConvertAsync()
        {
            var selector = ((PuppeteerImageOptions)_Options).CanvasSelector;
            return OnPage(async page =>
            {
                await Open(page).ConfigureAwait(false);
                var canvas = selector == null ? null : await page.QuerySelectorAsync(selector).ConfigureAwait(false);
                return canvas != null
                    ? await canvas.ScreenshotDataAsync(new ElementScreenshotOptions { Type = ScreenshotType.Png }).ConfigureAwait(false)
                    : await page.ScreenshotDataAsync(new ScreenshotOptions { Type = ScreenshotType.Png, FullPage = true }).ConfigureAwait(false);
            });
        }
    }
}
