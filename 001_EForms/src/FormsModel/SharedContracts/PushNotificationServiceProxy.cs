using System;
using System.ServiceModel;
using E_Forms.Infrastructure.Security;
using Obnevio.PushNotificationService.SharedContracts;
using QuaraZo.CommonUtils;

namespace FormsModel.SharedContracts
{
    /// <summary>The push notification service (it pushes the forms events to the devices a user registered) as its callers see it.</summary>
    public interface IPushNotificationServiceProxy
    {
        /// <summary>Registers the user's device for the application's pushes.</summary>
        PushServiceRegisterResponse Register(PushServiceRegisterRequest request);

        /// <summary>Unregisters the user's device.</summary>
        void Unregister(PushServiceRegisterRequest request);

        /// <summary>Unregisters the device of the user's web session <paramref name="session"/> (at sign-out).</summary>
        void UnRegisterObnevioUser(LfFormsSession session, ObnevioIdentity user);
    }

    /// <summary>The WCF contract of the push notification service.</summary>
    [ServiceContract]
    public interface IPushNotificationService
    {
        [OperationContract]
        PushServiceRegisterResponse Register(PushServiceRegisterRequest request);

        [OperationContract]
        void Unregister(PushServiceRegisterRequest request);

        /// <summary>Pushes <paramref name="message"/> on <paramref name="topic"/> to the devices of the group <paramref name="groupName"/>.</summary>
        [OperationContract]
        void Notify(string groupName, string topic, string message);
    }

    /// <summary>
    /// A client of the push notification service's WCF endpoint (the client endpoint "PushNotificationServiceProxy" of
    /// the configuration), one channel per call. Where the configuration names no such endpoint, no push
    /// notification service is used and each call fails.
    /// </summary>
    public class PushNotificationServiceProxy : IPushNotificationServiceProxy
    {
        private readonly bool _LogErrors;

        /// <param name="logErrors">Whether the calls that fail are written to the forms log (the option LogNotifErrors).</param>
        public PushNotificationServiceProxy(bool logErrors)
        {
            _LogErrors = logErrors;
        }

        public PushServiceRegisterResponse Register(PushServiceRegisterRequest request)
        {
            return Call(service => service.Register(request));
        }

        public void Unregister(PushServiceRegisterRequest request)
        {
            Call<object>(service => { service.Unregister(request); return null; });
        }

        /// <summary>Pushes <paramref name="message"/> on <paramref name="topic"/> to the devices the user <paramref name="sid"/> registered for the forms.</summary>
        public void Notify(string sid, string topic, string message)
        {
            Call<object>(service => { service.Notify(string.Format("{0}-{1}", RegisteredApplication.Forms, sid), topic, message); return null; });
        }

        public void UnRegisterObnevioUser(LfFormsSession session, ObnevioIdentity user)
        {
            var request = new PushServiceRegisterRequest
            {
                Sid = user.SID,
                UserName = user.Name,
                ClientType = ClientType.QuaraZo,
                DeviceId = session != null ? session.AuthenticationCode : user.AuthenticationCode,
                Application = RegisteredApplication.Forms
            };
            request.GroupName = string.Format("{0}-{1}", request.Application, request.Sid);
            Unregister(request);
        }

        private T Call<T>(Func<IPushNotificationService, T> call)
        {
            ChannelFactory<IPushNotificationService> factory = null;
            IPushNotificationService channel = null;
            try
            {
                factory = new ChannelFactory<IPushNotificationService>("PushNotificationServiceProxy");
                channel = factory.CreateChannel();
                T result = call(channel);
                ((IClientChannel)channel).Close();
                return result;
            }
            catch (Exception ex)
            {
                if (_LogErrors)
                {
                    FormsLoggingService.Current.LogError("Push notification service: " + ex.Message, nameof(PushNotificationServiceProxy));
                }
                throw;
            }
            finally
            {
                if (channel != null)
                {
                    ((IClientChannel)channel).Abort();
                }
                if (factory != null)
                {
                    factory.Abort();
                }
            }
        }
    }
}
