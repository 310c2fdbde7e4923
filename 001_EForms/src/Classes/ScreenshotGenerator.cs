using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Data.Entity;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels.Form;

namespace E_Forms.Classes
{
    /// <summary>
    /// Utility class for generating temporary html file and upload form Screenshot to database.
    /// If the form is a classic form, first generate a temoporary html on the server. Otherwise if the form is a modern form, request the thumbnail API.
    /// Then takes thumbnail screenshots using Puppeteer-Sharp, a .NET version of Puppeteer project.
    /// </summary>
    public class ScreenshotGenerator
    {
        // Use 850 because the thumbnail height and width is about 20% of the original form
        // Forms maximum width is fixed at 850, and making it lower will
        // lower in proportion to the form height
        // Using a lower value reduces resolution and image quality
        private const int WindowSize = 850;
        // how many pixels wide and tall the thumbnail is
        private const int Sidelength = 300;

        // A semaphore which allows only 1 request to process at once to make sure our app pool won't crash
        private static readonly SemaphoreSlim puppeteerScreenshotAtomicSemaphore = new SemaphoreSlim(1, 1);

        private string _thumbnailFolderPath = InstallProperty.TempFileFolderPath;
        private int _formId;
        private FormType _formType;
        private string _tempFile;

        public ScreenshotGenerator(int formId)
        {
            Initialize(formId);
            // This overload costs a database query. The other overload trusts the caller's form
            // type.
            _formType = GetFormType();
        }

        public ScreenshotGenerator(int formId, FormType formType)
        {
            Initialize(formId);
            _formType = formType;
        }

        // Initialize constants
        public void Initialize(int formId)
        {
            _formId = formId;
            var randomizer = new RandomStringGenerator();
            // A random name per instance keeps concurrent generations, even for the same form,
            // from sharing one temp file.
            _tempFile = "temp" + randomizer.Generate(10);
        }

        /// <summary>
        /// Generate thumbnail image, in a background thread (asynchronous)
        /// </summary>
        public void GenerateFormSnapShotAsync()
        {
            // Runs on the request thread before the background task starts, because building
            // classic form HTML reads HttpContext.Current, which is not set on the background
            // thread.
            GenerateTempHTML();

            // capture HttpContext to pass to background task
            var httpCtx = HttpContext.Current;

            // We are starting a background task taking Screenshots as it takes a lot of resource
            FormsTaskFactory.StartNew<FormsAppContext>(new Action(async () => await GenerateScreenshot(httpCtx).ConfigureAwait(false)), default(CancellationToken), false);
        }

        /// <summary>
        /// Generate thumbnail image, awiting until finished (synchronous)
        /// </summary>
        public async Task GenerateFormSnapShotSync()
        {
            GenerateTempHTML();
            await GenerateScreenshot(HttpContext.Current).ConfigureAwait(false);
        }

        /// <summary>
        /// For classic forms save a temporary html file locally, to be screenshot later
        /// </summary>
        private void GenerateTempHTML()
        {
            // Modern forms are rendered by the server's thumbnail page, so no temp file is written
            // for them.
            if (_formType != FormType.ModernForm)
            {
                var newFormTemplate = GenerateHtmlForClassicForm();
                SaveTempHtmlToFile(newFormTemplate);
            }
        }

        /// <summary>
        /// Get Form type from database
        /// </summary>
        private FormType GetFormType()
        {
            using (var db = new LFFormsEntities())
            {
                // Precondition: a form with this id must exist. Otherwise reading form_type on the
                // null result throws in the constructor.
                return db.cf_forms.FirstOrDefault(f => f.form_id == _formId).form_type;
            }
        }

        /// <summary>
        /// Create html string for temporary html file
        /// </summary>
        private string GenerateHtmlForClassicForm()
        {
            // Needs the current request for the UrlHelper, so this is only valid on a request
            // thread.
            var form = new NewSubmission(_formId, 0, new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext), null, null);

            string formHtml = form.PopulateForm(false).ToString();

            string hostname = GetHostHelper.GetHost(FormsAppContext.Current, System.Web.HttpContext.Current.Request);
            string categoryRoute = System.Web.HttpContext.Current.Request.ApplicationPath.ToString();

