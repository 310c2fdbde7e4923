using System.Web.Optimization;

namespace E_Forms
{
    /// <summary>
    /// A style bundle whose files are served as they are, without the minification a <see cref="StyleBundle"/>
    /// applies: for style sheets that are already minified or that the minifier would break.
    /// </summary>
    public class SafeStyleBundle : Bundle
    {
        public SafeStyleBundle(string virtualPath) : base(virtualPath)
        {
        }
    }
}
