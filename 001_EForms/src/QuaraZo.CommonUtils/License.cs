using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using QuaraZo.CommonUtils.Exceptions;
using WebCommonCtrls;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Reads the product licence: an XML file (<c>Forms.lic</c> beside the application's assembly, or where the
    /// setting <c>LicenseFile</c> says) signed by the maker. Its signature is checked against the maker's public
    /// key, which the product's build embeds as the resource <c>LicenseVerificationKey.xml</c>; a licence that is
    /// missing, unsigned or signed with any other key is no licence.
    /// </summary>
    public static class License
    {
        /// <summary>The licence file's name beside the application's assembly.</summary>
        public const string LicenseFileName = "Forms.lic";

        /// <summary>The name of the embedded resource that holds the maker's public key (RSA key XML).</summary>
        public const string VerificationKeyResource = "LicenseVerificationKey.xml";

        /// <summary>
        /// Reads the licence of the application whose assembly <paramref name="assembly"/> tells about.
        /// </summary>
        /// <param name="assembly">The application's assembly, beside which the licence file is.</param>
        /// <param name="nullIfNotLicensed">Return null, not a licence without features, when there is no valid licence.</param>
        public static LicenseFeatures GetLicenseFeatures(AssemblyHelper assembly, bool nullIfNotLicensed)
        {
            string path = ConfigurationManager.AppSettings["LicenseFile"];
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(assembly.Directory, LicenseFileName);
            }
            LicenseFeatures features = File.Exists(path) ? Read(path, GetVerificationKey()) : LicenseFeatures.None;
            return features.IsValid || !nullIfNotLicensed ? features : null;
        }

        /// <summary>
        /// Reads a licence file and checks its signature with <paramref name="makerKey"/> (null: no key, so no
        /// licence is valid). The licence element holds <c>SerialNumber</c>, <c>IsDemo</c>,
        /// <c>MaxParticipants</c>, <c>DemoSubmissionsAllowed</c> and <c>Feature</c> elements.
        /// </summary>
        private static LicenseFeatures Read(string path, RSA makerKey)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try
            {
                doc.Load(path);
            }
            catch (XmlException)
            {
                return LicenseFeatures.None;
            }
            if (makerKey == null || !IsSignedBy(doc, makerKey))
            {
                return LicenseFeatures.None;
            }

            XmlElement root = doc.DocumentElement;
            List<LicenseFeatures.FeatureList> features = new List<LicenseFeatures.FeatureList>();
            foreach (XmlElement feature in root.GetElementsByTagName("Feature"))
            {
                LicenseFeatures.FeatureList value;
                if (Enum.TryParse(feature.InnerText.Trim(), out value))
                {
                    features.Add(value);
                }
            }
            return new LicenseFeatures(true,
                Text(root, "SerialNumber"),
                string.Equals(Text(root, "IsDemo"), "true", StringComparison.OrdinalIgnoreCase),
                Number(root, "MaxParticipants"),
                Number(root, "DemoSubmissionsAllowed"),
                features);
        }

        /// <summary>
        /// Lets a repository user in only with a full (read-write) named-user licence: the repository's server
        /// lists the signed-in user of <paramref name="session"/> among its named users (repository or domain
        /// accounts). Otherwise throws the error that the account is no read-write named user.
        /// </summary>
        public static void CheckFullNamedUser(Obnevio.RepositoryAccess.Session session)
        {
            if (session == null || session.IsLoggedOut || session.UserIdentity == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.LFRA_ACCOUNT_NOT_READWRITE_NAMED_USER);
            }
            LFSO83Lib.LFServer server = new LFSO83Lib.LFServer(session.Repository.ServerName);
            string sid = session.UserIdentity.Value;
            bool named = server.GetAllObnevioNamedUsers().Cast<LFSO83Lib.ILFSecurableTrustee>()
                .Concat(server.GetAllNamedUsers().Cast<LFSO83Lib.ILFSecurableTrustee>())
                .Any(t => string.Equals(t.SID, sid, StringComparison.OrdinalIgnoreCase));
            if (!named)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.LFRA_ACCOUNT_NOT_READWRITE_NAMED_USER);
            }
        }

        /// <summary>
        /// Lets a repository user in only with a full (read-write) named-user licence: the open connection
        /// <paramref name="connection"/> holds a full user's licence. Otherwise throws the error that the account
        /// is no read-write named user.
        /// </summary>
        public static void CheckFullNamedUser(LFSO83Lib.LFConnection connection)
        {
            // compared by value: the application's own interop declarations (src/LFSO83Lib.cs) declare License_Type again
            if (connection == null || connection.IsTerminated || (int)connection.LicenseType != (int)LFSO83Lib.License_Type.LICENSE_TYPE_FULL_USER)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.LFRA_ACCOUNT_NOT_READWRITE_NAMED_USER);
            }
        }

        private static bool IsSignedBy(XmlDocument doc, RSA makerKey)
        {
            XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1)
            {
                return false;
            }
            SignedXml signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)signatures[0]);
            return signed.CheckSignature(makerKey);
        }

        // The maker's public key, where the build embedded it in the assembly; none in this source.
        private static RSA GetVerificationKey()
        {
            using (Stream stream = typeof(License).Assembly.GetManifestResourceStream(VerificationKeyResource))
            {
                if (stream == null)
                {
                    return null;
                }
                RSA rsa = RSA.Create();
                rsa.FromXmlString(new StreamReader(stream).ReadToEnd());
                return rsa;
            }
        }

        private static string Text(XmlElement root, string name)
        {
            XmlNodeList nodes = root.GetElementsByTagName(name);
            return nodes.Count == 0 ? null : nodes[0].InnerText.Trim();
        }

        private static int Number(XmlElement root, string name)
        {
            int value;
            return int.TryParse(Text(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }

    /// <summary>
    /// The licence of this application, read once.
    /// </summary>
    public static class StaticLicenseFeatures
    {
        private static readonly Lazy<LicenseFeatures> _Features =
            new Lazy<LicenseFeatures>(() => License.GetLicenseFeatures(new AssemblyHelper(typeof(StaticLicenseFeatures)), false));

        /// <summary>
        /// The application's licence (without a valid licence: one without features).
        /// </summary>
        public static LicenseFeatures GetLicenseFeatures()
        {
            return _Features.Value;
        }
    }

    /// <summary>
    /// The licence checks of the Web API's query services.
    /// </summary>
    public static class ApiQueryServicesLicense
    {
        /// <summary>Whether the application's licence holds the feature (without a valid licence: none).</summary>
        public static bool HasFeature(this QuaraZo.SharedServices.QueryServices.ApiQueryServices services, LicenseFeatures.FeatureList feature)
        {
            return StaticLicenseFeatures.GetLicenseFeatures().HasFeature(feature);
        }
    }
}
