/*
 * Turns the posted fields of a retained form into submission attribute data, converting each field
 * type's value to its stored text format, and merges submission XML into the latest process XML.
 * GenerateSubmissionDataSetFromRetainCollection drives the data path: GetFieldDataFromForm groups
 * the raw posted keys, ReadOnlyDataProcessor adds read-only values into the same dictionary, and
 * each entry is then resolved to a member path, repeat id and converted value through GetRepeatId,
 * GetAddressFieldAttributeIdAndMemberId and GetNoneReadOnlyNewValue. Rich text is entity-decoded,
 * trimmed of one trailing editor line break and sanitized against a whitelist. The XML helpers
 * first remove elements that share a member path, then add the submitted elements, so the order of
 * those calls decides which copy survives.
 */
using FormsModel.SharedContracts;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.FormsValidation;
using QuaraZo.CommonUtils.FormsValidation.FieldNameParsers;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.Api.DataContract;
using WebCommonCtrls;
using Newtonsoft.Json;
using QuaraZo.FormulaParser;
using QuaraZo.CommonUtils.Exceptions;
using Ganss.Xss;
using HtmlSanitizer = Ganss.Xss.HtmlSanitizer;
using QuaraZo.Api;

namespace E_Forms.Classes
{
    public sealed class FormDataProcessor
    {
        #region Generate Data Set

        /// <summary>
        /// Reads the attachment cache and lookup values from the session entry keyed by the posted
        /// "uqid" value and the current user's identity, so the collection must carry that key. The
        /// result has a header with submission id 0 and one attribute entry per usable field key.
        /// </summary>
        public static SubmissionDataSet GenerateSubmissionDataSetFromRetainCollection(FormSetting formSetting, NameValueCollection retainCollection, string timeZone, XDocument dataSeenByUser, XDocument latestProcessDataXml)
        {
            // Filled by InsertReadOnlyItemsIntoData and read back by GetIsInReadOnlySection, so it
            // must be the same instance for both calls.
            Dictionary<string, bool> displayStarts = new Dictionary<string, bool>();
            Dictionary<long, string> importedAttachments = SessionVariables.Get(retainCollection["uqid"], ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User)).Attachments.GetCache();
            // Fields are ordered by position so that any first-match lookup over this sequence
            // follows form order.
            IEnumerable<cf_fields> fieldListOfForm = FormsAppContext.Current.FormRepository.Find(formSetting.FormId).cf_fields.OrderBy(f => f.position);
            FormattedSubmissionData formattedSubmissionData = GetFieldDataFromForm(retainCollection, fieldListOfForm);

            Dictionary<string, CurrentFieldData> fieldData = formattedSubmissionData.FieldData;
            Dictionary<string, FieldPopulation> lookUpValues = SessionVariables.Get(retainCollection["uqid"], ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User)).LookupValues.GetValue(retainCollection["uqid"]);

            // Adds read-only values into fieldData in place, which is why the loop below must run
            // after this call and sees both posted and inserted keys.
            ReadOnlyDataProcessor.InsertReadOnlyItemsIntoData(retainCollection, fieldListOfForm, fieldData, displayStarts, dataSeenByUser.Element("dataset"), timeZone, latestProcessDataXml.Element("dataset"), formSetting.FormMode, formSetting.FormId, false, lookUpValues, null, new HashSet<string>(), isRetainForm: true);

