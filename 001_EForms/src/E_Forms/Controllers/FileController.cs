/*
 * Serves the start-form thumbnail of a business process as an image, generating it on demand when
 * it is missing, and deletes stored files by GUID. GetThumbnail first checks access, then loads
 * the starting form and, for non-manual forms without a thumbnail, renders one through
 * ThumbnailGenerationOnFly and reloads the form to pick it up. When no thumbnail exists
 * afterwards, a default image file is returned instead.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using E_Forms.Classes;
using QuaraZo.EntityModels;
using WebCommonCtrls;
using WebCommonCtrls.HtmlTraffic;

namespace E_Forms.Controllers
{
  [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
  public class FileController : _MasterController
  {
    /// <summary>
    /// The method is called to remove a file given the guid
    /// </summary>
    /// <param name="guid">The GUID of the file being removed</param>
    public static void removeFile(string guid)
    {
      Guid tempGuid;
      //Check for Input variables
      if (!Guid.TryParse(guid, out tempGuid))
        return;
      //Call the Data Access layer to remove the file
      new file_table().removeFileByGuid(E_Forms.Infrastructure.FormsAppContext.Current, guid);
      // Removes the cached copy under the same GUID, after the database record has been removed.
      new QuaraZo.CommonUtils.BlobCache(QuaraZo.CommonUtils.BlobCache.HowToCache.CacheFileAndBinary).Delete(guid);
    }

    public async Task<ActionResult> GetThumbnail(int bpid, string cacheKey = null)
    {
      cf_business_processes business = _BusinessRepo.GetBusinessProcessByBpId(bpid,null);
      if (business == null)
        throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewExceptionToLog(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.BusinessProcessNotFound);
      // Anonymous access needs all three checks to pass: public trigger, activated, and the
      // licensed feature; if any one fails, the caller must be an authenticated Manager of this
      // process.
      if (business.is_triggerpublic != 1 || 
          business.is_activated != 1 || 
          !GlobalLicenseFeatures.HasFeature(QuaraZo.CommonUtils.LicenseFeatures.FeatureList.PublicFormsTriggerSubmission))
        {
        if (!(HttpContext.User.Identity.IsAuthenticated && QuaraZo.CommonUtils.LfFormsRoles.Current.IsUserInRole(E_Forms.Infrastructure.FormsAppContext.Current, QuaraZo.CommonUtils.FormsBusinessProcessRole.Manager, bpid, QuaraZo.CommonUtils.TenantScope.BusinessProcess)))
            throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.AccessDenied);
      }
      cf_forms startForm = _FormRepo.GetStartingForm(bpid);
      cf_thumbnails thumbnail = startForm?.cf_thumbnails;

      // A null start form or a Manual form skips generation and ends with the default image.
      if (startForm != null && thumbnail == null && startForm.form_type != FormType.Manual)
      {
        await ThumbnailGenerationOnFly(new ThumbnailContextInfo(HttpContext.ApplicationInstance.Context, startForm.form_id)).ConfigureAwait(true);
        ((EntityContext)E_Forms.Infrastructure.FormsAppContext.Current).ForceLoadNavigationProperty<cf_forms>(startForm, nameof(startForm.cf_thumbnails));
        startForm = _FormRepo.GetStartingForm(bpid);
        thumbnail = startForm.cf_thumbnails;
      }

      if (cacheKey != null)
      {
        // Any supplied cacheKey marks the response cacheable for 365 days.
        CacheUtility.Cache(new TimeSpan(365, 0, 0, 0));
      }

      if (thumbnail != null)
        return File(thumbnail.thumbnail, "image/jpeg");
      else
        return File(Server.MapPath("~/img/lf-default-StartProcess-thumbnail.png"), "image/jpeg");
    }

    /// <summary>
    /// Thread to generate thumbnail with HTTPContext.Current so that MVC views work with Render to generate thumbnails
    /// </summary>
    /// <param name="thumConInfo">Obj containing HTTPContext and FormId</param>
    /// <returns>Task</returns>
    private async Task ThumbnailGenerationOnFly(ThumbnailContextInfo thumConInfo)
    {
      // Assigns the request's context so rendering code that reads HttpContext.Current finds it.
      System.Web.HttpContext.Current = thumConInfo.httpCtx;
      //No one is interested in result
      await CommonUtility.IgnoreExceptionsAsync(async () =>
      {
        ScreenshotGenerator gen = new ScreenshotGenerator(thumConInfo.formId);
        await gen.GenerateFormSnapShotSync().ConfigureAwait(false);
      });
    }

    public FilePathResult GetDefaultThumbnail()
    {
      return File(Server.MapPath("~/img/lf-default-StartProcess-thumbnail.png"), "image/jpeg");
    }

    public class ThumbnailContextInfo
    {
      public HttpContext httpCtx { get; set; }
      public int formId { get; set; }

      public ThumbnailContextInfo(HttpContext ctx, int startFormId)
      {
        httpCtx = ctx;
        formId = startFormId;
      }
    }
  }
}
