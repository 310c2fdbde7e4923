using System.IO;
using QuaraZo.CommonUtils;

namespace E_Forms.Designer
{
    /// <summary>
    /// A picture of a page of the site (the API's submission image shows the approval page of the submission's instance):
    /// the page opened in a headless Chromium and taken as a PNG screenshot.
    /// </summary>
    public class WebPageThumbnail
    {
        private readonly string _Url;

        public WebPageThumbnail(string url)
        {
            _Url = url;
        }

        /// <summary>The PNG picture of the page, also written to <paramref name="fileName"/> when one is given.</summary>
        public Stream GetWebSiteThumbnail(string fileName)
        {
            byte[] image = new PuppeteerScreenshot(new PuppeteerOptionsBuilder().SetUrl(_Url).SetIgnoreSSLError(true).SetMaxTimeout().GetOptions())
                .TakeScreenshot(null).Result;
            if (!string.IsNullOrEmpty(fileName))
            {
                File.WriteAllBytes(fileName, image);
            }
            return new MemoryStream(image);
        }
    }
}