            List<SubmissionAttributeData> dataList = new List<SubmissionAttributeData>();
            foreach (KeyValuePair<string, CurrentFieldData> item in fieldData)
            {
                // Keys ending in "_TimeFormatDropdownField" only carry the AM/PM choice, which
                // GetNoneReadOnlyNewValue reads straight from the form, so they never become
                // attributes of their own.
                if (item.Key != null && !item.Key.Contains("_TimeFormatDropdownField"))
                {
                    // The digits after "Field" are the field id, so "Field12(3)" yields 12; a key
                    // with no such digits makes int.Parse throw.
                    int fidkey = int.Parse(Regex.Match(item.Key, @"Field([0-9]+)").Groups[1].Value);
                    bool keepData = item.Value.KeepData;
                    // Each "(n)" in the key is one repeat index, outermost first; a key with none
                    // gives an empty collection and repeat id "0".
                    MatchCollection match = Regex.Matches(item.Key, @"\(([0-9]+)\)");
                    cf_fields fieldObject = fieldListOfForm.FirstOrDefault(f => f.field_id == fidkey);
                    if (fieldObject != null && match != null)
                    {
                        string path = fieldObject.MemberPath;
                        string fieldType = fieldObject.type;
                        int attrId = fieldObject.cf_bp_dataset.attribute_id;
                        //Static Fields, Fields on Automation forms, and Script fields DataObject
                        int memberId = fieldObject.cf_bp_dataset.member.id;
                        bool isCalculated = fieldObject.is_readonly == 1;
                        // Passes the whole key/value pair so the helper can match it against the
                        // section boundaries recorded in displayStarts.
                        bool isInReadOnlySection = ReadOnlyDataProcessor.GetIsInReadOnlySection(displayStarts, null, item, fidkey);
                        // GetRepeatId rewrites path in place, so the path stored below is the
                        // repeat-specific one, not the field's MemberPath.
                        string repeatId;
                        try
                        {
                            // When an exception is thrown in the GetRepeatId method the field is a script field and has no memberpath
                            repeatId = GetRepeatId(match, ref path, item.Key, attrId);
                        }
                        catch
                        {
                            continue;
                        }

                        if (fieldType != "geolocation-end") //geolocation start is a real field
                        {
                            if (fieldType == "address")
                            {
                                // Address parts each map to a child member, so this replaces
                                // attrId and memberId and appends the child member id to the
                                // repeat-specific path.
                                GetAddressFieldAttributeIdAndMemberId(null, item, fieldObject, ref path, out attrId, out memberId);
                            }

                            string val = item.Value.CurValue;
                            if (fieldType == "richtext" && item.Value.CurValue != null)
                            {
                                // Decoding and sanitizing only runs when a value exists, since
                                // DecodeRichText calls LastIndexOf on the decoded text.
                                val = DecodeRichText(item);
                            }
                            string formKeyOfFieldValue = item.Key;
                            string newValue = "";

                            // Calculated fields, fields inside a read-only section and entries
                            // flagged KeepData take their value from defaults or the retained data
                            // rather than from what the user typed.
                            if (isCalculated || isInReadOnlySection || keepData)
                            {
                                string dv = fieldObject.default_value;
                                // When a date, time or number field has one of these dynamic
                                // default tokens, the token itself is stored, for example
                                // "current_date", and not a resolved value.
                                if (!keepData && ((fieldType == "number" && dv == "current_location") || (fieldType == "time" && dv == "current_time") || (fieldType == "date" && (dv == "current_date" || dv == "current_datetime"))))
                                {
                                    newValue = dv;
                                }
                                else if (fieldType == "radio" || fieldType == "checkbox")
                                {
                                    //IMPORTANT: do not supply form here since the form may contain old values. We can only use the values coming from workflow.
                                    if (!keepData)
                                    {
                                        dv = ReadOnlyDataProcessor.ParseDefaultValue(retainCollection, timeZone, item, fieldObject, fieldType, dv, false, false, formSetting.ProcessId);
                                        newValue = ReadOnlyDataProcessor.GetNewValueFromDefaultValue(null, item, fieldObject, fieldType, val, dv);
                                    }
                                    else
                                    {
                                        newValue = val; //keep the value that is in the JSON.
                                    }
                                }
                                else
                                {
                                    // Other read-only types still go through the same per-type
                                    // conversion as editable fields, so numbers and dates stay in
                                    // stored format.
                                    newValue = GetNoneReadOnlyNewValue(retainCollection, null, item, formattedSubmissionData.ChoiceData, fieldObject, fieldType, ref val, formKeyOfFieldValue);
                                }
                            }
                            else
                            {
                                newValue = GetNoneReadOnlyNewValue(retainCollection, null, item, formattedSubmissionData.ChoiceData, fieldObject, fieldType, ref val, formKeyOfFieldValue);
                            }

                            if (fieldType == "doc")
                            {
                                // Upload fields hold attachment ids, which are swapped here for
                                // the cached attachment names.
                                newValue = GetValueForFileUploadField(importedAttachments, newValue);
                            }

                            dataList.Add(new SubmissionAttributeData
                            {
                                Type = fieldType,
                                AttributeId = attrId,
                                Value = (newValue == null ? newValue : newValue.Trim()),
                                MemberId = memberId,
                                MemberPath = path,
                                RepeatId = int.Parse(repeatId),
                                IgnoredInsertData = false
                            });
                        }
                    }
                }
            }
            return new SubmissionDataSet { HeaderData = new SubmissionHeaderData { SubmissionId = 0 }, AttributeDataSet = dataList.ToArray() };
        }

        /// <summary>
        /// Maps a comma-separated list of attachment ids to the matching names in
        /// importedAttachments, keeping input order. With the cache {3: "a.pdf", 5: "b.pdf"} and
        /// input "3,9,5" the result is "a.pdf,b.pdf"; ids not in the cache and ids of zero or below
        /// are dropped. An empty cache returns "" whatever the input is, and a non-numeric id makes
        /// int.Parse throw.
        /// </summary>
        private static string GetValueForFileUploadField(Dictionary<long, string> importedAttachments, string val)
        {
            string newValue = "";
            if (importedAttachments.Count > 0)
            {
                if (String.IsNullOrEmpty(val))
                {
                    // Application is modifying the filenames. Use special value -1 to indicate that there are
                    // no filenames (not an empty string which would indicate that Forms modified the filenames)    
                    newValue = @"-1";
                }
                else
                {
                    string[] filenamesToKeep = val.Split(new char[] { ',' });
                    foreach (string filename in filenamesToKeep)
                    {
                        // Empty parts come from leading, trailing or doubled commas and are
                        // skipped.
                        if (!String.IsNullOrEmpty(filename))
                        {
                            int key = int.Parse(filename);
                            if (key > 0 && importedAttachments.ContainsKey(key))
                            {
                                if (newValue != "")
                                {
                                    newValue += ",";
                                }
                                newValue = newValue + importedAttachments[key];
                            }
                        }
                    }
                }
            }
            return newValue;
        }
        #endregion Generate Data Set

        /// <summary>
        /// HtmlSanitizerOptions contains a list of configurable options.
        /// AllowedTags: list of all the tags that are allowed.
        /// AllowedAttributes: list of allowed attributes.
        /// AllowedCssClasses: list of the allowed ccs classes that are allowed including direction.
        /// AllowedSchemes: list of allowed schemes for URIs: http, https, mailto are the defaults.
        /// Sanitizercan protect against HTML injection. Any tags that are not part of the allowed tag list are escaped
        /// Example: denies javascript in hrefs e.g. <a href="javascript:alert()">
        /// </summary>
        public static HtmlSanitizer GetHtmlSanitizer()
        {
            // Tags and attributes come from the local whitelist, while CSS, at-rules, schemes and
            // URI attributes use the library defaults; a new sanitizer is built on every call.
            var allowedTags = RichtextWhitelistConstants.AllowedTags.ToHashSet();
            var allowedAttributes = RichtextWhitelistConstants.AllowedAttributes.ToHashSet();
            var sanitizer = new HtmlSanitizer(new HtmlSanitizerOptions()
            {
                AllowedTags = allowedTags,
                AllowedAttributes = allowedAttributes,
                AllowedCssClasses = HtmlSanitizerDefaults.AllowedClasses,
                AllowedCssProperties = HtmlSanitizerDefaults.AllowedCssProperties,
                AllowedAtRules = HtmlSanitizerDefaults.AllowedAtRules,
                AllowedSchemes = HtmlSanitizerDefaults.AllowedSchemes,
                UriAttributes = HtmlSanitizerDefaults.UriAttributes
            });

            return sanitizer;
        }
        /// <summary>
        /// Decodes the four basic entities, drops at most one trailing line-break pattern, and then
        /// sanitizes. For example
        /// "&amp;lt;p&amp;gt;Hi&amp;lt;/p&amp;gt;&amp;lt;p&amp;gt;&amp;lt;br&amp;gt;&amp;lt;/p&amp;gt;"
        /// becomes "&lt;p&gt;Hi&lt;/p&gt;&lt;p&gt;&lt;br&gt;&lt;/p&gt;" and then
        /// "&lt;p&gt;Hi&lt;/p&gt;" before sanitizing. The value must not be null.
        /// </summary>
        public static string DecodeRichText(KeyValuePair<string, CurrentFieldData> item)
        {
            string htmlValue = RTFHtmlDecode(item.Value.CurValue);

            HtmlSanitizer sanitizer = GetHtmlSanitizer();

            // Order matters: longer patterns come before "<p></p>" and "<br>" so a full
            // "<p><br></p>" is removed whole rather than leaving "<p></p>" behind.
            List<string> lineBreakVariants = new List<string>
            {
                "<p><br></p>",
                "<br><p></p>",
                "<p></p><br>",
                "<p></p>",
                "<br>"
            };

            /* Ckeditor adds redundant html if then do not have a line break but they add a line break if the last html tag is
             * a p tag with or without a line break, revert ckeditor's changes */
            foreach (string lineBreak in lineBreakVariants)
            {
                int indexOf = htmlValue.LastIndexOf(lineBreak);
                if (indexOf != -1) // only remove the last found <p><br></p> in html string
                {
                    // The pattern is removed only if nothing but whitespace follows its last
                    // occurrence; a pattern in the middle of the text is kept and the next variant
                    // is tried.
                    if (htmlValue.Substring(indexOf).Trim().Equals(lineBreak))
                    {
                        htmlValue = htmlValue.Substring(0, indexOf);
                        // Stops after the first removal, so at most one trailing line break is
                        // stripped per value.
                        break;
                    }
                }
            }

            htmlValue = sanitizer.Sanitize(htmlValue);
            return htmlValue;
        }

        private static string RTFHtmlDecode(string encodedHtml)
        {
            // Only allow ", <, >, and & to be set in xml field. Do not allow &nbsp; which is the new display value to represent the
            // &nbsp sent from ckeditor.
            if (encodedHtml == null)
            {
                return encodedHtml;
            }

            // "&amp;" is replaced last so that "&amp;lt;" becomes the literal text "&lt;" and is
            // not decoded a second time into "<".
            return encodedHtml.Replace("&quot;", "\"")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&amp;", "&");
        }

        /// <summary>
        /// Order of steps: extended info entries are swapped by m_id first, then elements in the
        /// latest XML that share a member path with any submitted attribute are removed, and only
        /// then are the submission's elements added. Because the removal happens first, the merge
        /// cannot leave two elements for one member path.
        /// </summary>
        public static void MergeSubmissionXmlForRetain(SubmissionAttributeData[] attributeDataSet, XDocument latestProcessDataXml, XDocument submissionDataXml)
        {
            FormDataProcessor.MergeExtendedInfoElementForRetain(latestProcessDataXml, submissionDataXml);
            foreach (SubmissionAttributeData subData in attributeDataSet.Where(x => x.Type == "table" || x.Type == "collection"))
            {
                TryRemoveExistingMemberXmlElementForRetain(latestProcessDataXml, subData);
            }
            foreach (SubmissionAttributeData subData in attributeDataSet.Where(x => x.Type != "table" || x.Type != "collection"))
            {
                TryRemoveExistingMemberXmlElementForRetain(latestProcessDataXml, subData);
            }
            MergeSubmissionXmlIntoLatest(latestProcessDataXml, submissionDataXml);
        }

        /// <summary>
        /// Only _extendedInfo children that carry m_id are transferred; each one replaces the child
        /// in the latest XML with the same m_id, or is appended if there is none. Nothing happens
        /// when either document lacks an _extendedInfo element.
        /// </summary>
        private static void MergeExtendedInfoElementForRetain(XDocument xDocToRemove, XDocument xDocToAdd)
        {
            XElement extendedInfoToRemove = xDocToRemove.Root.Elements().FirstOrDefault(xele => xele.Name == "_extendedInfo");
            XElement extendedInfoToAdd = xDocToAdd.Root.Elements().FirstOrDefault(xele => xele.Name == "_extendedInfo");
            if (extendedInfoToRemove != null && extendedInfoToAdd != null)
            {
                // Only export members in _extendedInfo that have m_id specified
                var subNodesToAdd = extendedInfoToAdd.Elements().Where(ele => ele.Attribute("m_id") != null).ToList();
                foreach (var subNodeToAdd in subNodesToAdd)
                {
                    var subNodeToRemove = extendedInfoToRemove.Elements().FirstOrDefault(ele => ele.Attribute("m_id") != null && ele.Attribute("m_id").Value == subNodeToAdd.Attribute("m_id").Value);
                    if (subNodeToRemove != null)
                    {
                        subNodeToRemove.Remove();
                    }
                    // Adding an element that still belongs to the submission document adds a copy,
                    // so the submission XML keeps its own child.
                    extendedInfoToRemove.Add(subNodeToAdd);
                }
            }
        }

        /// <summary>
        /// Removes every descendant with this member path, at any depth, including all repeat rows
        /// of a table or collection.
        /// </summary>
        private static void TryRemoveExistingMemberXmlElementForRetain(XDocument xDoc, SubmissionAttributeData subData)
        {
            // Handles the case where there's already an element with the field member path in the
            // latest process XML due to defaultValues being copied over from the start workflth xml
            // i.e., latest process has
            //<table m_path="FormsDemo_Forms_87.733" type="complex">

            // submission data has
            // <table m_path="FormsDemo_Forms_87.733" repeat_id="0" type="complex">
            IEnumerable<XElement> eles = xDoc.Root.Descendants().Where(xele => xele.Attribute("m_path") != null && xele.Attribute("m_path").Value == subData.MemberPath);
            if(eles != null)
            {
                // Taken as a list first because removing nodes while lazily walking Descendants
                // would disturb the walk.
                foreach(XElement ele in eles.ToList())
                {
                    ele.Remove();
                }
            }
        }


        /// <summary>
        /// Unlike the retain variant, this skips tables and collections entirely and removes only
        /// the first element found with the member path.
        /// </summary>
        public static void TryRemoveExistingMemberXmlElement(XDocument xDoc, SubmissionAttributeData subData)
        {
            if (subData.Type == "table" || subData.Type == "collection")
            {
                return;
            }

            // Handles the case where there's already an element with the field member path in the
            // latest process XML due to defaultValues being copied over from the start workflth xml
            // i.e., latest process has
            //<table m_path="FormsDemo_Forms_87.733" type="complex">
            // submission data has
            // <table m_path="FormsDemo_Forms_87.733" repeat_id="0" type="complex">
            XElement eleOfPath = xDoc.Root.Descendants().FirstOrDefault(xele => xele.Attribute("m_path") != null && xele.Attribute("m_path").Value == subData.MemberPath);
            if (eleOfPath != null)
            {
                eleOfPath.Remove();
            }
        }

        /// <summary>
        /// Merges every element in submission data that is NOT complex into the latest process xml.
        /// </summary>
        public static void MergeSubmissionXmlIntoLatest(XDocument latestProcessDataXml, XDocument submissionDataXml)
        {
            // Complex elements are merged per row: a row is found in the latest XML by matching
            // both m_path and repeat_id among the root's direct children.
            var submitComplexElements = submissionDataXml.Root.Elements().Where(xele => xele.Attribute("type") != null && xele.Attribute("type").Value == "complex");
            if (submitComplexElements != null && submitComplexElements.Count() != 0)
            {
                foreach (XElement submitComplexEle in submitComplexElements)
                {
                    string memberPath = submitComplexEle.Attribute("m_path") != null ? submitComplexEle.Attribute("m_path").Value : null;//There should always be a m_path, this case shouldn't reach
                    string repeatId = submitComplexEle.Attribute("repeat_id") != null ? submitComplexEle.Attribute("repeat_id").Value : null;//There should always be a repeat_id, this case shouldn't reach
                    if (!string.IsNullOrEmpty(memberPath) && !string.IsNullOrEmpty(repeatId))
                    {
                        var complexElementForMerge = latestProcessDataXml.Root.Elements().FirstOrDefault(xele => xele.Attribute("m_path") != null && xele.Attribute("m_path").Value == memberPath &&
                            xele.Attribute("repeat_id") != null && xele.Attribute("repeat_id").Value == repeatId);
                        if (complexElementForMerge != null)
                        {
                            // Merge all child nodes into the complex element only when we can find a complex element in latest process xml
                            // or add the complex element directly into latest process xml
                            var subElementsToMerge = submitComplexEle.Elements().Where(xele => xele.Attribute("m_path") != null);
                            // Only children carrying m_path are appended; the row element itself
                            // and its attributes stay as they are in the latest XML.
                            complexElementForMerge.Add(subElementsToMerge);
                        }
                        else
                        {
                            latestProcessDataXml.Root.Add(submitComplexEle);
                        }
                    }
                    else if (!string.IsNullOrEmpty(memberPath) && string.IsNullOrEmpty(repeatId))
                    {
                        latestProcessDataXml.Root.Add(submitComplexEle);
                    }
                }
            }
            // Top-level elements that lack either m_path or a type attribute are not carried over.
            var submitSimpleElements = submissionDataXml.Root.Elements().Where(xele => xele.Attribute("m_path") != null && xele.Attribute("type") != null && xele.Attribute("type").Value != "complex");
            latestProcessDataXml.Root.Add(submitSimpleElements);
            var extendedInfoElements = submissionDataXml.Root.Elements().Where(xele => xele.Name == "_extendedInfo");
            latestProcessDataXml.Root.Add(extendedInfoElements);
        }

        /// <summary>
        /// Sorts posted keys by prefix. "File_" is stripped, leaving the field key. "DateTimeField"
        /// values are appended to the date already stored under the matching "Field" key. "Field"
        /// keys are copied as they are, and "ScriptChoice" keys become choice data.
        /// "PopulatedField", "PropCount_Field" and "PropRow_Field" keys are gathered per parent
        /// field and folded into one value for that parent in the second loop.
        /// </summary>
        public static FormattedSubmissionData GetFieldDataFromForm(NameValueCollection form, IEnumerable<cf_fields> fieldListOfForm)
        {
            Dictionary<string, CurrentFieldData> currentFieldData = new Dictionary<string, CurrentFieldData>();
            Dictionary<string, Dictionary<string, string>> populateCountDictionary = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> propCount = new Dictionary<string, string>();
            Dictionary<string, string> propRow = new Dictionary<string, string>();
            Dictionary<string, SubmissionChoiceData> submissionChoiceData = new Dictionary<string, SubmissionChoiceData>();

            foreach (string formKey in form.Keys)
            {
                string key = formKey;
                if (formKey.Length > 4 && formKey.Substring(0, 4) == "File")
                {
                    // Skips the four letters of "File" plus one separator, so "File_Field5" is
                    // stored as "Field5".
                    key = formKey.Substring(5);
                }

                if (key.Contains("DateTimeField"))
                {
                    // Dropping the eight characters of "DateTime" turns "DateTimeField5" into
                    // "Field5". The indexer expects that key to have been added already, so the
                    // date field must come before its time part in the key order.
                    string fieldkey = key.Substring(8);
                    string combinedValue = currentFieldData[fieldkey].CurValue + " " + form[formKey];
                    // The combined value is only " " when both parts are empty; that case leaves
                    // the stored date entry unchanged.
                    if (combinedValue != " ")
                    {
                        currentFieldData[fieldkey] = new CurrentFieldData { CurValue = combinedValue, UserInputValue = combinedValue, KeepData = false, StoreNumber = 0 };
                    }
                }

                if (key.Length > 5 && key.Substring(0, 5) == "Field")
                {
                    currentFieldData[key] = new CurrentFieldData { CurValue = form[formKey], UserInputValue = form[formKey], KeepData = false, StoreNumber = 0 };
                }

                if (key.Length > 12 && key.Substring(0, 12) == "ScriptChoice")
                {
                    IFormsChoiceNameParser scai = new FormsChoiceParser();
                    var parsedField = scai.Parse(key);
                    cf_fields fieldInfo =
                            fieldListOfForm.FirstOrDefault(
                                item => item.field_id == parsedField.FieldId);

                    // Stored under the raw "ScriptChoice..." key, which GetNoneReadOnlyNewValue
                    // rebuilds by replacing "Field" in the field key. A field missing from the
                    // form has attribute id -1.
                    submissionChoiceData[key] =
                        new SubmissionChoiceData()
                        {
                            FieldId = parsedField.FieldId,
                            RepeatId = parsedField.RepeatId,
                            AttributeId = fieldInfo.attribute_id ?? -1,
                            Choices = form[formKey],
                            Type = "script"
                        };
                }

                if (key.Length > 14 && key.Substring(0, 14) == "PopulatedField")
                {
                    // Cutting "Populated" gives "Field12(1)..." and the text before "(" is the
                    // parent key "Field12".
                    string keywithcount = key.Substring(9);
                    string parentfield = keywithcount.Substring(0, keywithcount.IndexOf('('));
                    if (!populateCountDictionary.ContainsKey(parentfield))
                    {
                        populateCountDictionary[parentfield] = new Dictionary<string, string>();
                    }

                    populateCountDictionary[parentfield].Add(key, form[key]);
                }

                if (key.Length > 15 && key.Substring(0, 15) == "PropCount_Field")
                {
                    // Cutting "PropCount_" leaves the parent key, for example "Field12".
                    string parentKey = key.Substring(10);
                    propCount[parentKey] = form[formKey];
                }

                if (key.Length > 13 && key.Substring(0, 13) == "PropRow_Field")
                {
                    string parentKey = key.Substring(8);
                    // Only the number of comma-separated parts is kept, so "a,b,c" is stored as
                    // "3".
                    propRow[parentKey] = form[formKey].Split(new[] { ',' }).Count().ToString();
                }
            }

            foreach (KeyValuePair<string, string> pfc in propCount)
            {
                // Substring(5) drops "Field" to get the field id of the table or collection.
                cf_fields tablecol = fieldListOfForm.Where(i => i.field_id == int.Parse(pfc.Key.Substring(5))).FirstOrDefault();
                string output = "";
                if (tablecol != null)
                {
                    //Find all sub fields
                    var subchildren = fieldListOfForm.Where(j => j.MemberPath.Length > tablecol.MemberPath.Length && j.MemberPath.Substring(0, tablecol.MemberPath.Length) == tablecol.MemberPath);
                    foreach (cf_fields fi in subchildren)
                    {
                        if (populateCountDictionary.ContainsKey("Field" + fi.field_id.ToString()))
                        {
                            foreach (KeyValuePair<string, string> poc in populateCountDictionary["Field" + fi.field_id.ToString()])
                            {
                                if (!string.IsNullOrEmpty(output))
                                {
                                    output += ";";
                                }

                                output += (poc.Key + "=" + poc.Value);
                            }
                        }
                    }

                    string ro = propRow.ContainsKey(pfc.Key) ? propRow[pfc.Key] : "0";
                    // Example: count "2", one populated child "PopulatedField7(1)=x" and row count
                    // "3" give the stored value "2,PopulatedField7(1)=x;PropRow=3". When there is
                    // no row entry, "PropRow=0" is used.
                    output += ((string.IsNullOrEmpty(output) ? "" : ";") + "PropRow=" + ro);
                }

                if (!string.IsNullOrEmpty(output))
                {
                    output = "," + output;
                }
                // This overwrites any plain "Field" entry with the same key from the first loop.
                currentFieldData[pfc.Key] = new CurrentFieldData { CurValue = pfc.Value + output, UserInputValue = pfc.Value + output, KeepData = false, StoreNumber = 0 };
            }

            return new FormattedSubmissionData {FieldData = currentFieldData, ChoiceData = submissionChoiceData}; 
        }

        /// <summary>
        /// Inserts each repeat index right after the next underscore in the path, searching from
        /// just past the previous insertion. Path "a_b" with key "Field5(3)" becomes "a_3b" and
        /// returns "3". With several matches the last index is returned. No matches returns "0" and
        /// leaves the path as it was. When the path runs out of underscores, IndexOf gives -1,
        /// index becomes 0 and an error is thrown.
        /// </summary>
        public static string GetRepeatId(MatchCollection matches, ref string path, string key, int attrId)
        {
            int index = 0;
            string repeatId = "0";
            foreach (Match match in matches)
            {
                var matchnum = int.Parse(match.Groups[1].Value);
                index = path.IndexOf("_", index) + 1;

                if (index == 0)
                {
                    throw LFFormsExceptionFactory.Current.UnexpectedError($"Unknown field multiplicity. Path: {path}, Key: {key}, AttrId: {attrId}");
                }

                path = path.Insert(index, matchnum.ToString());
                repeatId = matchnum.ToString();
            }
            return repeatId;
        }

        /// <summary>
        /// Returns null when the cache is null or has no entry for key1; a missing key2 inside an
        /// existing entry makes the indexer throw.
        /// </summary>
        public static object TryGetValue(Dictionary<string, Dictionary<string, object>> cfd, string key1, string key2)
        {
            if (cfd == null)
            {
                return null;
            }

            Dictionary<string, object> tableDict;
            if (!cfd.TryGetValue(key1, out tableDict))
            {
                return null;
            }

            return tableDict[key2];
        }

        /// <summary>
        /// With no cache, the address part is taken from the key text after "_DSG", read as a
        /// number, cast to AddressMembers, and its name is used to find the child member. The
        /// child's id is appended to path and becomes memberId. The attribute id comes from the
        /// cached dataset or from the child dataset whose member_path is the field's own MemberPath
        /// plus "." and that id. This lookup uses the unrepeated path, not the updated one.
        /// </summary>
        public static void GetAddressFieldAttributeIdAndMemberId(Dictionary<string, Dictionary<string, object>> currentFieldDataCache, KeyValuePair<string, CurrentFieldData> item, cf_fields fieldObject, ref string path, out int attributeId, out int memberId)
        {
            object dmObj = TryGetValue(currentFieldDataCache, item.Key, "dm");
            if (dmObj == null)
            {
                dmObj = fieldObject.cf_bp_dataset.member.entity_associated.GetChildMemberByName(((AddressMembers)int.Parse(item.Key.Substring(item.Key.IndexOf("_DSG") + 4))).ToString());
            }

            var dataMember = (member)dmObj;
            path = path + "." + dataMember.id.ToString();
            memberId = dataMember.id;

            var ds = (cf_bp_dataset)(TryGetValue(currentFieldDataCache, item.Key, "ds") ?? dataMember.cf_bp_dataset.Where(i => i.member_path == fieldObject.MemberPath + "." + dataMember.id.ToString()).FirstOrDefault());
            if (ds == null)
            {
                throw LFFormsExceptionFactory.Current.UnexpectedError("Unknown Address Configuration.");
            }

            attributeId = ds.attribute_id;

        }

        /// <summary>
        /// Produces "&lt;checked&gt;...&lt;unchecked&gt;...&lt;other&gt;..." from the checked keys
        /// and all choice keys. With choice keys a, b, c, input "a,_other", "other" allowed and
        /// other text "x", the result is "&lt;checked&gt;a&lt;unchecked&gt;b,c&lt;other&gt;x".
        /// Unchecked keys are the choice keys not checked, with duplicates removed. Choices posted
        /// by a script take precedence over the cached or configured choices.
        /// </summary>
        public static string ConvertFormCheckboxToDatabaseFormat(string checkdata, Dictionary<string, Dictionary<string, object>> cfd, string itemKey, cf_fields fieldObject, string otherdata, string submissionChoices)
        {
            if (string.IsNullOrEmpty(checkdata))
            {
                checkdata = "";
            }

            List<string> fieldChoicesKeys = null;
            if (!string.IsNullOrEmpty(submissionChoices))
            {
                fieldChoicesKeys = Field.GetAndProcessFieldChoices(submissionChoices, "checkbox").Values.ToList();
                if (fieldChoicesKeys.Contains("_other"))
                {
                    fieldChoicesKeys.Remove("_other");
                }
            }
            else
            {
                fieldChoicesKeys = (List<string>)TryGetValue(cfd, itemKey, "ac") ?? Field.GetAndProcessFieldChoices(fieldObject).Values.ToList();
            }
            
            List<string> checkedValues = checkdata.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string otherValue = "";
            // The "_other" marker is only turned into an "<other>" suffix when the field allows
            // it; otherwise it stays in the checked list.
            if (fieldObject.IsOtherAllowed)
            {
                if (checkedValues.Exists(e => e == "_other"))
                {
                    if (checkedValues.FindIndex(i => i == "_other") != -1)
                    {
                        otherValue = "<other>" + otherdata;
                    }

                    checkedValues.Remove("_other");
                }
            }

            List<string> uncheckedVals = fieldChoicesKeys.Except(checkedValues).ToList();
            return "<checked>" + string.Join(",", checkedValues) + "<unchecked>" + string.Join(",", uncheckedVals) + otherValue;
        }

        /// <summary>
        /// Returns null for null and "" for blank input. Input that still fails an
        /// invariant-culture parse, after separator commas are removed if enabled, is returned
        /// unchanged. Otherwise leading zeros are removed and the value is rounded to the field's
        /// decimal places. For example, "007.25" with two places gives "7.25", and "3.7" with zero
        /// places gives "4".
        /// </summary>
        public static string ConvertFormNumberToDatabaseFormat(string formValue, cf_fields fieldObject)
        {
            if (formValue == null)
            {
                return null;
            }

            string returnValue = formValue.Trim();
            if (returnValue.Length == 0)
            {
                return string.Empty;
            }

            double currentValue;
            if (fieldObject.IsSeparatorEnabled)
            {
                returnValue = returnValue.Replace(",", string.Empty);
            }

            if (!double.TryParse(returnValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out currentValue))
            {
                return formValue;
            }

            // Only zeros are trimmed, so a leading sign protects the digits after it. "000"
            // becomes "" and ".5" keeps its leading dot; both are fixed by the next step to "0"
            // and "0.5".
            returnValue = returnValue.TrimStart('0');
            if (returnValue.Length == 0 || returnValue[0] == '.')
            {
                returnValue = "0" + returnValue;
            }

            if (fieldObject.type == "currency" || fieldObject.max_decimal_digits == null || fieldObject.max_decimal_digits > 0)
            {
                int placesInt = 30; // anywhere below 30 will result in a zero exception.
                if (fieldObject.type == "currency")
                {
                    // The max decimal digits is stored as 0 in the database and will use the minor unit from the currency format,
                    // overwrite the max decimal digits to be used to round the characters for saving in database.
                    fieldObject.max_decimal_digits = CurrencyFormatMapping.CurrencyDict[fieldObject.currency_format]
                            .MinorUnit;
                }
                returnValue = GetRoundedNumberString(currentValue, fieldObject.max_decimal_digits ?? placesInt);

                // Trim zeros after trailing decimal place
                if (fieldObject.max_decimal_digits == null && returnValue.IndexOf('.') != -1)
                {
                    // With no configured limit the value is formatted with many fixed places, so
                    // trailing zeros and a bare dot are removed; "12.500..." ends as "12.5".
                    returnValue = returnValue.TrimEnd('0').TrimEnd('.');
                }
            }
            else
            {
                // With zero decimal places, whole numbers keep their text and values with a
                // fraction are rounded; 2.5 rounds to "3" because midpoints go away from zero.
                returnValue = returnValue.IndexOf(".") == -1 ? returnValue : GetRoundedNumberString(currentValue, 0);
            }
            
            return returnValue;
        }

        private static string GetRoundedNumberString(double number, int maxDecimalPlaces)
        {
            // Scales, rounds midpoints away from zero, then scales back; 1.005 with two places is
            // computed as Math.Round(100.5...) / 100 in double arithmetic before formatting with
            // "F2".
            double factor = Math.Pow(10, maxDecimalPlaces);
            return ((Math.Round(number * factor, MidpointRounding.AwayFromZero)) / factor).ToString("F" + maxDecimalPlaces.ToString(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a posted value to stored format by field type. Checkbox, number, currency and
        /// radio always convert; date and time only convert when a value is present; all other
        /// types pass through unchanged. For dates and times, val is passed by ref and may gain the
        /// AM/PM suffix the caller sees. The form supplies the "Other" text and the time-format
        /// dropdown values.
        /// </summary>
        public static string GetNoneReadOnlyNewValue(NameValueCollection form, Dictionary<string, Dictionary<string, object>> currentFieldDataCache, KeyValuePair<string, CurrentFieldData> item, Dictionary<string, SubmissionChoiceData> choiceDict, cf_fields fieldObject, string fieldType, ref string val, string keyData)
        {
            string newValue;
            if (fieldType == "checkbox")
            {
                // "Field5(1)" maps to "ScriptChoice5(1)", the key under which GetFieldDataFromForm
                // stored script-supplied choices.
                string submissionChoiceDictKey = keyData.Replace("Field", "ScriptChoice");
                SubmissionChoiceData submissionChoiceData = null;
                choiceDict?.TryGetValue(submissionChoiceDictKey, out submissionChoiceData);

                string otherData = form["Other" + keyData] ?? string.Empty;
                otherData = otherData?.Trim();
                newValue = ConvertFormCheckboxToDatabaseFormat(val, currentFieldDataCache, item.Key, fieldObject, otherData, submissionChoiceData?.Choices);
            }
            else if (fieldType == "number" || fieldType == "currency")
            {
                newValue = ConvertFormNumberToDatabaseFormat(val, fieldObject);
            }
            else if (fieldType == "radio")
            {
                // One trailing comma is removed, so "opt," becomes "opt"; an empty result is
                // stored as "".
                val = val.Length > 0 && val.Substring(val.Length - 1) == "," ? val.Substring(0, val.Length - 1) : val;
                if (val == "")
                {
                    newValue = string.Empty;
                }
                else
                {
                    string otherData = form["Other" + keyData] ?? string.Empty;
                    otherData = otherData?.Trim();
                    // The "_other" choice is replaced by the typed text, and is kept as "_other"
                    // only when no text was typed.
                    newValue = val == "_other" ? (string.IsNullOrEmpty(otherData) ? "_other" : otherData) : val;
                }
            }
            else if (fieldType == "date" && !string.IsNullOrEmpty(val))
            {
                if (fieldObject.ShowTime &&
                    fieldObject.format != null &&
                    fieldObject.format.Contains("a") &&
                    val.Contains(':') &&
                    val != "")
                {
                    // For 12-hour date formats the AM/PM value comes from a dropdown keyed by
                    // "DateTime12Field" plus the key without "Field"; it is appended only when the
                    // value does not already contain it.
                    string acc = form["DateTime12Field" + item.Key.Substring(5) + "_TimeFormatDropdownField"];
                    if (!string.IsNullOrEmpty(acc) && !val.ToLower().Contains(acc))
                    {
                        // The timezone needs to be separated by a space
                        val = val + " " + acc;
                    }
                }
                try
                {
                    // If parsing fails, the unconverted text, including any appended suffix, is
                    // stored.
                    newValue = FormGenerator.ConvertFormDateToFieldValue(val, fieldObject.format);
                }
                catch
                {
                    newValue = val;
                }
            }
            else if (fieldType == "time" && !string.IsNullOrEmpty(val))
            {
                if (string.Equals("h:mm:ss a", fieldObject.format) ||
                    string.Equals("hh:mm:ss a", fieldObject.format) ||
                    string.Equals("h:mm a", fieldObject.format) ||
                    string.Equals("hh:mm a", fieldObject.format))
                {
                    // Only these four 12-hour formats take the dropdown value; it is appended
                    // after a space without checking whether it is present, and the raw text is
                    // stored if conversion fails.
                    string acc = form["Field" + item.Key.Substring(5) + "_TimeFormatDropdownField"];
                    val = val + " " + acc;
                }
                try
                {
                    newValue = DateTimeHelper.ConvertFormTimeToFieldValue(val, fieldObject.format);
                }
                catch
                {
                    newValue = val;
                }
            }
            else
            {
                newValue = val;
            }

            return newValue;
        }
    }
}
