// Stand-in for System.Web.Optimization (ASP.NET bundling), which no package registry here serves: the
// members the web application calls. A bundle is a named list of the application's script or style files;
// its URL and contents are resolved from the files on disk. No minification is done.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Hosting;

namespace System.Web.Optimization
{
    /// <summary>Rewrites an included file's content before it is served.</summary>
    public interface IItemTransform
    {
        string Process(string includedVirtualPath, string input);
    }

    /// <summary>One file or folder of a bundle, with the transforms applied to it.</summary>
    internal class BundleItem
    {
        public string VirtualPath;
        public string SearchPattern;
        public bool SearchSubdirectories;
        public IItemTransform[] Transforms = new IItemTransform[0];
    }

    public class Bundle
    {
        internal readonly List<BundleItem> Items = new List<BundleItem>();

        public Bundle(string virtualPath)
        {
            Path = virtualPath;
        }

        public string Path { get; private set; }

        public virtual Bundle Include(params string[] virtualPaths)
        {
            // Paths are stored as given, with no check, unlike System.Web.Optimization, which
            // throws an ArgumentException for a path that is not application-relative ("~/...").
            Items.AddRange(virtualPaths.Select(p => new BundleItem { VirtualPath = p }));
            return this;
        }

        public virtual Bundle Include(string virtualPath, params IItemTransform[] transforms)
        {
            Items.Add(new BundleItem { VirtualPath = virtualPath, Transforms = transforms });
            return this;
        }

        public virtual Bundle IncludeDirectory(string directoryVirtualPath, string searchPattern)
        {
            return IncludeDirectory(directoryVirtualPath, searchPattern, false);
        }

        public virtual Bundle IncludeDirectory(string directoryVirtualPath, string searchPattern, bool searchSubdirectories)
        {
            Items.Add(new BundleItem { VirtualPath = directoryVirtualPath, SearchPattern = searchPattern, SearchSubdirectories = searchSubdirectories });
            return this;
        }

        /// <summary>The virtual paths of the bundle's files, folders expanded from the disk.</summary>
        internal IEnumerable<string> Files(IgnoreList ignoreList)
        {
            foreach (BundleItem item in Items)
            {
                if (item.SearchPattern == null)
                {
                    yield return item.VirtualPath;
                    continue;
                }
                string folder = HostingEnvironment.MapPath(item.VirtualPath);
                if (folder == null || !Directory.Exists(folder)) continue;
                var option = item.SearchSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // Files of a folder come out sorted only by name, ignoring case, unlike the real
                // library, which applies its bundle orderer and file set order list and can move
                // some known files ahead of the rest.
                foreach (string file in Directory.GetFiles(folder, item.SearchPattern, option).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    string relative = file.Substring(folder.Length).Replace('\\', '/').TrimStart('/');
                    if (!ignoreList.Ignores(relative))
                    {
                        yield return item.VirtualPath.TrimEnd('/') + "/" + relative;
                    }
                }
            }
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    /// <summary>File name patterns that folder includes leave out ("*" matches any characters).</summary>
    public class IgnoreList
    {
        private readonly List<string> patterns = new List<string> { "*.intellisense.js", "*-vsdoc.js", "*.debug.js" };

        public void Clear()
        {
            patterns.Clear();
        }

        internal bool Ignores(string fileName)
        {
            string name = System.IO.Path.GetFileName(fileName);
            return patterns.Any(p => Regex.IsMatch(name, "^" + Regex.Escape(p).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }
    }

    public class BundleCollection : IEnumerable<Bundle>
    {
        private readonly List<Bundle> bundles = new List<Bundle>();

        public BundleCollection()
        {
            IgnoreList = new IgnoreList();
        }

        public IgnoreList IgnoreList { get; private set; }

        public void Add(Bundle bundle)
        {
            lock (bundles)
            {
                bundles.RemoveAll(b => string.Equals(b.Path, bundle.Path, StringComparison.OrdinalIgnoreCase));
                bundles.Add(bundle);
            }
        }

        public Bundle GetBundleFor(string bundleVirtualPath)
        {
            lock (bundles)
            {
                return bundles.FirstOrDefault(b => string.Equals(b.Path, bundleVirtualPath, StringComparison.OrdinalIgnoreCase));
            }
        }

        public IEnumerator<Bundle> GetEnumerator()
        {
            lock (bundles)
            {
                return bundles.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class BundleTable
    {
        private static readonly BundleCollection bundles = new BundleCollection();

        public static BundleCollection Bundles
        {
            get { return bundles; }
        }
    }

    /// <summary>Answers which files a bundle holds.</summary>
    public class BundleResolver
    {
        private readonly BundleCollection bundles;

        public BundleResolver(BundleCollection bundles)
        {
            this.bundles = bundles;
        }

        public IEnumerable<string> GetBundleContents(string virtualPath)
        {
            Bundle bundle = bundles.GetBundleFor(virtualPath);
            return bundle == null ? Enumerable.Empty<string>() : bundle.Files(bundles.IgnoreList).ToList();
        }
    }

    /// <summary>Makes the relative url(...) references of a style sheet absolute, from the sheet's own folder.</summary>
    public class CssRewriteUrlTransform : IItemTransform
    {
        private static readonly Regex Url = new Regex(@"url\(\s*(['""]?)(?<url>[^'""\)]+)\1\s*\)", RegexOptions.IgnoreCase);

        public string Process(string includedVirtualPath, string input)
        {
            string folder = includedVirtualPath.Substring(0, includedVirtualPath.LastIndexOf('/') + 1);
            return Url.Replace(input, match =>
            {
                string url = match.Groups["url"].Value.Trim();
                if (url.StartsWith("/") || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || url.Contains("://"))
                {
                    return match.Value;
                }
                return "url(" + VirtualPathUtility.ToAbsolute(VirtualPathUtility.Combine(folder, url)) + ")";
            });
        }
    }

    /// <summary>URLs of the application's scripts, and of its bundles by their path.</summary>
    public static class Scripts
    {
        /// <summary>
        /// The path is only made absolute here: no bundle is looked up in BundleTable and no
        /// version query string is appended, unlike the real Scripts.Url, which returns a versioned
        /// URL for a registered bundle path.
        /// </summary>
        public static IHtmlString Url(string virtualPath)
        {
            string path = virtualPath.Replace('\\', '/');
            return new HtmlString(VirtualPathUtility.ToAbsolute(path.StartsWith("~") ? path : "~/" + path.TrimStart('/')));
        }
    }
}
