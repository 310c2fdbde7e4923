/*
 * Inside HostedRequest.Run, builds an HttpContext for Home/Instances whose user has a fresh SID.
 * It checks that no bookmark exists, saves the Instances URL with a search, and reads the bookmark
 * back as index MyInstances with that search.
 */
using System;
using System.Web;
using E_Forms.Classes;
using QuaraZo.CommonUtils;
using Xunit;

namespace Tests
{
    /// <summary>The list a user bookmarks as home page (its page and search), kept in the user's profile.</summary>
    public class BookmarkHelperTests
    {
        [Fact]
        public void TheBookmarkedListAndSearchAreTheUsersHomePage()
        {
            string sid = "S-1-7-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var app = new E_Forms.Infrastructure.FormsAppContext();
            // Clearing locally tracked profiles keeps a profile cached by an earlier test from
            // answering GetBookmark.
            app.GetPersistenceContext().cf_user_profile.Local.Clear();
            HostedRequest.Run(() =>
            {
                HttpContext.Current = new HttpContext(new HostedRequest("Home/Instances", "", new System.IO.StringWriter()))
                {
                    User = new System.Security.Principal.GenericPrincipal(new ObnevioIdentity("bookmarker", "code", sid), new string[0])
                };
                // The test's app context is placed in the request's Items under that key, so the
                // request uses this context.
                HttpContext.Current.Items["E_Forms.Infrastructure.FormsAppContext"] = app;
                Assert.Null(BookmarkHelper.GetBookmark());
                BookmarkHelper.SaveBookmark(new Uri("http://localhost/Home/Instances"), "status:open");
                var bookmark = BookmarkHelper.GetBookmark();
                // The saved path Home/Instances is expected to come back as the index name
                // MyInstances.
                Assert.Equal("MyInstances", bookmark["index"]);
                Assert.Equal("status:open", bookmark["search"]);
            });
        }
    }
}
