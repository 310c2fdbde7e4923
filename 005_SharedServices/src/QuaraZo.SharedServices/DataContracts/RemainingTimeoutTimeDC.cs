using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// How long the signed-in user's session has left (webapi/v1/account): the time-out in minutes, whether a draft is
    /// saved when it runs out, whether the session is still open and its seconds left (-1 where it is not).
    /// </summary>
    [DataContract(Name = "remainingTimeoutTime", Namespace = "")]
    public class RemainingTimeoutTimeDC
    {
        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }

        [DataMember(Name = "autoSaveDraft")]
        public bool AutoSaveDraft { get; set; }

        [DataMember(Name = "stillConnected")]
        public bool StillConnected { get; set; }

        [DataMember(Name = "remainingTime")]
        public int RemainingTime { get; set; }
    }
}
