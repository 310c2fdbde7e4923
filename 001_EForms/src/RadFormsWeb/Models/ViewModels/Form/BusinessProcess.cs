/*
 * Holds the display data for one business process: names, dates, creator, counts and favorite or
 * activated flags. The request-based constructor also keeps the request's host and a URL helper in
 * private properties.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms.Classes;
using QuaraZo.CommonUtils;

namespace E_Forms.Models.ViewModels.Form
{
    public class BusinessProcessItem
    {
        public int BPId { get; set; }
        public string BPName { get; set; }
        public string BPDescription { get; set; }

        public DateTime? DateCreated { get; set; }
        public DateTime? DateUpdated { get; set; }
        public string Creater { get; set; }

        public bool IsFavorite { get; set; }
        public bool IsActivated { get; set; }

        public int BPSubmissionCount {get; set;}
        public int BPTotalInstanceCount { get; set; }
        public string BPFriendlyName { get; set; }
        public int TopLevelProcessId { get; set; }

        string Host { get; set; }
        UrlHelper uh { get; set; }

        public BusinessProcessItem(){}

        /// <summary>
        /// Besides the host and URL helper, this sets only BPId. Every other property keeps its
        /// default until the caller assigns it.
        /// </summary>
        public BusinessProcessItem(int bpId, HttpRequestBase request, RequestContext requestContext)
            : this()
        {
            this.BPId = bpId;
            this.Host = GetHostHelper.GetHost(request);
            // The helper is bound to this request's routing context, so any URLs it builds resolve
            // against the current route data.
            this.uh = new UrlHelper(requestContext);
        }
    }
}
