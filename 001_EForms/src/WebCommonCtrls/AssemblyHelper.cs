using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace WebCommonCtrls
{
    /// <summary>
    /// Tells about an assembly of the product: its file version (shown and written into exports, and added to
    /// script links so browsers fetch them anew after an upgrade) and the folder it is in.
    /// </summary>
    public class AssemblyHelper
    {
        private readonly Assembly _Assembly;

        /// <summary>
        /// The assembly that holds <paramref name="type"/>.
        /// </summary>
        public AssemblyHelper(Type type) : this(type.Assembly)
        {
        }

        /// <summary>
        /// The assembly <paramref name="assembly"/>.
        /// </summary>
        public AssemblyHelper(Assembly assembly)
        {
            _Assembly = assembly;
        }

        /// <summary>
        /// The file version of the assembly (its AssemblyFileVersion, else its version).
        /// </summary>
        public string FileVersion
        {
            get
            {
                AssemblyFileVersionAttribute attribute = _Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                if (attribute != null)
                {
                    return attribute.Version;
                }
                return string.IsNullOrEmpty(_Assembly.Location)
                    ? _Assembly.GetName().Version.ToString()
                    : FileVersionInfo.GetVersionInfo(_Assembly.Location).FileVersion ?? _Assembly.GetName().Version.ToString();
            }
        }

        /// <summary>
        /// The folder the assembly was loaded from.
        /// </summary>
        public string Directory
        {
            get { return Path.GetDirectoryName(new Uri(_Assembly.CodeBase).LocalPath); }
        }
    }
}
