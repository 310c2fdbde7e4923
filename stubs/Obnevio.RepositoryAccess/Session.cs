// Stand-in for the session, server and repository registration of the maker's document repository client
// (Obnevio.RepositoryAccess), which cannot be had here. No repository server can be had either: connecting
// fails with the client's own RepositoryAccessException and a message that says so, and the callers take
// their error branch. Written from the callers in part 001.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// An error of the repository client: the repository server refused a request or could not be reached.
    /// </summary>
    public class RepositoryAccessException : Exception
    {
        public RepositoryAccessException(string message) : base(message) { }

        /// <summary>The error for a request that needs a repository server, none being configured here.</summary>
        internal static RepositoryAccessException NoServer(string request)
        {
            return new RepositoryAccessException("Cannot " + request + ": no Obnevio repository server is configured here " +
                "(the repository client is the stand-in in stubs/Obnevio.RepositoryAccess).");
        }
    }

    /// <summary>A repository server.</summary>
    public class Server
    {
        public Server(string name)
        {
            Name = name;
        }

        /// <summary>The server's host name.</summary>
        public string Name { get; private set; }

        /// <summary>The repository servers registered on this machine: none here.</summary>
        public static IList<Server> GetAllServers()
        {
            return new List<Server>();
        }

        /// <summary>The repositories the server holds (asks the server).</summary>
        public IEnumerable<RepositoryRegistration> GetRepositories()
        {
            throw RepositoryAccessException.NoServer("list the repositories of server '" + Name + "'");
        }
    }

    /// <summary>A repository on a server.</summary>
    public class RepositoryRegistration
    {
        public RepositoryRegistration(string serverName, string name)
        {
            ServerName = serverName;
            Name = name;
        }

        /// <summary>The name of the server that holds the repository.</summary>
        public string ServerName { get; private set; }

        /// <summary>The repository's name.</summary>
        public string Name { get; private set; }
    }

    /// <summary>
    /// A signed-in connection to a repository. Disposing it logs out.
    /// </summary>
    public class Session : IDisposable
    {
        private Session() { }

        /// <summary>
        /// Signs in to the repository as the given user (over TLS when secure): connects to its server, which fails
        /// here, no repository server being configured.
        /// </summary>
        public static Session Create(RepositoryRegistration repository, string userName, string password, bool secure = false)
        {
            throw RepositoryAccessException.NoServer("sign in to repository '" + repository.Name + "' on server '" + repository.ServerName + "'");
        }

        /// <summary>The repository signed in to.</summary>
        public RepositoryRegistration Repository { get; private set; }

        /// <summary>The name of the signed-in user.</summary>
        public string UserName { get; private set; }

        /// <summary>The SID of the signed-in user.</summary>
        public SecurityIdentifier UserIdentity { get; private set; }

        /// <summary>The server's version, as a number (for example 1030 for 10.3).</summary>
        public int ServerVersionNumber { get; private set; }

        /// <summary>True once the session is logged out.</summary>
        public bool IsLoggedOut { get; private set; }

        /// <summary>The SIDs of the groups the signed-in user belongs to (asks the server).</summary>
        public IEnumerable<SecurityIdentifier> GetGroupIdentities()
        {
            return Request<IEnumerable<SecurityIdentifier>>("read the group memberships of '" + UserName + "'");
        }

        /// <summary>Ends the session.</summary>
        public void LogOut()
        {
            IsLoggedOut = true;
        }

        /// <summary>Ends the session (the same as <see cref="LogOut"/>).</summary>
        public void Close()
        {
            LogOut();
        }

        public void Dispose()
        {
            LogOut();
        }

        /// <summary>Sends a request to the repository server: none is configured here.</summary>
        internal T Request<T>(string request)
        {
            throw RepositoryAccessException.NoServer(request);
        }
    }
}
