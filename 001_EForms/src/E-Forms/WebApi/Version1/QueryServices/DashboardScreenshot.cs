/*
 * Renders a caller-supplied HTML dashboard to a JPEG, and optionally a PDF, in the install's temp
 * folder, after checking that the business process for the given id exists and is not deleted. The
 * HTML is rewritten and saved to a temp file, a headless-browser screenshot of it is taken under a
 * process-wide lock, and the bytes are re-encoded as JPEG. For PDF, the JPEG becomes a full-page
 * background in a second HTML file, which is converted before both intermediates are deleted. All
 * temp files share one random ten-character base name, which is returned.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Text.RegularExpressions;
using WebCommonCtrls;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class DashboardScreenshot
    {
        /// <summary>
        /// Static, so every instance in the process shares it and only one page load and screenshot
        /// runs at a time.
        /// </summary>
        private static readonly object pageloadAndScreenshotAtomicLocker = new object();

        public enum Format { jpeg, pdf };

        private string _html;
        /// <summary>
        /// Random base name shared by every temp file of this instance; the caller gets it back to
        /// find the output.
        /// </summary>
        private string _tempFileName;
        private Format _format;
        private int _bpid;
        private int _pageLengthPixels;
        private int _pageWidthPixels;

        private string _tempImageFile;
        private string _tempImageUrl;
        private string _dashboardFolderPath = InstallProperty.TempFileFolderPath;
        private string _tempHtmlFileWithSs;

        public DashboardScreenshot(string html, int bpid, Format format, int pageWidth, int pageLength)
        {
            RandomStringGenerator randomStringGenerator = new RandomStringGenerator();
            _html = html;
            _format = format;
            _bpid = bpid;
            _tempFileName = randomStringGenerator.Generate(10);
            _tempImageFile = _dashboardFolderPath + _tempFileName + ".jpeg";
            _tempImageUrl = _dashboardFolderPath.Replace("\\", "/") + _tempFileName + ".jpeg";
            _tempHtmlFileWithSs = _dashboardFolderPath + _tempFileName + "Ss.html";
            _pageWidthPixels = pageWidth;
            _pageLengthPixels = pageLength;
        }

        /// <summary>
        /// Saves a jpeg image to temp folder.
        /// 
        /// For pdf, takes the jpeg image to create another temp html
        /// file and then converts the html file to pdf.
        /// </summary>
        /// <exception cref="LFFormsException">when bpid does not exist or was deleted</exception>
        /// <returns>the file name that was outputted</returns>
        public async Task<string> GenerateDashboardSnapShotASync()
        {
            // The process is only checked, not used; a missing or deleted one throws before any
            // file is written.
            var bp = FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByBpId(_bpid);
            if (bp == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcess_NotFound);
            }
            else if (bp.IsDeleted)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcess_WasDeleted);
            }

            GenerateTempDashboardHtml();

            // Errors inside this step are logged, not thrown, so the flow continues even when no
            // JPEG was produced.
            GenerateScreenshotImage();

            // For jpeg the image file is left in place as the result; for pdf it is deleted once
            // the conversion ends.
            if (_format == Format.pdf)
            {
                GenerateTempHtmlWithScreenshot();
                await GenerateScreenshotPdfAsync();
            }

            return _tempFileName;
        }

        private void GenerateTempDashboardHtml()
        {
            // replace the application path so css and js will load correctly
            GetHostHelper.GetHost(FormsAppContext.Current, HttpContext.Current.Request);
            // The evaluator returns the stored option value as-is, so a $ in it is not read as
            // substitution syntax; appPath itself is used as the regex pattern.
            string originalString = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.HiddenAppPath);
            string appPath = HttpContext.Current.Request.ApplicationPath;
            _html = Regex.Replace(_html, appPath, match => originalString);

            // generate temp path
            if (!Directory.Exists(_dashboardFolderPath))
            {
                Directory.CreateDirectory(_dashboardFolderPath);
            }
            using (StreamWriter writer = new StreamWriter(_dashboardFolderPath + _tempFileName + ".html"))
            {
                writer.Write(_html);
            }
        }

        private void GenerateTempHtmlWithScreenshot()
        {
            // If the screenshot step failed there is no JPEG, so this second HTML file is not
            // written either.
            if (File.Exists(_tempImageFile))
            {
                using (StreamWriter writer = new StreamWriter(_tempHtmlFileWithSs))
                {
                    // background-size cover stretches the screenshot over the whole page and
                    // margin 0 removes the body inset, so the image fills the PDF page.
                    writer.Write("<body style=\"background: url('file:///" + _tempImageUrl + "'); background-repeat:no-repeat; background-size:cover; margin:0;\"></body>");
                }
            }
        }

        /// <summary>
        /// Opens the generated temp html and generated the screenshot from that page. And saves it in the temp directory.
        /// After it is done, it deletes the _tempHtmlFile.
        /// </summary>
        private void GenerateScreenshotImage()
        {
            try
            {
                // screenshot 
                byte[] originalByteArray = null;
                try
                {
                    // The blocking .Result wait happens inside the lock, so concurrent requests
                    // queue here until each capture finishes.
                    lock (pageloadAndScreenshotAtomicLocker)
                    {
                        try
                        {
                            originalByteArray = new PuppeteerScreenshot(ConstructPuppeteerOptions())
                                .TakeScreenshot(null).Result;
                        }
                        catch (Exception e)
                        {
                            FormsLoggingService.Current.HandleError(FormsAppContext.Current, e);
                        }
                    }

                    // A failed capture returns early, leaving the temp HTML on disk and writing no
                    // image.
                    if (originalByteArray == null)
                    {
                        return;
                    }

                    // If this delete throws, the error is logged and the image is still saved
                    // below.
                    File.Delete(_dashboardFolderPath + _tempFileName + ".html");
                }
                catch (Exception e)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, e);
                }

                // Save image to our temp directory
                SaveScreenshotImage(originalByteArray);
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, e);
            }
        }

        private PuppeteerOptions ConstructPuppeteerOptions()
        {
            // Points the browser at the HTML written by GenerateTempDashboardHtml, so that must
            // run first.
            string url = "file:///" + _dashboardFolderPath + _tempFileName + ".html";
            // SSL errors are ignored and the viewport is set to the caller's width and length in
            // pixels.
            return new PuppeteerOptionsBuilder()
                .SetUrl(url)
                .SetDisableWebSecurity(false)
                .SetIgnoreSSLError(true)
                .SetMaxTimeout()
                .SetCustomSize(_pageWidthPixels, _pageLengthPixels)
                .GetOptions();
        }

        private void SaveScreenshotImage(byte[] originalByteArray)
        {
            using (MemoryStream ms = new MemoryStream(originalByteArray))
            {
                // Decoding into a Bitmap and saving with the JPEG encoder turns whatever image
                // format the screenshot bytes hold into a .jpeg file.
                using (var newbitmap = new Bitmap(ms))
                {
                    ImageFormat bitmapFormat;
                    bitmapFormat = ImageFormat.Jpeg;

                    // Save the file to the temp folder
                    // Makes a new directory if it does not exist yet
                    if (!Directory.Exists(_dashboardFolderPath))
                    {
                        Directory.CreateDirectory(_dashboardFolderPath);
                    }
                    newbitmap.Save(_tempImageFile, bitmapFormat);
                }
            }
        }

        private async Task GenerateScreenshotPdfAsync()
        {
            // generate screenshot pdf
            try
            {
                // Loads the background-image HTML and writes the PDF under the same base name in
                // the temp folder; a failure is logged as info, not rethrown.
                await new ScreenshotHtmlToPdfConverter(
                    new PuppeteerOptionsBuilder()
                    .SetUrl(_tempHtmlFileWithSs)
                    .SetOutputFilePath(_tempFileName, InstallProperty.TempFileFolderPath)
                    .SetCustomSize(_pageWidthPixels, _pageLengthPixels)
                    .GetOptions())
                .ConvertAsync();
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.LogInfo(e.Message, "GeneratePrint");
            }
            finally
            {
                // delete html file(with screenshot) and the image file
                IOUtil.Current.SafeDeleteFile(_tempImageFile);
                IOUtil.Current.SafeDeleteFile(_tempHtmlFileWithSs);
            }
        }
    }
}
