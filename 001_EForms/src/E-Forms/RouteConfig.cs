/*
 * Builds the application's whole URL table by adding named routes to an ASP.NET MVC
 * RouteCollection, mapping literal paths and parameterized patterns onto controller actions. The
 * collection is searched in registration order, and the first route whose URL pattern, defaults
 * and constraints all match wins. That makes the sequence part of the behavior: literal paths sit
 * ahead of patterns that would also accept them, and the generic controller/action route comes
 * last. Constraints either restrict segments with regular expressions or restrict the HTTP method,
 * which lets two routes share one URL and split it by GET versus POST. Many routes also add fixed
 * values such as direct, which appear in route data without being URL segments.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace E_Forms
{
    /// <summary>
    /// Holds only the static registration method and keeps no state of its own, so all routing
    /// state lives in the RouteCollection passed in.
    /// </summary>
    public class RouteConfig
    {
        /// <summary>
        /// Adds every route to routes in a fixed sequence and clears nothing first. Calling it
        /// twice on the same collection would re-add route names already present, and
        /// RouteCollection rejects a duplicate name with an exception.
        /// </summary>
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Requests for .axd handler paths are excluded from routing so their handlers serve
            // them. This must come before FriendlyName, which would otherwise take a
            // single-segment path such as WebResource.axd as a friendly name.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // Routes that interact with authentication, should stay above the default route
            routes.MapRoute("LogOnAuthenticated", "account/login", new { controller = "Account", action = "LogOnAuthenticated", direct = "false", id = UrlParameter.Optional }, new { authenticated = new AuthenticatedConstraint() });

            // Shares account/login with the route above. Because that route is tried first, this
            // one gets the request only when its AuthenticatedConstraint rejects it. ReqAuth and
            // direct are not URL segments, so they reach RouteData only as fixed values, and
            // ReqAuth is set on this route alone.
            routes.MapRoute("Login", "account/login", new { controller = "Account", action = "Login", direct = "false", ReqAuth = "false", id = UrlParameter.Optional });
            // LogOff and LfdsLogOff are plain literal paths. The optional id default names no URL
            // segment, so id cannot be supplied through these paths.
            routes.MapRoute("LogOff", "account/logoff", new { controller = "Account", action = "LogOff", direct = "false", id = UrlParameter.Optional });
            routes.MapRoute("LfdsLogOff", "account/lfdslogoff", new { controller = "Account", action = "LfdsLogOff", direct = "false", id = UrlParameter.Optional });


            // The catch-all {*path} takes everything after Manage, slashes included, and may be
            // empty. Angular/Home/Manage/forms/12 gives path = forms/12, and Angular/Home/Manage
            // alone still matches.
            routes.MapRoute(
                name: "AngularMigration",
                url: "Angular/Home/Manage/{*path}",
                defaults: new { controller = "Angular", action = "Manage", id = UrlParameter.Optional }
            );

            // Matches any one-segment path, with no constraint, and sits ahead of Default. A URL
            // like /Inbox or /Home therefore goes to Form.CheckFriendlyName with FriendlyName set
            // to that segment rather than to a controller. The root path / has no segment and
            // falls through, and paths of two or more segments are unaffected. A one-segment route
            // added below this one could never be reached.
            routes.MapRoute(
               name: "FriendlyName",
               url: "{FriendlyName}",
               defaults: new { controller = "Form", action = "CheckFriendlyName", direct = "false" }
            );

            // HttpMethodConstraint limits this route to GET. Any other method on form/Landing
            // skips it and is taken later by FormView, with formId = Landing.
            routes.MapRoute(
                name: "LandingPage",
                url: "form/Landing",
                defaults: new { controller = "Form", action = "GetLandingPage", direct = "false" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );

            // bpId must be all digits, because the routing engine anchors each pattern to the
            // whole segment. instanceId has no default, so both segments are required:
            // form/new/7/abc matches, while form/new/7 and form/new/x/1 do not.
            routes.MapRoute(
                name: "TriggerForm",
                url: "form/new/{bpId}/{instanceId}",
                defaults: new { controller = "Form", action = "TriggerForm", id= UrlParameter.Optional, direct = "false" },
                constraints: new { bpId = "\\d+" }
            );

            // PrePopulate, AutoPopulate and Lookup are fixed two-segment paths with no
            // constraints, so they accept every HTTP method. Each sits before FormView, which
            // would otherwise read the last segment as a formId.
            routes.MapRoute(
                name: "PrePopulateLookup",
                url: "form/prepopulate",
                defaults: new { controller = "Form", action = "PrePopulate", direct = "false" }
            );

            routes.MapRoute(
                name: "AutoPopulateLookup",
                url: "form/autopopulate",
                defaults: new { controller = "Form", action = "AutoPopulate", direct = "false" }
            );
            
            routes.MapRoute(
                name: "Lookup",
                url: "form/lookup",
                defaults: new { controller = "Form", action = "Lookup", direct = "false" }
            );

            // Unlike most form routes, TestSaveLookup and LookupRule add no direct value. formId
            // must be digits, so form/lookuprule/abc fails here and falls through to later routes.
            routes.MapRoute(
                name: "TestSaveLookup",
                url: "form/testsavelookup/{formId}",
                defaults: new { controller = "Form", action = "TestSaveLookup" },
                constraints: new { formId = @"\d+" }
            );

            routes.MapRoute(
                name: "LookupRuleConfig",
                url: "form/lookuprule/{formId}",
                defaults: new { controller = "Form", action = "LookupRule" },
                constraints: new { formId = @"\d+" }
            );

            // instanceId has no constraint, so any segment text reaches the action, including
            // non-numeric values.
            routes.MapRoute(
                name: "Instance",
                url: "form/instance/{instanceId}",
                defaults: new { controller = "Form", action = "Instance"}
            );

            // routingResumeId is required and returnView is optional, so form/approval/9 and
            // form/approval/9/inbox both match. The optional id names no segment of this URL.
            routes.MapRoute(
                name: "Approval",
                url: "form/approval/{routingResumeId}/{returnView}",
                defaults: new { controller = "Form", action = "Approval", id=UrlParameter.Optional, returnView = UrlParameter.Optional}
            );

            routes.MapRoute(
                name: "AVSubmission",
                url: "form/avsubmission",
                defaults: new { controller = "Form", action = "AVSubmission" }
            );
            // Both ids accept an optional leading minus sign. The engine also anchors the pattern
            // to the whole segment, so -3 and 42 pass while 4a fails, and the extra ^ changes
            // nothing.
            routes.MapRoute(
                "ViewSingleApprovalSubmission",
                "form/submission/history/{bpInstanceId}/{submissionId}",
                new { controller = "Form", action = "ViewSingleSubmission" },
                new { bpInstanceId = @"^-?\d+", submissionId = @"^-?\d+" }
            );
            // Only unsigned digit ids pass here, unlike the signed ids of the history route above.
            routes.MapRoute(
                "ViewDraft",
                "form/submission/draft/{submissionId}",
                new { controller = "Form", action = "ViewDraft" },
                new { submissionId = @"\d+" }
            );

            // The first four segments are required and the last three are optional, with no
            // constraints on any of them. Optional segments can only be dropped from the end:
            // form/print/1/2/3/4 matches with the trailing three absent, but sidUserPrinting
            // cannot be given without callStepId and RoutingResumeId before it.
            routes.MapRoute(
                "PrintForm",
                "form/print/{bpInstanceId}/{formId}/{processId}/{submissionId}/{callStepId}/{RoutingResumeId}/{sidUserPrinting}",
                new { controller = "Form", action = "PrintForm", direct = "false", callStepId = UrlParameter.Optional, RoutingResumeId= UrlParameter.Optional, sidUserPrinting=UrlParameter.Optional }
            );

            // Both key segments are required and unconstrained, so form/getnextassignedtask/abc on
            // its own does not match this route.
            routes.MapRoute(
                name: "GetNextAssignedTask",
                url: "form/getnextassignedtask/{authkey}/{submitAuthKey}",
                defaults: new { controller = "Form", action = "GetNextAssignedTask", direct = "false"}
            );
            // authkey is a required free-text segment; a request without it does not match this
            // route.
            routes.MapRoute(
                name: "ShowFormSubmission",
                url: "form/showformsubmission/{authkey}",
                defaults: new { controller = "Form", action = "ShowFormSubmission", direct = "false"}
            );
               routes.MapRoute(
                name: "EmailFormSubmission",
                url: "form/emailformsubmission",
                defaults: new { controller = "Form", action = "EmailFormSubmission", direct = "false" }
            );
            routes.MapRoute(
                name: "PrintActionHistory",
                url:"form/actionhistory/{bpInstanceId}",
                defaults: new {controller = "Form", action = "PrintActionHistory", direct = "false"}
            );
            // loadDb defaults to preview, so form/preview/12 matches with loadDb = preview and
            // form/preview/12/x matches with loadDb = x. Preview, Embed and ThemePreview all reach
            // NewSubmission and differ only in URL and in the values they add: Preview adds
            // loadDb, Embed adds direct, and ThemePreview adds neither.
            routes.MapRoute(
                name: "Preview",
                url: "form/preview/{formId}/{loadDb}",
                defaults: new { controller = "Form", action = "NewSubmission", loadDb = "preview" },
                constraints: new { formId = @"\d+" }
            );
            routes.MapRoute(
                 name: "ModernFormThumbnail",
                 url: "form/thumbnail/{formId}",
                 defaults: new { controller = "Form", action = "Thumbnail" },
                 constraints: new { formId = @"\d+" }
             );
            // Only formId is checked here, so submissionId may be any text, whereas ResumeRecovery
            // below requires both to be digits.
            routes.MapRoute(
                name: "Resume",
                url: "form/resume/{formId}/{submissionId}",
                defaults: new { controller = "Form", action = "Resume", direct = "false" },
                constraints: new { formId = @"\d+" }
             );
            routes.MapRoute(
                name: "ResumeRecovery",
                url: "form/resumerecovery/{formId}/{submissionId}",
                defaults: new { controller = "Form", action = "ResumeRecovery", direct = "false" },
                constraints: new { formId = @"\d+" ,submissionId = @"\d+" }
             );
            routes.MapRoute(
                 name: "RetainSubmission",
                 url: "form/retainsubmission",
                 defaults: new { controller = "Form", action = "RetainSubmission", direct = "false" }
             );
            routes.MapRoute(
                 name: "Embed",
                 url: "form/embed/{formId}",
                 defaults: new { controller = "Form", action = "NewSubmission", direct = "false" },
                 constraints: new { formId = @"\d+" }
             );
            routes.MapRoute(
                 name: "ThemePreview",
                 url: "form/themepreview/{formId}",
                 defaults: new { controller = "Form", action = "NewSubmission" },
                 constraints: new { formId = @"\d+" }
             );

            // RemoveFile, RemoveFileFromVariable, RemoveRepeatItem and Submit are literal form/
            // paths open to any HTTP method. They must stay above FormView, which would otherwise
            // take the second segment as formId.
            routes.MapRoute(
                 name: "RemoveFile",
                 url: "form/removefile",
                 defaults: new { controller = "Form", action = "RemoveFile", direct = "false" }
             );
            routes.MapRoute(
                name: "RemoveFileFromVariable",
                url: "form/removeFileFromVariable",
                defaults: new { controller = "Form", action = "RemoveFileFromVariable", direct = "false" }
            );
            routes.MapRoute(
                 name: "RemoveRepeatItem",
                 url: "form/removeRepeatItem",
                 defaults: new { controller = "Form", action = "RemoveRepeatItem", direct = "false" }
             );
            routes.MapRoute(
                name: "Submit",
                url: "form/submit",
                defaults: new { controller = "Form", action = "Submit", direct = "false" }
            );
            // Default would also accept callback/NotifyWorkflowCompleted, but without the direct
            // value, so this route decides which values the action sees.
            routes.MapRoute(
               name: "NotifyWorkflowCompleted",
               url: "callback/NotifyWorkflowCompleted",
               defaults: new { controller = "Callback", action = "NotifyWorkflowCompleted", direct = "false" }
             );

            // direct and authkey default to UrlParameter.Optional rather than a string and are not
            // URL segments. formId is the only value taken from the path, and it is unconstrained.
            routes.MapRoute(
                name: "FormFutherProcessed",
                url: "form/GetFutherProcessedSubmission/{formId}",
                defaults: new { controller = "Form", action = "GetFutherProcessedSubmission", direct = UrlParameter.Optional, authkey = UrlParameter.Optional }
            );

            // Requires POST and a numeric processId. A GET to the same path skips this route and,
            // because Default excludes api controllers, finds no later route.
            routes.MapRoute(
                name: "Form-CREATE",
                url: "api/form/create/{processId}",
                defaults: new { controller = "Form", action = "Create" },
                constraints: new { processId = @"\d+", httpMethod = new HttpMethodConstraint("POST") }
            );

            // Accepts any HTTP method and any text as formId. With three segments it never
            // competes with the four-segment create route above.
            routes.MapRoute(
                name: "Form-DELETE",
                url: "api/form/{formId}",
                defaults: new { controller = "Form", action = "Delete", id = UrlParameter.Optional }
            );

            // Export and Import are registered before FormView because Form/{formId} would also
            // match these paths and send them to Index with formId = Export or Import.
            routes.MapRoute(
                "FormExport",
                "Form/Export",
                new { controller = "Form", action = "Export" }
            );
            routes.MapRoute(
                "FormImport",
                "Form/Import",
                new { controller = "Form", action = "Import" }
            );
            // Catches every two-segment form/ path not claimed above, under any HTTP method, with
            // formId taken as unconstrained text. New two-segment form/ literals must be added
            // above it.
            routes.MapRoute(
                "FormView",
                "Form/{formId}",
                new { controller = "Form", action = "Index", id = UrlParameter.Optional }
            );
            // formId is a signed number, and tabId is limited by its pattern to 0, 1 or empty.
            // tabId has no default, so its segment must be present.
            routes.MapRoute(
                "DesignForm",
                "deprecated/design/layout/{formId}/{tabId}",
                new { controller = "Designer", action = "FormBuilder", id = UrlParameter.Optional },
                new { formId = @"^-?\d+", tabId = @"(|0|1)" }
            );
            // tab is free text and formId a signed integer, so design/logos/delete fails here on
            // formId and reaches DeleteLogo further down.
            routes.MapRoute(
                "DesignerContainer",
                "design/{tab}/{formId}",
                new { controller = "Designer", action = "DesignerContainer"},
                new { formId = @"^-?\d+" }
            );
            // Same shape as DesignerContainer but under angulardesign, and routed to
            // AngularFormBuilder.
            routes.MapRoute(
                "AngularDesignForm",
                "angulardesign/{tab}/{formId}",
                new { controller = "Designer", action = "AngularFormBuilder", id = UrlParameter.Optional },
                new { formId = @"^-?\d+" }
            );
            // FormSettings and Publish accept only unsigned digits for formId, while the
            // neighbouring deprecated design routes also allow a leading minus.
            routes.MapRoute(
                "FormSettings",
                "deprecated/design/settings/{formId}",
                new { controller = "Designer", action = "FormSettings" },
                new { formId = @"\d+" }
            );
            routes.MapRoute(
                "Publish",
                "deprecated/design/links/{formId}",
                new { controller = "Designer", action = "Publish" },
                new { formId = @"\d+" }
            );
            routes.MapRoute(
                "DesignRules",
                "deprecated/design/rules/{formId}",
                new { controller = "Designer", action = "Rules" },
                new { formId = @"^-?\d+" }
            );

            // Rules-rules-QUERY and Rules-rules-SAVE share one URL and are told apart only by
            // method: GET reaches RulesQueryRules and POST reaches RulesSaveRules. Any other
            // method matches neither, and since api is excluded from Default, it matches no route
            // at all.
            routes.MapRoute(
                name: "Rules-rules-QUERY",
                url: "api/rules/rules",
                defaults: new { controller = "Designer", action = "RulesQueryRules" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Rules-rules-SAVE",
                url: "api/rules/rules",
                defaults: new { controller = "Designer", action = "RulesSaveRules" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            routes.MapRoute(
                "DesignLookup",
                "deprecated/design/lookup/{formId}",
                new { controller = "Designer", action = "Lookup" },
                new { formId = @"^-?\d+" }
            );
            routes.MapRoute(
                "DesignCustomError",
                "deprecated/design/customerror/{formId}",
                new { controller = "Designer", action = "CustomError" },
                new { formId = @"^-?\d+" }
            );
            // The lookup API follows the same GET-query and POST-save split. Only
            // api/lookup/lookup has a save variant; the table, column, stored procedure and data
            // source endpoints are GET-only.
            routes.MapRoute(
                name: "Lookup-lookup-QUERY",
                url: "api/lookup/lookup",
                defaults: new { controller = "Designer", action = "LookupQueryLookup" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Lookup-lookup-SAVE",
                url: "api/lookup/lookup",
                defaults: new { controller = "Designer", action = "LookupSaveLookup" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            routes.MapRoute(
                name: "Lookup-table-QUERY",
                url: "api/lookup/table",
                defaults: new { controller = "Designer", action = "LookupQueryTables" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Lookup-column-QUERY",
                url: "api/lookup/column",
                defaults: new { controller = "Designer", action = "LookupQueryColumns" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Lookup-storedprocedure-QUERY",
                url: "api/lookup/storedproc",
                defaults: new { controller = "Designer", action = "LookupQueryStoredProcedures" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Lookup-storedprocedureparams-QUERY",
                url: "api/lookup/storedprocparams",
                defaults: new { controller = "Designer", action = "LookupQueryStoredProceduresParams" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Lookup-datasources-QUERY",
                url: "api/lookup/datasources",
                defaults: new { controller = "Designer", action = "LookupQueryDatasources" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            // formId is signed. ModernForm below puts a tab segment after formId, the reverse
            // order of DesignerContainer.
            routes.MapRoute(
                "DesignModernFormContainer",
                "moderndesign/{formId}",
                new { controller = "ModernDesigner", action = "ModernDesignerContainer" },
                new { formId = @"^-?\d+" }
            );
            routes.MapRoute(
                "DesignModernForm",
                "modernForm/design/{formId}/{tab}",
                new { controller = "ModernDesigner", action = "ModernForm", id = UrlParameter.Optional },
                new { formId = @"^-?\d+" }
            );

            // businessProcessId must be digits. This path sits outside the BP/ prefix used by the
            // other authorization actions.
            routes.MapRoute(
                name: "AuthorizationDelete",
                url: "authorization/delete/{businessProcessId}",
                defaults: new { controller = "BusinessProcess", action = "DeleteAuthorizedAccount" },
                constraints: new { businessProcessId = @"\d+" }
            );
            // The BP/Security literal routes have three segments like FormAuthorization below, but
            // that route requires a numeric bpId. Names like GetUsersOfGroup therefore never
            // collide with it, and the relative order of these routes is not load-bearing.
            routes.MapRoute(
                name: "AuthorizationGetUsersOfGroup",
                url: "BP/Security/GetUsersOfGroup",
                defaults: new { controller = "BusinessProcess", action = "GetUsersOfGroup" }
            );
            routes.MapRoute(
                name: "AuthorizationSaveAuthorization",
                url: "BP/Security/SaveAuthorization",
                defaults: new { controller = "BusinessProcess", action = "SaveAuthorization" }
            );
            routes.MapRoute(
                name: "AuthorizationAddParticipants",
                url: "BP/Security/AddParticipants",
                defaults: new { controller = "BusinessProcess", action = "AddParticipants" }
            );
            routes.MapRoute(
                name: "AuthorizationEnableParticipants",
                url: "BP/Security/EnableParticipants",
                defaults: new { controller = "BusinessProcess", action = "EnableParticipants" }
            );
            routes.MapRoute(
                name: "AuthorizationEditParticipant",
                url: "BP/Security/EditParticipant",
                defaults: new { controller = "BusinessProcess", action = "EditParticipant" }
            );
            routes.MapRoute(
                name: "AuthorizationDeleteParticipant",
                url: "BP/Security/DeleteParticipant",
                defaults: new { controller = "BusinessProcess", action = "DeleteParticipant" }
            );
            routes.MapRoute(
                name: "AuthorizationDeleteFormsUser",
                url: "BP/Security/DeleteFormsUser",
                defaults: new { controller = "BusinessProcess", action = "DeleteFormsUser" }
            );
            routes.MapRoute(
                name: "AuthorizationDeleteParticipants",
                url: "BP/Security/DeleteParticipants",
                defaults: new { controller = "BusinessProcess", action = "DeleteParticipants" }
            );
            routes.MapRoute(
                name: "AuthorizationChangeRoles",
                url: "BP/Security/ChangeRoles",
                defaults: new { controller = "BusinessProcess", action = "ChangeRoles", id = UrlParameter.Optional }
            );
            // bpId is unconstrained on BusinessProcessPublish and BusinessProcessCustomError,
            // unlike the numeric bpId of FormAuthorization and BPVariableManagement.
            routes.MapRoute(
                "BusinessProcessPublish",
                "BP/Publish/{bpId}",
                new { controller = "BusinessProcess", action = "Publish", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                "BusinessProcessCustomError",
                "BP/ProcessCustomError/{bpId}",
                new { controller = "BusinessProcess", action = "ProcessCustomError", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                name:"FormAuthorization",
                url:"BP/Security/{bpId}",
                defaults: new { controller = "BusinessProcess", action = "BPAuthorization" },
                constraints: new { bpId = @"\d+" }
            );
            routes.MapRoute(
                name:"BPVariableManagement",
                url:"BP/VariableManagement/{bpId}",
                defaults: new { controller = "BusinessProcess", action = "VariableManagement" },
                constraints: new { bpId = @"\d+" }
            );
            routes.MapRoute(
                "DesignTheme",
                "deprecated/design/theme/{formId}",
                new { controller = "Designer", action = "Theme" },
                new { formId = @"^-?\d+" }
            );
            // Takes two ids in a fixed order: themeId must be unsigned digits and formId may be
            // negative, for example design/themecss/3/-1.
            routes.MapRoute(
                name: "ThemeCss",
                url: "design/themecss/{themeId}/{formId}",
                defaults: new { controller = "Designer", action = "ThemeCss" },
                constraints: new { themeId = @"\d+", formId = @"^-?\d+" }
            );
            // design/logos has two segments, so it never meets the three-segment DesignerContainer
            // route.
            routes.MapRoute(
                name: "GetLogos",
                url: "design/logos",
                defaults: new { controller = "Designer", action = "GetLogos" }
            );
            routes.MapRoute(
                name: "DeleteLogo",
                url: "design/logos/delete",
                defaults: new { controller = "Designer", action = "DeleteLogo" }
            );
            routes.MapRoute(
                name: "Submissions",
                url: "deprecated/design/submissions/{formId}",
                defaults: new { controller = "Designer", action = "Submissions" },
                constraints: new { formId = @"\d+" }
            );
            // Thumbnail is the only File route that adds direct; DefaultThumbnail adds none.
            routes.MapRoute(
                name: "Thumbnail",
                url: "File/Thumbnail",
                defaults: new { controller = "File", action = "GetThumbnail", id = UrlParameter.Optional, direct = "false" }
            );

            routes.MapRoute(
                name: "DefaultThumbnail",
                url: "File/DefaultThumbnail",
                defaults: new { controller = "File", action = "GetDefaultThumbnail", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                name: "Report",
                url: "Analysis/Field",
                defaults: new { controller = "Analysis", action = "GetFieldReport", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                name: "EntryReport",
                url: "Analysis/Submission",
                defaults: new { controller = "Analysis", action = "SubmissionReport", id = UrlParameter.Optional }
            );
            // MapRoute accepts a route name containing a space, since names are only keys in the
            // collection. The same action is also reached through settings/datasource further
            // down.
            routes.MapRoute(
                "DataSource Configuration",
                "Admin/Datasource",
                new { controller = "Authorization", action = "Datasource" });
            
            // GET and POST on api/datasource/datasource split into query and save. The dbId
            // variant below is a separate GET route, so a request with the extra segment never
            // reaches DataSourceQueryDatasources.
            routes.MapRoute(
                name: "DataSource-datasource-QUERY",
                url: "api/datasource/datasource",
                defaults: new { controller = "Authorization", action = "DataSourceQueryDatasources" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "DataSource-check-datasource",
                url: "api/datasource/datasource/{dbId}",
                defaults: new { controller = "Authorization", action = "DataSourceCheckDatasource" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            // dbId is unconstrained on these datasource routes, so non-numeric values reach the
            // actions.
            routes.MapRoute(
                name: "DataSource-datasourcesavewhitelist-POSTPUT",
                url: "api/datasource/datasourcesavewhitelist/{dbId}",
                defaults: new { controller = "Authorization", action = "DataSourceSaveWhitelistPreference" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            routes.MapRoute(
                name: "DataSource-datasource-POST",
                url: "api/datasource/datasource",
                defaults: new { controller = "Authorization", action = "DataSourceSaveDatasource" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            // Deletion uses its own POST path rather than the DELETE method, so a DELETE request
            // to any of these api paths matches no route.
            routes.MapRoute(
                name: "DataSource-datasource-POSTDELETE",
                url: "api/datasource/deletedatasource",
                defaults: new { controller = "Authorization", action = "DataSourceDeleteDatasource" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            routes.MapRoute(
                name: "DataSource-process-QUERY",
                url: "api/datasource/process",
                defaults: new { controller = "Authorization", action = "DataSourceQueryProcess" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "DataSource-process-POST",
                url: "api/datasource/process",
                defaults: new { controller = "Authorization", action = "DataSourceAddRemoveProcess" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            routes.MapRoute(
                name: "DataSource-table-QUERY",
                url: "api/datasource/datasourcemetadata/{dbId}",
                defaults: new { controller = "Authorization", action = "DataSourceQueryMetadata" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "DataSource-storedproc-QUERY",
                url: "api/datasource/storedprocparams",
                defaults: new { controller = "Authorization", action = "DataSourceQueryStoredProceduresParams" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "DataSource-column-QUERY",
                url: "api/datasource/column",
                defaults: new { controller = "Authorization", action = "DataSourceQueryColumns" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "DataSource-test-QUERY",
                url: "api/datasource/test",
                defaults: new { controller = "Authorization", action = "TestDatasource" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            routes.MapRoute(
                "DesignScripts",
                "deprecated/design/scripts/{formId}",
                new { controller = "Designer", action = "Scripts" },
                new { formId = @"^-?\d+" }
            );
            // Reading a script takes GET and saving takes POST, on separate literal paths rather
            // than one shared URL.
            routes.MapRoute(
                name: "Script-GET",
                url: "api/scripts/get",
                defaults: new { controller = "Designer", action = "GetScriptApi" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Script-SAVE",
                url: "api/scripts/save",
                defaults: new { controller = "Designer", action = "SaveScript" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "POST" }) }
            );
            // Account/User has two segments like account/login but a different literal, so the two
            // never compete. settings/user later maps to the same action.
            routes.MapRoute(
                "UserSettings",
                "Account/User",
                new { controller = "UserSettings", action = "UserSettings"});
            routes.MapRoute(
                name: "LDAPSettings",
                url: "settings/LDAPSettings",
                defaults: new { controller = "UserSettings", action = "LDAPSettings" }
            );
            // The same Authorization action is also reached through settings/security below.
            routes.MapRoute(
                "SystemAuthorization",
                "Admin/Security",
                new { controller = "Authorization", action = "Authorization" });
            routes.MapRoute(
                name: "SystemAuthorizationGetAllAccounts",
                url: "settings/Security/GetAllAccounts",
                defaults: new { controller = "Authorization", action = "GetAllAccounts" }
            );
            routes.MapRoute(
                "RecordEvent",
                "Home/RecordEvent",
                new { controller = "Home", action = "RecordEvent" }
            );
            routes.MapRoute(
                name: "ExpiredAccountDraftSaved",
                url: "Home/ExpiredAccountDraftSaved",
                defaults: new { controller = "Home", action = "ExpiredAccountDraftSaved", direct = "false" }
            );
            routes.MapRoute(
                name: "WebPortal",
                url: "Home/FormulaWebPortal",
                defaults: new { controller = "Home", action = "FormulaWebPortal"}
            );

            routes.MapRoute(
                name: "BrowserNotSupported",
                url: "Home/BrowserNotSupported",
                defaults: new {controller = "Home", action = "BrowserNotSupported", direct = "false" }
            );

            // errorCode must be all digits or LF followed by digits. Constraint patterns are
            // matched against the whole segment and case-insensitively, so 404, LF12 and lf12
            // pass, while LF alone and 12LF fail.
            routes.MapRoute(
                "Error",
                "Home/Error/{errorCode}",
                new { controller = "Home", action = "Error", direct = "false" },
                new { errorCode = @"\d+|LF\d+" }
            );

            routes.MapRoute(
                "Blank",
                "Home/Blank",
                new { controller = "Home", action = "Blank" });

            // MySubmissions, Inbox, Tasks and Reports match only the exact two-segment paths. A
            // third segment, as in Home/Tasks/2, skips them and is taken by Default with page = 2.
            routes.MapRoute(
                "MySubmissions",
                "Home/MySubmissions",
                new { controller = "Home", action = "MySubmissions", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                "Inbox",
                "Home/Inbox",
                new { controller = "Home", action = "Inbox", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                "Tasks",
                "Home/Tasks",
                new { controller = "Home", action = "Tasks", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                "Reports",
                "Home/Reports",
                new { controller = "Home", action = "Reports", id = UrlParameter.Optional }
            );
            routes.MapRoute(
                "About",
                "Home/About",
                new { controller = "Home", action = "About", direct = "false" }
            );
            routes.MapRoute(
                name: "Loading",
                url: "Home/Loading",
                defaults: new { controller = "Home", action = "Loading", direct = "false" }
            );
            // DirectApproval and its CheckStatus variant differ in segment count:
            // Home/DirectApproval/5 reaches DirectApproval and Home/DirectApproval/5/CheckStatus
            // reaches DirectApprovalCheckStatus. routingResumeId is unconstrained in both.
            routes.MapRoute(
                "DirectApproval",
                "Home/DirectApproval/{routingResumeId}",
                new { controller = "Home", action = "DirectApproval", direct = "false" }
            );
            routes.MapRoute(
                "DirectApprovalCheckStatus",
                "Home/DirectApproval/{routingResumeId}/CheckStatus",
                new { controller = "Home", action = "DirectApprovalCheckStatus", direct = "false" }
            );

            routes.MapRoute(
                "BusinessProcessCreate",
                "BusinessProcess/Create",
                new { controller = "BusinessProcess", action = "Create" });
            // bpId must be digits, so BP/routing/download fails here and is taken by the next
            // route. Dropping this constraint would send download to ProcessModeler.
            routes.MapRoute(
                "BusinessProcessRouting",
                "BP/routing/{bpId}",
                new { controller = "BusinessProcess", action = "ProcessModeler" },
                new { bpId = @"\d+" }
            );
            routes.MapRoute(
                name: "BusinessProcessPrint",
                url: "BP/routing/download",
                defaults: new { controller = "BusinessProcess", action = "PrintProcessDiagram", direct = "false" }
            );
            // bpId is unconstrained here, unlike on the numeric routing route above.
            routes.MapRoute(
                "BusinessProcessForms",
                "BP/form/{bpId}",
                new { controller = "BusinessProcess", action = "Form" }
            );

            // bpId must be digits, so api/routing/save, GetLastModifiedInfo and verify fail this
            // route and reach their literal routes below. Without the constraint, all three would
            // go to GetRoutingDataInJSon.
            routes.MapRoute(
                name: "BusinessProcessRoutingApi",
                url: "api/routing/{bpId}",
                defaults: new { controller = "BusinessProcess", action = "GetRoutingDataInJSon" },
                constraints: new { bpId = @"\d+" }
            );
            // Save and verify accept any method; only GetLastModifiedInfo is limited to GET.
            routes.MapRoute(
                name: "SaveRoutingModeler",
                url: "api/routing/save",
                defaults: new { controller = "BusinessProcess", action = "SaveNewRouting" }
            );
            routes.MapRoute(
                name: "GetLastModifiedInfo",
                url: "api/routing/GetLastModifiedInfo",
                defaults: new { controller = "BusinessProcess", action = "GetLastModifiedInfo" },
                constraints: new { httpMethod = new HttpMethodConstraint("GET") }
            );
            routes.MapRoute(
                name: "VerifyRoutingModeler",
                url: "api/routing/verify",
                defaults: new { controller = "BusinessProcess", action = "ValidateNewRouting" }
            );
            // All four user queries are GET-only. autosuggestusers goes to the BusinessProcess
            // controller, while the other three go to Authorization.
            routes.MapRoute(
                name: "Users-namedusers-QUERY",
                url: "api/users/namedusers",
                defaults: new { controller = "Authorization", action = "GetAuthNamedUsers" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Users-ldappusers-QUERY",
                url: "api/users/ldappusers",
                defaults: new { controller = "Authorization", action = "GetAuthLDAPAndPUsers" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Users-bpusers-QUERY",
                url: "api/users/bpusers",
                defaults: new { controller = "Authorization", action = "GetAuthUsers" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "Users-autosuggestusers-QUERY",
                url: "api/users/autosuggestusers",
                defaults: new { controller = "BusinessProcess", action = "GetAutoSuggestUsers" },
                constraints: new { httpMethod = new HttpMethodConstraint(new string[] { "GET" }) }
            );
            routes.MapRoute(
                name: "BusinessProcessManualTrigger",
                url: "BP/RoutingTrigger/",
                defaults: new { controller = "BusinessProcess", action = "ManualTigger", direct = "false" }
            );
            routes.MapRoute(
                "BusinessProcessListing",
                "BP/Listing/{bpId}",
                new { controller = "BusinessProcess", action = "BPList" },
                new { bpId = @"\d+" }
            );
            // The reporting routes are all literal, method-free paths on BPResultView.
            routes.MapRoute(
                name: "GetCurrentSug",
                url: "reporting/getCurrentSug",
                defaults: new { controller = "BPResultView", action = "GetCurrentSuggestion" }
            );
            routes.MapRoute(
                "ResultView",
                "reporting/default",
                new { controller = "BPResultView", action = "Default" }
            );
            routes.MapRoute(
                name: "DeleteIndexReport",
                url: "reporting/PostIndexDelete",
                defaults: new { controller = "BPResultView", action = "PostIndexDelete" }
            );
            routes.MapRoute(
                name: "DeleteIndexSubView",
                url: "reporting/PostIndexSubViewDelete",
                defaults: new { controller = "BPResultView", action = "PostIndexSubViewDelete" }
            );

            routes.MapRoute(
                "DeleteIndexAttributesGroupingKey",
                "reporting/PostIndexAttributesGroupingKeyDelete",
                new { controller = "BPResultView", action = "PostIndexAttributesGroupingKeyDelete" }
            );
            routes.MapRoute(
                "GetAttributesGroupingKeyGuid",
                "reporting/GetAttributesGroupingKeyGuid",
                new { controller = "BPResultView", action = "GetAttributesGroupingKeyGuid" }
            );
            // POST only. A GET to api/getusersync has no other route to fall to, because Default
            // excludes api controllers.
            routes.MapRoute(
                "getusersync",
                "api/getusersync",
                new { controller = "BusinessProcess", action = "GetSynchronizationStatus" },
                new { httpMethod = new HttpMethodConstraint("POST") }
            );

            routes.MapRoute(
                "Landing Management",
                "settings/landing",
                new { controller = "Authorization", action = "Landing" }
            );
            
            routes.MapRoute(
                "Data Retention",
                "settings/retention",
                new { controller = "Authorization", action = "Retention" }
            );
            // bpId accepts an optional leading minus sign.
            routes.MapRoute(
                "Documentation",
                "Home/documentation/{bpId}",
                new { controller = "Home", action = "Documentation" },
                new { bpId = @"^-?\d+" }
            );

            // Both chart downloads require unsigned digit ids and add direct. SuR takes a view id
            // and a subview id; StR takes a single id.
            routes.MapRoute(
                "Chart_SuR",
                "Download/Chart/SuR/{viewId}/{subViewId}",
                new { controller = "Download", action = "Chart_SuR", direct = "false"},
                new { viewId = @"\d+", subViewId = @"\d+"}
            );
            routes.MapRoute(
                "Chart_StR",
                "Download/Chart/StR/{srId}",
                new { controller = "Download", action = "Chart_StR", direct = "false" },
                new { srId = @"\d+" }
            );

            //redirection for routes that are no longer supported
            routes.MapRoute(
                "Team Management Redirection",
                "settings/team",
                new { controller = "Authorization", action = "Team" }
            );

            // None of these routes issues an HTTP redirect. Each maps the old URL straight onto
            // the action that now serves it, so the address the browser shows stays unchanged.
            routes.MapRoute(
                "DataSource Redirection",
                "settings/datasource",
                new { controller = "Authorization", action = "Datasource" });
            routes.MapRoute(
                "Security Redirection",
                "settings/security",
                new { controller = "Authorization", action = "Authorization" });
            routes.MapRoute(
                "UserSettings Redirection",
                "settings/user",
                new { controller = "UserSettings", action = "UserSettings" });
            routes.MapRoute(
                "VolumeManagement Redirection",
                "settings/volume",
                new { controller = "Authorization", action = "VolumeManagement" });
            routes.MapRoute(
                "RepositoryProfiles Redirection",
                "settings/repository",
                new { controller = "Authorization", action = "RepositoryProfiles" });
            
            routes.MapRoute(
                "Reports Redirection",
                "Home/Reports",
                new { controller = "Home", action = "Reports" }
            );
            // MyInstances, MyTasks and Overview all land on Inbox, the same action Default uses
            // for an empty path.
            routes.MapRoute(
                "MyInstances Redirection",
                "Home/MyInstances",
                new { controller = "Home", action = "Inbox" }
            );
            routes.MapRoute(
                "MyTasks Redirection",
                "Home/MyTasks",
                new { controller = "Home", action = "Inbox" }
            );
            routes.MapRoute(
                "Overview Redirection",
                "Home/Overview",
                new { controller = "Home", action = "Inbox" }
            );

            // The last and most general route. controller and action default to Home and Inbox, so
            // / reaches Home.Inbox, and page is an optional third segment. One-segment paths never
            // get here because FriendlyName takes them first. The constraint rejects any
            // controller value starting with api or lfauth, in any case, and \w* allows only
            // letters, digits and underscores, so neither api/x/y nor my-app/x matches here.
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{page}",
                defaults: new { controller = "Home", action = "Inbox", page = UrlParameter.Optional },
                constraints: new { controller = @"^\b(?!(api|lfauth))\w*\b$" }
            );
        }
    }
}
