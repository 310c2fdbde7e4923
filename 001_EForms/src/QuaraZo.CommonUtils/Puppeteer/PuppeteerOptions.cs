namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// What a headless Chromium (through PuppeteerSharp) opens and how: the page, the window size, the time it may
    /// take to load, and for a PDF the file it writes. Built with <see cref="PuppeteerOptionsBuilder"/>.
    /// </summary>
    public class PuppeteerOptions
    {
        /// <summary>The page to open: an http(s) or file URL, or a local file path.</summary>
        public string Url { get; set; }
        /// <summary>Loads the page although its certificate does not check.</summary>
        public bool IgnoreSSLError { get; set; }
        /// <summary>Lets a local page load its scripts and styles from other origins.</summary>
        public bool DisableWebSecurity { get; set; }
        /// <summary>How long the page may take to load, in milliseconds.</summary>
        public int Timeout { get; set; } = PuppeteerOptionsBuilder.MaxTimeout;
        /// <summary>The window (and so the screenshot or PDF page) size, in pixels.</summary>
        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 1024;
        /// <summary>The PDF file <see cref="ScreenshotHtmlToPdfConverter"/> writes.</summary>
        public string OutputFilePath { get; set; }
    }

    /// <summary>Options of <see cref="HtmlToImageConverter"/>: the page and the process whose canvas is taken.</summary>
    public class PuppeteerImageOptions : PuppeteerOptions
    {
        /// <summary>The process whose diagram (the page's canvas of that process) the image shows; the whole page when null.</summary>
        public string CanvasProcessId { get; set; }

        /// <summary>The element of the process diagram on the routing download page.</summary>
        public string CanvasSelector
        {
            get { return string.IsNullOrEmpty(CanvasProcessId) ? null : "#canvas_" + CanvasProcessId; }
        }
    }
}
