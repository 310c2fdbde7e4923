using System.Diagnostics;
using System.Reflection;

namespace QuaraZo.SharedServices.CommonServices
{
    /// <summary>The version of the product as its assembly carries it.</summary>
    public static class LFAssembly
    {
        /// <summary>The file version of this assembly (its AssemblyFileVersion, else its assembly version).</summary>
        public static string GetAssemblyFileVersion()
        {
            Assembly assembly = typeof(LFAssembly).Assembly;
            string version = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            // An assembly without a file version resource reports an empty FileVersion, so its
            // assembly version stands in.
            return string.IsNullOrEmpty(version) ? assembly.GetName().Version.ToString() : version;
        }
    }
}
