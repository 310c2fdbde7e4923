using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using PuppeteerSharp;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Opens the page of the options in a headless Chromium (PuppeteerSharp) with the window size of the options and
    /// takes a PNG screenshot of it. The browser is the one the appSetting "ChromiumExecutablePath" names (else the
    /// one PuppeteerSharp finds in its own download folder).
    /// </summary>
    public class PuppeteerScreenshot
    {
        protected readonly PuppeteerOptions _Options;

        public PuppeteerScreenshot(PuppeteerOptions options)
        {
            _Options = options;
        }

        /// <summary>The screenshot of the page, opened with the request's cookies (the signed-in session) when given.</summary>
        public async Task<byte[]> TakeScreenshot(HttpCookieCollection cookies)
        {
            return await OnPage(async page =>
            {
                if (cookies != null && cookies.Count > 0)
                {
                    var url = PageUrl();
                    await page.SetCookieAsync(cookies.AllKeys.Select(k => new CookieParam { Name = k, Value = cookies[k].Value, Url = url }).ToArray()).ConfigureAwait(false);
                }
                await Open(page).ConfigureAwait(false);
                return await page.ScreenshotDataAsync(new ScreenshotOptions { Type = ScreenshotType.Png }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>Runs <paramref name="work"/> on a new page of a new headless browser, closed afterwards.</summary>
        protected async Task<T> OnPage<T>(Func<IPage, Task<T>> work)
        {
            var args = new List<string> { "--no-sandbox" };
            if (_Options.DisableWebSecurity)
            {
                args.Add("--disable-web-security");
                args.Add("--allow-file-access-from-files");
            }
            var launch = new LaunchOptions
            {
                Headless = true,
                Args = args.ToArray(),
                AcceptInsecureCerts = _Options.IgnoreSSLError,
                Timeout = _Options.Timeout,
                ExecutablePath = ConfigurationManager.AppSettings["ChromiumExecutablePath"]
            };
            using (var browser = await Puppeteer.LaunchAsync(launch).ConfigureAwait(false))
            using (var page = await browser.NewPageAsync().ConfigureAwait(false))
            {
                await page.SetViewportAsync(new ViewPortOptions { Width = _Options.Width, Height = _Options.Height }).ConfigureAwait(false);
                return await work(page).ConfigureAwait(false);
            }
        }

        /// <summary>Loads the page and waits until its network is idle, within the timeout of the options.</summary>
        protected Task<IResponse> Open(IPage page)
        {
            return page.GoToAsync(PageUrl(), new NavigationOptions { Timeout = _Options.Timeout, WaitUntil = new[] { WaitUntilNavigation.Networkidle0 } });
        }

        /// <summary>The URL of the options; a local file path as a file URL.</summary>
        protected string PageUrl()
        {
            Uri uri;
            return Uri.TryCreate(_Options.Url, UriKind.Absolute, out uri) ? uri.AbsoluteUri : new Uri(System.IO.Path.GetFullPath(_Options.Url)).AbsoluteUri;
        }
    }
}
