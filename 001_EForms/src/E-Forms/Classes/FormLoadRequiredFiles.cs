/*
 * Works out which style, script and image assets a form page needs, and registers combined bundles
 * for them. Files builds an ordered path list for the classic renderer, with LoadingParams turning
 * optional groups on or off, and GetModernFormFiles returns a fixed list for the modern renderer.
 * The three Get...Bundle methods join bundles already registered under fixed paths into one new
 * bundle in the process-wide BundleTable. Each new bundle is named from every LoadingParams field,
 * so a given combination of settings is built on first request and found by path on later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Optimization;

namespace E_Forms.Classes
{
    /// <summary>
    /// Holds only static members and nested types, so callers use it without creating an instance.
    /// </summary>
    public class FormLoadRequiredFiles
    {
        /// <summary>
        /// Shared by every caller because it is static and mutable. Files appends each value as an
        /// imgFile entry and ignores the keys, so an entry added here appears in all later Files
        /// results.
        /// </summary>
        public static Dictionary<string, string> ImgFiles = new Dictionary<string, string>() {
            { "FavIcon", "~/img/favicon.ico" }
        };

        /// <summary>
        /// Returns style and script files that must be loaded for the form render
        /// </summary>
        /// <returns></returns>
        public static List<LoadFileInfo> Files(LoadingParams LoadingParams = null, int TenantId = 0)
        {
            // Style files
            var files = new List<LoadFileInfo>();
            // Entries are appended in a fixed order and never sorted or removed, so for
            // stylesheets a later entry comes after the ones it may override.
            files.Add(new LoadFileInfo() { path = "~/styles/stylecss", type = LoadFileInfoType.cssFile });
            files.Add(new LoadFileInfo() { path = "~/styles/datepickercss", type = LoadFileInfoType.cssFile });


            files.Add(new LoadFileInfo() { path = "~/styles/bootstrap", type = LoadFileInfoType.cssFile });
            files.Add(new LoadFileInfo() { path = "~/styles/jquery-timepicker", type = LoadFileInfoType.cssFile });

            files.Add(new LoadFileInfo() { path = "~/styles/formcss", type = LoadFileInfoType.cssFile });
            files.Add(new LoadFileInfo() { path = "~/styles/printformcss", type = LoadFileInfoType.cssFile });
            files.Add(new LoadFileInfo() { path = "~/styles/tooltip", type = LoadFileInfoType.cssFile });
            files.Add(new LoadFileInfo() { path = "~/styles/awesomplete", type = LoadFileInfoType.cssFile });
            files.Add(new LoadFileInfo() { path = "~/styles/richeditorcss", type = LoadFileInfoType.cssFile });

            // A null LoadingParams switches on every optional group in this method: answers
            // styles, RTL styles, the jQuery bundles and signature pad. For example, params with
            // AnswersVisible false, RTLDirection true and AddSignatureFiles false give the RTL
            // styles only, with no answers styles, jQuery or signaturepad.
            if (LoadingParams == null || LoadingParams.AnswersVisible)
            {
                files.Add(new LoadFileInfo() { path = "~/styles/answerscss", type = LoadFileInfoType.cssFile });
                files.Add(new LoadFileInfo() { path = "~/styles/answersoverride", type = LoadFileInfoType.cssFile });
            }
            if (LoadingParams == null || LoadingParams.RTLDirection)
            {
                files.Add(new LoadFileInfo() { path = "~/styles/bootstraprtl", type = LoadFileInfoType.cssFile });
                files.Add(new LoadFileInfo() { path = "~/styles/formrtlcss", type = LoadFileInfoType.cssFile });
            }

            // The jQuery and jQuery UI bundles are added only when no LoadingParams is passed. Any
            // non-null params leave them out, whatever their field values.
            if (LoadingParams == null)
            {
                files.Add(new LoadFileInfo() { path = "~/bundles/jquerymin", type = LoadFileInfoType.jsFile });
                files.Add(new LoadFileInfo() { path = "~/bundles/jqueryuimin", type = LoadFileInfoType.jsFile });
            }

            files.Add(new LoadFileInfo() { path = "~/bundles/awesomplete", type = LoadFileInfoType.jsFile });

            // Our javascript files
            files.Add(new LoadFileInfo() { path = "~/bundles/json2", type = LoadFileInfoType.jsFile });
            files.Add(new LoadFileInfo() { path = "~/bundles/jquery-timepicker", type = LoadFileInfoType.jsFile });
            files.Add(new LoadFileInfo() { path = "~/bundles/braintree", type = LoadFileInfoType.jsFile });
            files.Add(new LoadFileInfo() { path = "~/bundles/stripe-jquery-payment", type = LoadFileInfoType.jsFile });

            files.Add(new LoadFileInfo() { path = "~/bundles/parsley", type = LoadFileInfoType.jsFile });

            files.Add(new LoadFileInfo() { path = "~/bundles/bootstrap", type = LoadFileInfoType.jsFile });
            files.Add(new LoadFileInfo() { path = "~/bundles/utils", type = LoadFileInfoType.jsFile });

            files.Add(new LoadFileInfo() { path = "~/bundles/math", type = LoadFileInfoType.jsFile });
            files.Add(new LoadFileInfo() { path = "~/bundles/formlayout", type = LoadFileInfoType.jsFile });

            files.Add(new LoadFileInfo() { path = "~/bundles/richeditor", type = LoadFileInfoType.jsFile });
            files.Add(new LoadFileInfo() { path = "~/bundles/richtextField", type = LoadFileInfoType.jsFile });

            files.Add(new LoadFileInfo() { path = "~/bundles/lodash", type = LoadFileInfoType.jsFile });

            // With null params the list holds 13 style, 16 script and 1 image entries (30 in all).
            // With non-null params and every flag false, it holds 9, 13 and 1 (23 in all).
            if (LoadingParams == null || LoadingParams.AddSignatureFiles)
                files.Add(new LoadFileInfo() { path = "~/bundles/signaturepad", type = LoadFileInfoType.jsFile });

            // Images
            foreach (string file in ImgFiles.Values)
                files.Add(new LoadFileInfo() { path = file, type = LoadFileInfoType.imgFile });
            
            // A new list is built on each call, so callers may change it without affecting other
            // calls.
            return files;
        }

        /// <summary>
        /// Get files paths used for Modern Forms
        /// </summary>
        /// <returns>a list of file paths</returns>
        public static List<LoadFileInfo> GetModernFormFiles() {
            // Takes no parameters and returns the same entries in the same order on each call, as
            // a new list. The favicon path is written out here, not read from ImgFiles, so editing
            // ImgFiles does not change this list.
            return new List<LoadFileInfo>(){
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/styles.css", type=LoadFileInfoType.cssFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/modernForm.renderer.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/runtime.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/polyfills.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/vendor.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/main.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/scripts.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/img/favicon.ico", type=LoadFileInfoType.imgFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/lib-icons.svg", type=LoadFileInfoType.imgFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/loading3.gif", type=LoadFileInfoType.imgFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/AlexBrush-Regular.ttf", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/Dashley.ttf", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/Graziano.ttf", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/Kristi.ttf", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/summernote.eot", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/summernote.ttf", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/summernote.woff", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/summernote.woff2", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/creditcard-icons/amex.png", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/creditcard-icons/blank.png", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/creditcard-icons/dinersclub.png", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/creditcard-icons/discover.png", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/creditcard-icons/jcb.png", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/creditcard-icons/mastercard.png", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/creditcard-icons/visa.png", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.ar.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.en.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.es.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.fr.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.pt-BR.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.th.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.de.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.zh-Hans.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/languages/resources.zh-Hant.json", type=LoadFileInfoType.other},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/ar.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/ar-KW.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/ar-SA.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/en-AU.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/en-CA.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/en-GB.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/en-NZ.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/en-ZA.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/es.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/es-MX.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/es-419.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/fr.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/fr-CA.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/pt.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/th.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/zh-Hans.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/zh-Hant.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/de-AT.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/de-BE.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/de-CH.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/de-IT.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/de-LI.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/de-LU.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/locales/de.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/scripts/LFForm.v1.0.js", type=LoadFileInfoType.jsFile},
                new LoadFileInfo() {path = "~/ModernForm/dist/renderer/scripts/sandbox-listener.min.js", type=LoadFileInfoType.jsFile}
            };
        }

        /// <summary>
        /// Tags each LoadFileInfo with the kind of asset its path points to, so a consumer can
        /// choose how to load it.
        /// </summary>
        public enum LoadFileInfoType
        {
            jsFile,
            cssFile,
            page,
            imgFile,
            other
        }

        /// <summary>
        /// Value type, so an element read from a list is a copy. A default instance has a null path
        /// and type jsFile, the enum's first member.
        /// </summary>
        public struct LoadFileInfo
        {
            public string path;
            public LoadFileInfoType type;
        }

        /// <summary>
        /// Options for one form render. The boolean flags select optional file groups, and all
        /// seven fields together make up the bundle names used by the Get...Bundle methods.
        /// </summary>
        public class LoadingParams
        {
            public bool RTLDirection;
            public bool AnswersVisible;
            /// <summary>
            /// Compared without regard to case against "IE" in GetScriptBundle. Differently cased
            /// values still give different bundle names, even when the bundles hold the same files.
            /// </summary>
            public string Browser;
            /// <summary>
            /// Checked against 8 together with Browser in GetScriptBundle, and also part of the
            /// bundle name.
            /// </summary>
            public int MajorVersion;
            public bool AddSignatureFiles;
            /// <summary>
            /// Contributes to the bundle name through _GetUniqueVirtualPath.
            /// </summary>
            public string Locale;
            /// <summary>
            /// Contributes to the bundle name through _GetUniqueVirtualPath.
            /// </summary>
            public bool IncludeExtraFiles;

            #region File Bundles
            /// <summary>
            /// The three suffixes keep the style, script and minified-script bundles apart when
            /// they are built from the same LoadingParams.
            /// </summary>
            private const string PREFIX = "~/bundles/";
            private const string SCRIPTS_SUFFIX = "_scripts";
            private const string STYLES_SUFFIX = "_styles";
            private const string MINSCRIPTS_SUFFIX = "_minScripts";

            /// <summary>
            /// The result takes the form "~/bundles/" + key + "_styles". It is the path
            /// GetStyleBundle registers and returns.
            /// </summary>
            public string GetUniqueVirtualPathForStyles()
            {
                return PREFIX + _GetUniqueVirtualPath() + STYLES_SUFFIX;
            }
            public string GetUniqueVirtualPathForScripts()
            {
                return PREFIX + _GetUniqueVirtualPath() + SCRIPTS_SUFFIX;
            }
            public string GetUniqueVirtualPathForMinifiedScripts()
            {
                return PREFIX + _GetUniqueVirtualPath() + MINSCRIPTS_SUFFIX;
            }

            /// <summary>
            /// Joins every field with underscores. Booleans render as "True" or "False", and a null
            /// Browser or Locale renders as an empty string. For example, RTLDirection true,
            /// AnswersVisible false, Browser "Chrome", MajorVersion 90, AddSignatureFiles true,
            /// Locale "en-US" and IncludeExtraFiles false give
            /// "True_False_Chrome_90_True_en-US_False". The scripts path is then
            /// "~/bundles/True_False_Chrome_90_True_en-US_False_scripts".
            /// </summary>
            private string _GetUniqueVirtualPath()
            {
                return string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                                    RTLDirection.ToString(),
                                    AnswersVisible.ToString(),
                                    Browser,
                                    MajorVersion.ToString(),
                                    AddSignatureFiles.ToString(),
                                    Locale,
                                    IncludeExtraFiles.ToString()
                                    );
            }
            #endregion
        }

        /// <summary>
        /// LoadingParams must be non-null, because its path method is called before anything else
        /// runs. Returns the virtual path of a script bundle that is registered on first use for
        /// this combination of settings.
        /// </summary>
        public static string GetScriptBundle(LoadingParams LoadingParams)
        {
            var bundlePath = LoadingParams.GetUniqueVirtualPathForScripts();
            // Compares paths with exact, case-sensitive string equality. Only the first call for a
            // given name builds the bundle, and later calls reuse it with whatever contents it was
            // built with.
            if (!BundleTable.Bundles.Any(b => b.Path == bundlePath))
            {
                // Reads the file lists of bundles already registered in BundleTable, so the source
                // bundle paths used below must be registered before this runs.
                var _bundleResolver = new BundleResolver(BundleTable.Bundles);

                var bundleContents = new List<string>();
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/json2"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/utils"));

                // Leaves out awesomplete, braintree and stripe-jquery-payment only for Internet
                // Explorer 8. For example, Browser "ie" with MajorVersion 8 skips them, while
                // Browser "IE" with MajorVersion 9 includes them.
                if (LoadingParams == null || String.Compare(LoadingParams.Browser, "IE", true) != 0 || LoadingParams.MajorVersion != 8)
                {
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/awesomplete"));
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/braintree"));
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/stripe-jquery-payment"));
                }

                if (LoadingParams == null || LoadingParams.AddSignatureFiles)
                {
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/signaturepad"));
                }

                // Added after every optional group, so formlayout is always last in the combined
                // bundle.
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/formlayout"));

                // ScriptBundle applies JavaScript minification to the combined files when bundling
                // optimizations are on.
                BundleTable.Bundles.Add(new ScriptBundle(bundlePath).Include(bundleContents.ToArray()));
            }

            // Returns the same path whether the bundle was just created or already existed, so the
            // caller can render it either way.
            return bundlePath;
        }

        /// <summary>
        /// The contents are the same for every LoadingParams, but the name still uses all fields,
        /// so each distinct combination registers its own copy of the same five bundles.
        /// </summary>
        public static string GetMinifiedScriptBundle(LoadingParams LoadingParams)
        {
            var bundlePath = LoadingParams.GetUniqueVirtualPathForMinifiedScripts();
            if (!BundleTable.Bundles.Any(b => b.Path == bundlePath))
            {
                var _bundleResolver = new BundleResolver(BundleTable.Bundles);

                var bundleContents = new List<string>();
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/lodash"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/jquery-timepicker"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/parsley"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/bootstrap"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/bundles/math"));

                // A plain Bundle has no minify transform, so these files are joined as they are.
                BundleTable.Bundles.Add(new Bundle(bundlePath).Include(bundleContents.ToArray()));
            }

            return bundlePath;
        }

        /// <summary>
        /// Registers a style bundle on first use, with the same null and RTL rules as Files.
        /// Tooltip styles come after the answers styles, and the RTL styles are last so their rules
        /// follow everything else.
        /// </summary>
        public static string GetStyleBundle(LoadingParams LoadingParams)
        {
            var bundlePath = LoadingParams.GetUniqueVirtualPathForStyles();
            if (!BundleTable.Bundles.Any(b => b.Path == bundlePath))
            {
                var _bundleResolver = new BundleResolver(BundleTable.Bundles);

                // The first resolved list is copied into a List so later groups can be appended to
                // it.
                var bundleContents = _bundleResolver.GetBundleContents("~/styles/stylecss").ToList();
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/datepickercss"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/jquery-timepicker"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/bootstrap"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/formcss"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/printformcss"));
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/awesomplete"));

                if (LoadingParams == null || LoadingParams.AnswersVisible)
                {
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/answerscss"));
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/answersoverride"));
                }
                bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/tooltip"));

                if (LoadingParams == null || LoadingParams.RTLDirection)
                {
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/bootstraprtl"));
                    bundleContents.AddRange(_bundleResolver.GetBundleContents("~/styles/formrtlcss"));
                }

                // StyleBundle applies CSS minification to the combined files when bundling
                // optimizations are on.
                BundleTable.Bundles.Add(new StyleBundle(bundlePath).Include(bundleContents.ToArray()));
            }

            return bundlePath;
        }
    }
}