            string style = string.IsNullOrEmpty(form.FormCss.NullSafeToString()) ? string.Empty : form.FormCss.ToString();
            style = Regex.Replace(style, "url\\((" + categoryRoute + ")?//img", match => "url(" + hostname + "/img");
            style = Regex.Replace(style, "url\\((" + categoryRoute + ")?/img", match => "url(" + hostname + "/img");
            // Same rewrite for theme image src attributes in the form markup.
            formHtml = Regex.Replace(formHtml, "src='(" + categoryRoute + ")?//img/Theme", match => "src='" + hostname + "/img/Theme");
            formHtml = Regex.Replace(formHtml, "src='(" + categoryRoute + ")?/img/Theme", match => "src='" + hostname + "/img/Theme");

            // Load css files so that styles will not be missing in upload image
            string newFormTemplate = @"<meta http-equiv='X-UA-Compatible' content='IE=edge,chrome=1'>" +
                                     @"<head>" +
                                     @"<title>New Submission</title>" +
                                     @"<meta charset='UTF-8'>" +
                                     @"<meta http-equiv='X-UA-Compatible' content='IE=edge,chrome=1'>" +
                                     @"<link rel='stylesheet' href='" + hostname + "/Styles/style.css?v=" + InstallProperty.CurrentVersion + "' />" +
                                     @"<link rel='stylesheet' href='" + hostname + "/Styles/form.css?v=" + InstallProperty.CurrentVersion + "' />" +                                 
                                     @"<link rel='stylesheet' href='" + hostname + "/Styles/cf.css?v=" + InstallProperty.CurrentVersion + "' />" +
                                     @"<link rel='stylesheet' href='" + hostname + "/lib/bootstrap/3.4.1/css/bootstrap.min.css' />" +
                                     @"<style type='text/css'>.cf-formwrap { margin: 40px auto 0;" + form.FormWidth + " }</style>" +
                                     @"<style type='text/css'>.hidden { display: none; }</style>" +
                                     @"<style type='text/css'>fieldset { min-width: 0; padding: 0; margin: 0; border: 0; }</style>" +
                                     @"<style type='text/css'></style>" + style +
                                     @"</head>" +
                                 @"<body>" +
                                 @"<div class='cf-formwrap'>" + formHtml + @"</div>" +
                                 @"<script>var localize = function (x) { return x; }</script>" +
                                 @"<script src='" + hostname + "/js/form/currency.js'></script>" +
                                 @"<script src='" + hostname + "/js/form/thumbnail.js'></script>" +
                                 @"</body>";

            return newFormTemplate;
        }

        /// <summary>
        /// Save temp html in a temporary folder
        /// </summary>
        private void SaveTempHtmlToFile(string template)
        {
            if (!Directory.Exists(_thumbnailFolderPath))
            {
                Directory.CreateDirectory(_thumbnailFolderPath);
            }

            // The folder path is concatenated directly, so it must end with a directory separator.
            using (StreamWriter writer = new StreamWriter(_thumbnailFolderPath + _tempFile + ".html"))
            {
                writer.Write(template);
            }
        }

        /// <summary>
        /// Use puppeteer to take screenshot and save into database then delete the html file.
        /// </summary>
        private async Task GenerateScreenshot(object para)
        {
            // Waits outside the try so that Release in finally runs only after the slot was
            // actually taken. The semaphore is static, so all instances in the app domain share it
            // and take screenshots one at a time.
            await puppeteerScreenshotAtomicSemaphore.WaitAsync();
            try
            {
                var httpContext = para as HttpContext;
                if (_formType == FormType.ModernForm)
                {
                    // The modern form page is requested with the caller's cookies, so a context is
                    // required. It is null when HttpContext.Current was null at capture time.
                    if (httpContext == null)
                    {
                        throw new Exception("Cannot generate modern form thumbnail without cookie.");
                    }
                    await GenerateModernFormScreenshot(httpContext).ConfigureAwait(false);
                }
                else
                {
                    await GenerateClassicFormScreenshot().ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                // Every failure ends here and is only logged, so the awaited task in
                // GenerateFormSnapShotSync still completes normally when no thumbnail was saved.
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, exception);
            }
            finally
            {
                puppeteerScreenshotAtomicSemaphore.Release();
            }
        }

