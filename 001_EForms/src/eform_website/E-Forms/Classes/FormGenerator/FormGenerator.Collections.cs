/*
 * Renders the HTML for repeatable collection blocks of a dynamic form, along with the list-item
 * wrapper and the per-question dispatch that other field types share. The generator walks a shared
 * token stream: `_token` is the current token, `_index` is its position, `GetToken` advances and
 * `SeekIndex` repositions. `GenQuestionItem` dispatches on the current token's type.
 * `GenCollection` rewinds to the collection's first child once per stored row to emit that row's
 * questions, then walks the children once more to build a client-side template for new rows.
 * Stored row values come from the routing XML selected by the collection's member path, with
 * draft-root submission nodes as an alternative source chosen per field.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using WebCommonCtrls;

namespace E_Forms.Classes
{
    public partial class FormGenerator
    {
        /// <summary>
        /// Builds the section header, one block per stored row and, outside editing mode, an add
        /// link, a hidden row-count input and a script template for added rows. `IgnoreExceptions`
        /// swallows any failure, so the caller gets whatever HTML was appended before it.
        /// </summary>
        private StringBuilder GenCollection(string extendedProps)
        {
            StringBuilder ret = new StringBuilder();

            CommonUtility.IgnoreExceptions(() =>
            {
                ret.Append("<div class='cf-section-header'>"
                + (_token.Label.Length > 0 ? "<h2>" + _token.Label + "</h2>" : ""));

                if (!string.IsNullOrEmpty(_token.Helptext))
                {
                    ret.Append("<label class='cf-helptext ab-help'>" + _token.Helptext + "</label>");
                }
                ret.Append("</div>");

                // The template id is taken from `_index` while it still points at the collection
                // token, and the add link refers back to it through `data-template`.
                string templateName = "repeat" + _index;
                Field collectionToken = _token;
                // Moves to the collection's first child field, whose position becomes the rewind
                // point for every row and for the template pass.
                GetToken();

                int _colIndex = _index;

                StringBuilder rowTitle = new StringBuilder();
                List<int> fileIds = new List<int>();
                string style = " style = \"display:none\" ";
                StringBuilder sbBeforeQusetionRow = new StringBuilder();
                string backendRowCount = "";
                bool backendRowsFormatted = false;

                (XmlNodeList colItems, XmlNodeList draftRootColItems) = GetColItems(collectionToken);
                RepeatableRowsType repeatableRowsType = RepeatableRowsType.Both;
                string RepeatActionName = FormsResource.Properties.Resources.STR_BTN_ADD;
                int? maxrows = null, minrows = null;
                // Defaults to the number of matched XML nodes, or 0 when there are no nodes. With
                // 0 rows the loop below emits nothing and only the template remains.
                int rows = colItems?.Count ?? 0;

                string rowPromptUponRowDeletion = string.Empty;
                // With a SubLabel set, the collection properties may override the row limits, the
                // row count, the repeat type and the add-button text. A failure there keeps the
                // defaults set above.
                if (!string.IsNullOrEmpty(collectionToken.SubLabel))
                {
                    CommonUtility.IgnoreExceptions(() =>
                    {
                      var tableCollectionProperties = GetTableCollectionProperties(collectionToken, colItems, draftRootColItems, out maxrows, out minrows, out rows, out repeatableRowsType, extendedProps);
                        RepeatActionName = tableCollectionProperties.repeatAction ?? RepeatActionName;
                        if (tableCollectionProperties.rowPromptUponRowDeletion != null && (bool)tableCollectionProperties.rowPromptUponRowDeletion)
                        {
                            rowPromptUponRowDeletion = "rowPromptUponRowDeletion";
                        }
                    });
                }
                _colIndex = _index;

                // Used only for drafts. The ids in this map decide, field by field, whether values
                // come from the routing XML or from the draft-root nodes.
                Dictionary<int, int> populatedFieldsInExtendedProps = _form.IsDraft ? GetPopulatedFieldsInExtendedProps(extendedProps) : null;
                var extendedPropDictionary = GetExtendedPropDictionary(extendedProps);
                int draftRootrows = GetStoredBackendCount(draftRootColItems, colItems, populatedFieldsInExtendedProps, repeatableRowsType, extendedPropDictionary);

                for (int i = 0; i < rows; i++)
                {
                    // Every row renders the same child tokens, so the stream is rewound to the
                    // first child at the start of each iteration.
                    SeekIndex(_colIndex); // restore index in this loop only
                    if (!_isEditingMode)
                    {
                        // Outside editing mode each row is wrapped in a `form-q` div that starts
                        // with a hidden delete link and opens an `rpx` list.
                        sbBeforeQusetionRow.Append(
                            "<div class='form-q'>" +
                            "<a " + style + " href=\"javascript: void(0)\" title='" + FormsResource.Properties.Resources.STR_BTN_DELETE + "' class='cf-collection-delete selectable " + rowPromptUponRowDeletion + "' >&times;</a>");
                        sbBeforeQusetionRow.Append("<ul class='rpx'>");
                    }

                    // The row's fields run until the stream ends or reaches a collection,
                    // collection-end or section token.
                    while (_token != null && (_token.Type != "collection" && _token.Type != "collection-end" && _token.Type != "section"))
                    {
                        // In a draft, a field whose id is missing from the populated map reads
                        // from `draftRootColItems`; otherwise it reads from `colItems`. For
                        // example, with map keys {5}, field 7 uses the draft-root nodes and field
                        // 5 uses `colItems`.
                        XmlNodeList iColItems = _form.IsDraft && populatedFieldsInExtendedProps != null && !populatedFieldsInExtendedProps.ContainsKey(_token.FieldId) ? draftRootColItems : colItems;

                        // The `backendRowCount` attribute text is accumulated until a row finishes
                        // with it non-empty. After that, `backendRowsFormatted` skips the work for
                        // the remaining rows.
                        if (!backendRowsFormatted)
                        {
                            // For a geolocation group, each following number token contributes its
                            // own count. The stream is then restored so that `GenQuestionItem`
                            // renders the whole group from its start.
                            if (_token.Type == "geolocation")
                            {
                                int tmpindex = _index;
                                GetToken();
                                // The scan stops at `geolocation-end` or at the first token that
                                // is not a number.
                                while (_token.Type != "geolocation-end" && _token.Type == "number")
                                {
                                    FormatBackendRowCountAttr(ref backendRowCount, iColItems, _token, draftRootrows);
                                    GetToken();
                                }
                                SeekIndex(tmpindex);
                            }
                            else
                            {
                                FormatBackendRowCountAttr(ref backendRowCount, iColItems, _token, draftRootrows);
                            }
                        }

                        // Renders the field with its 1-based row number. For plain fields
                        // `GenQuestionItem` also advances the stream, which is what moves this
                        // loop forward.
                        sbBeforeQusetionRow.Append(
                            GenQuestionItem(i + 1, collectionToken, GetStoredBackendCountForField(colItems, populatedFieldsInExtendedProps, draftRootColItems, extendedPropDictionary),
                            extendedProps));
                    }
                    // Appends per-row data for the collection field, keyed by its id, the stored
                    // row count and the 0-based row index.
                    sbBeforeQusetionRow.Append(GenPropRow(collectionToken.FieldId, draftRootrows, i));

                    if (!string.IsNullOrEmpty(backendRowCount))
                    {
                        backendRowsFormatted = true;
                    }

                    if (!_isEditingMode)
                    {
                        sbBeforeQusetionRow.Append("</ul><hr class='end_set'/>");
                        sbBeforeQusetionRow.Append("</div>");
                    }
                }

                // In display mode the wrapper carries minrows in `prop` and the accumulated counts
                // wrapped in braces. A null minrows renders as `prop=''`.
                string eachFieldInCollection = _isEditingMode 
                    ? "<div class='cf-collection clearfix' ></div><div style='border-left: 1px dotted #ccc;border-right: 1px dotted #ccc; border-bottom: 0px;border-top: 0px; height: 5px;' ></div>"
                    : "<div class='cf-collection clearfix'prop='" + minrows + "' backendRowCount='{" + backendRowCount + "}'>";
                ret.Append(eachFieldInCollection);
                ret.Append(sbBeforeQusetionRow);

                // Form-data appending is turned off while the template is generated. It is
                // restored only on the collection-end path.
                var tmpAppendFormData = _appendFormData;
                _appendFormData = false;
                // Rewinds to the first child again so that the template pass sees the same fields
                // as the rows did.
                SeekIndex(_colIndex); // re-index to launch again
                if (!_isLockMode)
                {
                    rowTitle.Append("<a " + style + " href='javascript: void(0)' title='" + FormsResource.Properties.Resources.STR_BTN_DELETE + "' class='cf-collection-delete selectable " + rowPromptUponRowDeletion + " ' >&times;</a>");
                }

                rowTitle.Append("<ul class=\"rpx\">");
                // The template pass runs up to collection-end and renders each token as a label
                // plus field, using "(0)" as the row marker. `fileIds` collects each token's id
                // and is deduplicated when written out.
                while (_token != null && _token.Type != "collection-end")
                {
                    fileIds.Add(_token.FieldId);
                    rowTitle.Append(GenLi());
                    rowTitle.Append(GencfLabel(1));
                    rowTitle.Append(GetcfFieldHtml("(0)", collectionToken, draftRootrows));
                    rowTitle.Append("</li>");
                    GetToken();
                }
                rowTitle.Append("</ul>");

                // If the stream ends without a collection-end token, only a closing marker or div
                // is written and `_appendFormData` stays false.
                if (_token != null && _token.Type == "collection-end")
                {
                    if (_isEditingMode)
                    {
                        ret.Append(GenLi());
                        ret.Append("<div class='cf-collection-end' style='border: 1px dotted #ccc; border-top: 0px; height: 5px' ></div>");
                        ret.Append("<span " + (maxrows.HasValue ? "prop='" + maxrows + "'" : "") + " class=\"cf-collection-append\">" + RepeatActionName + "</span>");
                        ret.Append("<span class='endmarker'></span>");
                        ret.Append(GenLiEnd());
                    }
                    else
                    {
                        string styleSet = " style = \"display:none\"";
                        // The add link is visible when there is no maximum or fewer rows than the
                        // maximum. For example, with maxrows 3, two rows show the link and three
                        // rows hide it.
                        if (maxrows == null || maxrows > rows)
                        {
                            styleSet = " style = \"padding: 0px 10px 0px\"";
                        }
                        ret.Append("</div>");
                        var subText = GetSubText(collectionToken);
                        if (!string.IsNullOrEmpty(subText))
                        {
                            ret.Append("<label class=\"cf-helptext un-help\" style=\"margin: 0px 10px 0px;\">" + subText + "</label>");
                        }
                        ret.Append("<a href=\"javascript: void(0)\" ref-id=q" + collectionToken.FieldId + (maxrows != null ? " prop='" + maxrows + "'" : "") + styleSet + " class=\"cf-collection-append form-q\" data-template=\"" + templateName + "\" data-target=\"q" + collectionToken.FieldId + "\">" + RepeatActionName + "</a>");
                        // Posts the initial row count under `PropCount_Field` followed by the
                        // collection's field id.
                        ret.Append("<input type=\"hidden\" class=\"propCount\" name=\"PropCount_Field" + collectionToken.FieldId + "\" value=\"" + rows + "\">");

                        ret.Append("<script type='text/template' id='" + templateName + "' fieldIds='" + string.Join(",", fileIds.Distinct()) + "'>" +
                            "<div class='form-q'>" +
                            rowTitle +
                            "<hr class='end_set'/>" +
                            "</div></script>");
                    }

                    // Consumes the collection-end token so the caller continues with the token
                    // after the collection.
                    GetToken();
                    _appendFormData = tmpAppendFormData;
                    return;
                }
                ret.Append(_isEditingMode ? "<span id=qEnd class='endmarker'></span>" : "</div>");
            });

            return ret;
        }

        /// <summary>
        /// Converts the member path to an XPath and evaluates it against the routing XML and, when
        /// present, the draft-root submission XML. Each result stays null when the routing XML or
        /// the member path is missing, or when the conversion or selection throws.
        /// </summary>
        protected (XmlNodeList colItems, XmlNodeList draftRootColItems) GetColItems(Field collectionToken)
        {
            XmlNodeList colItems = null;
            XmlNodeList draftRootColItems = null;
            if (_routingXml != null)
            {
                CommonUtility.IgnoreExceptions(() =>
                {
                    if (collectionToken.MemberPath != null)
                    {
                        string memberXPath = VariableXPathBuilder.Current.MemberPathToXPath(collectionToken.MemberPath);
                        colItems = _routingXml.SelectNodes(memberXPath);
                        if (_draftRootSubmissionXml != null)
                        {
                            draftRootColItems = _draftRootSubmissionXml.SelectNodes(memberXPath);
                        }
                    }
                });
            }

            return (colItems, draftRootColItems);
        }

        //generate collection/table layout based on lab position
        private string GetlabelPosClass()
        {
            //add layout class type for label
            string cssLabel = "";
            // Any labelpos value other than left or right adds no class.
            switch (_defaultFormSettings["labelpos"].ToString())
            {
                case "left":
                    cssLabel = " label-left";
                    break;
                case "right":
                    cssLabel = " label-right";
                    break;
            }

            return cssLabel;
        }

        /// <summary>
        /// Builds the opening li for the current token. Its classes come from the token's custom
        /// class names (dropped in editing mode), the repeatable flag, the label position and the
        /// block type. Outside preview mode it also carries dataset attributes.
        /// </summary>
        private string GenLi()
        {
            string cssLabel = GetlabelPosClass();
                
            // A hidden section label is hidden with an inline style when rendering, and only
            // marked with a `hiddenBackground` class when editing.
            string styleHide = (_token.HideSectionLabel && (!_isEditingMode) ? (" style=\"display:none;\"") : (""));
            string HiddenBackgroud = (_token.HideSectionLabel && _isEditingMode) ? (" hiddenBackground") : ("");
            string strRepeatable = (_token.IsRepeatable) ? ("cf-repeat ") : ("");

            string li_cssclass = ((String.IsNullOrWhiteSpace(_token.ClassNames) || _isEditingMode) ? (string.Empty) : (_token.ClassNames + " "))     // check if class override is disable or not in editing mode
                + strRepeatable + "form-q" + cssLabel + HiddenBackgroud;                                      // add class for switch to another layout type
            if (_token.Type == "section")
            {
                li_cssclass += " cf-section-block";
            }
            else if (_token.Type == "collection" || _token.Type == "collection-end")
            {
                li_cssclass += " cf-collection-block " + GetlabelPosClass();
            }
            else if (_token.Type == "table")
            {
                li_cssclass += " cf-table-block " + GetlabelPosClass();
            }

            string dataset = "";
            // Fields bound to a dataset get attribute id, member id and member path attributes.
            // Collections and tables also get their own `attribute_id` as `data-cid`, and end
            // tokens get none.
            if (_formMode != FormsModel.SharedContracts.FormSetting.Mode.Preview)
            {
                var field = FindField(_token.FieldId);
                if (field == null)
                {
                    dataset = "";
                }
                else if (field.cf_bp_dataset != null && field.type != "collection-end" && field.type != "table-end")
                {
                    dataset = " data-aid=\"" + field.cf_bp_dataset.attribute_id.ToString() + "\"" +
                        " data-mid=\"" + field.cf_bp_dataset.member_id.ToString() + "\"" +
                        " data-mpath=\"" + field.cf_bp_dataset.member_path + "\"";
                    if (field.type == "collection"
                        || field.type == "table")
                    {
                        dataset += " data-cid=\"" + field.attribute_id.ToString() + "\"";
                    }
                }
            }

            var sb = "<li attr=\"" + _token.MemberName + "\" attrtype=\"" + _token.Type + "\" name=\"q" + _token.FieldId.ToString() + "\" id=\"q" + _token.FieldId.ToString() + "\"" + dataset + " class=\"" + li_cssclass + "\"" + styleHide + ">";

            return sb;
        }

        private string GenLiEnd()
        {
            return "</li>";
        }

        /// <summary>
        /// Renders one question li, dispatching on the token type. Section headers and plain fields
        /// consume their token here, while tables and collections are handed to `GenMatrix` and
        /// `GenCollection`. repeator is the 1-based row number inside a collection and 0 elsewhere.
        /// </summary>
        private string GenQuestionItem(int repeator = 0, Field collectionField = null, int storedBackendCountForField = 0, string extendedProps = null)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(GenLi());
            // When no extended props are passed, tables and collections look up their own in the
            // routing XML by member id.
            if (extendedProps == null)
            {
                if (_token.Type == "table" ||
                    _token.Type == "collection")
                {
                    extendedProps = GetExtendedProps();
                }
            }
            if (_token.Type == "section")
            {
                // A section with `IsAllowOther` becomes focusable and collapsible, and starts
                // collapsed when OtherChoice parses as true. `bool.Parse` runs before the
                // `IsAllowOther` check, so OtherChoice must hold true or false text for every
                // section.
                sb.Append("<div " + (_token.IsAllowOther ? " tabindex ='0'" : "")
                    + " class='cf-section-header" + (_token.IsAllowOther ? " collapsible" : "") + ((bool.Parse(_token.OtherChoice) && _token.IsAllowOther) ? " collapsed" : "") + "'>");

                sb.Append((_token.Label.Length > 0 ? "<h2>" + _token.Label + "</h2>" : ""));
                if (!string.IsNullOrEmpty(_token.SubLabel))
                {
                    sb.Append("<label class='cf-helptext un-help'>" + _token.SubLabel + "</label>");
                }
                sb.Append("</div>");
                GetToken();
            }
            else if (_token.Type == "table")
            {
                sb.Append(GenMatrix(extendedProps));
            }
            else if (_token.Type == "collection")
            {
                sb.Append(GenCollection(extendedProps));
            }
            else
            {
                sb.Append(GencfLabel(repeator));
                // The label and field are rendered with the row number, and the extended props are
                // turned into a dictionary before they reach the field renderer.
                sb.Append(GencfField(repeator, collectionField, storedBackendCountForField, GetExtendedPropDictionary(extendedProps)));
                GetToken();
            }

            sb.Append(GenLiEnd());

            return sb.ToString();
        }

        protected string GetExtendedProps()
        {
            if (_token.MemberPath != null && _routingXml != null)
            {
                string xpath = string.Format(@"dataset/_extendedInfo/*[@m_id={0}]", _token.MemberId);
                var extendedPropsNode = _routingXml.SelectSingleNode(xpath);
                if (extendedPropsNode != null)
                {
                    return extendedPropsNode.InnerText;
                }
            }

            return null;
        }
    }
}
