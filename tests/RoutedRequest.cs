using System;
using System.Collections.Specialized;
using System.Web;

namespace Tests
{
    /// <summary>A GET request for an address of the application, as MVC routing reads it (no server behind it).</summary>
    internal class RoutedRequest : HttpRequestBase
    {
        private readonly string path;
        private readonly NameValueCollection query;
        /// <summary>
        /// A missing query becomes an empty collection, so helpers that read QueryString never get
        /// null.
        /// </summary>
        public RoutedRequest(string path, NameValueCollection query = null) { this.path = path; this.query = query ?? new NameValueCollection(); }
        public override string AppRelativeCurrentExecutionFilePath => "~/" + path;
        public override string PathInfo => "";
        public override string HttpMethod => "GET";
        /// <summary>
        /// The application sits at the root, so generated addresses start with "/".
        /// </summary>
        public override string ApplicationPath => "/";
        public override NameValueCollection QueryString => query;
        public override NameValueCollection ServerVariables => new NameValueCollection();
    }

    /// <summary>The response of a <see cref="RoutedContext"/>: addresses are left as they are.</summary>
    internal class RoutedResponse : HttpResponseBase
    {
        /// <summary>
        /// Returns the path unchanged, so URL helpers produce plain addresses.
        /// </summary>
        public override string ApplyAppPathModifier(string virtualPath) => virtualPath;
    }

    /// <summary>The HTTP context of a <see cref="RoutedRequest"/>, for routing, URL helpers and controller actions.</summary>
    internal class RoutedContext : HttpContextBase
    {
        private readonly HttpRequestBase request;
        private readonly HttpResponseBase response = new RoutedResponse();
        public RoutedContext(HttpRequestBase request) { this.request = request; }
        public override HttpRequestBase Request => request;
        public override HttpResponseBase Response => response;
        /// <summary>
        /// No services are offered. Callers that ask get null and must fall back to their defaults.
        /// </summary>
        public override object GetService(Type serviceType) => null;
        /// <summary>
        /// A real dictionary, because MVC and its helpers keep per-request state in Items.
        /// </summary>
        public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
    }
}
