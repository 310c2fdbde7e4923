/*
 * Wraps calls to a WCF routing engine service, building a new channel for every call from the
 * endpoint configuration named "RoutingEngineServiceProxy", so no channel is shared between calls.
 * Each method makes one service call and then closes or aborts its channel in a finally block.
 * Export and routing take an isSync flag: the synchronous form returns the service's result, and
 * the asynchronous form only sends the request and returns null. Exceptions from the service reach
 * the caller unchanged.
 */
using System;
using System.ServiceModel;
using QuaraZo.DataObjects;
using QuaraZo.Routing;
using BPExportParameter = FormsModel.SharedContracts.ReportingExportParameters;

namespace E_Forms.Infrastructure
{
    public class RoutingEngineServiceProxy
    {
        private static IRoutingEngineService GetProxy()
        {
            ChannelFactory<IRoutingEngineService> factory = new ChannelFactory<IRoutingEngineService>("RoutingEngineServiceProxy");
            IRoutingEngineService channel = factory.CreateChannel();
            ((IContextChannel)channel).OperationTimeout = new TimeSpan(0, 20, 0);
            return channel;
        }

        internal static void CancelProcessInstance(int[] bpInstanceIdList)
        {
            IRoutingEngineService proxy = GetProxy();

            try
            {
                proxy.CancelProcessInstance(bpInstanceIdList);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ((IClientChannel)proxy).Close();
            }
        }

        internal static string ExportProcessInstance(BPExportParameter para, bool isSync = false)
        {
            IRoutingEngineService proxy = GetProxy();

            try
            {
                // When isSync is false, only the async operation is invoked and null is returned,
                // so callers get no export result.
                if (isSync)
                {

                    return proxy.ExportProcessInstance_Sync(para);
                }
                else
                {
                    proxy.ExportProcessInstance_Async(para);
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ((IClientChannel)proxy).Close();
            }
        }

        internal static RoutingResponseParameters TriggerRouting(RoutingRequestParameters requestParameters, bool isSync = false)
        {
            IRoutingEngineService proxy = GetProxy();

            try
            {
                // A synchronous call returns the engine's response; an asynchronous call returns
                // null, and callers must handle that null.
                if (isSync)
                {
                    return proxy.StartRouting_Sync(requestParameters);  
                }
                else
                {
                    proxy.StartRouting_Async(requestParameters);
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // A faulted WCF channel can't be closed gracefully because Close throws on it, so
                // it is aborted; any other channel is closed normally.
                if (((IClientChannel)proxy).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)proxy).Abort();
                }
                else
                {
                    ((IClientChannel)proxy).Close();
                }
            }
        }

        internal static bool CheckRouting(bool IsDemo)
        {
            IRoutingEngineService proxy = GetProxy();

            try
            {
                return proxy.IsInGoodCondition(IsDemo);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (((IClientChannel)proxy).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)proxy).Abort();
                }
                else
                {
                    ((IClientChannel)proxy).Close();
                }
            }
        }
    }
}
