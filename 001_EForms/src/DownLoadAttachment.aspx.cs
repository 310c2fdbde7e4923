/*
 * Streams a stored attachment to a signed-in user as a file download. The query string gives an
 * action (req) and a key (aid). The key must be present in the session's ImportedAttachments
 * dictionary, which maps it to the database attachment id. That id selects the file name and bytes
 * in cf_bp_attachment_data. Every failure, from a bad query value to a missing record or missing
 * authority, is logged through WebCommonCtrls.Logger and ends in a redirect to Home/Error404.
 */
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace E_Forms
{
    public partial class DownLoadAttachment : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                string req = Request.QueryString["req"];
                // A missing or non-numeric aid makes int.Parse throw, so the request goes straight
                // to the logging and redirect in the catch block.
                int aid = int.Parse(Request.QueryString["aid"]);

                switch (req)
                {
                    case "DownLoad":

                        if (HttpContext.Current.User.Identity.IsAuthenticated)
                        {
                            // Only keys placed in this user's session can be resolved; aid is
                            // widened to long for the lookup, and the stored value is the real
                            // attachment id as text.
                            Dictionary<long, string> importedAttachments = (Dictionary<long, string>)Session["ImportedAttachments"];
                            if (importedAttachments != null && importedAttachments.ContainsKey(aid))
                            {
                                // A stored value that is not numeric throws FormatException here
                                // and takes the error path.
                                int realattachmentid = int.Parse(importedAttachments[aid]);
                                string filename = null;
                                byte[] content = null;
                                // Name and bytes are copied out before the context is disposed, so
                                // the response below is written without a database connection.
                                using (FormsEntities _DB = new FormsEntities())
                                {
                                    cf_bp_attachment_data attachment = _DB.cf_bp_attachment_data.FirstOrDefault(a => a.attachment_id == realattachmentid);
                                    if (attachment == null)
                                    {
                                        throw new Exception(string.Format(FormsResource.Properties.Resources.ERR_ATTACHMENT_NOT_FOUND, realattachmentid));
                                    }

                                    filename = attachment.file_name;
                                    content = attachment.attachment;
                                }


                                // For IE the name is URL-encoded, so "my report.pdf" is sent as
                                // "my+report.pdf".
                                if (Request.Browser.Browser == "IE")
                                    filename = System.Web.HttpUtility.UrlEncode(filename);

                                // Clear drops any buffered page output, so the body holds only the
                                // file bytes; Content-Length comes from the byte count.
                                Response.Clear();
                                Response.AddHeader("Content-Disposition", "attachment; filename=\"" + filename + "\"");
                                Response.AddHeader("Content-Length", content.Length.ToString());
                                Response.ContentType = "application/octet-stream";
                                Response.BinaryWrite(content);
                            }
                            else
                            {
                                throw new Exception(FormsResource.Properties.Resources.ERR_NO_AUTHORTIY_TO_DOWNLOAD_ATTACHMENT);
                            }
                        }
                        else
                        {
                            throw new Exception(FormsResource.Properties.Resources.ERR_NO_AUTHORTIY_TO_DOWNLOAD_ATTACHMENT);
                        }
                        break;

                    case "Delete":
                        break;
                }
            }
            catch (Exception ex)
            {
                // The logger is set up on first use with the application name and the LogLevel app
                // setting.
                if (!WebCommonCtrls.Logger.Initialized())
                {
                    WebCommonCtrls.Logger.Initialize(
                        FormsResource.Properties.Resources.STR_APPLICATION_NAME,
                        System.Configuration.ConfigurationManager.AppSettings["LogLevel"]);
                }
                WebCommonCtrls.Logger.LogException(ex, EventLogEntryType.Error);

                Response.Clear();
                // Output is cleared first; the true argument ends the response after the redirect.
                Response.Redirect("Home/Error404", true);
            }
        }
    }
}
