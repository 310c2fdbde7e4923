using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>Runs one action on many items (tasks by resume id) and answers with each item's outcome.</summary>
    public class BulkActionService
    {
        private readonly IWebApiContext _WebApiContext;

        public BulkActionService(IWebApiContext webApiContext)
        {
            _WebApiContext = webApiContext;
        }

        /// <summary>
        /// Runs <paramref name="action"/> on each of <paramref name="ids"/>, side by side, each with a context of its own
        /// (its own database unit of work, the same signed-in user). The answer lists each item's outcome: 200 when any
        /// succeeded, else 400; a single item that failed fails the request with its error.
        /// </summary>
        public HttpResponseMessage DoBulkAction(IEnumerable<string> ids, Func<IWebApiContext, string, BulkActionResultDC> action)
        {
            var results = new ConcurrentBag<BulkActionResultDC>();
            HttpContext sharedContext = HttpContext.Current;
            Parallel.ForEach(ids, new ParallelOptions { MaxDegreeOfParallelism = 16 }, id =>
            {
                HttpContext.Current = sharedContext;
                using (var entities = new LFFormsEntities())
                using (var entityContext = new GeneralEntityContext(entities))
                {
                    var context = new WebApiContext(entityContext)
                    {
                        CurrentLogonUserStub = _WebApiContext.CurrentLogonUserStub,
                        UrlHelper = _WebApiContext.UrlHelper,
                        Authkey = _WebApiContext.Authkey
                    };
                    try
                    {
                        results.Add(action(context, id));
                    }
                    catch (Exception ex)
                    {
                        results.Add(new BulkActionResultDC(id, ex));
                    }
                }
            });

            var list = new BulkActionResultDCList();
            list.AddRange(results);
            int succeeded = list.Count(r => r._Exception == null);
            if (succeeded == 0 && list.Count == 1)
            {
                throw list[0]._Exception;
            }
            return new HttpResponseMessage(succeeded == 0 ? HttpStatusCode.BadRequest : HttpStatusCode.OK)
            {
                Content = new StringContent(new JavaScriptSerializer().Serialize(list), Encoding.UTF8, "application/json")
            };
        }
    }
}
