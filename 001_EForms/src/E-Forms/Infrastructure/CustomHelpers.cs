using System;
using System.Web;
using System.Web.Mvc.Ajax;
using System.Web.Mvc.Html;
using System.Web.Mvc;
using System.Text;
using System.Web.Routing;
using QuaraZo.CommonUtils;

namespace E_Forms.Infrastructure
{
    public static class CustomHelpers
    {
        private const String KEY_PAGE = "page";

        private const String SPACE = "&nbsp";

        #region Paging

        /// <summary>
        /// Renders First/Prev links, a window of 1-based page numbers and Next/Last links, joined
        /// by &amp;nbsp. The current page is a span, not a link.
        /// </summary>
        public static MvcHtmlString Paging(
            this HtmlHelper helper,
            Int32 currentPage,
            Int32 totalPage,
            Int32 pagingShownCount,
            String action,
            String controller,
            object routeValuesObject)
        {
            var routeValues = new RouteValueDictionary(routeValuesObject);
            var urlHelper = new UrlHelper(helper.ViewContext.RequestContext);
            StringBuilder result = new StringBuilder();

            // The First link reuses whatever page value is present here. 1 is added only when the
            // caller supplied none.
            if (!routeValues.ContainsKey(KEY_PAGE))
            {
                routeValues.Add(KEY_PAGE, 1);
            }

            if (currentPage != 1)
            {
                result.Append(GetHyperLink(urlHelper, FormsResource.Properties.Resources.STR_FIRST, action, controller, routeValues));
                result.Append(SPACE);
            }

            if (currentPage > 1)
            {
                routeValues[KEY_PAGE] = currentPage - 1;
                result.Append(GetHyperLink(urlHelper, FormsResource.Properties.Resources.STR_PREV_PAGE, action, controller, routeValues));
                result.Append(SPACE);
            }

            // calculate the paging navi
            Int32 start, end;
            // Rounds up: a shown count of 5 gives 3, and 4 gives 2.
            Int32 pagingHalfWidth = (pagingShownCount + 1) / 2;

            // number of pages to be shown less than shown count
            if (currentPage <= pagingShownCount)
            {
                // Example: shown 5, total 20, current 5 gives pages 2 to 6.
                if (currentPage == pagingShownCount && totalPage > pagingShownCount)
                {
                    end = pagingShownCount + 1;
                    start = 2;
                }
                else
                {
                    // Example: shown 5, current 3 gives 1 to 5 with total 20, and 1 to 3 with
                    // total 3.
                    start = 1;
                    end = totalPage < pagingShownCount ? totalPage : pagingShownCount;
                }
            }
            // number of pages is larger than shown count and current page is near till end
            else if (currentPage > pagingShownCount && currentPage <= totalPage - pagingShownCount)
            {
                // Example: shown 5, current 10 gives 7 to 13. That is 2*half+1 numbers, more than
                // pagingShownCount.
                start = currentPage - pagingHalfWidth;
                end = currentPage + pagingHalfWidth;
            }
            // number of pages is larger than shown count and we are near the end
            else
            {
                // Example: total 20, shown 5, current 18 gives 16 to 20. Total 7, current 6 gives
                // 3 to 7.
                int remain = totalPage - pagingShownCount + 1;
                start = remain > 1 ? remain : 1;
                end = totalPage;
            }

            for (Int32 i = start; i <= end; i++)
            {
                if (i == currentPage)
                {
                    var tag = new TagBuilder("span");
                    tag.SetInnerText(i.ToString());

                    result.Append(tag.ToString());
                    result.Append(SPACE);
                }
                else
                {
                    routeValues[KEY_PAGE] = i;
                    result.Append(GetHyperLink(urlHelper, i.ToString(), action, controller, routeValues));
                    result.Append(SPACE);
                }
            }

            if (currentPage < totalPage)
            {
                routeValues[KEY_PAGE] = currentPage + 1;
                result.Append(GetHyperLink(urlHelper, FormsResource.Properties.Resources.STR_NEXT_PAGE, action, controller, routeValues));
                result.Append(SPACE);
            }

            if (currentPage != totalPage)
            {
                routeValues[KEY_PAGE] = totalPage;
                result.Append(GetHyperLink(urlHelper, FormsResource.Properties.Resources.STR_LAST, action, controller, routeValues));
            }

            return MvcHtmlString.Create(result.ToString());
        }

