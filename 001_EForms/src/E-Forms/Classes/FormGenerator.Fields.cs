/*
 * Turns a form's field list into HTML markup, along with the data that markup needs. ConvertTokens
 * resolves attribute tokens in each field's label, tooltip, sublabel and help text, and in the
 * form description, against an XML document, using the user that GetSubmitterUser picks.
 * Generation walks _form.Fields through a shared cursor (_index and _token) that GetToken advances
 * and SeekIndex sets. The label and field builders read the current _token, and GenGeolocation
 * moves the cursor itself to consume child fields up to a "geolocation-end" marker. Other helpers
 * parse extended-property strings and work out how many rows a repeatable table column renders
 * from draft and stored data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.FormsModel.AttributeTokens;
using QuaraZo.Routing;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using FormsResource.Properties;
using FormsModel.SharedContracts;

namespace E_Forms.Classes
{
    public partial class FormGenerator
    {
        /// <summary>
        /// Returns exactly two labels, previous first and next second, for a page-break field. When
        /// SubLabel is non-empty it is read as JSON and its prevLabel and nextLabel properties are
        /// used. A null field or an empty SubLabel falls back to the resource defaults.
        /// </summary>
        private List<string> GetPaginationLabel(Field f)
        {
            List<string> tabNames = new List<string>();

            if(f != null && !string.IsNullOrEmpty(f.SubLabel))
            {
                // MaxJsonLength is raised to int.MaxValue so that a long SubLabel does not hit the
                // serializer's default length limit.
                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                js.RegisterConverters(new[] { new DynamicJsonConverter() });
                dynamic fieldSubLabel = js.Deserialize(f.SubLabel, typeof(object));
                tabNames.Add((string)fieldSubLabel.prevLabel);
                tabNames.Add((string)fieldSubLabel.nextLabel);
            }
            else
            {
                tabNames.Add(FormsResource.Properties.Resources.STR_PAGE_BREAK_PREV);
                tabNames.Add(FormsResource.Properties.Resources.STR_PAGE_BREAK_NEXT);
            }
            return tabNames;
        }
        public string UniqueId { get; private set; }
        /// <summary>
        /// Rewrites Label, ToolTip, SubLabel and Helptext of every field in _form.Fields in place,
        /// and the "desc" entry of _defaultFormSettings, by resolving tokens against usedXml. A
        /// null usedXml leaves everything untouched. The label and field builders below read the
        /// values written here.
        /// </summary>
        private void ConvertTokens(XmlDocument usedXml, TokenUserToUse userToken)
        {
            if (usedXml == null)
            {
                return;
            }
            // This user is passed to every parse call. With SubmissionUser it is looked up from
            // the routing XML; otherwise it is the logged-on user.
            cf_users submitterUser = GetSubmitterUser(userToken);
            var po = new ParseTokenOptions
            {
                StepName = _routingStepName,
                StepId = _wfStepNum,
            };
            // A form with no process record yields process id 0, which is still passed to the name
            // lookup and to every field's parsing info.
            var processId = cf_bp_processes.GetProcessByFormId(FormsAppContext.Current, _form.FormId)?.bp_id ?? 0;
            var bpName = cf_business_processes.GetBusinessProcessNameByBpId(FormsAppContext.Current, processId);

            foreach (var f in _form.Fields)
            {
                // The parsing info is rebuilt for each field so that every call carries that
                // field's id together with the process id and name, in HTML mode.
                AttributeTokenParsingInfo attributeTokenParsingInfo = new AttributeTokenParsingInfo(AttributeTokenParsingMode.Html, parsingFieldId: f.FieldId, processId, bpName);
                // Custom HTML blocks differ from other fields in one argument only: the eleventh
                // argument is false for them and true for every other type.
                if (f.Type == "custom")
                {
                    f.Label = AttributeToken.Current.ParseTokensEncoded(usedXml, f.Label, submitterUser, false, _timezone, -1, ConvertToLocalDateFormat.UseTimeZoneCode, true, false, null, false, po, userToken == TokenUserToUse.RetainUserToken, false, 0, CultureInfo.CurrentCulture.Name == "th-TH", true, attributeTokenParsingInfo);
                }
                else
                {
                    f.Label = AttributeToken.Current.ParseTokensEncoded(usedXml, f.Label, submitterUser, false, _timezone, -1, ConvertToLocalDateFormat.UseTimeZoneCode, true, false, null, true, po, userToken == TokenUserToUse.RetainUserToken, false, 0, CultureInfo.CurrentCulture.Name == "th-TH", true, attributeTokenParsingInfo);
                }

                // Tables and collections copy the raw SubLabel into ToolTip before SubLabel itself
                // is parsed below, so their tooltip holds the unparsed text.
                if (f.Type == "table" || f.Type == "collection")
                {
                    f.ToolTip = f.SubLabel;
                }
                else
                {
                    f.ToolTip = AttributeToken.Current.ParseTokensEncoded(usedXml, f.ToolTip, submitterUser, false, _timezone, -1, ConvertToLocalDateFormat.UseTimeZoneCode, true, false, null, true, po, userToken == TokenUserToUse.RetainUserToken, false, 0, CultureInfo.CurrentCulture.Name == "th-TH", true, attributeTokenParsingInfo);
                }

                // SafeProcessJsonString receives the parse call as a delegate and is told whether
                // the field is a page break. For tables and collections the ninth argument of that
                // call becomes true.
                f.SubLabel = JsonStringUtil.SafeProcessJsonString(f.SubLabel, overrideJsonProcess: r => AttributeToken.Current.ParseTokensEncoded(usedXml, r, submitterUser, false, _timezone, -1, ConvertToLocalDateFormat.UseTimeZoneCode, true, f.Type == "table" || f.Type == "collection", null, true, po, userToken == TokenUserToUse.RetainUserToken, false, 0, CultureInfo.CurrentCulture.Name == "th-TH", true, attributeTokenParsingInfo), isPageBreak: f.Type == "pagebreak");

                f.Helptext = AttributeToken.Current.ParseTokensEncoded(usedXml, f.Helptext, submitterUser, false, _timezone, -1, ConvertToLocalDateFormat.UseTimeZoneCode, true, false, null, true, po, userToken == TokenUserToUse.RetainUserToken, false, 0, CultureInfo.CurrentCulture.Name == "th-TH", true, attributeTokenParsingInfo);
            }
            //desc
            var desc = AttributeToken.Current.ParseTokensEncoded(usedXml, _defaultFormSettings["desc"].ToString(), submitterUser, false, _timezone, -1, ConvertToLocalDateFormat.UseTimeZoneCode, true, false, null, true, po, userToken == TokenUserToUse.RetainUserToken, false, 0, CultureInfo.CurrentCulture.Name == "th-TH", true);
            // The description is parsed without field-specific info. Any curly braces left
            // unbalanced afterwards are then written as character references instead of raw
            // braces.
            _defaultFormSettings["desc"] = RemoveMisMatchedBrackets(desc);
        }

        /// <summary>
        /// Starts from LogonUser. Only for SubmissionUser does it read the submitter SID from
        /// _routingXml, falling back to the initiator SID when no submitter SID is found. When
        /// neither SID is present, LogonUser is kept.
        /// </summary>
        protected cf_users GetSubmitterUser(TokenUserToUse userToken)
        {
            cf_users submitterUser = LogonUser;
            if (userToken == TokenUserToUse.SubmissionUser)
            {
                IConditionParser cp = new ConditionParser();
                var submitterSid = cp.GetSingleStringValue(_routingXml, "/" + NoTranslate.STR_XPATH_SUBMITTER_USER_SID);
                if (submitterSid != null)
                {
                    // The lookup result replaces LogonUser directly, whatever it returns.
                    submitterUser = cf_users.GetSingleUserBySid(FormsAppContext.Current, submitterSid);
                }
                else
                {
                    var initiatorSid = cp.GetSingleStringValue(_routingXml, "/" + NoTranslate.STR_XPATH_INITIATOR_USER_SID);
                    if (initiatorSid != null)
                    {
                        submitterUser = cf_users.GetSingleUserBySid(FormsAppContext.Current, initiatorSid);
                    }
                }
            }
            return submitterUser;
        }

        /// <summary>
        /// Replaces every curly brace that has no partner with a numeric character reference and
        /// keeps balanced pairs as they are. Example: "a}{b{c}" becomes "a&amp;#125&amp;#123b{c}".
        /// The first '}' has nothing open, the first '{' is never closed, and "{c}" pairs up.
        /// </summary>
        private string RemoveMisMatchedBrackets(string input)
        {
            // Each entry holds a position and whether the brace there opens. The entries left
            // after the first pass are exactly the unmatched braces.
            Stack<Tuple<int, bool>> unmatched = new Stack<Tuple<int, bool>>();

            //1st pass: find out all the mis-matched open and close curly brackets
            for (int i = 0; i < input.Length; i++)
            {
                var c = input[i];
                if (c == '{')
                {
                    unmatched.Push(Tuple.Create(i, true));
                }
                if (c == '}')
                {
                    if (unmatched.Count != 0)
                    {
                        // A '}' closes the nearest '{' on top of the stack. If the top is itself
                        // an unmatched '}', or the stack is empty, this '}' is unmatched too.
                        if (unmatched.Peek().Item2)//found corresponding close curly ('{' found before)
                        {
                            unmatched.Pop();
                        }
                        else//this char is a close curly without corresponding open curly
                        {
                            unmatched.Push(Tuple.Create(i, false));
                        }
                    }
                    else//empty stack
                    {
                        unmatched.Push(Tuple.Create(i, false));
                    }
                }
            }

            //2nd pass: replace all the mis-matched open and close curly brackets
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                var c = input[i];
                // A linear search over the leftover entries runs for each character, so this pass
                // costs the string length times the number of unmatched braces.
                var tuple = unmatched.FirstOrDefault(t => t.Item1 == i);
                if (tuple != null)
                {
                    // Item2 true marks an opening brace, written as &#123; a closing brace is
                    // written as &#125.
                    string s = (tuple.Item2 == true ? "&#123" : "&#125");
                    sb.Append(s);
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the FormLogo for a theme id. int.Parse throws on a non-numeric id, and
        /// FormLogo.Null is returned when no theme has that id. If the theme's show column names
        /// another existing theme, that theme's data is used instead. The image URL comes from the
        /// stored logo file when logo_id is set; otherwise it comes from previewUrl or from the
        /// Logo value in the theme JSON.
        /// </summary>
        public static FormLogo GenerateLogo(String ApplicationPath, String id, String previewUrl="")
        {
            using (LFFormsEntities dc = new LFFormsEntities())
            {
                var themeId = int.Parse(id);
                cf_theme selectedTheme = dc.cf_theme.FirstOrDefault(t => t.id == themeId);
                string altText = "";
                if (selectedTheme != null)
                {
                    if (selectedTheme.show != null)
                    {
                        // get show theme
                        cf_theme showTheme = dc.cf_theme.FirstOrDefault(t => t.id == selectedTheme.show);
                        if (showTheme != null)
                        {
                            // update show theme instead of the default theme
                            selectedTheme = showTheme;
                        }
                    }

                    // The theme JSON is read with regular expressions rather than being
                    // deserialized, and each pattern takes its first match.
                    String ThemeCSS = selectedTheme.json;
                    string img = "";

                    if (selectedTheme.logo_id != null)
                    {
                        // A stored logo is served through the file router handler by its unique
                        // id, and its file name, when present, becomes the fallback alt text.
                        img = ApplicationPath + "/Handlers/FileRouter.ashx?guid=" + selectedTheme.logo.unique_id;
                        if (selectedTheme.logo.file_table != null)
                        {
                            altText = selectedTheme.logo.file_table.file_name;
                        }
                    }
                    else
                    {
                        // An empty previewUrl means the Logo value is taken from the theme JSON. A
                        // leading '~' marks an application-relative path, e.g. "~/img/a.png" with
                        // ApplicationPath "/Forms" becomes "/Forms/img/a.png".
                        img = previewUrl == "" ? Regex.Match(ThemeCSS, "Logo\":\"([\\w\\W]+?)\",").Groups[1].Value : previewUrl;
                        if (img.Length > 0 && img[0] == '~')
                        {
                            img = ApplicationPath + img.Substring(1);
                        }
                    }

                    // size stays an empty string when the JSON has no numeric LogoSize.
                    string size = Regex.Match(ThemeCSS, "LogoSize\":(\\d+)(,?)").Groups[1].Value;

                    // Match.Index is 0 when nothing matches, so right is 0 unless a "right"
                    // LogoPosition is found. In that case it holds the match position, which
                    // FormLogo receives as is.
                    int right = Regex.Match(ThemeCSS, "LogoPosition\":\"right\"(,?)").Index;

                    // AlternativeLogoName
                    var isAltNameFound = Regex.Match(ThemeCSS, "AlternativeLogoName\":\"(.*?)\"");
                    string altName = isAltNameFound.Groups[1].Value;
                    // A missing or empty AlternativeLogoName falls back to the stored file name,
                    // which is empty for logos taken from the JSON or previewUrl.
                    if (string.IsNullOrEmpty(altName))
                    {
                        altName = altText;
                    }

                    FormLogo logo = new FormLogo(right, size, img, altName);
                    return logo;
                }
            }
            return FormLogo.Null;
        }
        #region Form generation
        /// <summary>
        /// Advances the shared cursor by loading the next field into _token. Once the last field
        /// has been consumed it sets _token to null instead, and GenGeolocation's loop relies on
        /// that null. In editing mode it also records the largest FieldId seen in _maxId.
        /// </summary>
        protected void GetToken()
        {
            if (_index + 1 < _form.Fields.Count)
            {
                _token = _form.Fields[++_index];
                if (_isEditingMode && _token.FieldId > _maxId) _maxId = _token.FieldId;
            }
            else
            {
                _token = null;
            }
        }

        /// <summary>
        /// Repositions the cursor. An index at or past the field count is ignored and leaves _index
        /// and _token unchanged.
        /// </summary>
        protected void SeekIndex(int idx)
        {
            if (idx < _form.Fields.Count)
            {
                _token = _form.Fields[idx];
                _index = idx;
            }
        }

        /// <summary>
        /// Maps a field type code to a readable name and wraps it in a screen-reader-only span that
        /// is appended to labels. Unknown codes pass through unchanged, e.g. "date" gives "field
        /// type date".
        /// </summary>
        private string GetFieldType(string tokenType)
        {
            string fieldType = string.Empty;
            //this method will walk you through labels in the designer. It will be added to the label of the question
            switch (tokenType)
            {
                case "text":
                    fieldType = "single line";
                    break;
                case "longtext":
                    fieldType = "multi line";
                    break;
                case "doc":
                    fieldType = "file upload";
                    break;
                case "select":
                    fieldType = "drop-down";
                    break;
                case "custom":
                    fieldType = "custom html";
                    break;
                case "radio":
                    fieldType = "radio button";
                    break;
                default:
                    fieldType = tokenType;
                    break;
            }
            return "<span class='screen-reader-legend'>field type " + fieldType + "</span>";
        }
        /// <summary>
        /// Builds the label element for the current _token. A repeator above 0 appends "(n)" to the
        /// id suffix, e.g. FieldId 12 with repeator 3 gives id FieldLabel12(3) and
        /// for="Field12(3)".
        /// </summary>
        private string GencfLabel(int repeator = 0)
        {
            if (_token.Type == "custom") return ""; //cf-label should not be shown for HTML block

            string sRequired = string.Empty;
            // In editing mode the required span is emitted for every field, holding "*" only when
            // the field is required.
            if (_isEditingMode || _token.IsRequired)
            {
                sRequired = "<span class=\"cf-required\">" + (_token.IsRequired ? "*" : "") + "</span>";
            }

            string sToolTip = string.Empty;
            if (!string.IsNullOrEmpty(_token.ToolTip))
            {
                // The tooltip is HTML-encoded because it goes into an attribute, while the label
                // text is inserted as is.
                sToolTip = "<span class='cf-tooltip' appendix='" + HttpUtility.HtmlEncode(_token.ToolTip) + "' tabindex='0'>" + FormsResource.Properties.Resources.STR_TOOLTIP_QUESTIONMARK + "</span>";
            }
            string rpt = repeator > 0 ? "(" + repeator + ")" : "";
            string suffix = _token.FieldId + rpt;

            // Address labels get the _DSG0 suffix on their id and, below, no for attribute. Radio
            // and checkbox labels point their for attribute at the _hidden input.
            if (_token.Type == "address") suffix += "_DSG0";
            else if (_token.Type == "radio" || _token.Type == "checkbox") suffix += "_hidden";//Radio Button and Checkbox will receive an _hidden input. Because of that, I need to change the "for" attribute of the label to point to the hidden input instead of some random location only to fool the call to action.
            string fieldType = GetFieldType(_token.Type);
            if (_token.Type == "address")
            {
                return "<label class=\"cf-label\" id=\"FieldLabel" + suffix + "\"><span><span>" + _token.Label + "</span>" + sRequired + sToolTip + "</span>" + fieldType + "</label>";
            }
            else
            {
                return "<label class=\"cf-label\" id=\"FieldLabel" + suffix + "\" for=\"Field" + suffix + "\"><span><span>" + _token.Label + "</span>" + sRequired + sToolTip + "</span>" + fieldType + "</label>";
            }
        }

        /// <summary>
        /// Column-label variant whose suffix defaults to "(1)". With isTheadLabel true the for
        /// attribute is left out. Unlike GencfLabel, it does not skip custom blocks and does not
        /// nest the label text in spans.
        /// </summary>
        private string GetcfColLabelHtml(string suffix = "(1)", bool isTheadLabel = false)
        {
            string sRequired = string.Empty;
            if (_isEditingMode || _token.IsRequired)
            {
                sRequired = "<span class=\"cf-required\">" + (_token.IsRequired ? "*" : "") + "</span>";
            }

            string sToolTip = !String.IsNullOrEmpty(_token.ToolTip) ? "<span class='cf-tooltip' appendix='" + HttpUtility.HtmlEncode(_token.ToolTip) + "' tabindex='0'>" + FormsResource.Properties.Resources.STR_TOOLTIP_QUESTIONMARK + "</span>" : String.Empty;

            string fieldType = GetFieldType(_token.Type);

            if (isTheadLabel)
            {
                return "<label class=\"cf-col-label\" id=\"FieldLabel" + _token.FieldId.ToString() + suffix + "\">" + _token.Label + sRequired + sToolTip + fieldType + "</label>";

            }
            return "<label class=\"cf-col-label\" id=\"FieldLabel" + _token.FieldId.ToString() + suffix + "\" for=\"Field" + _token.FieldId.ToString() + suffix + "\">" + _token.Label + sRequired + sToolTip + fieldType + "</label>";
        }

        /// <summary>
        /// Wraps the current field's inner HTML from GetFieldsHtml in a div, adding cf-col plus
        /// Cols when a column count is set. Custom blocks get a cf-custom div carrying the field
        /// id. Geolocation fields go through GenGeolocation, which also consumes the fields that
        /// follow.
        /// </summary>
        private string GetcfFieldHtml(string suffix, Field collection = null, int storedBackendCountForField = 0, Dictionary<string, string> extendedPropsDict = null, bool isMatrixField = false)
        {
            if (_token.Type == "custom")
            {
                return "<div class=\"cf-custom" + (_token.Cols != null ? " cf-col" + _token.Cols.ToString() : "") + "\" id='Field" + _token.FieldId + "'>" + GetFieldsHtml(suffix, collection, storedBackendCountForField, extendedPropsDict, isMatrixField) + "</div>";
            }

            string ret = "<div class=\"cf-field" + (_token.Cols != null ? " cf-col" + _token.Cols.ToString() : "") + "\">";

            if (_token.Type == "geolocation")
            {
                return ret + (GenGeolocation(suffix, storedBackendCountForField, extendedPropsDict, isMatrixField) + "</div>");
            }

            string sCharCounter = string.Empty;
            if (_token.Type == "text")
            {
                // Single-line text falls back to a 4000-character limit when no Length is set,
                // while long text adds the hidden note only when a Length exists.
                sCharCounter += "<p class='screen-reader-legend' style='display:none;'>" + String.Format(FormsResource.Properties.Resources.STR_MAX_CHAR_LIMIT_REACHED, _token.Length == null ? 4000 : _token.Length.Value) + "</p>";
            }
            else if (_token.Type == "longtext")
            {
                if (_token.Length != null)
                {
                    sCharCounter += "<p class='screen-reader-legend' style='display:none;'>" + String.Format(FormsResource.Properties.Resources.STR_MAX_CHAR_LIMIT_REACHED, _token.Length) + "</p>";
                }
            }

            return ret + GetFieldsHtml(suffix, collection, storedBackendCountForField, extendedPropsDict, isMatrixField) + sCharCounter + "</div>";
        }

        /// <summary>
        /// Non-repeated fields (repeator 0 or less) get an empty suffix and drop the collection,
        /// stored count and extended properties. Repeated ones pass "(n)" and keep them.
        /// </summary>
        private string GencfField(int repeator = 0, Field collection = null, int storedBackendCountForField = 0, Dictionary<string, string> extendedPropsDict = null)
        {
            if (repeator > 0) return GetcfFieldHtml("(" + repeator.ToString() + ")", collection, storedBackendCountForField, extendedPropsDict, false);
            else return GetcfFieldHtml("", null, 0, null, false);
        }

        /// <summary>
        /// Renders a geolocation question and its coordinate inputs. The child fields that follow
        /// the geolocation field in _form.Fields are read by advancing the shared cursor until a
        /// "geolocation-end" field or the end of the list. After the loop, the cursor sits on that
        /// marker or _token is null.
        /// </summary>
        private string GenGeolocation(string repeator, int storedBackendCountForField, Dictionary<string, string> extendedPropsDict = null, bool isMatrixField = false)
        {
            StringBuilder ret = new StringBuilder();
            StringBuilder specifyGeo = new StringBuilder();

            CommonUtility.IgnoreExceptions(() =>
           {
               Field geo = _token;
               bool readOnly = geo.IsReadOnly || _IsCurrentFieldInReadOnlySection;
               string defVal = geo.DefaultValue;
               // A default of "current_location" makes read-only and locked views show the
               // display, the submission-location note and the inputs instead of the picker
               // buttons.
               bool useCurLoc = defVal == "current_location";
               string[] curLocVal = new string[] { };
               if (useCurLoc)
               {
                   curLocVal = new string[] { defVal, defVal };
               }
               string defaultGeo = "<div class='geo-default'>" +
                  "<a href='javascript:void(0)' name='geo-current-btn' class='geo-current-btn " + (readOnly ? "disabled" : "") + "' onclick='return false;'>" + (readOnly ? "<p class='screen-reader-legend'>not clickable</p>" : "") + FormsResource.Properties.Resources.STR_USE_CURRENT_LOCATION + " </a>" +
                  FormsResource.Properties.Resources.STR_OR +
                  " <a href='javascript:void(0)' name='geo-specify-btn' class='geo-specify-btn " + (readOnly ? "disabled" : "") + "' onclick='return false;'>" + (readOnly ? "<p class='screen-reader-legend'>not clickable</p>" : "") + FormsResource.Properties.Resources.STR_SPECIFY_LOCATION + "</a>" +
                  "</div>";
               string curGeo = "<div class='geo-current' style='display:none'><span class='lf-icon-geolocation'></span>" + FormsResource.Properties.Resources.STR_CURRENT_LOCATION +
                                 "<span class='geo-current-value' style='color:#767676; font-size:12px;margin:auto 1em;' latitude longitude></span>" +
                   "</div>";

               string submisGeo = "<div class='geo-submission' style='display:none'>" + FormsResource.Properties.Resources.STR_SUBMISSION_LOCATION + "</div>";

               string rtnSpecifyGeo = "<div class='geo-current-rtn' style='display:none'><a href='javascript:void(0)' onclick='return false;'>" + FormsResource.Properties.Resources.STR_SPECIFY_LOCATION + "</a></div>";

               string rtnCurGeo = "<div class='geo-specify-rtn' style='display:none'><a href='javascript:void(0)' onclick='return false;'>" + FormsResource.Properties.Resources.STR_USE_CURRENT_LOCATION + "</a></div>";

               string closeGeoSpec = "<a href=\"javascript: void(0)\" title=\"" + FormsResource.Properties.Resources.STR_BTN_DELETE + "\" class='lfi-times geo-specify geo-default-btn' style='display:none'>&times;</a>";

               string closeGeoCur = "<a href=\"javascript: void(0)\" title=\"" + FormsResource.Properties.Resources.STR_BTN_DELETE + "\" class='lfi-times geo-current geo-default-btn' style='display:none'>&times;</a>";

               string geoDisplay = "<div class='geo-display'><span class='geo-display-value' latitude longitude></span></div>";

               // geolocation input
               specifyGeo.Append("<div class='cf-fluid geo-specify clearfix' style='display:none'>");

               // Every child, and also the end marker, gets the geolocation field as its parent.
               // The first child gets range -90 to 90 and pull-left; every later child gets -180
               // to 180 and pull-right.
               int parentId = _token.FieldId;
               GetToken();
               _token.ParentFieldId = parentId;

               int j = 0;
               while (_token != null && _token.Type != "geolocation-end")
               {
                   string i = _token.FieldId.ToString();
                   string s = j == 0 ? "pull-left" : "pull-right";
                   _token.RangeMin = j == 0 ? -90 : -180;
                   _token.RangeMax = j == 0 ? 90 : 180;
                   _token.MemberName = "geoNumber";
                   specifyGeo.Append("<div class='" + s + " geo-q' ")
                       .Append("id='q" + i + "'")
                       .Append(">");
                   // Each child is rendered with the same repeat suffix as the parent, so its ids
                   // follow the parent's row numbering.
                   specifyGeo.Append(GetcfFieldHtml(repeator, _token, storedBackendCountForField, extendedPropsDict, isMatrixField));
                   specifyGeo.Append("</div>");

                   j++;
                   GetToken();
                   _token.ParentFieldId = parentId;
               }
               specifyGeo.Append("</div>");

               ret.Append("<div class='cf-geolocation cf-field'>");
               // A screen-reader-only input carries the geolocation field's own id, giving its
               // label's for attribute a target.
               ret.Append("<input id='Field" + geo.FieldId.ToString() + "' class='screen-reader-legend'>");
               if (!String.IsNullOrEmpty(geo.Helptext))
               {
                   ret.Append("<label class='cf-helptext ab-help' id='FieldAboveHelp" + geo.FieldId.ToString() + repeator + "'>" + geo.Helptext + "</label>");
               }
               if (readOnly || _isLockMode)
               {
                   if (useCurLoc)
                   {
                       ret.Append(geoDisplay);
                       ret.Append(submisGeo);
                       ret.Append(specifyGeo);
                   }
                   else
                   {
                       // Read-only but not locked shows the default buttons, marked disabled
                       // because readOnly is true. A locked field shows the value display instead.
                       if (readOnly && !_isLockMode) ret.Append(defaultGeo);
                       else ret.Append(geoDisplay);

                       ret.Append(specifyGeo);
                   }

               }
               else
               {
                   // In editable mode every panel is emitted, and all but the default buttons
                   // start hidden. Close buttons are added only when IsAllowOther is false.
                   ret.Append(defaultGeo);
                   ret.Append(curGeo);
                   if (!geo.IsAllowOther) ret.Append(closeGeoCur);
                   ret.Append(rtnSpecifyGeo);
                   ret.Append(specifyGeo);
                   if (!geo.IsAllowOther) ret.Append(closeGeoSpec);
                   ret.Append(rtnCurGeo);
               }
               if (!String.IsNullOrEmpty(geo.SubLabel))
               {
                   ret.Append("<label class='cf-helptext un-help' id='FieldBelowHelp" + geo.FieldId.ToString() + repeator + "'>" + geo.SubLabel + "</label>");
               }
               ret.Append("</div>");
           });
            return ret.ToString();
        }

        /// <summary>
        /// Parse *extended_properites* column in cf_coltable table
        /// object array containing lookup fields intialized from Extended Properties (For eg: in string PopulatedField243,1;PopulatedField245,2;
        /// the return is  {{243,1},{245,2}}
        /// </summary>

        protected Dictionary<int, int> GetPopulatedFieldsInExtendedProps(string extendedProps)
        {
            // Counts how often each PopulatedField id occurs, searching the whole string,
            // including the text before the first comma. Example:
            // "x,PopulatedField243;PopulatedField243;PopulatedField245" gives {243:2, 245:1}.
            // Returns null for null input, for input without a comma, or when nothing matches, so
            // a returned dictionary is never empty.
            if (extendedProps == null) return null;
            Dictionary<int, int> LookUpStoredIds = null;
            int idxCommaInExtendedProp = extendedProps.IndexOf(',');
            if (idxCommaInExtendedProp != -1)
            {
                string[] extendedPropsArr = extendedProps.Substring(idxCommaInExtendedProp + 1).Split(';');
                var matches = Regex.Matches(extendedProps, "PopulatedField(\\d+)");
                foreach (Match m in matches)
                {
                    if (LookUpStoredIds == null) LookUpStoredIds = new Dictionary<int, int>();
                    int key;
                    if (int.TryParse(m.Groups[1].Value, out key))
                    {
                        if (LookUpStoredIds.ContainsKey(key))
                        {
                            LookUpStoredIds[key] = LookUpStoredIds[key] + 1;
                        }
                        else
                        {
                            LookUpStoredIds[key] = 1;
                        }
                    }
                }
            }
            return LookUpStoredIds;
        }

        /// <summary>
        /// Gets stored backend count for _token field, the column of repeatable table
        /// Draft will get modified last stored row count to current max backend count
        /// </summary>
        protected int GetStoredBackendCount(XmlNodeList draftColItems, XmlNodeList colItems, Dictionary<int, int> LookupStoredIds, RepeatableRowsType repeatableRowsType, Dictionary<string, string> extendedPropsDict)
        {
            // For a committed submission with populated-field data, the result is the larger of
            // the highest populated count and the draft count. Values.Max needs the non-empty
            // dictionary that GetPopulatedFieldsInExtendedProps guarantees. Otherwise drafts use
            // the draft count and other forms use the column item count, which is 0 when colItems
            // is null. Example: committed, {243:2, 245:3}, not a draft (draft count -1) gives 3.
            int storedBackendCount = -1;
            int draftBackendCount = GetDraftBackendCount(draftColItems, extendedPropsDict);
            if (_formMode == FormSetting.Mode.CommittedSubmission && LookupStoredIds != null)
            {
                storedBackendCount = Math.Max(LookupStoredIds.Values.Max(), draftBackendCount);
            }
            if (storedBackendCount == -1)
            {
                storedBackendCount = _form.IsDraft ? draftBackendCount : (colItems?.Count ?? 0);
            }
            return storedBackendCount;
        }

        /// <summary>
        /// Gets stored backend count for _token field, the column of repeatable table
        /// Draft will get modified last stored row count to current max backend count
        /// </summary>
        protected int GetStoredBackendCountForField(XmlNodeList colItems, Dictionary<int, int> LookupStoredIds, XmlNodeList draftColItems, Dictionary<string, string> extendedPropsDict)
        {
            // Non-drafts use the column item count. Drafts use the draft count, raised to this
            // field's populated count when _token's FieldId has one, e.g. draft count 2 and
            // populated count 4 give 4.
            int storedBackendCountForField = colItems?.Count ?? 0;
            if (_form.IsDraft)
            {
                int draftBackendCount = GetDraftBackendCount(draftColItems, extendedPropsDict);
                if (LookupStoredIds != null && LookupStoredIds.ContainsKey(_token.FieldId))
                {
                    storedBackendCountForField = Math.Max(LookupStoredIds[_token.FieldId], draftBackendCount);
                }
                else
                {
                    storedBackendCountForField = draftBackendCount;
                }
            }
            return storedBackendCountForField;
        }

        /// <summary>
        /// Returns -1 for non-drafts. For drafts it returns the draft item count, capped by PropRow
        /// when present: 5 items with PropRow 3 give 3, and with no PropRow they give 5.
        /// </summary>
        private int GetDraftBackendCount(XmlNodeList draftColItems, Dictionary<string, string> extendedPropsDict)
        {
            int propRow = -1;
            if (_form.IsDraft)
            {
                if (extendedPropsDict != null && extendedPropsDict.ContainsKey("PropRow"))
                {
                    // A failed TryParse sets propRow to 0, which caps the count at 0. A parsed
                    // value of -1 is treated as if PropRow were absent.
                    int.TryParse(extendedPropsDict["PropRow"], out propRow);
                }
                int draftBackendCount = (draftColItems == null) ? 0 : draftColItems.Count;
                if (propRow == -1) propRow = draftBackendCount;
                else propRow = Math.Min(draftBackendCount, propRow);
            }
            return propRow;
        }

        /// <summary>
        /// Gets field rule configuration from extended properties (saved in table). Extended properties saved in revision is saved in accordance with groupIndex instead of Sequence
        /// For eg: PropRow24,2;Candidate29,Uunit27;PropColRepeatCount27,1;PropReqOther25,True;
        /// </summary>
        protected Dictionary<string, string> GetExtendedPropDictionary(string extendedProps)
        {
            // Splits the text after the first comma on ';', then splits each piece on '='. Only
            // pieces with exactly one '=' are kept, and a later duplicate key overwrites an
            // earlier one. Example: "x,PropRow=2;Bad;A=1" gives {PropRow:"2", A:"1"}. Returns null
            // for null or empty input or when there is no comma, and an empty dictionary when no
            // piece matches.
            Dictionary<string, string> dict = null;
            if (!String.IsNullOrEmpty(extendedProps))
            {
                int indexOfComma = extendedProps.IndexOf(',');
                if (indexOfComma != -1)
                {
                    string[] extendedPropKeyValPairs = extendedProps.Substring(indexOfComma + 1).Split(';');
                    if (extendedPropKeyValPairs.Length > 0)
                    {
                        dict = new Dictionary<string, string>();
                        string[] keyValue;
                        foreach (string keyValPair in extendedPropKeyValPairs)
                        {
                            keyValue = keyValPair.Split('=');
                            if (keyValue.Length == 2)
                            {
                                dict[keyValue[0]] = keyValue[1];
                            }
                        }
                    }
                }
            }
            return dict;
        }
        #endregion private functions
    }
}
