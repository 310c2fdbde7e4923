/*
 * Registers every named group of scripts and stylesheets the site serves by adding bundles to the
 * BundleCollection passed to RegisterBundles. Views then reference each group by its virtual path,
 * such as ~/bundles/ng or ~/styles/formcss. When bundling optimizations are on, ScriptBundle and
 * StyleBundle groups are joined and minified into one response; the plain Bundle used for
 * ~/bundles/math gets no minify transform. The method clears the ignore list first, adds the
 * bundles in sequence, and extends one of them after adding it, depending on the compilation debug
 * flag. The nested CssRewriteUrlTransformWrapper is attached to two style bundles whose CSS lives
 * in a subfolder of Styles.
 */
using System.Web;
using System.Web.Optimization;
using System.Configuration;

namespace E_Forms
{
    /// <summary>
    /// Holds no fields or shared state. All of its work goes through the collection passed to
    /// RegisterBundles, and each Include that uses the nested wrapper constructs its own instance
    /// of it.
    /// </summary>
    public class BundleConfig
    {
        // For more information on Bundling, visit http://go.microsoft.com/fwlink/?LinkId=301862
        public static void RegisterBundles(BundleCollection bundles)
        {
            // The default ignore list drops *.min.js and *.min.css files when optimizations are
            // off, along with a few other patterns. Many includes below name only a minified file,
            // for example lodash.min.js and jquery-3.5.1.min.js. Without this call those bundles
            // would come out empty, or short of files, in debug mode. Clearing affects every
            // bundle in this collection, not just the ones added after it.
            bundles.IgnoreList.Clear();

            // IncludeDirectory takes every *.css file directly inside ~/Styles/Consistency, but
            // not files in its subfolders. Adding or removing a file in that folder changes this
            // bundle with no code edit. The order of those files within the bundle is set by the
            // bundle orderer, not by this line.
            bundles.Add(new StyleBundle("~/styles/consistencycss").IncludeDirectory("~/Styles/Consistency", "*.css"));

            // Holds the two jQuery UI theme files for the jQuery UI date picker, theme first and
            // structure second. This is ~/styles/datepickercss, which is separate from
            // ~/styles/datepicker further down; that bundle serves the bootstrap-datepicker
            // plugin's CSS.
            bundles.Add(new StyleBundle("~/styles/datepickercss")
                .Include(
                    "~/Content/themes/base/jquery-ui.theme-1.13.2.min.css",
                    "~/Content/themes/base/jquery-ui.structure-1.13.2.min.css"
                )
            );
            // Reads the debug attribute of the system.web/compilation configuration section and
            // unboxes it to bool. When debug is false, the override stylesheet below is appended;
            // when it is true, pages get only the two jQuery UI files. Example: with debug="false"
            // the datepickercss bundle holds three files, and with debug="true" it holds two. If
            // the attribute is not set, the section's default of false applies and the override is
            // included. This block must stay after the datepickercss Add above, because
            // GetBundleFor looks the bundle up by path.
            if (!(bool)((System.Configuration.ConfigurationSection)ConfigurationManager.GetSection("system.web/compilation")).ElementInformation.Properties["debug"].Value) 
            {
                // Appending puts the override last in the bundle, so its rules come after both
                // jQuery UI files and win wherever specificity ties. The empty IItemTransform
                // array selects the transform-taking Include overload with no transforms, so the
                // URLs inside this file are served as written.
                bundles.GetBundleFor("~/styles/datepickercss").Include("~/Styles/jquery-ui.theme.override.css", new IItemTransform[0]);
            }
            // The jQuery SignalR client is a jQuery plugin and needs jQuery already loaded. This
            // bundle carries only the client file, so a page must render a bundle containing
            // jQuery, such as ~/bundles/jquerymin, before it.
            bundles.Add(new ScriptBundle("~/bundles/signalr")
                .Include("~/lib/signalr/jquery.signalR-2.4.2.min.js"));

            // The same three d3 files, in the same order, are also listed in
            // ~/bundles/processmodeler, ~/bundles/readonlyProcessmodeler,
            // ~/bundles/heatMapProcessModeler and ~/bundles/dlchart, so changing d3 means editing
            // five lists. d3-selection-multi adds methods to d3's selections, so it has to follow
            // d3.min.js.
            bundles.Add(new ScriptBundle("~/bundles/charts")
                .Include(
                    "~/lib/d3/4.8.0/d3.min.js",
                    "~/lib/d3/d3-color.v3.min.js",
                    "~/lib/d3/4.8.0/d3-selection-multi.v1.min.js"
                )
            );

            // Both files are served in one response in the listed order. Rules in form-r.css
            // therefore come after form.css and override it wherever selectors tie.
            bundles.Add(new StyleBundle("~/styles/formcss").Include("~/Styles/form.css", "~/Styles/form-r.css"));

            // Even a one-file StyleBundle like this gets CSS minification when optimizations are
            // on, so the text the browser receives differs from printform.css on disk.
            bundles.Add(new StyleBundle("~/styles/printformcss").Include("~/Styles/printform.css"));

            // formtheme.css is a bundle of its own, separate from ~/styles/formcss, so each of the
            // two can be linked on a page without the other.
            bundles.Add(new StyleBundle("~/styles/formthemecss").Include("~/Styles/formtheme.css"));

            // Views request the documentation styles by the bundle path ~/styles/doc, not by the
            // file name documentation.css; renaming the file only needs this Include changed.
            bundles.Add(new StyleBundle("~/styles/doc").Include("~/Styles/documentation.css"));

            // These groups use SafeStyleBundle rather than StyleBundle: this one,
            // ~/styles/bootstraprtl, ~/styles/commonappcss, ~/styles/dlchart and
            // ~/styles/mobileappcss. Any behaviour that type adds applies to those five groups and
            // not to the plain StyleBundle groups.
            bundles.Add(new SafeStyleBundle("~/styles/bootstrap").Include("~/lib/bootstrap/3.4.1/css/bootstrap.min.css"));
            // The right-to-left styles are served in two steps: bootstrap-rtl.css first, then
            // cf-rtl.css, so the site's own RTL rules come last and win ties. Bootstrap's base CSS
            // is not in this bundle; it is served by ~/styles/bootstrap.
            bundles.Add(
                new SafeStyleBundle("~/styles/bootstraprtl").Include(
                    "~/lib/bootstrap-rtl/3.3.2/bootstrap-rtl.css",
                    "~/Styles/cf-rtl.css"
                )
            );



            // The core application styles load in this order: the theme, ui-grid, the ui-grid
            // override, then cf-core and cf. Each later file can override the earlier ones, so
            // ui-grid-override.css must stay after ui-grid.min.css. ~/styles/mobileappcss begins
            // with these same five files in the same order.
            bundles.Add(
                new SafeStyleBundle("~/styles/commonappcss").Include(
                    "~/Styles/bootstrap-theme.css",
                    "~/lib/ui-grid/4.11.0/ui-grid.min.css",
                    "~/Styles/ui-grid-override.css",
                    "~/Styles/cf-core.css",
                    "~/Styles/cf.css"
                )
            );

            // The chart page reuses cf-core.css and cf.css from the app style groups and adds
            // dlchart.css last, so its chart rules win ties. It is the style counterpart of the
            // self-contained ~/bundles/dlchart script bundle.
            bundles.Add(
                new SafeStyleBundle("~/styles/dlchart").Include(
                    "~/Styles/cf-core.css",
                    "~/Styles/cf.css",
                    "~/Styles/dlchart.css"
                )
            );

            // The first five files match ~/styles/commonappcss exactly; the mobile set then
            // appends cf-mobile.css and jquery_notification.css. The two bundles are independent
            // lists, so any edit to the shared five files must be made in both places.
            bundles.Add(
                new SafeStyleBundle("~/styles/mobileappcss").Include(
                    "~/Styles/bootstrap-theme.css",
                    "~/lib/ui-grid/4.11.0/ui-grid.min.css",
                    "~/Styles/ui-grid-override.css",
                    "~/Styles/cf-core.css",
                    "~/Styles/cf.css",
                    "~/Styles/cf-mobile.css",
                    "~/Styles/jquery_notification.css"
                )
            );

            // jquery_notification.css appears in three bundles: here on its own, at the end of
            // ~/styles/mobileappcss, and inside ~/styles/richeditorcss. A page that renders two of
            // these receives the same rules twice.
            bundles.Add(new StyleBundle("~/styles/jquerynotifcss").Include("~/Styles/jquery_notification.css"));

            // style.css served on its own under ~/styles/stylecss; like every StyleBundle here it
            // is minified when optimizations are on.
            bundles.Add(new StyleBundle("~/styles/stylecss").Include("~/Styles/style.css"));

            // editform.css alone; the form builder scripts come from the much larger
            // ~/bundles/formBuilder, so the styles and scripts for that page are rendered
            // separately.
            bundles.Add(new StyleBundle("~/styles/editformcss").Include("~/Styles/editform.css"));

            // cf-script.css is served alone as ~/styles/cfscriptcss; no other bundle here includes
            // this file.
            bundles.Add(new StyleBundle("~/styles/cfscriptcss").Include("~/Styles/cf-script.css"));

            // form-rtl.css is not part of ~/styles/formcss or ~/styles/bootstraprtl, so a page
            // needs this bundle in addition to get these rules.
            bundles.Add(new StyleBundle("~/styles/formrtlcss").Include("~/Styles/form-rtl.css"));

            // The virtual path sits under ~/js even though this is a style bundle. Views must
            // request ~/js/bpcss exactly, and the browser resolves any relative url() inside
            // bp.css against /js/.
            bundles.Add(new StyleBundle("~/js/bpcss").Include("~/Styles/bp.css"));

            //Styles for plugin located at lib/blueimp-fileupload
            bundles.Add(
                new StyleBundle("~/styles/blueimp").Include(
                    "~/lib/blueimp-fileupload/10.32.0/jquery.fileupload-ui.css"
                )
            );

            //Styles for plugin located at lib/linedtextarea
            bundles.Add(new StyleBundle("~/styles/linedtextarea").Include("~/lib/linedtextarea/jquery-linedtextarea.css"));

            //DatePicker
            bundles.Add(new StyleBundle("~/styles/datepicker").Include("~/lib/bootstrap-datepicker/1.4.0/css/bootstrap-datepicker.css"));

            //TimePicker
            bundles.Add(new StyleBundle("~/styles/timePicker").Include("~/lib/timepicker/timePicker.css"));

            //Timepicker
            bundles.Add(new StyleBundle("~/styles/jquery-timepicker").Include("~/lib/jquery-timepicker/jquery.timepicker.css"));

            //Awesomplete
            bundles.Add(new ScriptBundle("~/bundles/awesomplete").Include("~/lib/awesomplete/1.1.1/awesomplete.js"));
            // This is the style half of the awesomplete pair; the script bundle
            // ~/bundles/awesomplete just above reads from the same versioned library folder.
            // Changing the library version means updating both paths.
            bundles.Add(new StyleBundle("~/styles/awesomplete").Include("~/lib/awesomplete/1.1.1/awesomplete.css"));


            // This style bundle includes the unminified jquery.treeview.css, while
            // ~/bundles/treeview includes the minified script. StyleBundle minifies the CSS itself
            // when optimizations are on.
            bundles.Add(new StyleBundle("~/styles/treeview").Include("~/lib/treeview/jquery.treeview.css"));

            // Holds the rich editor styles plus the shared notification CSS. The rich editor
            // scripts are in ~/bundles/richeditor, and the same files are repeated in
            // ~/bundles/publish, ~/bundles/manage and ~/bundles/reporting.
            bundles.Add(new StyleBundle("~/styles/richeditorcss").Include("~/Styles/richeditor.css", "~/Styles/jquery_notification.css"));

            // landing.css is the style counterpart of the script bundle ~/bundles/landing, which
            // holds landing.js.
            bundles.Add(
                new StyleBundle("~/styles/landing").Include(
                    "~/Styles/landing.css"
                )
            );
            // This style bundle and the script bundle ~/bundles/processmodeler share a name but
            // are separate entries, told apart by their ~/styles and ~/bundles prefixes. The three
            // process-diagram script bundles that follow list their core files by hand and pull in
            // each layer's modules with IncludeDirectory.
            bundles.Add(
                new StyleBundle("~/styles/processmodeler").Include(
                    "~/Styles/canvas.css"
                )
            );


            // =========== ANGULAR BUNDLES ===========
            // Use a ScriptBundle only if you want to wrap the base library in an IIFE.
            bundles.Add(
                new ScriptBundle("~/bundles/processmodeler").Include(
                //Libs
                    "~/lib/d3/4.8.0/d3.min.js",
                    "~/lib/d3/d3-color.v3.min.js",
                    "~/lib/d3/4.8.0/d3-selection-multi.v1.min.js",

                //New Forms pmi
                    "~/js/app/process-diagram/pmi.js",
                
                //Global Utils
                    "~/js/app/process-diagram/utils/pm-utils.js",
                
                //Configuration
                    "~/js/app/process-diagram/config/pm-config.js",

                //Definition
                    "~/js/app/process-diagram/definition/pm-def.js",

                //Presentation
                    "~/js/app/process-diagram/presentation/pm-presentation.js",

                //Data
                    "~/js/app/process-diagram/data/pm-data.js",
                    "~/js/app/process-diagram/data/pmi-data.js",

                //Panes
                    "~/js/app/process-diagram/panes/pm-panes.js",

                    "~/js/app/components/priorityDot.directive.js",
                    "~/js/app/components/forms.dir.userlist.js",
                    "~/js/app/components/forms.dir.workflowlist.js",
                    "~/js/app/components/forms.dir.loginDialog.js",


                    "~/js/app/services/suggestedusers.factory.js",
                    "~/js/app/services/errorService.js",
                    "~/js/app/services/signalService.js",

                    "~/js/app/team/team.selectTeam.directive.js",//used in routing
                    "~/js/app/team/team.viewTeam.directive.js",

                    "~/js/app/ParsingFactories/priority.factory.js",
                    "~/js/app/ParsingFactories/teamRights.service.js",
                    "~/js/app/ParsingFactories/teamsetting.factory.js",

                    "~/js/controllers/controller.team.js",
                    "~/js/controllers/controller.teamedit.js",
                    "~/js/form/currency.js"
                )
                .IncludeDirectory("~/js/app/process-diagram/config/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/data/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/definition/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/presentation/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/utils/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/misc/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/panes/modules", "*.js")
            );

            // Read-only Proce Diagram Controller
            bundles.Add(
                new ScriptBundle("~/bundles/readonlyProcessmodeler").Include(
                        //Libs
                    "~/lib/d3/4.8.0/d3.min.js",
                    "~/lib/d3/d3-color.v3.min.js",
                    "~/lib/d3/4.8.0/d3-selection-multi.v1.min.js",

                    //New Forms pmi
                        "~/js/app/process-diagram/pmro.js",


                    //Data
                    "~/js/app/process-diagram/data/pm-data.js",
                    "~/js/app/process-diagram/data/pmro-data.js",

                //Configuration
                    "~/js/app/process-diagram/config/pm-config.js",

                //Definition
                    "~/js/app/process-diagram/definition/pm-def.js",

                //Presentation
                    "~/js/app/process-diagram/presentation/pm-presentation.js",
                
                //Animation
                    "~/js/app/process-diagram/utils/pm-utils.js")
                .IncludeDirectory("~/js/app/process-diagram/config/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/data/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/definition/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/presentation/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/utils/modules", "*.js")
            );

            // Compared with the editable and read-only diagram bundles, the heat-map set uses
            // pmhm.js and pmhm-data.js, lists one misc module by hand instead of the whole
            // misc/modules folder, and has no panes. Only ~/bundles/processmodeler also adds the
            // misc/modules and panes/modules folders. IncludeDirectory takes every .js file
            // directly in each folder. So a new file in data/modules reaches all three diagram
            // bundles, while one in panes/modules reaches only the editable one.
            bundles.Add(
                new ScriptBundle("~/bundles/heatMapProcessModeler").Include(
                    //Libs
                    "~/lib/d3/4.8.0/d3.min.js",
                    "~/lib/d3/d3-color.v3.min.js",
                    "~/lib/d3/4.8.0/d3-selection-multi.v1.min.js",

                    //New Forms pmi
                    "~/js/app/process-diagram/pmhm.js",


                    //Data
                    "~/js/app/process-diagram/data/pm-data.js",
                    "~/js/app/process-diagram/data/pmhm-data.js",

                    //Utility
                    "~/js/app/process-diagram/utils/pm-utils.js",

                    //Configuration
                    "~/js/app/process-diagram/config/pm-config.js",

                    //Definition
                    "~/js/app/process-diagram/definition/pm-def.js",

                    //Presentation
                    "~/js/app/process-diagram/presentation/pm-presentation.js",

                    //Misc
                    "~/js/app/process-diagram/misc/modules/pm-misc-scrollableTabs.js"
                )
                .IncludeDirectory("~/js/app/process-diagram/config/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/data/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/definition/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/presentation/modules", "*.js")
                .IncludeDirectory("~/js/app/process-diagram/utils/modules", "*.js")
            );
            

            // Use an unwrapped bundle for just to reference an angular.js file in a different location,
            // (to ensure that this core library uses the same instance in the Angular side as this extended library).
            bundles.Add(new ScriptBundle("~/bundles/ng").Include(
                // First dependency
                "~/lib/angularjs/1.8.3/angular.js",
                "~/lib/angularjs/1.8.3/angular-sanitize.min.js",
                "~/lib/angularjs/1.8.3/angular-resource.min.js",
                "~/lib/angularjs/1.8.3/angular-route.min.js",
                "~/lib/angular-ui/bootstrap/1.3.2/ui-bootstrap-tpls-1.3.2.min.js",
                "~/lib/markjs/jquery.mark.min.js",
                "~/js/templates/partial.template.js",
                "~/js/app/services/angularlocale.factory.js",

                "~/js/app/components/lf.ui.js",

                "~/js/app/components/lf.ui.breadcrumb.js",
                "~/js/app/components/lf.ui.codemirror.js",
                "~/js/app/components/lf.ui.contextMenu.js",
                "~/js/app/services/worldTime.factory.js",
                "~/js/app/components/lf.ui.datetime.js",
                "~/js/app/components/lf.ui.dialog.js",
                "~/js/app/components/lf.ui.focus.js",
                "~/js/app/components/lf.ui.email.js",
                "~/js/app/components/lf.ui.ellipsis.js",
                "~/js/app/components/lf.ui.leftDrawer.js",
                "~/js/app/components/lf.ui.multiline.js",
                "~/js/app/components/lf.ui.highlight.js",
                "~/js/app/components/lf.ui.sortSearchFilter.js",
                "~/js/app/components/lf.ui.searchField.js",
                "~/js/app/components/lf.ui.stretch.js",
                "~/js/app/components/lf.ui.svg.js",
                "~/js/app/components/lf.ui.timeago.js",
                "~/js/app/components/lf.ui.token.js",
                "~/js/app/components/lf.ui.format.filter.js",
                "~/js/app/components/ui.event.js",
                "~/js/app/components/ui.scrollfix.js",
                "~/lib/ui-grid/4.11.0/ui-grid.min.js",
                "~/lib/ui-router/0.4.2/angular-ui-router.js",

                "~/js/ui-grid/ui-grid-override.js",
                "~/js/app/components/lf.uigrid.resize.js",
                "~/js/url.redirect.js",

                "~/js/app/services/api.js",
                "~/js/app/services/attributelist.factory.js",
                "~/js/app/services/attributeService.factory.js",
                "~/js/app/services/bpinstance.factory.js",
                "~/js/app/services/businessrule.factory.js",
                "~/js/app/services/datasource.factory.js",
                "~/js/app/services/form.factory.js",
                "~/js/app/services/formList.factory.js",
                "~/js/app/services/stepList.factory.js",
                "~/js/app/services/instanceData.factory.js",
                "~/js/app/ParsingFactories/instanceData.factory.js",
                "~/js/app/services/myinstance.factory.js",
                "~/js/app/services/mytasks.factory.js",
                "~/js/app/services/notification.factory.js",
                "~/js/app/services/process.factory.js",
                "~/js/app/services/repository.factory.js",
                "~/js/app/services/signal.factory.js",
                "~/js/app/services/error.factory.js",
                "~/js/app/services/submission.factory.js",
                "~/js/app/services/team.factory.js",
                "~/js/app/services/user.factory.js",
                "~/js/app/services/userprofile.factory.js",
                "~/js/app/services/usersettings.factory.js",
                "~/js/app/services/variable.factory.js",
                "~/js/app/services/view.factory.js",
                "~/js/app/services/workerResume.factory.js",
                "~/js/app/services/workflow.factory.js",

                "~/js/app/services/asyncLogin.factory.js",
                "~/js/app/services/landing.factory.js",
                "~/js/app/services/logo.factory.js",
                "~/js/app/services/system.factory.js",
                "~/js/app/services/volume.factory.js",
                "~/js/app/services/globalRepository.factory.js",

                "~/js/app/signalr/signalr.service.js",

                "~/js/app/services/user.service.js",
                "~/js/app/services/postMessage.service.js"

            ));


            // A single directive file that is not part of ~/bundles/ng. A page that needs this
            // directive must render this path in addition to its other bundles.
            bundles.Add(
                new ScriptBundle("~/bundles/pushnotification").Include(
                    "~/js/app/SignalR/notification-header.directive.js"

                )
            );

            // Ten parsing factory scripts. Several also appear elsewhere: priority.factory.js is
            // in ~/bundles/processmodeler, ~/bundles/ProcessMetrics and ~/bundles/routing, and
            // instanceData.factory.js is in ~/bundles/ng. A page that renders two bundles sharing
            // a file downloads and runs that file twice.
            bundles.Add(
                new ScriptBundle("~/bundles/inboxparser").Include(
                    "~/js/app/ParsingFactories/teamSetting.factory.js",
                    "~/js/app/ParsingFactories/itemGrouping.factory.js",
                    "~/js/app/ParsingFactories/parse.js",
                    "~/js/app/ParsingFactories/priority.factory.js",
                    "~/js/app/ParsingFactories/instanceData.factory.js",
                    "~/js/app/ParsingFactories/workerresume.factory.js",
                    "~/js/app/ParsingFactories/submission.factory.js",
                    "~/js/app/ParsingFactories/instance.factory.js",
                    "~/js/app/ParsingFactories/draft.factory.js",
                    "~/js/app/ParsingFactories/teamRights.service.js"
                )
            );

            // Bootstrap 3's scripts are jQuery plugins, so jQuery must already be on the page.
            // This bundle carries only bootstrap.min.js, so it relies on ~/bundles/jquerymin being
            // rendered first.
            bundles.Add(
                new ScriptBundle("~/bundles/bootstrap").Include(
                    "~/lib/bootstrap/3.4.1/js/bootstrap.min.js"
                )
            );

            // Holds only the minified lodash file, the same one repeated inside ~/bundles/dlchart.
            // The ignore list cleared at the start is what keeps this bundle from being empty in
            // debug mode.
            bundles.Add(
                new ScriptBundle("~/bundles/lodash").Include(
                    "~/lib/lodash/4.17.21/lodash.min.js"
                )
            );

            // jquery-migrate patches the jQuery global as it loads, so it must stay after
            // jquery-3.5.1.min.js. Plugin bundles such as ~/bundles/bootstrap, ~/bundles/parsley
            // and ~/bundles/jqueryuimin need jQuery but do not contain it, so this bundle has to
            // be rendered before them.
            bundles.Add(
                new ScriptBundle("~/bundles/jquerymin").Include(
                    "~/lib/jquery/jquery-3.5.1.min.js",
                    "~/lib/jquery/jquery-migrate-3.3.0.min.js"
                )
            );

            // jQuery UI extends jQuery, and datePickerLocalization.js is placed after it in the
            // same response. This bundle does not contain jQuery itself, so ~/bundles/jquerymin
            // has to be loaded first. ~/bundles/touchpunch in turn builds on jQuery UI.
            bundles.Add(
                new ScriptBundle("~/bundles/jqueryuimin").Include(
                    "~/lib/jquery/jquery-ui-1.13.2.min.js",
                    "~/js/datePickerLocalization.js"
                )
            );

            // form.theme.Navigation.js is served alone; no other bundle in this method includes
            // it.
            bundles.Add(
                new ScriptBundle("~/bundles/navigation").Include(
                    "~/js/form.theme.Navigation.js"
                )
            );

            // The shared utilities. moment-timezone-with-data registers its zone data on the
            // moment object, so it must follow moment-with-locales. util.js and
            // momentLocalization.js are also copied into ~/bundles/dlchart, and util.js into
            // ~/bundles/ProcessMetrics, so edits to the library paths here may need repeating
            // there.
            bundles.Add(
                new ScriptBundle("~/bundles/utils").Include(
                    "~/js/util.js",
                    "~/lib/moment/2.29.4/moment-with-locales.min.js",
                    "~/lib/moment-timezone/0.5.37/moment-timezone-with-data.min.js",
                    "~/js/momentLocalization.js",
                    "~/lib/jquery-notification/jquery_notification_v.1.js",
                    "~/js/inline_notification.js",
                    "~/js/form/forms.timezone.js",
                    "~/js/form/numberFormat.js"
                )
            );

            // Parsley is a jQuery plugin, so jQuery has to be loaded before this bundle runs.
            bundles.Add(
                new ScriptBundle("~/bundles/parsley").Include(
                    "~/lib/parsleyjs/2.4.3/parsley.min.js"
                )
            );

            // The signature pad library is standalone and has no jQuery dependency, so where it
            // sits relative to ~/bundles/jquerymin does not matter for it.
            bundles.Add(
                new ScriptBundle("~/bundles/signaturepad").Include(
                    "~/lib/signature-pad/2.3.2/signature_pad.js"
                )
            );

            // unicode-base is an XRegExp addon that extends the XRegExp object, so it must stay
            // after xregexp-2.0.0.min.js in this list.
            bundles.Add(
                new ScriptBundle("~/bundles/xregexp").Include(
                    "~/lib/xregexp/xregexp-2.0.0.min.js",
                    "~/lib/xregexp/unicode-base-1.0.0.js"
                )
            );

            // The mode and addon files register themselves on the global CodeMirror object, so
            // lib/codemirror.js must stay first. A mode for another language would go after it,
            // alongside the javascript and css modes.
            bundles.Add(new ScriptBundle("~/bundles/codemirror").Include(
                "~/lib/codemirror/5.63.3/lib/codemirror.js",
                "~/lib/codemirror/5.63.3/mode/javascript.js",
                "~/lib/codemirror/5.63.3/mode/css.js",
                "~/lib/codemirror/5.63.3/addon/search.js",
                "~/lib/codemirror/5.63.3/addon/searchcursor.js"
            ));

            // The color picker script sits under ~/lib/jquery and is served alone; pages that need
            // it render this bundle next to the jQuery bundle.
            bundles.Add(
                new ScriptBundle("~/bundles/colorpicker").Include(
                    "~/lib/jquery/mColorPicker/mColorPicker.js"
                )
            );

            // The splitter plugin comes only as a minified file, so, like the other .min-only
            // bundles, it depends on the cleared ignore list to be served in debug mode.
            bundles.Add(
                new ScriptBundle("~/bundles/splitter").Include(
                    "~/lib/jquery/splitter/1.51a/jquery.splitter.min.js"
                )
            );

            // The mousewheel plugin, also minified only; it is served as a separate bundle so that
            // a page includes it on its own.
            bundles.Add(
                new ScriptBundle("~/bundles/mousewheel").Include(
                    "~/lib/jquery/mousewheel/3.1.3/jquery.mousewheel.min.js"
                )
            );

            // Touch Punch maps touch events onto jQuery UI's mouse handling, so it only works once
            // ~/bundles/jqueryuimin is loaded.
            bundles.Add(
                new ScriptBundle("~/bundles/touchpunch").Include(
                    "~/lib/jquery/touch-punch/0.2.3/jquery.ui.touch-punch.min.js"
                )
            );

            // The minified treeview script; its styles come from ~/styles/treeview, and both must
            // be rendered for the tree to display as styled.
            bundles.Add(
                new ScriptBundle("~/bundles/treeview").Include(
                    "~/lib/treeview/jquery.treeview.min.js"
                )
            );

            // The script half of the bootstrap-datepicker pair, whose CSS is in
            // ~/styles/datepicker. It is unrelated to the jQuery UI date picker styled by
            // ~/styles/datepickercss.
            bundles.Add(
                new ScriptBundle("~/bundles/datepicker").Include(
                    "~/lib/bootstrap-datepicker/1.4.0/js/bootstrap-datepicker.min.js"
                )
            );

            // ~/bundles/timePicker and ~/bundles/jquery-timepicker load two different time picker
            // plugins from separate lib folders. Each has a matching style bundle,
            // ~/styles/timePicker and ~/styles/jquery-timepicker. The paths differ only by case
            // and a hyphen, so copy the exact string.
            bundles.Add(
                new ScriptBundle("~/bundles/timePicker").Include(
                    "~/lib/timepicker/jquery.timePicker.js"
                )
            );

            // The second time picker plugin, paired with ~/styles/jquery-timepicker; it does not
            // replace ~/bundles/timePicker above, and both stay registered.
            bundles.Add(
                new ScriptBundle("~/bundles/jquery-timepicker").Include(
                    "~/lib/jquery-timepicker/jquery.timepicker.js"
                )
            );

            // Two payment scripts are served together, the client library first and the drop-in
            // file second, in one response.
            bundles.Add(
                new ScriptBundle("~/bundles/braintree").Include(
                    "~/lib/braintree/braintree.js",
                    "~/lib/braintree-dropin/dropin.min.js"
                )
            );

            // jquery.payment is a jQuery plugin, so jQuery must be loaded before this bundle.
            bundles.Add(
                new ScriptBundle("~/bundles/stripe-jquery-payment").Include(
                    "~/lib/stripe-jquery-payment/jquery.payment.min.js"
                )
            );

            //Rich-Text Editor
            bundles.Add(
                new ScriptBundle("~/bundles/richeditor").Include(
                    "~/lib/bootstrap-wysiwyg/bootstrap-wysiwyg.js",
                    "~/lib/hotkeys/jquery.hotkeys.min.js",
                    "~/js/app/components/lf.ui.richEditor.js",
                    "~/lib/bowser/bowser.js"
                )
            );

            //new Form Rich Text Editor
            bundles.Add(
                new ScriptBundle("~/bundles/richtextField").Include(
                    "~/lib/hotkeys/jquery.hotkeys.min.js",
                    "~/lib/bootstrap-wysiwyg/bootstrap-wysiwyg2.0.js",
                    "~/js/form/xssConfig.js",
                    "~/lib/xss/xss.js",
                    "~/js/form/richtextField.js"
                )
            );

            // Forms
            bundles.Add(new ScriptBundle("~/bundles/forms").Include(
                "~/js/app/components/lf.ui.notification.js",
                "~/js/app/services/undoService.factory.js",
                "~/js/app/forms.app.js",
                "~/js/app/services/formList.factory.js",
                "~/js/app/services/formLoadTime.factory.js",
                "~/js/app/form-builder/form-builder.js",
                "~/js/app/form-builder/form-action.js",
                "~/js/app/process/sub-process.directive.js"

            ));

            // DataSource
            bundles.Add(new ScriptBundle("~/bundles/datasource").Include(
                "~/js/app/admin/datasource.directive.js",
                "~/js/app/admin/datasource.details.directive.js",
                "~/js/app/admin/datasource.details.security.directivey.js",
                "~/js/app/admin/datasource.details.processes.directive.js",
                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/components/forms.dir.userlist.js",


                "~/js/app/admin/datasource.ui.router.js"
            ));

            // TeamManagement
            bundles.Add(new ScriptBundle("~/bundles/teamManagement").Include(
                "~/js/app/components/forms.dir.boxShadowOnScroll.js",
                "~/js/controllers/controller.adminTeamManagement.js"

            ));
            // LandingManagement
            bundles.Add(new ScriptBundle("~/bundles/landingManagement").Include(
                "~/js/app/components/forms.dir.boxShadowOnScroll.js",
                "~/js/controllers/controller.adminLandingManagement.js",
                "~/js/app/admin/landing.ui.router.js"


            ));

            //Data Retention
            bundles.Add(new ScriptBundle("~/bundles/dataRetention").Include(
                "~/js/controllers/controller.adminDataRetention.js",
                "~/js/app/admin/landing.ui.router.js"
            ));


            // Volumes
            bundles.Add(new ScriptBundle("~/bundles/volumeManagement").Include(
                "~/js/app/admin/volume.directive.js",
                "~/js/app/admin/volume.details.directive.js",
                "~/js/app/admin/volume.details.processes.directive.js",
                "~/js/app/admin/volume.details.security.directive.js",
                "~/js/app/admin/volume.ui.router.js",
                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/components/forms.dir.userlist.js",
                                "~/js/app/process/attachment-migration-error-detail.directive.js"

            ));

            // Repositories
            bundles.Add(new ScriptBundle("~/bundles/repositoryProfiles").Include(
                "~/js/app/admin/repository.directive.js",
                "~/js/app/admin/repository.details.directive.js",
                "~/js/app/admin/repository.details.processes.directive.js",
                "~/js/app/admin/repository.details.security.directive.js",
                "~/js/app/admin/repository.ui.router.js",
                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/components/forms.dir.userlist.js"
            ));



            //Process Metrics
            bundles.Add(new ScriptBundle("~/bundles/ProcessMetrics").Include(
                "~/lib/angularjs/1.8.3/angular-animate.js",
                "~/js/app/services/processPageSwitchInfo.factory.js",
                "~/js/app/process/process-metrics.directive.js",
                "~/js/app/process/monitor.ui.router.js",
                "~/js/app/components/lf.ui.customColumnPicker.js",
                "~/js/app/components/lf.ui.customColumnPickerTable.js",
                "~/js/app/services/historyFormatter.factory.js",
                "~/js/app/inbox/forms.resultsHistory.directive.js",
                "~/js/form/currency.js",
                "~/js/filters/lf.ui.format.js",


                //Result dialog
                "~/js/app/inbox/forms.resultView.directive.js",
                "~/js/app/forms.app.js",
                "~/js/app/components/forms.dir.userlist.js",
                "~/js/app/components/forms.dir.logoPicker.js",
                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/inbox/forms.attributeFormat.directive.js",
                "~/js/app/ParsingFactories/draft.factory.js",

                "~/js/app/components/forms.dir.formIframe.js",
                "~/js/app/ParsingFactories/teamRights.service.js",
                "~/js/app/reports/resultDlg.directive.js",
                "~/js/app/services/filterTree.factory.js",
                "~/js/app/services/report.factory.js",

                "~/js/app/services/instanceData.factory.js",
                "~/js/app/ParsingFactories/instanceData.factory.js",
                "~/js/app/services/bpInstance.factory.js",

                "~/js/app/services/worldTime.factory.js",
                "~/js/app/components/lf.ui.datetime.js",
                "~/js/app/components/lf.ui.dialog.js",
                "~/js/util.js",

                //Multi-step dialog
                "~/js/app/process/processmetricsSettings.service.js",
                "~/js/app/process/multi-step-dialog.js",
                "~/js/app/components/forms.dir.formIframe.js",
                "~/js/app/myReports/instance.view.detail.directive.js",
                "~/js/app/myReports/instance.editVariable.dlg.directive.js",
                "~/js/app/myReports/file.deleteConfirm.dlg.directive.js",
                "~/js/app/myReports/instance.rowDeleteConfirm.dlg.directive.js",
                "~/js/app/inbox/viewSubmissionDlg.directive.js",
                "~/js/app/inbox/contentTaskInfo.directive.js",
                "~/js/app/components/priorityDot.directive.js",
                "~/js/app/ParsingFactories/priority.factory.js",
                "~/js/app/ParsingFactories/submission.factory.js",
                "~/js/app/inbox/forms.attributeFormat.directive.js",


                "~/js/app/process/instance-error-detail.directive.js",
                "~/js/app/services/processPageSwitchInfo.factory.js",
                "~/js/app/services/dashboard.factory.js",
                "~/js/app/components/lf.ui.authError.js",
                "~/js/app/components/lf.ui.notification.js",
                "~/js/app/services/reportBuilder.factory.js",

								"~/js/app/process/monitoring.directive.js",
								"~/js/app/process/monitoring.instances.table.directive.js",
								"~/js/app/process/monitoring.tasks.table.directive.js",
								"~/js/app/process/monitoring.drafts.table.directive.js",
                "~/js/app/services/dateValidation.factory.js",
                "~/js/app/reports/download.dialog.directive.js"
            ));


            // BP Resource Access (security tab)
            bundles.Add(new ScriptBundle("~/bundles/bpsecurity").Include(
                "~/js/app/services/undoService.factory.js",
                "~/js/app/services/formList.factory.js",
                "~/js/app/services/formLoadTime.factory.js",
                "~/js/app/form-builder/form-builder.js",
                "~/js/app/form-builder/form-action.js",


                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/components/forms.dir.userlist.js",
                 "~/js/controllers/controller.access.js",
                "~/js/app/components/lf.ui.placeholder.js",
                "~/js/app/components/lf.ui.notification.js"
            ));

            // BP Variable
            bundles.Add(new ScriptBundle("~/bundles/bpVariable").Include(
                //Variable Management
                "~/js/app/process/forms.variable.js",
                "~/js/app/process/processmetricsSettings.service.js",
                "~/js/app/process/variableManagement.directive.js",
                "~/js/app/process/variableRenameDialog.directive.js",
                "~/js/app/process/variableDeleteDialog.directive.js",
                "~/js/app/process/variableDataMaintenaceDialog.directive.js"
            ));

            // Publish
            bundles.Add(new ScriptBundle("~/bundles/publish").Include(
                "~/js/app/components/lf.ui.notification.js",
                "~/js/app/services/undoService.factory.js",
                "~/js/app/services/worldTime.factory.js",
                "~/js/app/services/formList.factory.js",
                "~/js/app/services/formLoadTime.factory.js",
                "~/js/app/form-builder/form-builder.js",
                "~/js/app/form-builder/form-action.js",

                "~/js/app/components/lf.ui.token.js",
                "~/js/app/components/lf.ui.sortable.js",

                //Publish Settings Directive
                "~/js/app/publish/publishSettings.js",


                "~/js/app/components/forms.dir.userlist.js",
                "~/js/app/components/forms.dir.selecteduser.js",
                "~/js/app/services/suggestedusers.factory.js",


                //Rich-Text Editor
                "~/lib/bootstrap-wysiwyg/bootstrap-wysiwyg.js",
                "~/lib/hotkeys/jquery.hotkeys.min.js",
                "~/lib/bowser/bowser.js",
                "~/js/app/components/lf.ui.richEditor.js",


                "~/lib/angularjs/1.8.3/angular-sanitize.min.js",
                "~/js/app/components/lf.ui.bindHtml.js",
                "~/js/app/services/answers.factory.js"
            ));

            // BP Routing Settings
            bundles.Add(new ScriptBundle("~/bundles/routing").Include(
                "~/js/form/currency.js",
                "~/js/app/services/signalService.js",
                "~/js/app/services/errorService.js",
                "~/js/app/process-modeler/routing.js",
                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/components/forms.dir.userlist.js",
                "~/js/app/components/forms.dir.workflowlist.js",
                "~/js/app/components/forms.dir.loginDialog.js",
                "~/js/app/components/lf.ui.notification.js",
                "~/js/app/process-modeler/forms.custSelect.directive.js",
                "~/js/app/process-modeler/forms.folderlist.directive.js",
                "~/js/app/process-modeler/forms.repositorylist.directive.js",
                "~/js/app/process-modeler/forms.stlFields.directive.js",
                "~/js/app/process-modeler/forms.workflowMapping.directive.js",
                "~/js/app/services/undoService.factory.js",
                "~/js/app/services/formLoadTime.factory.js",
                "~/js/app/ParsingFactories/priority.factory.js",
                "~/js/app/components/priorityDot.directive.js",
                "~/js/app/ParsingFactories/teamRights.service.js",
                "~/js/app/ParsingFactories/teamsetting.factory.js",
            "~/js/controllers/controller.team.js",
            "~/js/app/team/team.selectTeam.directive.js",
                "~/js/app/team/team.viewTeam.directive.js",


                "~/js/app/form-builder/form-builder.js",
                "~/js/app/form-builder/form-action.js",
                "~/js/app/components/lf.ui.multiline.js"
            ));

            // NewForm Controller
            bundles.Add(new ScriptBundle("~/bundles/newform").Include(
                "~/js/controllers/controller.newform.js"
            ));

            //Team Management -- used by Approval Page
            bundles.Add(new ScriptBundle("~/bundles/sortable")
                 .Include("~/js/app/components/lf.ui.sortable.js"));


            // Form Builder
            bundles.Add(new ScriptBundle("~/bundles/formBuilder").Include(
                "~/lib/linedtextarea/jquery-linedtextarea.js", //Plugin located at lib/linedtextarea/jquery-linedtextarea.
                "~/js/form/repeatable.js",
                "~/js/form/currency.js",
                "~/js/form/numberFormat.js",
                "~/js/app/components/lf.ui.bindHtml.js",
                "~/js/app/components/lf.ui.ellipsis.js",
                "~/js/app/components/lf.ui.linedtext.js",
                "~/js/app/components/lf.ui.oppositeval.js",
                "~/js/controllers/controller.edit.js",
                "~/js/app/services/formFields.factory.js",
                "~/js/app/services/formPalette.factory.js",
                "~/lib/jsondiffpatch/jsondiffpatch.min.js",
                "~/js/app/services/undoService.factory.js",
                "~/js/app/services/formVariable.factory.js",
                "~/js/app/services/formLoadTime.factory.js",
                "~/js/app/form-builder/form-builder.js",
                "~/js/app/form-builder/form-action.js",

                "~/js/form/xssConfig.js",
                "~/lib/xss/xss.js",
                "~/js/app/components/lf.ui.notification.js",
                "~/js/formula/formula.js"
            ));

            //Custom Error
            bundles.Add(new ScriptBundle("~/bundles/customerror")
                .Include("~/js/app/custom-error/customErrorConfig.directive.js"));


            // PMDOC
            bundles.Add(
                new ScriptBundle("~/bundles/processdocumentation").Include(
                    "~/js/app/process-diagram/misc/pm-misc.js",
                    "~/js/app/process-diagram/misc/modules/pm-misc-documentation.js"
                )
            );

            //Data Submission
            bundles.Add(
                new ScriptBundle("~/bundles/datasubmission").Include(
                    "~/js/controllers/controller.dataSubmission.js",
                    "~/js/app/inbox/forms.attributeFormat.directive.js"
                )
            );

            // jQuery File Upload
            bundles.Add(new ScriptBundle("~/bundles/blueimpfileupload").Include(
                "~/lib/blueimp-fileupload/10.32.0/jquery.fileupload.js",
                "~/lib/blueimp-fileupload/10.32.0/jquery.fileupload-process.js",
                "~/lib/blueimp-fileupload/10.32.0/jquery.fileupload-angular.js",
                "~/lib/blueimp-fileupload/10.32.0/jquery.iframe-transport.js"
            ));


            // controller.bpedittitle.js is also included in ~/bundles/manage and
            // ~/bundles/reporting. A page that renders one of those with this bundle runs the
            // controller file twice.
            bundles.Add(new ScriptBundle("~/bundles/bpedittitle").Include(
                "~/js/controllers/controller.bpedittitle.js"));


            // The editor toolbar controller is served alone; no other bundle in this method lists
            // controller.formsEditorToolbar.js.
            bundles.Add(new ScriptBundle("~/bundles/formstoolbar").Include(
                "~/js/controllers/controller.formsEditorToolbar.js"));


            //Form Layout
            bundles.Add(new ScriptBundle("~/bundles/formlayout").Include(
                "~/js/form/currency.js",
                "~/js/form/config.js",
                "~/lib/blueimp-fileupload/10.32.0/jquery.fileupload.js",
                "~/js/form/newfileupload.js",
                "~/js/form/forms.js",
                "~/js/form/forminitializer.js",
                "~/js/form/lookup.js",
                "~/js/form/repeatable.js",
                "~/js/form/validationUtil.js",
                "~/js/landScapeInMobile.js",
                "~/js/form/printForm.js",
                "~/js/formula/formula.js",
                "~/js/form/number.js"
            ));

            //JS Standalone
            bundles.Add(new Bundle("~/bundles/math").Include(
                "~/lib/mathjs/math.min.js"));

            //Landing page
            bundles.Add(new ScriptBundle("~/bundles/landing").Include(
                "~/js/form/landing.js"
            ));

            //Manage page
            bundles.Add(new ScriptBundle("~/bundles/manage").Include(
                "~/js/app/services/processPageSwitchInfo.factory.js",
                "~/js/app/services/formFields.factory.js",
                "~/js/app/services/formPalette.factory.js",
                "~/js/app/services/formVariable.factory.js",
                "~/js/app/services/report.factory.js",
                "~/js/app/services/variable.factory.js",

                //Publish Settings Directive
                "~/js/app/publish/publishSettings.js",

                "~/js/app/components/forms.dir.logoPicker.js",

                "~/js/app/manage/forms.manage.js",
                "~/js/app/manage/process-list.directive.js",
                "~/js/app/manage/process-confirm-delete-dialog.directive.js",
                "~/js/app/manage/process-option-dialog.directive.js",
                "~/js/app/manage/answers-dialog.directive.js",
                "~/js/app/manage/switch-file-storage-dialog.directive.js",
                "~/js/app/manage/termination-notif-dialog.directive.js",
                "~/js/app/manage/suspension-notif-dialog.directive.js",
                "~/js/app/manage/process-create-dialog.directive.js",
                "~/js/app/manage/process-picker-dialog.directive.js",
                "~/js/app/manage/bpl-files-download-dialog.directive.js",
                "~/js/app/manage/image-view-dialog.directive.js",
                "~/js/app/manage/override-confirm-dialog.directive.js",
                "~/js/app/manage/override-option-dialog.directive.js",
                "~/js/app/manage/override-validation-dialog.directive.js",
                "~/js/app/manage/process-upload-dialog.directive.js",
                "~/js/app/manage/repository-profile-dialog.directive.js",
                "~/js/app/components/lf.ui.customColumnPickerTable.js",

                //Rich-Text Editor
                "~/lib/bootstrap-wysiwyg/bootstrap-wysiwyg.js",
                "~/lib/hotkeys/jquery.hotkeys.min.js",
                "~/js/app/components/lf.ui.richEditor.js",
                "~/lib/bowser/bowser.js",
                "~/js/app/components/lf.ui.placeholder.js",

                "~/js/app/components/forms.dir.userlist.js",
                "~/js/app/components/forms.dir.selecteduser.js",
                "~/js/app/components/forms.dir.workflowlist.js",
                "~/js/app/components/lf.ui.customColumnPicker.js",
                "~/js/app/components/forms.dir.listpicker.js",
                "~/js/app/components/lf.ui.token.js",
                "~/js/app/components/lf.ui.tooltip.js",
                "~/js/app/manage/processes.ui.router.js",

                "~/js/app/components/lf.ui.notification.js",

                "~/js/controllers/controller.bpedittitle.js",
                "~/js/app/services/answers.factory.js",
                "~/js/app/services/undoService.factory.js",
                "~/js/app/services/worldTime.factory.js",
                "~/js/app/services/formList.factory.js",
                "~/js/app/services/formLoadTime.factory.js",
                "~/js/app/form-builder/form-builder.js",
                "~/js/app/form-builder/form-action.js",

                "~/js/app/components/lf.ui.sortable.js",
                "~/js/app/services/suggestedusers.factory.js"

            ));

            // PM Misc
            bundles.Add(
                new ScriptBundle("~/bundles/miscDef").Include(
                    "~/js/app/process-diagram/misc/pm-misc.js"
                )
            );

            // Both files sit in misc/modules, which ~/bundles/processmodeler already takes in
            // whole through IncludeDirectory, so the editable process modeler gets them without
            // this bundle. pm-misc.js itself comes from ~/bundles/miscDef or
            // ~/bundles/processdocumentation.
            bundles.Add(
                new ScriptBundle("~/bundles/repoList").Include(
                    "~/js/app/process-diagram/misc/modules/pm-misc-serverList.js",
                    "~/js/app/process-diagram/misc/modules/pm-misc-repositoryList.js"
                )
            );

            //Insights
            bundles.Add(new ScriptBundle("~/bundles/insights")
                .Include(
                    "~/lib/d3tooltip/d3tooltip.js",
                    "~/js/app/myReports/dashboard.newCombined.directive.js"
                )
                .IncludeDirectory("~/js/app/insights", "*.js"));

            //Reports landing
            bundles.Add(new ScriptBundle("~/bundles/reporting").Include(
                "~/js/app/services/formFields.factory.js",
                "~/js/app/services/formPalette.factory.js",
                "~/js/app/services/formVariable.factory.js",
                "~/js/app/services/variable.factory.js",
                "~/js/app/components/lf.ui.token.js",
                "~/js/controllers/controller.bpedittitle.js",

                "~/js/app/ParsingFactories/itemGrouping.factory.js",
                "~/js/app/ParsingFactories/draft.factory.js",

                "~/js/app/process/instance-error-detail.directive.js",
                "~/js/form/currency.js",
                "~/js/app/components/lf.ui.authError.js",
                "~/js/app/components/lf.ui.notification.js",

                /* multivalue dialog */
                "~/js/app/components/forms.dir.userlist.js",
                "~/js/app/components/lf.ui.customColumnPicker.js",
                "~/js/app/components/forms.dir.listpicker.js",
                "~/js/app/components/lf.ui.ellipsis.js",
                "~/js/app/services/answers.factory.js",
                /* Rich-Text Editor */
                "~/lib/bootstrap-wysiwyg/bootstrap-wysiwyg.js",
                "~/lib/hotkeys/jquery.hotkeys.min.js",
                "~/js/app/components/lf.ui.richEditor.js",
                "~/lib/bowser/bowser.js",

                "~/js/app/publish/publishSettings.js",
                "~/js/app/services/worldTime.factory.js",
                "~/js/app/services/dashboard.factory.js",
                "~/js/app/services/historyFormatter.factory.js",
                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/services/report.factory.js",
                "~/js/app/services/filterTree.factory.js",
                "~/js/app/services/reportBuilder.factory.js",
                "~/js/app/services/dateValidation.factory.js",

                //result view dialog
                "~/js/app/inbox/forms.resultView.directive.js",
                "~/js/app/inbox/forms.attributeFormat.directive.js",
                "~/js/app/inbox/forms.resultsHistory.directive.js",
                "~/js/app/reports/reports.landing.directive.js",
                "~/js/app/reports/reports.ui.router.js",
                "~/js/app/myReports/task.metric.directive.js",
                "~/js/app/myReports/reports.directive.js",
                "~/js/app/myReports/staticReports.directive.js",
                "~/js/app/myReports/processReports.directive.js",
                "~/js/app/myReports/report.createNew.directive.js",

                //results tabs
                "~/js/app/reports/reports.charts.main.directive.js",
                "~/js/app/reports/reports.summaries.main.directive.js",
                "~/js/app/reports/reports.results.main.directive.js",
                "~/js/app/reports/drilldown.ui.router.js",

                "~/js/app/reports/download.dialog.directive.js",
                "~/js/app/reports/filter.dialog.directive.js",
                "~/js/app/reports/dashboard.security.dialog.directive.js",

                "~/js/app/reports/drilldown.ui.router.js",
                "~/js/app/reports/drilldown.wrapper.directive.js",
                "~/js/app/reports/report-builder-dialog.js",
                "~/js/app/reports/report-builder-general-tab.js",
                "~/js/app/reports/report-builder-columns-tab.js",
                "~/js/app/reports/report-builder-columns-tab-custom-drag-and-drop.js",
                "~/js/app/reports/report-builder-filter-tab.js",
                "~/js/app/reports/report-builder-summarize-tab.js",
                "~/js/app/reports/report-builder-summarize-tab-custom-drag-and-drop.js",
                "~/js/app/reports/report-builder-chart-tab.js",
                "~/js/app/reports/report-builder-link-variable-dialog.js",
                "~/js/app/reports/report-builder-link-variable-confirm-dialog.js",
                "~/js/app/reports/report-builder-process-dialog.js",
                "~/js/app/reports/report-builder-extra-config-dialog.js",
                "~/js/app/reports/report-builder-summarize-dialog.js",

                //report schedules.
                "~/js/app/reports/schedule.report.dialog.directive.js",
                "~/js/app/reports/reports.schedules.directive.js",
                "~/js/app/services/report.schedule.factory.js",

                //new  manage form is needed for reporting.
                "~/js/app/manage/forms.manage.js",
                "~/js/app/manage/process-list.directive.js"
            ));

            // Approval and Workflow Page
            bundles.Add(
                new ScriptBundle("~/bundles/approval").Include(
                    "~/js/app/services/suggestedusers.factory.js",
                    "~/js/app/components/forms.dir.userlist.js",

                    "~/js/app/inbox/forms.itemList.directive.js",
                    "~/js/app/inbox/forms.openItem.directive.js",
                    "~/js/app/components/lf.ui.authError.js"
                )
            );

            // InboxViewer
            bundles.Add(new ScriptBundle("~/bundles/inboxViewer").Include(
                "~/js/app/components/lf.ui.notification.js",
                "~/js/app/inbox/task.releaseTask.directive.js",
                "~/js/app/inbox/itemHeader.directive.js",
                "~/js/app/inbox/itemContent.directive.js",
                "~/js/app/inbox/itemPane.directive.js",
                "~/js/app/components/forms.dir.summaryData.js",
                "~/js/app/components/forms.dir.itemDetails.js",
                "~/js/app/inbox/contentTaskInfo.directive.js",
                "~/js/app/components/priorityDot.directive.js",
                "~/js/app/components/forms.dir.formIframe.js",
                "~/js/app/services/historyFormatter.factory.js",
                "~/js/app/ParsingFactories/teamRights.service.js",
                "~/js/app/inbox/forms.actionHistory.directive.js",
                "~/js/app/inbox/forms.attributeFormat.directive.js",
                "~/js/app/inbox/forms.instanceStatus.directive.js",
                "~/js/app/inbox/forms.approvalLastAction.directive.js",
                "~/js/app/components/lf.ui.sortable.js",
                "~/js/app/reports/resultDlg.directive.js",
                "~/js/app/services/filterTree.factory.js",
                "~/js/app/services/report.factory.js",
                "~/js/app/components/lf.ui.customColumnPickerTable.js",
                "~/js/app/inbox/viewSubmissionDlg.directive.js",
                "~/js/form/currency.js"
            ));



            // TeamManagement -- used by Approval Page
            bundles.Add(new ScriptBundle("~/bundles/team").Include(
                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/components/forms.dir.userlist.js",
                 "~/js/app/ParsingFactories/teamRights.service.js",
                "~/js/app/components/forms.dir.listpicker.js",
                "~/js/app/inbox/forms.itemList.directive.js",
                "~/js/controllers/controller.teammanagement.js",
                "~/js/controllers/controller.team.js",
                "~/js/controllers/controller.teamedit.js",
                "~/js/controllers/controller.teamrole.js",
                "~/js/controllers/controller.teamroleedit.js",
                "~/js/controllers/controller.teammemberedit.js",
                "~/js/controllers/controller.teammemberadd.js",
                "~/js/controllers/controller.teamimport.js",
                "~/js/controllers/controller.userteamadd.js",
                "~/js/app/team/team.groupMemberDlg.directive.js"
            ));

            // Inbox
            bundles.Add(new ScriptBundle("~/bundles/inbox").Include(
                "~/js/app/inbox/inbox.pool.service.js",
                "~/js/app/inbox/inboxSettings.service.js",
                "~/js/app/components/lf.ui.customColumnPicker.js",
                "~/js/app/components/lf.ui.customColumnPickerTable.js",
                "~/js/app/inbox/inboxFilterMenu.directive.js",
                "~/js/app/inbox/itemGridColumn.factory.js",
                "~/js/app/inbox/inboxItemGrid.directive.js",
                "~/js/app/inbox/itemHeader.directive.js",
                "~/js/app/inbox/itemContent.directive.js",
                "~/js/app/inbox/itemPane.directive.js",
                "~/js/app/inbox/contentTaskInfo.directive.js",

                "~/js/app/services/suggestedusers.factory.js",
                "~/js/app/components/forms.dir.userlist.js",
                 "~/js/app/components/forms.dir.boxShadowOnScroll.js",

                "~/js/app/components/lf.ui.placeholder.js",

                "~/js/app/components/forms.dir.summaryData.js",
                "~/js/app/components/forms.dir.itemDetails.js",
                "~/js/controllers/controller.inbox.js",
                "~/js/app/components/forms.dir.listpicker.js",
                "~/js/app/inbox/forms.itemList.directive.js",
                "~/js/controllers/controller.teammanagement.js",
                "~/js/controllers/controller.team.js",
                "~/js/controllers/controller.teamedit.js",
                "~/js/controllers/controller.teamrole.js",
                "~/js/controllers/controller.teamroleedit.js",
                "~/js/controllers/controller.teammemberedit.js",
                "~/js/controllers/controller.teammemberadd.js",
                "~/js/controllers/controller.teamimport.js",
                "~/js/controllers/controller.userteamadd.js",
                "~/js/app/team/team.groupMemberDlg.directive.js",
              "~/js/app/inbox/forms.resultview.directive.js",
                "~/js/app/inbox/teamManagementDialog.directive.js",
                "~/js/app/services/user.factory.js"
            ));

            // StartProcess
            bundles.Add(new ScriptBundle("~/bundles/startProcess").Include(
                "~/js/app/forms.app.js",
                "~/js/controllers/controller.availproc.js",
                "~/js/app/startProcess/availproc.ui.router.js"));

            // Authorization
            bundles.Add(new ScriptBundle("~/bundles/authorization").Include(
                "~/js/form/validationUtil.js",
                "~/js/app/services/ldapsettings.factory.js",

                //result view dialog
                "~/js/app/inbox/forms.resultView.directive.js",

                "~/js/app/admin/security.directive.js",
                "~/js/app/components/lf.ui.placeholder.js"));

            // User Management
            bundles.Add(new ScriptBundle("~/bundles/usermanagement").Include(
                "~/js/app/services/usermanagement.factory.js",
                "~/js/controllers/controller.usermanagement.js"));

            // UserSettings
            bundles.Add(new ScriptBundle("~/bundles/usersettings")
                .Include(
                    "~/js/app/user-settings/usersettings.directive.js",
                    "~/js/app/user-settings/signature-dialog.js",
                    "~/js/app/user-settings/password-dialog.js",
                    "~/js/landScapeInMobile.js",
                    "~/js/app/components/lf.ui.landscapeInMobile.js"
                ));

            // Mobile Inbox
            bundles.Add(new ScriptBundle("~/bundles/mobileInbox")
                .Include(
                    "~/js/app/components/forms.dir.listSelectionDialog.js",
                    "~/js/app/inbox/inboxSettings.service.js",
                    "~/js/app/inbox/forms.openItem.directive.js",
                    "~/js/app/inbox/mobile.inbox.controller.js",
                    "~/js/app/inbox/mobile.inbox.ui.router.js"
                ));

            // json2.js defines JSON.parse and JSON.stringify only where the browser lacks them, so
            // loading it beside a native JSON object leaves the native one in place.
            bundles.Add(new ScriptBundle("~/bundles/json2").Include(
                "~/lib/json/json2.js"));

						// A self-contained chart bundle that repeats jQuery, jquery-migrate,
						// jQuery UI, moment, lodash, AngularJS, ui-router and d3 from the library
						// bundles above, so a page can render it on its own. Any library path or
						// version change must be copied here too. A page that renders this with
						// ~/bundles/jquerymin or ~/bundles/ng loads those libraries twice. Unlike
						// ~/bundles/utils, it has no moment-timezone.
						bundles.Add(new ScriptBundle("~/bundles/dlchart").Include(
							"~/lib/jquery/jquery-3.5.1.min.js",
							"~/lib/jquery/jquery-migrate-3.3.0.min.js",
							"~/lib/jquery/jquery-ui-1.13.2.min.js",
							"~/js/datePickerLocalization.js",
							"~/js/util.js",
							"~/lib/moment/2.29.4/moment-with-locales.min.js",
							"~/js/momentLocalization.js",

							"~/lib/lodash/4.17.21/lodash.min.js",
							"~/lib/angularjs/1.8.3/angular.js",
							"~/lib/angularjs/1.8.3/angular-resource.min.js",

							"~/js/app/services/angularlocale.factory.js",
							"~/js/app/components/lf.ui.format.filter.js",
							"~/js/app/services/bpinstance.factory.js",

							"~/lib/d3/4.8.0/d3.min.js",
							"~/lib/d3/d3-color.v3.min.js",
							"~/lib/d3/4.8.0/d3-selection-multi.v1.min.js",

							"~/js/app/services/report.factory.js",
							"~/js/app/services/dashboard.factory.js",
							"~/js/app/reports/reports.charts.main.directive.js",
							"~/lib/ui-router/0.4.2/angular-ui-router.js",
							"~/js/form/numberFormat.js"
						));


            // A single script under js/AnswersScripts, paired with the two answers style bundles
            // and the tooltip style bundle below.
            bundles.Add(new ScriptBundle("~/bundles/answersScripts").Include(
                "~/js/AnswersScripts/answers.forms.js"));

            // answers.css lives in Styles/Answers, one folder deeper than the bundle URL
            // /styles/answerscss, and browsers resolve a relative url() against the URL of the
            // served bundle. Without a rewrite, url(img/a.png) would point at /styles/img/a.png;
            // the wrapper rewrites it to a path under /Styles/Answers/. The transform is passed
            // for this one file in the Include, so it applies to answers.css only.
            bundles.Add(new StyleBundle("~/styles/answerscss").Include("~/Styles/Answers/answers.css", new CssRewriteUrlTransformWrapper()));
            // answers.override.css sits directly in Styles, the same depth as the bundle URL, and
            // is included with no rewrite transform. It is a separate bundle from
            // ~/styles/answerscss, so the order of the two link tags on the page decides which
            // rules win.
            bundles.Add(new StyleBundle("~/styles/answersoverride").Include("~/Styles/answers.override.css"));
            // tooltip.css lives in Styles/Bootstrap, so the wrapper rewrites its relative url()
            // references against that folder rather than letting them resolve against /styles/.
            bundles.Add(new StyleBundle("~/styles/tooltip").Include("~/Styles/Bootstrap/tooltip.css", new CssRewriteUrlTransformWrapper()));

        }

        /// <summary>
        /// Wrapper around CssRewriteUrlTransform to full qualify CSS image URLs when they start as `~/` for images
        /// relative to a CSS file that is not in the same directory.
        /// </summary>
        public class CssRewriteUrlTransformWrapper : IItemTransform
        {
            /// <summary>
            /// Called once for each included file that has this transform, with the file's
            /// app-relative path and its CSS text; the returned string replaces that file's content
            /// in the bundle.
            /// </summary>
            public string Process(string includedVirtualPath, string input)
            {
                // VirtualPathUtility.ToAbsolute expands the app-relative path to a path from the
                // site root that includes the application's virtual directory. The leading "~" is
                // then put back before the path goes to the stock CssRewriteUrlTransform. Example:
                // with the application at /forms, ~/Styles/Answers/answers.css becomes
                // ~/forms/Styles/Answers/answers.css, and url(img/a.png) ends up as
                // /forms/Styles/Answers/img/a.png. With the application at the site root, the path
                // passes through unchanged.
                return new CssRewriteUrlTransform().Process("~" + VirtualPathUtility.ToAbsolute(includedVirtualPath), input);
            }
        }
    }
}