        /// <summary>
        /// The URL is built from routeValues at call time, so each link reflects the page value set
        /// just before the call. SetInnerText HTML-encodes the text.
        /// </summary>
        private static String GetHyperLink(UrlHelper urlhelper, String pageText, String action, String controller, RouteValueDictionary routeValues)
        {
            var tag = new TagBuilder("a");
            var url = urlhelper.Action(action, controller, routeValues);
            tag.MergeAttribute("href", url);
            tag.SetInnerText(pageText);
            return tag.ToString();
        }
        #endregion

        #region ActionImageLink

        /// <summary>
        /// Html helper, generate a image link
        /// </summary>
        /// <param name="imageUrl">image url</param>
        /// <param name="altText">image alternative text</param>
        /// <param name="actionName">action name</param>
        /// <param name="controller">controller</param>
        /// <param name="routeValues">route values</param>
        /// <param name="htmlAttributes">html attributes of the inner anchor tag</param>
        public static MvcHtmlString ActionImageLink(
            this HtmlHelper helper,
            string imageUrl,
            string altText,
            string actionName,
            string controller,
            object routeValues,
            object htmlAttributes)
        {
            var img = new TagBuilder("img");
            img.MergeAttribute("src", imageUrl);
            img.MergeAttribute("alt", altText);

            // The link text is a placeholder that is swapped for the img markup afterwards, so the
            // image is not encoded as text. Every occurrence of the placeholder in the rendered
            // anchor is replaced.
            return new MvcHtmlString(helper.ActionLink("[replaceme]", actionName, controller, routeValues, htmlAttributes)
                                            .ToHtmlString()
                                            .Replace("[replaceme]", img.ToString(TagRenderMode.SelfClosing))
                                            );
        }

        /// <summary>
        /// Ajax helper, generate a image link.
        /// </summary>
        /// <param name="imageUrl">image url</param>
        /// <param name="altText">image alternative text</param>
        /// <param name="actionName">action name</param>
        /// <param name="controller">controller</param>
        /// <param name="routeValues">route values</param>
        /// <param name="htmlAttributes">html attributes of the inner anchor tag</param>
        public static MvcHtmlString ActionImageLink(
            this AjaxHelper helper,
            string imageUrl,
            string altText,
            string actionName,
            string controller,
            object routeValues,
            AjaxOptions ajaxOptions,
            object htmlAttributes)
        {
            var img = new TagBuilder("img");
            img.MergeAttribute("src", imageUrl);
            img.MergeAttribute("alt", altText);

            return new MvcHtmlString(helper.ActionLink("[replaceme]", actionName, controller, routeValues, ajaxOptions, htmlAttributes)
                                            .ToHtmlString()
                                            .Replace("[replaceme]", img.ToString(TagRenderMode.SelfClosing))
                                            );
        }
        #endregion

        /// <summary>
        /// Null or empty gives "-". A longer value is cut to maxLength characters before encoding,
        /// then "..." is added: "abcdef" with 3 gives "abc...". A negative maxLength makes
        /// Substring throw.
        /// </summary>
        public static MvcHtmlString ShowFieldValue(this HtmlHelper helper, String fieldValue, Int32 maxLength)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return new MvcHtmlString("-");
            }

            if (fieldValue.Length > maxLength)
            {
                return new MvcHtmlString(HttpUtility.HtmlEncode(fieldValue.Substring(0, maxLength)) + "...");
            }
            return new MvcHtmlString(HttpUtility.HtmlEncode(fieldValue));
        }

        /// <summary>
        /// Call a form api for each page
        /// </summary>
        /// <param name="helper">The Helper instance</param>
        /// <param name="url">Form API Url</param>
        /// <returns>The html for that Form API</returns>
        public static HtmlString CallFormApi(this HtmlHelper helper, string url)
        {
            // The response body is inserted into the page without encoding.
            return helper.Raw(WebCommonCtrls.RestApiClientHelper.Get(url)) as HtmlString;
        }

        /// <summary>
        /// Converts a string to an HtmlString. This will just call the Razor method, except replacing the " character with \"
        /// </summary>
        /// <param name="helper">The Helper instance</param>
        /// <param name="text">The string being converted into an HtmlString</param>
        /// <returns>An HTML string with the double quotes escaped</returns>
        public static HtmlString AsHtmlString(this HtmlHelper helper, string text)
        {
            // Only double quotes are escaped. Backslashes and everything else pass through
            // unchanged, and a null text throws NullReferenceException.
            return helper.Raw(text.Replace("\"", "\\\"")) as HtmlString;
        }
    }
}
