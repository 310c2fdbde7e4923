/*
 * Points the tenant-0 AuditTrailURL option at a local HttpListener, records a failure event built
 * by FormsAuditEventFactory, and checks the JSON body that reaches the listener. The option is
 * saved before the enabled check. The finally block sets it back to null, and the last assertion
 * then expects the logger to report itself disabled.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using E_Forms.Infrastructure;
using Forms.Auditing.Event;
using Forms.Auditing.Service;
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>An audit event made and recorded as ProcessCustomErrorImport does, arriving at the audit trail the AuditTrailURL option names.</summary>
    public class AuditingTests
    {
        [Fact]
        public async Task EventGoesToTheAuditTrailOfTheOption()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so that HttpListener can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string url = "http://127.0.0.1:" + port + "/audit/";

            var db = FormsAppContext.Current.GetPersistenceContext();
            var option = db.cf_options.FirstOrDefault(o => o.option_name == "AuditTrailURL" && o.tenant_id == 0);
            // A missing row is created so that the finally block always has an option to clear.
            if (option == null) db.cf_options.Add(option = new cf_options { option_name = "AuditTrailURL", tenant_id = 0 });
            option.option_value = url;
            db.SaveChanges();
            try
            {
                // Once the option is saved, the auditing service is expected to report its event
                // logger enabled.
                Assert.True(FormsAuditingService.Current.AuditEventLoggerEnabled);
                using (var trail = new HttpListener())
                {
                    trail.Prefixes.Add(url);
                    trail.Start();
                    // GetContext blocks, so the single request is awaited on a worker task. That
                    // task answers 200 and returns the raw body.
                    Task<string> received = Task.Run(() =>
                    {
                        HttpListenerContext request = trail.GetContext();
                        string body = new StreamReader(request.Request.InputStream).ReadToEnd();
                        request.Response.StatusCode = 200;
                        request.Response.Close();
                        return body;
                    });
                    var identity = new GenericIdentity("auditor");
                    // The process id 7 and the process name should reappear under Event in the
                    // recorded JSON. The error code is written by name.
                    FormsAuditEventFactory.BusinessProcessChangeErrorMessages("test agent", identity, 7, "Leave request").RecordFailure(FormsErrorCode.AUTH_NOT_ALLOWED);

                    JObject recorded = JObject.Parse(await received);
                    Assert.Equal("BusinessProcessChangeErrorMessages", (string)recorded["EventType"]);
                    Assert.Equal("Failure", (string)recorded["Result"]);
                    Assert.Equal("AUTH_NOT_ALLOWED", (string)recorded["ErrorCode"]);
                    Assert.Equal("auditor", (string)recorded["Event"]["UserName"]);
                    Assert.Equal("test agent", (string)recorded["Event"]["UserAgent"]);
                    Assert.Equal(7, (int)recorded["Event"]["ProcessId"]);
                    Assert.Equal("Leave request", (string)recorded["Event"]["ProcessName"]);
                }
            }
            finally
            {
                // The value is cleared rather than the row deleted. With a null value, the
                // assertion after the finally block expects the logger to be disabled.
                option.option_value = null;
                db.SaveChanges();
            }
            Assert.False(FormsAuditingService.Current.AuditEventLoggerEnabled);
        }
    }
}
