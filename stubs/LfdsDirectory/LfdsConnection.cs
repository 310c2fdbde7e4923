// Stand-in for the directory server (LFDS) client: no directory server can be had here. A connection to server S answers
// from the XML file LfdsDirectory/S.xml in the program's folder; without one the server is unreachable, as a missing
// server would be. The file:
//   <directory database="..."> <user sid="..." name="..." displayName="..." email="..." password="..." />
//     <group sid="..." name="..."> <member sid="..." /> </group> </directory>
// Users sign in with their name and password; a group's members are the users its member elements name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Lfds.Client
{
    /// <summary>Why the directory refused a request.</summary>
    public enum LfdsError
    {
        ServerUnavailable,
        InvalidCredentials,
        GroupNotFound
    }

    /// <summary>The directory refused a request, or could not be reached.</summary>
    public class LfdsException : Exception
    {
        public LfdsError Error { get; private set; }

        public LfdsException(LfdsError error, string message) : base(message)
        {
            Error = error;
        }
    }

    /// <summary>A user of the directory.</summary>
    public class LfdsUser
    {
        public string Sid { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }

    /// <summary>A signed-in connection to a directory server's database.</summary>
    public sealed class LfdsConnection : IDisposable
    {
        private readonly XElement _Directory;

        private LfdsConnection(XElement directory)
        {
            _Directory = directory;
        }

        /// <summary>Connects to the directory <paramref name="database"/> on <paramref name="server"/> and signs in.</summary>
        public static LfdsConnection Open(string server, string database, bool useSsl, string userName, string password)
        {
            string file = string.IsNullOrEmpty(server) ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LfdsDirectory", server + ".xml");
            if (file == null || !File.Exists(file))
            {
                throw new LfdsException(LfdsError.ServerUnavailable, string.Format("The directory server {0} cannot be reached.", server));
            }
            XElement directory = XElement.Load(file);
            if (!string.Equals((string)directory.Attribute("database"), database, StringComparison.OrdinalIgnoreCase))
            {
                throw new LfdsException(LfdsError.ServerUnavailable, string.Format("The directory server {0} has no database {1}.", server, database));
            }
            bool signedIn = directory.Elements("user").Any(u => string.Equals((string)u.Attribute("name"), userName, StringComparison.OrdinalIgnoreCase)
                && (string)u.Attribute("password") == password);
            if (!signedIn)
            {
                throw new LfdsException(LfdsError.InvalidCredentials, "The user name or password is not correct.");
            }
            return new LfdsConnection(directory);
        }

        /// <summary>The users of the group with the security identifier <paramref name="groupSid"/>.</summary>
        public IList<LfdsUser> GetGroupMembers(string groupSid)
        {
            XElement group = _Directory.Elements("group").FirstOrDefault(g => (string)g.Attribute("sid") == groupSid);
            if (group == null)
            {
                throw new LfdsException(LfdsError.GroupNotFound, string.Format("The directory has no group {0}.", groupSid));
            }
            var memberSids = new HashSet<string>(group.Elements("member").Select(m => (string)m.Attribute("sid")));
            return _Directory.Elements("user").Where(u => memberSids.Contains((string)u.Attribute("sid"))).Select(u => new LfdsUser
            {
                Sid = (string)u.Attribute("sid"),
                UserName = (string)u.Attribute("name"),
                DisplayName = (string)u.Attribute("displayName"),
                Email = (string)u.Attribute("email")
            }).ToList();
        }

        public void Dispose()
        {
        }
    }
}
