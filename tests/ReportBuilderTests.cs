/*
 * Drives a process's instance list model and the report builder controller inside a hosted
 * request, signed in as a test user. Report runs a path through the real route table, finds the
 * action with MVC's descriptor and executes it with hand-made parameters. It turns content results
 * into JSON tokens and returns thrown exceptions as values, so tests can assert on either. Save
 * posts a new report for the base class's process with fixed columns, sort, filter and one viewer.
 * The tests then load, list, name-check and delete reports as users with and without the data
 * admin role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms;
using E_Forms.Controllers;
using E_Forms.Models.ViewModels.BusinessProcess;
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The instance list of a business process (BPInstanceModel) and the custom report builder (BPResultViewController).</summary>
    public class ReportBuilderTests : DashboardTestBase
    {
        [Fact]
        public void InstanceListPagesTheProcessInstancesSortedWithTheUsersRights()
        {
            var user = Viewer("lister");
            ProcessRole(user, "data admin");
            // The titles are created out of order, so the list's sorting is tested.
            foreach (var title in new[] { "b", "c", "a" })
            {
                Instance(title, DateTime.UtcNow, user);
            }
            HostedRequest.Run(() =>
            {
                WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id));
                // The asserts below show what this call yields: three instances are split two per
                // page, giving 2 pages, and the first page holds the titles sorted ascending.
                var model = new BPInstanceModel(bp.bp_id, 0, 1, 2, "", "title", true, "UTC");
                // The JSON pieces are joined into one string so the paging fragment can be
                // searched for as text.
                var list = string.Join(",", model.BPListGeneralInfoJsStrings());
                Assert.Equal(new[] { "a" + tag, "b" + tag }, model.BPList.Select(i => i.title));
                Assert.Contains("\"pagingInfo\":{\"totalPage\":2,\"totalCount\":3}", list);
                // The data admin role makes the user an admin of the list but gives no right to
                // delete instances, and the process has no forms.
                var info = model.BPInfo(user.sid, user.username).ToString();
                Assert.Contains("\"isAdmin\":true", info);
                Assert.Contains("\"canDeleteInstances\":false", info);
                Assert.Contains("\"forms\":[]", info);
            });
        }
    
        /// <summary>Runs the report builder's action that routing finds for <paramref name="path"/>, as the user, with the parameters.</summary>
        private object Report(cf_users user, string path, string method, Dictionary<string, object> parameters)
        {
            object result = null;
            HostedRequest.Run(() =>
            {
                // The principal of the started request is passed into the routed context, so the
                // controller sees the signed-in user.
                HttpContext http = WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id));
                var routes = new RouteCollection();
                RouteConfig.RegisterRoutes(routes);
                var httpContext = new BusinessProcessScreensTests.Context(new BusinessProcessScreensTests.Request(path, method), http.User);
                var routeData = routes.GetRouteData(httpContext);
                var controller = new BPResultViewController();
                controller.ControllerContext = new ControllerContext(new RequestContext(httpContext, routeData), controller);
                var action = new ReflectedControllerDescriptor(typeof(BPResultViewController)).FindAction(controller.ControllerContext, (string)routeData.Values["action"]);
                try
                {
                    result = action.Execute(controller.ControllerContext, parameters);
                    // A ContentResult's text is parsed as JSON. Any other result, such as the
                    // string "ok", is returned unchanged.
                    result = result is ContentResult content ? JToken.Parse(content.Content) : result;
                }
                catch (Exception ex)
                {
                    // The exception is kept as the result rather than rethrown, so tests can
                    // assert its type.
                    result = ex;
                }
            });
            return result;
        }

        /// <summary>
        /// A null viewId makes this a new report. Columns are ordered by Rank: column 5 has rank 0
        /// and comes before column 1 with rank 1, which the load test reads back as STARTDATE,
        /// INSTANCENAME. The cast to JObject throws InvalidCastException if the action threw
        /// instead.
        /// </summary>
        private JObject Save(cf_users builder, string name, cf_users reader, string attributesGroups = "[]")
        {
            return (JObject)Report(builder, "reporting/default", "POST", new Dictionary<string, object>
            {
                { "viewId", null }, { "subViewId", null }, { "name", name },
                { "columns", "[{\"RegularColumnId\":1,\"Rank\":1},{\"RegularColumnId\":5,\"Rank\":0}]" },
                { "sorts", "[{\"RegularColumnId\":1,\"Direction\":1}]" },
                { "filters", "{\"rootOperator\":{\"operator\":\"AND\",\"children\":[{\"regularColumnId\":\"INSTANCENAME\",\"comparison\":\"contains\",\"value\":\"a\"}]}}" },
                { "users", new ViewUserList { new ViewUser { tp = "u", vl = reader.sid } } },
                { "externalUrl", "" }, { "groupBy", "[]" }, { "aggregations", "[]" }, { "reportType", 0 }, { "chartInfo", "[]" }, { "alsoByYear", false },
                { "bpList", "[{\"Id\":" + bp.bp_id + "}]" }, { "styleJson", "" }, { "attributesGroups", attributesGroups }, { "includeArchivedInst", true },
                { "copy", false }, { "IdToCopy", null }, { "edit", false }
            });
        }

        [Fact]
        public void SavedReportLoadsBackWithItsPartAndViewers()
        {
            var builder = Viewer("builder");
            ProcessRole(builder, "data admin");
            var reader = Viewer("reader");
            // The name is padded with spaces, and the load below expects it trimmed.
            var saved = Save(builder, "  report " + tag + "  ", reader);
            int viewId = (int)saved["ViewId"];
            Assert.True(viewId > 0);

            // A GET with an id loads that single report.
            var loaded = (JObject)Report(builder, "reporting/default", "GET", new Dictionary<string, object> { { "id", viewId }, { "bpid", null }, { "subViewId", null } });
            Assert.Equal("report " + tag, (string)loaded["Name"]);
            Assert.Equal(reader.sid, (string)loaded["Users"][0]["vl"]);
            var part = loaded["SubViews"].Single();
            Assert.Equal(new[] { "STARTDATE", "INSTANCENAME" }, part["columns"].Select(c => ((ReportRegularColumnName)(int)c["RegularColumnId"]).ToString()));
            Assert.Equal("a", (string)part["filter"]["rootOperator"]["children"][0]["value"]);

            // the process's reports: its default one (the user's shown columns, one part), then the saved one
            var reports = Assert.IsType<JArray>(Report(builder, "reporting/default", "GET", new Dictionary<string, object> { { "id", null }, { "bpid", bp.bp_id }, { "subViewId", null } }));
            // The default report has exactly one part.
            Assert.Single(reports[0]["SubViews"]);
            Assert.Contains(reports, r => (int)r["ViewId"] == viewId);

            var model = new ViewProfile();
            // The sort column comes from the saved sort on column 1, which is INSTANCENAME.
            model.GetDataFromDbIncludeDefault(app, builder.sid, bp.bp_id, viewId);
            Assert.Equal("INSTANCENAME", model.SortColumn);
            Assert.False(model.Sorted);
        }
    
        [Fact]
        public void ReportNameIsTakenUntilADataAdministratorDeletesTheReport()
        {
            var builder = Viewer("owner");
            ProcessRole(builder, "data admin");
            var other = Viewer("other");
            // A number variable is saved now so that its attribute_id exists for the group JSON
            // below.
            var variable = app.GetPersistenceContext().cf_bp_dataset.Add(new cf_bp_dataset { attribute_name = "Amount", attribute_type = "number", process_id = process.process_id,
                member = new member { name = "Amount", parent_entity = new entity { name = "e" + tag, @namespace = "ns" } } });
            app.GetPersistenceContext().SaveChanges();
            var groupId = Guid.NewGuid();
            // The variable group gets a known GUID so it can be deleted by that id.
            var saved = Save(builder, "taken " + tag, other, "[{\"attributesGroupingId\":\"" + groupId + "\",\"name\":\"amounts\",\"attributeIds\":[" + variable.attribute_id + "]}]");
            int viewId = (int)saved["ViewId"];
            // only a data administrator of the report's processes deletes its variable groups and parts
            var group = new Dictionary<string, object> { { "agkId", groupId } };
            // The part id is taken from the first part in the save response.
            var part = new Dictionary<string, object> { { "subViewId", (int)saved["SubViews"][0]["subViewId"] } };
            Assert.IsType<QuaraZo.CommonUtils.Exceptions.LFFormsException>(Report(other, "BPResultView/PostIndexAttributesGroupingKeyDelete", "POST", group));
            Assert.IsType<QuaraZo.CommonUtils.Exceptions.LFFormsException>(Report(other, "BPResultView/PostIndexSubViewDelete", "POST", part));
            Assert.Equal("ok", Report(builder, "BPResultView/PostIndexAttributesGroupingKeyDelete", "POST", group));
            Assert.Equal("ok", Report(builder, "BPResultView/PostIndexSubViewDelete", "POST", part));
            // The name differs from the saved one only in letter case, and it still counts as
            // taken, so the name check ignores case.
            var available = new Dictionary<string, object> { { "name", "TAKEN " + tag } };
            Assert.False((bool)((JObject)Report(builder, "BPResultView/IsNameAvailable", "GET", available))["d"]);

            var delete = new Dictionary<string, object> { { "ids", new List<int> { viewId } } };
            Assert.IsType<QuaraZo.CommonUtils.Exceptions.LFFormsException>(Report(other, "reporting/PostIndexDelete", "POST", delete));
            Assert.Equal("ok", Report(builder, "reporting/PostIndexDelete", "POST", delete));
            // Once the report is deleted, its name can be used again.
            Assert.True((bool)((JObject)Report(builder, "BPResultView/IsNameAvailable", "GET", available))["d"]);
        }
    }
}
