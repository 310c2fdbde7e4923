/*
 * Admits or refuses incoming WCF service calls based on the caller's IP address. CheckAccessCore
 * accepts the call if that address belongs to the local host or to localhost, to the host of a
 * non-deleted workflow server, or to the semicolon-separated OtherApiAddresses app setting.
 * Otherwise it sets an HTTP error status and returns false. While it checks, it fills a small
 * record of the addresses it saw. That record is serialized to JSON and logged whenever access is
 * refused or an exception escapes. GetQueryParams is a separate static helper that parses the
 * query string of the current request.
 */
namespace QuaraZo.Api.Host
{
    using Forms.Persistence.EntityFramework;
    using QuaraZo.CommonUtils;
    using WebCommonCtrls;
    using QuaraZo.EntityModels;
    using E_Forms.Infrastructure;
    using FormsResource.Properties;
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Serialization;
    using System.Web;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using System.Collections.Generic;

    /// <summary>
    /// Only the access check is overridden; everything else comes from ServiceAuthorizationManager.
    /// </summary>
    public class ApiAuthentication : ServiceAuthorizationManager
    {
        // Fix CWE 918 – change access verifier to accept incoming requests from localhost or matching IP address
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            // Both objects are created before the try so that the catch block can still log
            // whatever the record holds.
            var ser = new WebCommonCtrls.DataContractJsonSerialization();
            var failureRecord = new FailureRecordCheckAccessCore();
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

                // Ensure that the IP address is coming from a trusted IP address.
                string addressName = string.Empty;
                // The X-Forwarded-For header is only copied into the failure record; addressName
                // is still empty afterwards, so the next step always takes the transport's
                // endpoint address.
                if (prop.Keys.Contains(HttpRequestMessageProperty.Name))
                {
                    HttpRequestMessageProperty httpRequestProperty = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                    if (httpRequestProperty != null && httpRequestProperty.Headers["X-Forwarded-For"] != null)
                    {
                        failureRecord.XForwardedFor = httpRequestProperty.Headers["X-Forwarded-For"];
                    }
                }

                if (string.IsNullOrEmpty(addressName))
                {
                    addressName = endpoint.Address;
                }
                failureRecord.AddressName = addressName;

                // A value that is not an IP address throws here and reaches the outer catch, which
                // logs and rethrows.
                IPAddress clientIpAddress = IPAddress.Parse(addressName);

                // Resolving the host name of the channel's own URI can give several addresses, for
                // example both IPv4 and IPv6.
                var localAddresses = Dns.GetHostAddresses(operationContext.Channel.LocalAddress.Uri.DnsSafeHost); // local addresses, could be many
                var localAddresses2 = Dns.GetHostAddresses("localhost");

                failureRecord.ClientIpAddress = clientIpAddress.ToString();
                failureRecord.LocalHostId = string.Join(",", localAddresses.Select(address => address.ToString()));

                if (localAddresses.Contains(clientIpAddress) || localAddresses2.Contains(clientIpAddress))
                {
                    return true;
                }

                // The query is deferred, so Count and the later foreach each run it against the
                // database.
                var validHostsQuery =
                    FormsAppContext.Current.GetPersistenceContext().workflow_server
                        .Where(wf => !wf.is_deleted)
                        .Select(wf => wf.workflow_host);

                // At least one work flow server has to exist.
                if (validHostsQuery.Count() == 0)
                {
                    // This check runs before the remaining host and config checks. With no
                    // workflow server configured, every non-local caller gets 503, including
                    // addresses listed in OtherApiAddresses.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.ServiceUnavailable;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = Resources.ERR_WF_NOT_CONFIGURED;
                    CommonUtils.FormsLoggingService.Current.LogInfo(FormsAppContext.Current, ser.SerializeObject(typeof(FailureRecordCheckAccessCore), failureRecord), Resources.ERR_WF_NOT_CONFIGURED);
                    return false;
                }

                var validHosts = new List<string>();
                foreach (string host in validHostsQuery)
                {
                    validHosts.Add(StringUtility.RemovePortFormHost(host));
                }

