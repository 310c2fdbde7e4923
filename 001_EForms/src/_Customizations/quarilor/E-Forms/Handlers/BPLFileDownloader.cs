/*
 * Downloads business process library files for the caller and streams them back as attachments.
 * The mode parameter picks the library host. Each requested path is joined to that host through
 * GetFileUrl, and the license serial and encrypted user SID are added as query parameters. One
 * file is written straight through. Several files are downloaded one after another into an
 * in-memory zip. Any failure in the download path is reported as BPLDWDownloadFailed, and the
 * response is flushed at the end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace E_Forms.Handlers
{
    public class BPLFileDownloader : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // A missing or non-numeric mode parses to 0, and any value that matches no case falls
            // to the default host.
            int.TryParse(context.Request["mode"], out int downloadMode);
            string url;
            switch (downloadMode)
            {
                case (int)FormsBusinessProcessLibraryMode.Local:
                    url = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.BplLocalBaseUrl).TrimEnd('/') + "/Template/BusinessProcessLibrary/";
                    break;
                case (int)FormsBusinessProcessLibraryMode.Test:
                    url = "https://bpl-test.example/";
                    break;
                case (int)FormsBusinessProcessLibraryMode.Staging:
                    url = "https://bpl-staging.example/";
                    break;
                default:
                    url = "https://bpl-cdn.example/";
                    break;
            }

            // Spaces become underscores only for the zip name, so "My Template" yields
            // "My_Template_Files.zip".
            string templateName = context.Request["name"].Replace(' ', '_');
            // The url parameter is a comma-separated list of library-relative paths, each checked
            // later by GetFileUrl.
            string[] files = context.Request["url"].Split(',');
            context.Response.ContentType = "application/octet-stream";

            string encryptedSid = SidUtils.GetEncriptedSid(((ObnevioIdentity)HttpContext.Current.User.Identity).SID);
            string license = "serial";
            // The literal "serial" is sent when no license features are returned.
            LicenseFeatures licenseFeature = License.GetLicenseFeatures(new WebCommonCtrls.AssemblyHelper(typeof(MvcApplication)), true);
            if (licenseFeature != null)
            {
                license = licenseFeature.SerialNumber;
            }
            // GetFileUrl rejects paths containing '?' or '#', so these are the only query
            // parameters on each request.
            string urlParams = "?serial=" + license + "&id=" + encryptedSid;

            try
            {
                if (files.Count() == 0)
                {
                    FormsLoggingService.Current.HandleAjaxErrorAndEndResponse(
                        FormsAppContext.Current,
                        LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BPLDWDownloadFailed),
                        WebCommonCtrls.LogPolicy.NONE);
                    return;
                }
                else if (files.Count() == 1)
                {
                    // If only 1 file needs to be downloaded we can just download just the file and not a zip file

                    using (var client = new WebClient())
                    {
                        // The saved name drops every "digits/Files/" segment, so
                        // "12/Files/form.pdf" is offered as "form.pdf".
                        context.Response.AddHeader("Content-disposition", string.Format(@"attachment; filename=""{0}""", Regex.Replace(files[0], @"\d+/Files/", "")));
                        context.Response.BinaryWrite(client.DownloadData(GetFileUrl(url, files[0]) + urlParams));
                    }
                }
                else
                {
                    // >1 items need to be downloaded, we need to download each file and then zip them up
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen keeps ms usable after the archive is disposed; disposal writes
                        // the zip directory, so ToArray must come after this using block.
                        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                        {
                            for (int i = 0; i < files.Count(); i++)
                            {
                                // Entry names are stripped the same way as the single-file name.
                                ZipArchiveEntry entry = zip.CreateEntry(Regex.Replace(files[i], @"\d+/Files/", ""));
                                using (var client = new WebClient())
                                {
                                    using (var writer = new BinaryWriter(entry.Open()))
                                    {
                                        writer.Write(client.DownloadData(GetFileUrl(url, files[i]) + urlParams));
                                    }
                                }
                            }
                        }

                        ms.Position = 0;
                        context.Response.AddHeader("Content-disposition", string.Format(@"attachment; filename=""{0}.zip""", templateName + "_Files"));
                        context.Response.BinaryWrite(ms.ToArray());
                    }
                }
            }
            catch
            {
                // The bare catch covers both download errors and rejected paths, and
                // LogPolicy.NONE reports them without logging the original exception.
                FormsLoggingService.Current.HandleAjaxErrorAndEndResponse(
                    FormsAppContext.Current,
                    LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BPLDWDownloadFailed),
                    WebCommonCtrls.LogPolicy.NONE);
            }

            context.Response.Flush();
        }

        /// <summary>
        /// Rejects an empty path, one with '?' or '#', any "." or ".." segment after unescaping on
        /// either slash, an invalid base, or a result not under the base. For example,
        /// "12/Files/a.xml" passes, while "%2e%2e/x" unescapes to ".." and throws. The plain
        /// concatenation is returned, not the normalized Uri.
        /// </summary>
        private static string GetFileUrl(string baseUrl, string file)
        {
            Uri baseUri, fileUri;
            if (string.IsNullOrEmpty(file)
                || file.IndexOfAny(new[] { '?', '#' }) >= 0
                || Uri.UnescapeDataString(file).Split('/', '\\').Any(segment => segment == ".." || segment == ".")
                || !Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri)
                || !Uri.TryCreate(baseUrl + file, UriKind.Absolute, out fileUri)
                || !baseUri.IsBaseOf(fileUri))
            {
                throw new ArgumentException("Invalid file path.", "file");
            }
            return baseUrl + file;
        }

        /// <summary>
        /// A new handler instance is created for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
