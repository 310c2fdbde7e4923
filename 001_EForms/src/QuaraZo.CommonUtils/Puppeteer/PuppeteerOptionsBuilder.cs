using System.IO;

namespace QuaraZo.CommonUtils
{
    /// <summary>Builds the <see cref="PuppeteerOptions"/> of a screenshot, a PDF or an image of a page.</summary>
    public class PuppeteerOptionsBuilder
    {
        /// <summary>The longest a page may take to load (milliseconds), when the caller sets no other.</summary>
        public const int MaxTimeout = 30000;

        private readonly PuppeteerImageOptions _Options = new PuppeteerImageOptions();

        public PuppeteerOptionsBuilder SetUrl(string url)
        {
            _Options.Url = url;
            return this;
        }

        public PuppeteerOptionsBuilder SetImageUrl(string url)
        {
            return SetUrl(url);
        }

        public PuppeteerOptionsBuilder SetCanvasProcessId(string processId)
        {
            _Options.CanvasProcessId = processId;
            return this;
        }

        public PuppeteerOptionsBuilder SetIgnoreSSLError(bool ignore)
        {
            _Options.IgnoreSSLError = ignore;
            return this;
        }

        public PuppeteerOptionsBuilder SetDisableWebSecurity(bool disable)
        {
            _Options.DisableWebSecurity = disable;
            return this;
        }

        public PuppeteerOptionsBuilder SetMaxTimeout(int milliseconds = MaxTimeout)
        {
            _Options.Timeout = milliseconds;
            return this;
        }

        public PuppeteerOptionsBuilder SetCustomSize(int width, int height)
        {
            _Options.Width = width;
            _Options.Height = height;
            return this;
        }

        /// <summary>The PDF goes to <paramref name="fileName"/>.pdf in <paramref name="folderPath"/>.</summary>
        public PuppeteerOptionsBuilder SetOutputFilePath(string fileName, string folderPath)
        {
            _Options.OutputFilePath = Path.Combine(folderPath, fileName + ".pdf");
            return this;
        }

        public PuppeteerOptions GetOptions()
        {
            return _Options;
        }

        public PuppeteerImageOptions GetImageOptions()
        {
            return _Options;
        }
    }
}
