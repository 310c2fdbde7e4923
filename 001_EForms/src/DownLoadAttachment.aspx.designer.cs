namespace E_Forms
{
    public partial class DownLoadAttachment
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
