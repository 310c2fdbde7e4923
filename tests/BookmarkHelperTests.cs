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
            // a request of the application at "/" (the tests' folder), as the host makes one: System.Web reads its configuration
            object vpath = AppDomain.CurrentDomain.GetData(".appVPath"), ppath = AppDomain.CurrentDomain.GetData(".appPath");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            var app = new E_Forms.Infrastructure.FormsAppContext();
            app.GetPersistenceContext().cf_user_profile.Local.Clear();
            HttpContext.Current = new HttpContext(new AttachmentUploadTests.Request("Home/Instances", "", new System.IO.StringWriter(), null, null))
            {
                User = new System.Security.Principal.GenericPrincipal(new ObnevioIdentity("bookmarker", "code", sid), new string[0])
            };
            HttpContext.Current.Items["E_Forms.Infrastructure.FormsAppContext"] = app;
            try
            {
                Assert.Null(BookmarkHelper.GetBookmark());
                BookmarkHelper.SaveBookmark(new Uri("http://localhost/Home/Instances"), "status:open");
                var bookmark = BookmarkHelper.GetBookmark();
                Assert.Equal("MyInstances", bookmark["index"]);
                Assert.Equal("status:open", bookmark["search"]);
            }
            finally
            {
                HttpContext.Current = null;
                AppDomain.CurrentDomain.SetData(".appVPath", vpath);
                AppDomain.CurrentDomain.SetData(".appPath", ppath);
            }
        }
    }
}
