// Stand-in for the registration contracts of the maker's push notification service
// (Obnevio.PushNotificationService.SharedContracts), which cannot be had here: plain data contracts, written from
// their callers in part 001 (the notification controller registers a user's device for an application's pushes).
using System;
using System.Runtime.Serialization;

namespace Obnevio.PushNotificationService.SharedContracts
{
    /// <summary>The applications that register devices with the push notification service.</summary>
    public enum RegisteredApplication
    {
        Forms
    }

    /// <summary>The kinds of client that register a device.</summary>
    public enum ClientType
    {
        QuaraZo
    }

    /// <summary>
    /// Asks the push notification service to register (or unregister) a user's device for an application's pushes.
    /// </summary>
    [DataContract]
    public class PushServiceRegisterRequest
    {
        /// <summary>The SID of the user.</summary>
        [DataMember]
        public string Sid { get; set; }

        /// <summary>The name of the user.</summary>
        [DataMember]
        public string UserName { get; set; }

        /// <summary>The kind of client that registers.</summary>
        [DataMember]
        public ClientType ClientType { get; set; }

        /// <summary>The id of the device (or session) to push to.</summary>
        [DataMember]
        public string DeviceId { get; set; }

        /// <summary>A readable name of the device.</summary>
        [DataMember]
        public string DeviceName { get; set; }

        /// <summary>The application whose pushes the device receives.</summary>
        [DataMember]
        public RegisteredApplication Application { get; set; }

        /// <summary>The group the device joins (the callers use "application-sid").</summary>
        [DataMember]
        public string GroupName { get; set; }
    }

    /// <summary>
    /// The push notification service's answer to a registration.
    /// </summary>
    [DataContract]
    public class PushServiceRegisterResponse
    {
        /// <summary>When the registration expires; the client registers again after it.</summary>
        [DataMember]
        public DateTime ExpirationDate { get; set; }
    }
}