                // A host that fails to resolve contributes an empty array, so one bad host name
                // does not stop the others from being checked.
                if (validHosts.SelectMany(wf =>
                {
                    try
                    {
                        return Dns.GetHostAddresses(wf);
                    }
                    catch
                    {
                        return new IPAddress[0];
                    }
                }).Contains(clientIpAddress))
                {
                    return true;
                }

                // This is a second lookup through GetHostEntry. Hosts that throw are dropped, and
                // each remaining entry's AddressList is matched against the caller.
                var ipEntries = validHosts.Select(wf =>
                {
                    try
                    {
                        return Dns.GetHostEntry(wf);
                    }
                    catch
                    {
                        return null;
                    }
                }).Where(entry => entry != null).ToList();
                if (ipEntries.Any(entry => entry.AddressList.Contains(clientIpAddress)))
                {
                    return true;
                }

                // This value is recorded only when no host matched, so it appears in the refusal
                // log.
                failureRecord.GetHostEntry = string.Join(";", ipEntries.Select(entry => string.Join(",", entry.ToString())));

                // Feature 10.0, add external addresses in app.config
                bool isValid = false;
                WebCommonCtrls.CommonUtility.IgnoreExceptions(() =>
                {
                    string otherAddresses = ConfigurationManager.AppSettings["OtherApiAddresses"];
                    if (!string.IsNullOrEmpty(otherAddresses))
                    {
                        var addresses = otherAddresses.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var add in addresses)
                        {
                            if (IPAddress.TryParse(add, out IPAddress addIp))
                            {
                                if (addIp.Equals(clientIpAddress) || add == clientIpAddress.ToString())
                                {
                                    isValid = true;
                                }
                            }
                        }
                    }
                });
                if (isValid)
                {
                    return true;
                }

                // A refused caller gets 401 with the same status description as the not-configured
                // case, and the failure record is logged.
                WebOperationContext.Current.OutgoingResponse.StatusDescription = Resources.ERR_WF_NOT_CONFIGURED;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                CommonUtils.FormsLoggingService.Current.LogInfo(FormsAppContext.Current, ser.SerializeObject(typeof(FailureRecordCheckAccessCore), failureRecord), Resources.ERR_WF_NOT_CONFIGURED);

                return false;
            }
            catch
            {
                // The exception is rethrown after logging, so the caller sees the original error
                // rather than a refusal.
                CommonUtils.FormsLoggingService.Current.LogInfo(FormsAppContext.Current, ser.SerializeObject(typeof(FailureRecordCheckAccessCore), failureRecord), "CheckAccessCoreFailure");
                throw;
            }
        }

        /// <summary>
        /// Returns the parsed query string of the HTTP request and gives the request's path and
        /// query through the out parameter. The request must carry an HttpRequestMessageProperty.
        /// </summary>
        public static NameValueCollection GetQueryParams(OperationContext operationContext, out string pathAndQuery)
        {
            var request = operationContext.RequestContext.RequestMessage;
            pathAndQuery = request.Properties.Via.PathAndQuery;
            return
                HttpUtility.ParseQueryString(((HttpRequestMessageProperty)
                    request.Properties[HttpRequestMessageProperty.Name]).QueryString);
        }

        /// <summary>
        /// These DataMember names become the JSON keys of the logged failure record. Fields left
        /// unset show how far the check got before it failed.
        /// </summary>
        [DataContract(Name = "failureRecordCheckAccessCore", Namespace = "")]
        private class FailureRecordCheckAccessCore
        {
            [DataMember(Name = "xForwardedFor")]
            public string XForwardedFor;

            [DataMember(Name = "addressName")]
            public string AddressName;

            [DataMember(Name = "clientIpAddress")]
            public string ClientIpAddress;

            [DataMember(Name = "localHostId")]
            public string LocalHostId;

            [DataMember(Name = "getHostEntry")]
            public string GetHostEntry;
        }
    }
}