        private async Task GenerateModernFormScreenshot(HttpContext httpContext)
        {
            // Forwards the original request's cookies to the thumbnail page request.
            byte[] originalByteArray = await new PuppeteerScreenshot(ConstructModernFormPuppeteerOptions())
                .TakeScreenshot(httpContext.Request.Cookies).ConfigureAwait(false);
            byte[] resizeByteArray = ResizeImage(originalByteArray);
            AddOrUpdateThumbnailInDb(resizeByteArray);
        }

        private PuppeteerOptions ConstructModernFormPuppeteerOptions()
        {
            string forwardHostUrl;
            using (var db = new LFFormsEntities())
            {
                forwardHostUrl = new Forms.Persistence.EntityFramework.Repositories.OptionRepository(new FormsAppContext(db)).GetFormsOptions(
                    OptionKeys.ForwardHostUrl);
            }
            var thumbnailUrl = forwardHostUrl.TrimEnd('/') + $"/form/thumbnail/{_formId}";

            return new PuppeteerOptionsBuilder()
                .SetUrl(thumbnailUrl)
                .SetIgnoreSSLError(false)
                .SetMaxTimeout()
                .SetCustomSize(WindowSize, WindowSize)
                .GetOptions();
        }

        private PuppeteerOptions ConstructClassicFormPuppeteerOptions()
        {
            var filePath = "file:///" + _thumbnailFolderPath + _tempFile + ".html";

            return new PuppeteerOptionsBuilder()
                .SetUrl(filePath)
                .SetDisableWebSecurity(true)
                .SetIgnoreSSLError(false)
                .SetMaxTimeout(10000)
                .SetCustomSize(WindowSize, WindowSize)
                .GetOptions();
        }

        private async Task GenerateClassicFormScreenshot()
        {
            byte[] originalByteArray = await new PuppeteerScreenshot(ConstructClassicFormPuppeteerOptions())
                .TakeScreenshot(null).ConfigureAwait(false);
            byte[] resizeByteArray = ResizeImage(originalByteArray);
            // The temp file is deleted only after the thumbnail is saved. If the screenshot or the
            // save throws, the file stays in the folder.
            AddOrUpdateThumbnailInDb(resizeByteArray);

            // delete file after taking screenshot
            File.Delete(_thumbnailFolderPath + _tempFile + ".html");
        }

        /// <summary>
        /// Resize the Screenshot
        /// </summary>
        private byte[] ResizeImage(byte[] originalByteArray)
        {
            byte[] newByteArray;
            using (MemoryStream ms = new MemoryStream(originalByteArray))
            {
                using (Bitmap source = new Bitmap(ms))
                {
                    using (Bitmap target = new Bitmap(Sidelength, Sidelength))
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            // Crops the top-left 850x850 pixels of the screenshot and scales them
                            // to 300x300, a factor of 300/850 ≈ 0.35. Content below the first 850
                            // pixels is not in the thumbnail.
                            Rectangle oldWindow = new Rectangle(0, 0, WindowSize, WindowSize);
                            Rectangle newWindow = new Rectangle(0, 0, Sidelength, Sidelength);
                            Graphics.FromImage(target).DrawImage(source, newWindow, oldWindow, GraphicsUnit.Pixel);
                            target.Save(stream, ImageFormat.Jpeg);
                            stream.Position = 0;
                            newByteArray = new byte[stream.Length];
                            newByteArray = stream.ToArray();
                        }
                    }
                }
            }

            return newByteArray;
        }

        /// <summary>
        /// Save screenshot to database
        /// </summary>
        private void AddOrUpdateThumbnailInDb(byte[] thumbnailContent)
        {
            using (var db = new LFFormsEntities())
            {
                // Include loads the form's single thumbnail row in the same query, so the code
                // below either inserts it or overwrites it. There is never a second row.
                var form = db.cf_forms.Include("cf_thumbnails").FirstOrDefault(f => f.form_id == _formId);
                if (form == null)
                {
                    // The exception is caught and logged by GenerateScreenshot.
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormNotFound);
                }
                cf_thumbnails formThumbnail = form.cf_thumbnails;
                if (formThumbnail == null)
                {
                    cf_thumbnails newFormThumbnail = new cf_thumbnails
                    {
                        form_id = _formId,
                        thumbnail = thumbnailContent
                    };
                    db.cf_thumbnails.Add(newFormThumbnail);
                }
                else
                {
                    formThumbnail.thumbnail = thumbnailContent;
                }
                db.SaveChanges();
            }
        }
    }
}
