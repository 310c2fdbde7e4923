using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.CommonUtils.LFDSSync
{
    /// <summary>The state of the participant sync from the directory server (LFDS).</summary>
    public enum LFDSSyncStatus
    {
        /// <summary>No sync has run since the service started.</summary>
        Idle = 0,
        InProgress = 1,
        Completed = 2,
        /// <summary>The last sync stopped before its end (the directory could not be read or the database written).</summary>
        Failed = 3
    }

    /// <summary>What the last participant sync did: how many of the group's users it added, updated and deactivated.</summary>
    [DataContract]
    public class LFDSUserSyncReport
    {
        [DataMember]
        public LFDSSyncStatus Status { get; set; }

        [DataMember]
        public DateTime? StartTime { get; set; }

        [DataMember]
        public DateTime? EndTime { get; set; }

        /// <summary>The members of the group that the sync read.</summary>
        [DataMember]
        public int Total { get; set; }

        [DataMember]
        public int Added { get; set; }

        [DataMember]
        public int Updated { get; set; }

        /// <summary>Participants from the directory that are no longer members of the group.</summary>
        [DataMember]
        public int Deactivated { get; set; }

        [DataMember]
        public int Failed { get; set; }
    }

    /// <summary>A user of the group whom the last participant sync could not add or update, and why.</summary>
    [DataContract]
    public class LFDSFailedToSyncUser
    {
        [DataMember]
        public string Sid { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Reason { get; set; }
    }

    /// <summary>The users whom the last participant sync could not add or update.</summary>
    [CollectionDataContract]
    public class LFDSFailedToSyncList : List<LFDSFailedToSyncUser>
    {
    }
}
