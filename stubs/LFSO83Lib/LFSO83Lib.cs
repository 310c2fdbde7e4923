// Stand-in for the COM library LFSO83Lib (the maker's repository server objects: servers, databases, connections,
// trustees and named-user collections), which cannot be had here, nor can a repository server. The types part 001
// names, as plain .NET types; the interfaces, enums and values are those of the library's interop declarations in
// the first commit (001_EForms/src/LFSO83Lib.cs). Every call that would go to the server fails with a COMException,
// as the library's calls fail when the server cannot be reached, so the callers take their error branch. A
// connection never opens, so its licence is none: a licence check on it refuses.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LFSO83Lib
{
    /// <summary>The kinds of trustee.</summary>
    public enum Trustee_Type
    {
        TRUSTEE_LF = 0,
        TRUSTEE_DOMAIN = 1,
        TRUSTEE_LDAP = 2,
    }

    /// <summary>The licence a connection holds.</summary>
    public enum License_Type
    {
        LICENSE_TYPE_NONE = 0,
        LICENSE_TYPE_FULL_USER = 1,
        LICENSE_TYPE_READ_ONLY = 2,
    }

    /// <summary>A user or group that rights can be granted to.</summary>
    public interface ILFSecurableTrustee
    {
        string Name { get; }
        Trustee_Type TrusteeType { get; }
        string SID { get; }
    }

    /// <summary>A collection of the library; its items are numbered from 1.</summary>
    public interface ILFCollection : IEnumerable
    {
        int Count { get; }
    }

    /// <summary>A repository (database) on a server.</summary>
    public interface ILFDatabase
    {
        ILFCollection GetAllGroups();
        LFServer Server { get; }
        object GetTrusteeByName(string Name);
        string Name { get; }
        LFGrantedDomainAccountCollection TrustedDomainAccounts { get; }
        LFSecuredDomainAccountCollection SecuredDomainAccounts { get; }
        object GetTrusteeBySID(string SID);
        LFDomainAccount LookupDomainAccount(string Name);
    }

    internal static class NoServer
    {
        /// <summary>The error of a call that needs the repository server, none being configured here.</summary>
        internal static COMException Error(string request)
        {
            return new COMException("Cannot " + request + ": no Obnevio repository server is configured here " +
                "(LFSO83Lib is the stand-in in stubs/LFSO83Lib).");
        }
    }

    /// <summary>A collection of trustees, numbered from 1 as the library's collections are.</summary>
    public class LFTrusteeCollection : ILFCollection
    {
        private readonly List<ILFSecurableTrustee> items;

        public LFTrusteeCollection(IEnumerable<ILFSecurableTrustee> items)
        {
            this.items = new List<ILFSecurableTrustee>(items);
        }

        public int Count { get { return items.Count; } }

        public ILFSecurableTrustee this[int index] { get { return items[index - 1]; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>The domain accounts that hold named-user licences.</summary>
    public class LFNamedUserCollection : LFTrusteeCollection
    {
        public LFNamedUserCollection(IEnumerable<ILFSecurableTrustee> items) : base(items) { }
    }

    /// <summary>The repository users that hold named-user licences.</summary>
    public class LFObnevioNamedUserCollection : LFTrusteeCollection
    {
        public LFObnevioNamedUserCollection(IEnumerable<ILFSecurableTrustee> items) : base(items) { }
    }

    /// <summary>The domain accounts granted access to a repository.</summary>
    public class LFGrantedDomainAccountCollection : LFTrusteeCollection
    {
        public LFGrantedDomainAccountCollection(IEnumerable<ILFSecurableTrustee> items) : base(items) { }
    }

    /// <summary>The domain accounts with security set in a repository.</summary>
    public class LFSecuredDomainAccountCollection : LFTrusteeCollection
    {
        public LFSecuredDomainAccountCollection(IEnumerable<ILFSecurableTrustee> items) : base(items) { }
    }

    /// <summary>A Windows domain account known to a repository.</summary>
    public class LFDomainAccount : ILFSecurableTrustee
    {
        public string Name { get; set; }
        public Trustee_Type TrusteeType { get { return Trustee_Type.TRUSTEE_DOMAIN; } }
        public string SID { get; set; }
    }

    /// <summary>A repository server.</summary>
    public class LFServer
    {
        public LFServer(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The domain accounts holding named-user licences (asks the server).</summary>
        public LFNamedUserCollection GetAllNamedUsers()
        {
            throw NoServer.Error("list the named users of server '" + Name + "'");
        }

        /// <summary>The repository users holding named-user licences (asks the server).</summary>
        public LFObnevioNamedUserCollection GetAllObnevioNamedUsers()
        {
            throw NoServer.Error("list the repository named users of server '" + Name + "'");
        }

        /// <summary>The features the server is licensed for (asks the server).</summary>
        public ILFCollection GetAllFeatures()
        {
            throw NoServer.Error("read the features of server '" + Name + "'");
        }
    }

    /// <summary>A repository (database) on a server.</summary>
    public class LFDatabase : ILFDatabase
    {
        public LFDatabase(LFServer server, string name)
        {
            Server = server;
            Name = name;
        }

        public LFServer Server { get; private set; }
        public string Name { get; private set; }

        public LFGrantedDomainAccountCollection TrustedDomainAccounts
        {
            get { throw NoServer.Error("list the trusted domain accounts of repository '" + Name + "'"); }
        }

        public LFSecuredDomainAccountCollection SecuredDomainAccounts
        {
            get { throw NoServer.Error("list the secured domain accounts of repository '" + Name + "'"); }
        }

        public ILFCollection GetAllGroups()
        {
            throw NoServer.Error("list the groups of repository '" + Name + "'");
        }

        public object GetTrusteeByName(string Name)
        {
            throw NoServer.Error("look up trustee '" + Name + "'");
        }

        public object GetTrusteeBySID(string SID)
        {
            throw NoServer.Error("look up trustee " + SID);
        }

        public LFDomainAccount LookupDomainAccount(string Name)
        {
            throw NoServer.Error("look up domain account '" + Name + "'");
        }
    }

    /// <summary>
    /// A connection to a repository as a user. It is made with Create and ends with Terminate.
    /// </summary>
    public class LFConnection
    {
        public LFConnection()
        {
            IsTerminated = true;
            LicenseType = License_Type.LICENSE_TYPE_NONE;
        }

        public string ApplicationName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>True to connect over TLS.</summary>
        public bool Secure { get; set; }

        /// <summary>The repository connected to.</summary>
        public ILFDatabase Database { get; private set; }

        /// <summary>The signed-in user.</summary>
        public ILFSecurableTrustee Trustee { get; private set; }

        /// <summary>The SID of the signed-in user.</summary>
        public string SID { get; private set; }

        /// <summary>The licence the connection holds: none until it is open.</summary>
        public License_Type LicenseType { get; private set; }

        /// <summary>True when the connection is not open.</summary>
        public bool IsTerminated { get; private set; }

        /// <summary>Connects to the repository (the server signs the user in and hands out a licence).</summary>
        public void Create(LFDatabase database)
        {
            throw NoServer.Error("connect to repository '" + database.Name + "' on server '" + database.Server.Name + "' as '" + UserName + "'");
        }

        /// <summary>Closes the connection.</summary>
        public void Terminate()
        {
            IsTerminated = true;
            LicenseType = License_Type.LICENSE_TYPE_NONE;
        }
    }
}
