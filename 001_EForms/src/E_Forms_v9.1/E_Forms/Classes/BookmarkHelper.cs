/*
 * Stores and reads back the signed-in user's home-page bookmark as a JSON object with "index" and
 * "search" keys. SaveBookmark chooses the index from the referring URL's path, serializes it with
 * the search text, writes the JSON to the user profile under the identity's SID and returns it.
 * GetBookmark reads the same profile field by SID and turns it back into a dictionary. Both
 * methods cast HttpContext.Current.User.Identity to ObnevioIdentity, so they throw if the identity
 * is of any other type.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;

namespace E_Forms.Classes
{
    public static class BookmarkHelper
    {
        public static string SaveBookmark(Uri urlreferer, string search)
        {
            ObnevioIdentity id = (ObnevioIdentity)HttpContext.Current.User.Identity;
            string action = urlreferer.AbsolutePath;
            // The checks run in order, so a path containing both "Tasks" and "Reports" maps to
            // MyTasks. A path matching none of them keeps Manage. Contains is case-sensitive.
            BookmarkIndex inx = BookmarkIndex.Manage;
            if(action.Contains("Tasks"))
            {
                inx = BookmarkIndex.MyTasks;
            }
            else if(action.Contains("Instances"))
            {
                inx = BookmarkIndex.MyInstances;
            }
            else if(action.Contains("Reports"))
            {
                inx = BookmarkIndex.MyReports;
            }

            Dictionary<string, string> bookMarkElements = new Dictionary<string, string>();
            bookMarkElements.Add("index", inx.ToString());
            bookMarkElements.Add("search", search);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            string jsonString = serializer.Serialize(bookMarkElements);

            cf_user_profile.UpdateHomePageBySID(FormsAppContext.Current, id.SID, jsonString);
            return jsonString;
        }

        public static Dictionary<string, string> GetBookmark()
        {
            ObnevioIdentity id = (ObnevioIdentity)HttpContext.Current.User.Identity;
            string homepage = cf_user_profile.GetHomePageBySID(FormsAppContext.Current, id.SID);
            // Stays null, not an empty dictionary, when no home page is stored.
            Dictionary<string, string> bookMarkElements = null;

            if(!string.IsNullOrEmpty(homepage))
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                bookMarkElements = serializer.Deserialize<Dictionary<string, string>>(homepage);
            }

            return bookMarkElements;
        }
    }
}
