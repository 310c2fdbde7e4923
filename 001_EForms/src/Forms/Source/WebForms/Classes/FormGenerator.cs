/*
 * Renders a table field as HTML, from its section header and table through to an add-row link, a
 * hidden row count and a row template. The method first reads the table's layout properties. It
 * then walks the shared token stream (_token, _index, GetToken, SeekIndex) from the first column
 * token to "table-end" once, building the header cells and a template row keyed "(0)". For each
 * body row it seeks back to the first column and walks the columns again. Body rows come either
 * from a row count with numbered labels or from the table's choices, one row per label.
 */
using QuaraZo.Api.DataContract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Web;
using System.Text.RegularExpressions;
using WebCommonCtrls;
using QuaraZo.CommonUtils;


namespace E_Forms.Classes
{
    public partial class FormGenerator
    {
        /// <summary>
        /// extendedProps is passed on to the property, populated-field and dictionary lookups that
        /// decide row counts and column source data for drafts.
        /// </summary>
        private string GenMatrix(string extendedProps)
        {
            StringBuilder sBuilder = new StringBuilder();
            // Any exception is swallowed: the HTML built so far is returned after GetToken
            // advances the stream.
            try
            {
                // Built from _index at entry, so a table token at index 5 gives "repeat5". The
                // add-row link's data-template and the script template's id share this value,
                // which pairs them.
                string TableID = "repeat" + _index.ToString();
                // The table token is kept because GetToken later replaces _token with the column
                // tokens.
                Field tableToken = _token;
                (XmlNodeList colItems, XmlNodeList draftColItems) = GetColItems(tableToken);

                // A null maxrows or minrows means no prop attribute is written. rows stays 0, so
                // there are no numbered body rows, unless the table properties set it.
                int? maxrows = null;
                int? minrows = null;
                int rows = 0;
                string RepeatActionName = FormsResource.Properties.Resources.STR_BTN_ADD;
                string TabelSize = "";
                bool HideRowLabels = false;
                var repeatableRowsType = RepeatableRowsType.RepeatableRowSequentialNumbering;
                string RowLabelHeader = "";
                string RowLabelWidthHeader = "";
                string RepeatRowName = FormsResource.Properties.Resources.STR_DEFAULT_ROWLABEL;
                string hideDelete = "";
                string rowPromptUponRowDeletion = "";
                String HideIt = " style = \"display:none\" ";
                List<object> TableColumnList = new List<object>();
                string TextBelowTable = "";

                // Table properties are read only when SubLabel is set; otherwise every layout
                // value keeps its default above.
                if (!string.IsNullOrEmpty(tableToken.SubLabel))
                {
                    CommonUtility.IgnoreExceptions(() =>
                    {
                        dynamic TableCollectionProperties = this.GetTableCollectionProperties(tableToken, colItems, draftColItems, out maxrows, out minrows, out rows, out repeatableRowsType, extendedProps);
                        // The ?? operators keep each default when the dynamic property is null.
                        RepeatActionName = TableCollectionProperties.repeatAction ?? RepeatActionName;
                        HideRowLabels = TableCollectionProperties.hideRowLabels ?? HideRowLabels;
                        RowLabelHeader = TableCollectionProperties.rowLabelHeader ?? RowLabelHeader;
                        RowLabelWidthHeader = TableCollectionProperties.rowLabelWidthHeader ?? RowLabelWidthHeader;
                        RepeatRowName = TableCollectionProperties.repeatRowName ?? RepeatRowName;
                        // tabelSize may be non-string, so it is converted with ToString once it is
                        // known to be non-null.
                        TabelSize = (Object.ReferenceEquals(TableCollectionProperties.tabelSize, null)) ? TabelSize : TableCollectionProperties.tabelSize.ToString();
                        TextBelowTable = GetSubText(tableToken);

                        if (TableCollectionProperties.tableColumnWidths != null)
                        {
                            TableColumnList = TableCollectionProperties.tableColumnWidths;
                        }

                        // The delete link is hidden when the form is not being edited, the field
                        // is in a read-only section, or the form is locked.
                        if (!_isEditingMode || _IsCurrentFieldInReadOnlySection || _isLockMode)
                        {
                            hideDelete = HideIt;
                        }

                        // The null check comes first, so a missing flag never reaches the boolean
                        // test.
                        if (TableCollectionProperties.rowPromptUponRowDeletion != null && TableCollectionProperties.rowPromptUponRowDeletion)
                        {
                            rowPromptUponRowDeletion = "rowPromptUponRowDeletion";
                        }
                    });
                }

                // The delete anchor is reused in the template and in every numbered row. With
                // minrows 2 it carries prop='2'.
                string rowDelete = "<a href=\"javascript: void(0)\" title=\"" + FormsResource.Properties.Resources.STR_BTN_DELETE
                           + "\" " + (minrows != null ? ("prop='" + minrows + "'") : "")
                           // Eforms just needs the class. But because cf-table-delete also stylized other hard buttons, we need to specificy form-del-field.
                           + "class=\"form-del-field cf-table-delete lfi-times "
                           + rowPromptUponRowDeletion + " \""
                           + hideDelete + ">&times;</a>";
                // Trailing action cell appended after the data cells of the template and numbered
                // rows.
                string rowDeleteHTML = "<td class='action'>" + rowDelete + "</td>";

                // Moves from the table token to its first column token, which the column loop
                // below starts from.
                GetToken();

                var TableStyle = "";
                if (!string.IsNullOrEmpty(TabelSize))
                {
                    // A TabelSize of "80" yields style="width:80%".
                    TableStyle = "style=\"width:" + TabelSize.ToString() + "%\"";
                }

                sBuilder.Append("<div class='cf-section-header'>").Append(tableToken.Label.Length > 0 ? "<h2>" + tableToken.Label + "</h2>" : "");
                if(!string.IsNullOrEmpty(tableToken.Helptext))
                {
                    sBuilder.Append("<label class='cf-helptext ab-help'>" + tableToken.Helptext + "</label>");
                }
                sBuilder.Append("</div>" + "<div class='cf-table_parent'>");
                // The "repeatable" class is added only for sequentially numbered tables while
                // editing.
                sBuilder.Append("<table ")
                    .Append(TableStyle)
                    .Append("summary=\"" + System.Web.HttpUtility.HtmlEncode(tableToken.Label) + "\"")
                    .Append(" class='cf-table" + ((repeatableRowsType == RepeatableRowsType.RepeatableRowSequentialNumbering) && _isEditingMode ? " repeatable" : "") + "'>");

                // rowBuilder collects the template row, whose cells all use the "(0)" location
                // key.
                StringBuilder rowBuilder = new StringBuilder();
                List<int> fieldIds = new List<int>();
                // Index of the first column token; each body row seeks back here to walk the same
                // columns again.
                int startIntex = _index;

                // Start adding table header row
                sBuilder.Append("<thead><tr>");
                var widthAttrString = "";
                if (!string.IsNullOrEmpty(RowLabelWidthHeader))
                {
                    widthAttrString += "style='width:" + RowLabelWidthHeader + "%'";
                }
                sBuilder.Append("<th " + (HideRowLabels ? "class='hideRowLabel' " + (HideIt) : "") + widthAttrString + ">" + RowLabelHeader + "</th>");
                
                // The template's label cell gets id q{FieldId}(0); numbered rows use (1), (2) and
                // so on.
                rowBuilder.Append("<td id=\"q" + tableToken.FieldId + "(0)\" class='col0 " + (HideRowLabels ? "hideRowLabel'" : "'") + " >")
                    .Append(RepeatRowName).Append(rowDelete).Append("</td>");

                // Filled through ref by FormatBackendRowCountAttr for each column and written into
                // the tbody's backendRowCount attribute.
                String maxRepeatRowIndex = "";
                // Populated-field lookup only exists for drafts; elsewhere it is null and colItems
                // is used for every column.
                var extendedPropsPopulatedFields = _form.IsDraft ? GetPopulatedFieldsInExtendedProps(extendedProps) : null;
                var extendedPropDictionary = GetExtendedPropDictionary(extendedProps);
                int storedDraftRowCount = GetStoredBackendCount(draftColItems, colItems, extendedPropsPopulatedFields, repeatableRowsType, extendedPropDictionary);
                int fieldIndexInRow = 0;
                // First pass over the columns. Each one adds a header cell and a template cell,
                // and ends at "table-end" or when tokens run out.
                while (_token != null && _token.Type != "table-end")
                {
                    // In a draft, a column whose FieldId is not among the populated extended-prop
                    // fields takes its stored values from draftColItems.
                    var resultColItems = (_form.IsDraft && extendedPropsPopulatedFields != null && !extendedPropsPopulatedFields.ContainsKey(_token.FieldId)) ? draftColItems : colItems;

                    var TableColumnWidth = "\"\"";
                    // Widths are matched by column position: with widths [20,30,50], the third
                    // column gets width=50%. Columns past the list's end get the empty
                    // placeholder.
                    if (TableColumnList.Count > fieldIndexInRow)
                    {
                        TableColumnWidth = " width=" + TableColumnList[fieldIndexInRow].ToString() + "% ";
                    }
                    sBuilder.Append(string.Format("<th {0} id=q{1} class=\"form-q\">{2}</th>", TableColumnWidth, _token.FieldId, GetcfColLabelHtml("(1)", true)));
                    fieldIds.Add(_token.FieldId);
                    rowBuilder.Append("<td data-col=q").Append(_token.FieldId);

                    // Added the reference to the table column title for audit trail purpose
                    rowBuilder.Append(" data-title='" + System.Web.HttpUtility.HtmlEncode(_token.Label) + "'");

                    if (!String.IsNullOrWhiteSpace(_token.ClassNames) && !_isEditingMode)
                        rowBuilder.Append(" class='").Append(_token.ClassNames).Append("' ");
                    rowBuilder.Append(">");
                    // A geolocation column records a count for each number token that directly
                    // follows it. SeekIndex then returns to the geolocation token so its field
                    // HTML is generated from it.
                    if (_token.Type == "geolocation")
                    {
                        int temporaryIndex = _index;
                        GetToken();
                        while (_token.Type != "geolocation-end" && _token.Type == "number")
                        {
                            FormatBackendRowCountAttr(ref maxRepeatRowIndex, resultColItems, _token, storedDraftRowCount);
                            GetToken();
                        }
                        SeekIndex(temporaryIndex);
                    }
                    else
                    {
                        FormatBackendRowCountAttr(ref maxRepeatRowIndex, resultColItems, _token, storedDraftRowCount);
                    }

                    rowBuilder.Append(GetcfColLabelHtml("(1)", false));
                    rowBuilder.Append(GetcfFieldHtml("(0)", tableToken, GetStoredBackendCountForField(colItems,extendedPropsPopulatedFields, draftColItems, extendedPropDictionary), extendedPropDictionary, true /* isEntirelyInTable */));
                    rowBuilder.Append("</td>");
                    // Advances to the next column; fieldIndexInRow tracks the position for the
                    // width lookup.
                    GetToken();
                    fieldIndexInRow++;
                }
                rowBuilder.Append(rowDeleteHTML);
                // The empty header cell sits above the action column of delete links.
                sBuilder.Append("<th></th></tr></thead>");
                // End of table header row

                if (repeatableRowsType == RepeatableRowsType.RepeatableRowSequentialNumbering ||
                    repeatableRowsType == RepeatableRowsType.RepeatableRowsWithoutSelectableRowLabels)
                {
                    // The tbody carries the encoded row label pattern and the collected backend
                    // counts, wrapped in braces.
                    sBuilder.Append("<tbody repeatrowlabel='" + HttpContext.Current.Server.HtmlEncode(RepeatRowName) + "' backendRowCount='{" + maxRepeatRowIndex + "}'>");
                    int padLen = 0;
                    // "{n+}" matches placeholders such as "{nnn}"; the number of n's sets the zero
                    // padding of the row number.
                    MatchCollection matches = Regex.Matches(RepeatRowName, "{n+}");
                    // One row per configured row; each pass seeks back to the first column.
                    for (int i = 0; i < rows; i++)
                    {
                        String replaceText = RepeatRowName;
                        SeekIndex(startIntex);
                        foreach (Match match in matches)
                        {
                            // We found a match, overwrite padding to whatever is specified
                            if (match.Length > 0)
                            {
                                // "{nnn}" has length 5, so padLen is 3.
                                padLen = match.Length - 2;
                            }

                            string padString = new string('0', padLen);
                            // With padLen 3 and i=4, the placeholder becomes "005". With padLen 0
                            // the format string is empty and it becomes "5".
                            replaceText = Regex.Replace(replaceText, match.Value, (i + 1).ToString(padString));
                        }
                        sBuilder.Append("<tr>");
                        sBuilder.Append("<td id=\"q").Append(tableToken.FieldId).Append("(").Append(i + 1).Append(")\" class='col0 " + (HideRowLabels ? "hideRowLabel'" : "'") + ">").Append(replaceText).Append(rowDelete).Append("</td>");
                        StringBuilder rowVals = new StringBuilder(27);
                        while (_token != null && _token.Type != "table-end")
                        {
                            rowVals.Append("<td data-col=q").Append(_token.FieldId);

                            // Added the reference to the table column title for audit trail purpose
                            rowVals.Append(" data-title='" + System.Web.HttpUtility.HtmlEncode(_token.Label) + "'");

                            if (!string.IsNullOrWhiteSpace(_token.ClassNames) && !_isEditingMode)
                            {
                                rowVals.Append(" class='" + _token.ClassNames + "' ");
                            }
                            rowVals.Append(">");
                            // Location keys are 1-based, e.g. the first row uses "(1)".
                            string locationKey = "(" + (i + 1) + ")";
                            rowVals.Append(GetcfColLabelHtml(locationKey, false));
                            rowVals.Append(GetcfFieldHtml(locationKey, tableToken, GetStoredBackendCountForField(colItems, extendedPropsPopulatedFields, draftColItems, extendedPropDictionary), extendedPropDictionary, true /* isEntirelyInTable */));
                            rowVals.Append("</td>");
                            GetToken();
                        }
                        sBuilder.Append(rowVals.ToString());
                        // GenPropRow gets the zero-based row index along with the stored draft row
                        // count.
                        sBuilder.Append(GenPropRow(tableToken.FieldId, storedDraftRowCount, i));
                        sBuilder.Append(rowDeleteHTML + "</tr>");
                    }
                }
                else
                { // repeatableRowsType == RepeatableRowsType.RepeatableRowSelectableRowLabel
                    // Selectable-label tables draw their rows from the table's choices instead of
                    // a row count.
                    sBuilder.Append("<tbody backendRowCount='{" + maxRepeatRowIndex + "}'>");

                    int row = 1;
                    // Each key of each choice dictionary becomes one row, numbered from 1 in order
                    // of appearance.
                    foreach (var optionLabelDictionary in OptionLabelDictionaryHelper.GetOptionLabelChoices(tableToken.Choices))
                    {
                        foreach (var rowLabelItem in optionLabelDictionary)
                        {
                            string repeateRow = rowLabelItem.Key;
                            sBuilder.Append("<tr" + (_isEditingMode ? "" : " class=\"form-q\"") + ">");
                            // Hidden row labels use the inline display:none style here, not the
                            // hideRowLabel class.
                            sBuilder.Append("<td id=\"q" + tableToken.FieldId.ToString() + "(" + row.ToString() + ")\" class='col0'" + (HideRowLabels ? HideIt : "") + ">" + repeateRow + "</td>");
                            SeekIndex(startIntex);
                            while (_token != null && _token.Type != "table-end")
                            {
                                sBuilder.Append("<td data-col=q").Append(_token.FieldId);
                                if (!string.IsNullOrWhiteSpace(_token.ClassNames) && !_isEditingMode)
                                    sBuilder.Append(" class='" + _token.ClassNames + "' ");
                                sBuilder.Append(">");
                                sBuilder.Append(GetcfColLabelHtml("(" + row.ToString() + ")", false));
                                sBuilder.Append(GetcfFieldHtml("(" + row.ToString() + ")", tableToken, GetStoredBackendCountForField(colItems, extendedPropsPopulatedFields, draftColItems, extendedPropDictionary), extendedPropDictionary, true /* isEntirelyInTable */));
                                sBuilder.Append("</td>");
                                GetToken();
                            }
                            // row is 1-based, so row - 1 passes the same zero-based index the
                            // numbered rows use.
                            sBuilder.Append(GenPropRow(tableToken.FieldId, storedDraftRowCount, row - 1));
                            sBuilder.Append("</tr>");
                            row += 1;
                        }
                    }
                }

                sBuilder.Append("</tbody>");

                sBuilder.Append("</table>");

                // When tokens run out, the method returns without help text, add link, count input
                // or template. That path also leaves the parent div open and skips the final
                // GetToken.
                if (_token == null) // we've run out. must be a template
                {
                    return sBuilder.ToString();
                }

                if (!string.IsNullOrEmpty(TextBelowTable))
                {
                    sBuilder.Append("<label class='cf-helptext un-help'>").Append(TextBelowTable).Append("</label>");
                }

                // _token is now the "table-end" token, so the link's id uses that token's FieldId,
                // while data-target uses the table's.
                sBuilder.Append("<a id=q").Append(_token.FieldId);
                if (maxrows != null) sBuilder.Append(" prop='" + maxrows + "'");
                sBuilder.Append(" href=\"javascript: void(0)\" class=\"cf-table-add-row form-q");
                // Non-repeatable tables hide the add row button
                if (repeatableRowsType == RepeatableRowsType.NonRepeatable)
                {
                    // The add link is still rendered for non-repeatable tables but carries the
                    // hidden class.
                    sBuilder.Append(" hidden");
                }
                sBuilder.Append("\" data-template='").Append(TableID).Append("' data-target='q").Append(tableToken.FieldId).Append("' ");
                // The link starts hidden once rows reach maxrows, e.g. maxrows 3 with rows 3.
                if ((maxrows != null) && (maxrows <= rows))
                {
                    sBuilder.Append(HideIt);
                }
                sBuilder.Append(">").Append(RepeatActionName).Append("</a>");
                // PropCount_Field{FieldId} holds the initial row count.
                sBuilder.Append("<input type=\"hidden\" class=\"propCount\" name=\"PropCount_Field" + tableToken.FieldId + "\" value=\"" + rows + "\">");

                var rowBuilderHTML = rowBuilder.ToString();
                // The template script lists each column FieldId once, and its id matches the add
                // link's data-template.
                sBuilder.Append("<script type='text/template' id='").Append(TableID).Append("' fieldIds='").Append(string.Join(",", fieldIds.Distinct())).Append("'><tr>").Append(rowBuilderHTML).Append("</tr></script>");
                sBuilder.Append("</div>");
            }
            catch (Exception)
            {
            }
            // Advances past "table-end"; this also runs after a swallowed exception.
            GetToken();
            return sBuilder.ToString();
        }
    }
}
