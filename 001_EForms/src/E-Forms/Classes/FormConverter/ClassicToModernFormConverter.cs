/*
 * Turns a classic form definition into a modern one. Convert works on a copy: it marks the copy
 * modern, rebuilds each field whose type has a modern mapping as a component/wrapper pair, prunes
 * and remaps custom error rules, flags lookup rules, and drops custom CSS and script. The core
 * pass first inserts synthetic section-end markers so every section is closed. It then walks the
 * fields with a stack of open containers (form, page, section, collection, table, geolocation) and
 * links each new component to the container on top. Containers collect child ids while open and
 * are serialized to JSON only when popped, whereas leaf fields are serialized at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using E_Forms.Classes.FormConverter.ConverterDataContracts;
using FormsResource.Properties;
using Newtonsoft.Json;
using WebCommonCtrls;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using SharedServices.DataContracts;

namespace E_Forms.Classes.FormConverter
{
    /// <summary>
    /// Apart from the readonly lookup tables at the bottom, the class keeps no fields, so one
    /// instance can convert many forms. All per-form state lives in the locals of
    /// GenerateComponentAndWrapper.
    /// </summary>
    public class ClassicToModernFormConverter : IClassicToModernFormConverter
    {
        /// <summary>
        /// All edits land on the object returned by DeepClone rather than on classicForm itself.
        /// The order matters. ConvertCustomError scans the FieldDCList that
        /// GenerateComponentAndWrapper replaces, which by then holds the synthetic section-end
        /// entries. Theme conversion inside the first step also sets Theme to null on the copy, so
        /// it can only run once per form.
        /// </summary>
        public FormDC Convert(FormDC classicForm) 
        {   
            FormDC form = classicForm.DeepClone();
            form.FormType = FormType.Modern.ToString();
            GenerateComponentAndWrapper(form);
            ConvertCustomError(form);
            ConvertLookupRule(form);
            form.FormCustomCss = null;
            form.FormCustomScript = null;
            return form;
        }

        /// <summary>
        /// Rebuilds the field list and generates modern component and wrapper JSON for the form and
        /// its fields. It runs in two passes. The first copies the fields into a new list, adding a
        /// section-end after each open section. The second walks that list with a parent stack,
        /// creating a designer entity per mapped field and serializing entities as soon as their
        /// contents are final. The rebuilt list replaces form.FieldDCList at the end.
        /// </summary>
        private void GenerateComponentAndWrapper(FormDC form)
        {
            // Formulas are looked up by the id of the field they populate. Dictionary.Add throws
            // ArgumentException on a repeated key, so two formulas with the same PopulatedField
            // make the conversion fail; in effect, each field can be the target of at most one
            // formula.
            Dictionary<int, FormulaDC> formulasByFieldId = new Dictionary<int, FormulaDC>();
            form.FormulaList.ForEach(formula =>
            {
                formulasByFieldId.Add(formula.PopulatedField, formula);
            });
            // Classic sections have no explicit end, so one is synthesized. Trace with fields
            // [section 5, text, pagebreak, text, section 9, text]: a section-end with id -5 is
            // added before the pagebreak. The pagebreak clears currentSection, so nothing is added
            // before section 9. After the loop, a section-end with id -9 closes the last section.
            FieldDCList fields = new FieldDCList();
            FieldDC currentSection = null;
            form.FieldDCList.ForEach(field =>
            {
                // Both a new section and a page break end the section that is currently open. Only
                // "section" becomes the new open section, because a page break closes a section
                // without opening one. The marker is added before the field itself, so the closing
                // entry comes ahead of the field that caused it.
                if (field.Type == "section" || field.Type == "pagebreak")
                {
                    if (currentSection != null)
                    {
                        FieldDC sectionEnd = new FieldDC
                        {
                            Id = currentSection.Id * -1,
                            Type = "section-end"
                        };
                        fields.Add(sectionEnd);
                    }
                    currentSection = field.Type == "section" ? field : null;
                }
                // Runs before the field is copied, so the later settings generation already sees a
                // geolocation default cleared of any braced variable.
                ProcessDefaultValue(field);
                fields.Add(field);
            });
            // A section still open after the last field gets its end marker here; otherwise its
            // container would only be closed by the final flush of the parent stack.
            if (currentSection != null)
            {
                FieldDC sectionEnd = new FieldDC
                {
                    Id = currentSection.Id * -1,
                    Type = "section-end"
                };
                fields.Add(sectionEnd);
            }

            // The same Guid becomes the root entity's Id and the form settings' Id. Top-level
            // fields copy parent.Id into ParentId, so their ParentId matches the form component's
            // id.
            Guid formId = Guid.NewGuid();
            FormComponent formComponent = new FormComponent();
            FormWrapper formWrapper = new FormWrapper();
            formComponent.Settings = GenerateFormComponentSettings(form, formId);
            formComponent.Styles = GenerateFormComponentStyles(formComponent.Settings);

            FormDesignerEntity rootEntity = new FormDesignerEntity
            {
                Id = formId,
                Type = "Form",
                Component = formComponent,
                Wrapper = formWrapper,
                IsReadonly = false,
                IsAncestorReadonly = false
            };
            // GenerateFormComponentSettings always sets Pages to a fresh list, so pages is that
            // same list. Adding to it fills the form settings directly, and the later Count check
            // reads what will be serialized.
            List<FormPage> pages = formComponent.Settings.Pages ?? new List<FormPage>();

            // The stack of open containers; its last item is the parent of whatever field comes
            // next. The root form entity is never removed, because both pop sites skip an entity
            // of type "Form". So LastOrDefault below never returns null, and the final flush
            // always includes the form.
            List<DesignerEntity> parents = new List<DesignerEntity> { rootEntity };

            // Trace for fields [pagebreak A, section S, text, section-end, pagebreak B]. A is
            // mapped to Page, pushed, and parents becomes [Form, A]. S becomes a child of A and is
            // pushed. The text is a child of S and is serialized at once. The section-end has no
            // mapping, but it is a container end, so S is serialized and popped. At B, parents
            // holds [Form, A], so A is serialized and popped before B is attached to the form.
            fields.ForEach(field =>
            {
                // Edge case: need to close the current parent field when current field type is pagebreak and current parents have more than 1 items. Otherwise, currently pagebreak is in a collection or table
                if (parents.Count > 1 && field.Type == "pagebreak")
                {
                    // Only the innermost open container is closed here, one level per page break.
                    // A page break reached while a collection is open therefore closes that
                    // collection, not any page beneath it.
                    DesignerEntity currentParent = parents.LastOrDefault();
                    if (currentParent != null && currentParent.Type != "Form")
                    {
                        this.SerializeFieldComponentAndWrapperJSON(currentParent);
                        parents.RemoveAt(parents.Count - 1);
                    }
                }

                // Get the current fields'' parent. If parent is null then it's the root form.
                DesignerEntity parent = parents.LastOrDefault();
                // Try to get the type needed for field component
                if (FieldTypeToType.TryGetValue(field.Type, out string fieldType))
                {
                    // Geolocation sub fields are stored within the "Geolocation" parent field's component settings, transform it into IDs in the modern geolocation component settings
                    if (parent.Type == "Geolocation")
                    {
                        // Geolocation sub-fields get no entity, component or JSON of their own;
                        // only their classic ids are stored in the parent's settings. The first
                        // mapped sub-field is recorded as latitude and the next as longitude. A
                        // null id is stored as 0 by GetValueOrDefault. The parent's SubFieldsId
                        // starts as an empty dictionary set by GenerateFieldComponentSettings.
                        GeolocationFieldComponentSettings geolocationSettings = (GeolocationFieldComponentSettings)((FieldDesignerEntity)parent).Component.Settings;
                        // If has latitude, then needs to be longitude
                        if (geolocationSettings.SubFieldsId.ContainsKey("latitude"))
                        {
                            geolocationSettings.SubFieldsId.Add("longitude", field.Id.GetValueOrDefault());
                        }
                        else
                        {
                            geolocationSettings.SubFieldsId.Add("latitude", field.Id.GetValueOrDefault());
                        }
                    }
                    else
                    {
                        // Each converted field gets a new Guid as its designer id. The classic
                        // numeric id survives in FieldId, in the settings' FieldId and in the
                        // wrapper id, which is what links modern entities back to classic fields.
                        Guid fieldId = Guid.NewGuid();

                        // Field component is always generated three types
                        FieldComponent fieldComponent = new FieldComponent();
                        FieldWrapper fieldWrapper = new FieldWrapper();

                        // Start to create the field
                        fieldComponent.Settings = GenerateFieldComponentSettings(field, fieldId, fieldType, parent, formulasByFieldId);
                        fieldComponent.Styles = GenerateFieldComponentStyles(field);
                        // The wrapper id is "q" followed by the classic id, so field 42 gets
                        // "q42"; a null id interpolates as empty and yields "q". The wrapper
                        // reuses the already URL-decoded CSS classes from the component settings.
                        fieldWrapper.Settings.Id = $"q{field.Id}";
                        fieldWrapper.Settings.CSSClasses = fieldComponent.Settings.CSSClasses;

                        // Keeps a reference to the same FieldDC object that sits in the rebuilt
                        // fields list. When this entity is serialized later, the JSON is written
                        // onto that list entry, which is how the output reaches form.FieldDCList.
                        FieldDesignerEntity designerEntity = new FieldDesignerEntity
                        {
                            Id = fieldId,
                            ParentId = parent.Id,
                            Component = fieldComponent,
                            Wrapper = fieldWrapper,
                            FieldId = field.Id,
                            Type = fieldType,
                            Field = field,
                            IsReadonly = field.IsReadonly.GetValueOrDefault(),
                            IsAncestorReadonly = fieldComponent.Settings.AncestorReadonly
                        };

                        if (parent.Type == "Collection" || parent.Type == "Section" || parent.Type == "Page")
                        {
                            // Each child of a pane container is appended as its own single-item
                            // row, so three children give [[a],[b],[c]]. Collection, section and
                            // page settings are all created with a non-null PaneData, so the add
                            // lands in the stored list and not in a discarded fallback.
                            List<List<Guid>> children = ((PaneFieldComponentSettings)((FieldDesignerEntity)parent).Component.Settings).PaneData ?? new List<List<Guid>>();
                            children.Add(new List<Guid>() { fieldId });
                            // if the pargent container is collection, each child will also be recorded in the `allChildren` property
                            if (parent.Type == "Collection")
                            {
                                // Collections also keep a flat list of every direct child id.
                                // AllChildren is initialized by the collection case of the
                                // settings generator, so the add persists.
                                List<Guid> allChildren = ((CollectionFieldComponentSettings)((FieldDesignerEntity)parent).Component.Settings).AllChildren ?? new List<Guid>();
                                allChildren.Add(fieldId);
                            }
                        }
                        else if (parent.Type == "Table")
                        {
                            // Table children are columns; the nth direct child takes the nth width
                            // from the classic layout. Trace with widths [30, 0, 20, 0]: the sum
                            // 50 is within 1..100, and the auto width is (100 - 50) / 2 = 25. So
                            // the columns get 30%, 25%, 20% and 25%. A fifth child has no entry in
                            // the list and gets no width.
                            TableFieldComponentSettings tableSettings = (TableFieldComponentSettings)((FieldDesignerEntity)parent).Component.Settings;
                            List<Guid> allChildren = tableSettings.TableData ?? new List<Guid>();
                            allChildren.Add(fieldId);

                            if (tableSettings.TableColumnWidthsSum > 0 && tableSettings.TableColumnWidthsSum <= 100)
                            {
                                // TableData now includes this child, so Count - 1 is its
                                // zero-based column position. That is why the add above must
                                // happen before this index is taken.
                                int columnIndex = allChildren.Count - 1;
                                if (columnIndex < tableSettings.TableColumnWidths.Count)
                                {
                                    int width = tableSettings.TableColumnWidths[columnIndex];
                                    if (width == 0)
                                    {
                                        // for ones that doesn''t have a width specified, Obnevio will auto calculate their width
                                        fieldWrapper.Settings.Width = tableSettings.TableColumnWidthsAuto;
                                        // A zero width means the column had no width of its own;
                                        // it receives the share computed in the table settings,
                                        // where the leftover percentage is split evenly among such
                                        // columns.
                                        fieldWrapper.Styles["width"] = tableSettings.TableColumnWidthsAuto.ToString() + "%";
                                    }
                                    else
                                    {
                                        fieldWrapper.Settings.Width = width;
                                        fieldWrapper.Styles["width"] = width.ToString() + "%";
                                    }
                                }
                            }
                            else
                            {
                                // split the width evenly among all columns
                                int width = tableSettings.TableColumnWidths != null && tableSettings.TableColumnWidths.Count > 0 ? 100 / tableSettings.TableColumnWidths.Count : 100;
                                // Used when the widths sum to zero or exceed 100. With widths [60,
                                // 60], the sum 120 is out of range, so each column gets 100 / 2 =
                                // 50%. With [0, 0, 0], the sum is 0 and each gets 33% by integer
                                // division. With no widths at all, a column gets 100%.
                                fieldWrapper.Settings.Width = width;
                                fieldWrapper.Styles["width"] = width.ToString() + "%";
                            }
                        }
                        // a page directly under the form is recorded in the form's page list
                        else if (parent.Type == "Form" && fieldType == "Page")
                        {
                            // Only page breaks attached directly to the form become pagination
                            // entries. The page's Guid, label and optional previous/next button
                            // labels are copied, and the labels stay null when PaginationButtons
                            // has none.
                            FormPage page = new FormPage
                            {
                                DisplayName = designerEntity.Component.Settings.Label,
                                Id = fieldId,
                                PrevBtn = ((PaneFieldComponentSettings)designerEntity.Component.Settings).PaginationButtons?.PrevLabel,
                                NextBtn = ((PaneFieldComponentSettings)designerEntity.Component.Settings).PaginationButtons?.NextLabel
                            };
                            pages.Add(page);
                        }

                        // add any container field types to the parent list since they''re the designer entities current position
                        if (IsContainer(field))
                        {
                            // Containers stay open so later fields attach to them and their child
                            // lists keep growing. They are serialized when popped by an end marker
                            // or a page break, or in the final flush; serializing now would freeze
                            // empty child lists into the JSON.
                            parents.Add(designerEntity);
                            // If doesn''t require parents anymore then serialize these settings now
                        }
                        else
                        {
                            // A leaf gains nothing after this point, so its component and wrapper
                            // JSON can be written immediately.
                            SerializeFieldComponentAndWrapperJSON(designerEntity);
                        }
                    }
                }
                // String matching types aren''t converted into DesignerEntities and thus, the parents need to be popped here
                if (IsContainerEnd(field))
                {
                    // End markers such as section-end, table-end, collection-end and
                    // geolocation-end have no entry in FieldTypeToType, so they create no entity.
                    // They only close the innermost container, which is serialized just before
                    // removal so its collected child ids are included.
                    DesignerEntity currentParent = parents.LastOrDefault();
                    if (currentParent != null && currentParent.Type != "Form")
                    {
                        this.SerializeFieldComponentAndWrapperJSON(currentParent);
                        parents.RemoveAt(parents.Count - 1);
                    }
                }
            });

            // Pagination turns on only with two or more top-level pages; a single page break
            // leaves it off.
            if (pages.Count > 1)
            {
                formComponent.Settings.EnablePagination = true;
            }

            // Flushes whatever is still open, such as the last page or any container missing its
            // end marker. The root form sits at index 0 and is serialized here, after every page
            // has been added and EnablePagination is final.
            parents.ForEach(e =>
            {
                if (e.Type == "Form")
                    SerializeFormComponentAndWrapperJSON(form, e);
                else
                    SerializeFieldComponentAndWrapperJSON(e);
            });
            form.FieldDCList = fields;
        }

        /// <summary>
        /// Writes the form's component and wrapper as compact JSON into FormSettings. The entity
        /// must be the root FormDesignerEntity, because the cast fails otherwise.
        /// </summary>
        private void SerializeFormComponentAndWrapperJSON(FormDC form, DesignerEntity entity)
        {
            FormDesignerEntity formEntity = (FormDesignerEntity)entity;
            form.FormSettings.Component = JsonConvert.SerializeObject(formEntity.Component, Newtonsoft.Json.Formatting.None);
            form.FormSettings.Wrapper = JsonConvert.SerializeObject(formEntity.Wrapper, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Writes compact JSON of a field entity's component and wrapper onto its FieldDC. The cast
        /// fails for the root form entity, which is why both pop sites and the final flush route
        /// the "Form" type elsewhere.
        /// </summary>
        private void SerializeFieldComponentAndWrapperJSON(DesignerEntity entity)
        {
            FieldDesignerEntity fieldEntity = (FieldDesignerEntity)entity;
            fieldEntity.Field.Component = JsonConvert.SerializeObject(fieldEntity.Component, Newtonsoft.Json.Formatting.None);
            fieldEntity.Field.Wrapper = JsonConvert.SerializeObject(fieldEntity.Wrapper, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Classic types that open a container and are pushed onto the parent stack. A page break
        /// also closes the previous container, and a section is closed by the synthetic section-end
        /// marker.
        /// </summary>
        private bool IsContainer(FieldDC field)
        {
            return field.Type == "collection" || field.Type == "table" || field.Type == "section" || field.Type == "pagebreak" || field.Type == "geolocation";
        }

        /// <summary>
        /// Classic marker types that close the innermost open container. These have no modern type
        /// mapping and never produce an entity.
        /// </summary>
        private bool IsContainerEnd(FieldDC field)
        {
            return field.Type == "collection-end" || field.Type == "table-end" || field.Type == "section-end" || field.Type == "geolocation-end";
        }

        /// <summary>
        /// Node on the parent stack. Type holds the modern type name ("Form", "Page", "Section",
        /// "Table" and so on), which the main loop checks to decide how a child is attached. The
        /// two readonly flags feed the AncestorReadonly value of children.
        /// </summary>
        private class DesignerEntity
        {
            public Guid Id { get; set; }
            public string Type { get; set; }
            public bool IsReadonly { get; set; }
            public bool IsAncestorReadonly { get; set; }
        }

        /// <summary>
        /// Root node for the form, holding the form-level component and wrapper that are later
        /// serialized into FormSettings.
        /// </summary>
        private class FormDesignerEntity : DesignerEntity
        {
            public FormComponent Component { get; set; }
            public FormWrapper Wrapper { get; set; }
        }
        /// <summary>
        /// Node for a converted field. Field points at the FieldDC in the rebuilt list, and the
        /// JSON is written there. Component.Settings holds the concrete settings subclass, which
        /// the main loop casts according to Type.
        /// </summary>
        private class FieldDesignerEntity : DesignerEntity
        {
            public Guid ParentId { get; set; }
            public FieldComponent Component { get; set; }
            public FieldWrapper Wrapper { get; set; }
            public int? FieldId { get; set; }
            public string MemberName { get; set; }
            public string FieldType { get; set; }
            public FieldDC Field { get; set; }
        }

        /// <summary>
        /// Builds the top-level form component settings from the classic form settings and the
        /// optional pagination JSON. When paginationOptions is empty or deserializes to null, there
        /// is no pagination style, previous/next buttons stay on, and page breaks on saved forms
        /// are added. EnablePagination starts false and is only switched on after the field pass
        /// counts pages.
        /// </summary>
        private FormComponentSettings GenerateFormComponentSettings(FormDC f, Guid formId)
        {
            string paginationStyle = "";
            bool includePreviousNextButtons = true;
            bool noPageBreak = false;
            if (!string.IsNullOrEmpty(f.paginationOptions))
            {
                PaginationOption pagination = JsonConvert.DeserializeObject<PaginationOption>(f.paginationOptions);
                if (pagination != null)
                {
                    // Style codes pair up: 0/1 give tabs and 2/3 give a dropdown, with the odd
                    // code of each pair dropping the previous/next buttons. 4 is a progress bar
                    // and 5 is "none". Any other code leaves the style empty with buttons on.
                    switch (pagination.Style)
                    {
                        case 0:
                            paginationStyle = "tabs";
                            break;
                        case 1:
                            includePreviousNextButtons = false;
                            paginationStyle = "tabs";
                            break;
                        case 2:
                            paginationStyle = "dropdown";
                            break;
                        case 3:
                            includePreviousNextButtons = false;
                            paginationStyle = "dropdown";
                            break;
                        case 4:
                            paginationStyle = "progressBar";
                            break;
                        case 5:
                            paginationStyle = "none";
                            break;
                    }
                    // The classic flag is inverted below into AddPageBreaksOnSavedForm, so
                    // NoPageBreak true yields false.
                    noPageBreak = pagination.NoPageBreak;
                }
            }
            // LabelPos keys are lowercase, so "left" gives "Left" and anything unmapped gives
            // "Top". LabelWidth must have a value, because .Value throws otherwise. Its values 20,
            // 35 and 50 give Small, Medium and Large, and any other number gives Small. Width
            // defaults to 800, and only SaveMode.Both gives save mode "1".
            FormComponentSettings settings = new FormComponentSettings
            {
                Id = formId,
                ComponentType = "Form",
                Title = f.FormSettings.Title,
                Description = f.FormSettings.Desc,
                MaxWidth = f.FormSettings.FormWidth ?? 800,
                ValidationLevel = (int)f.FormSettings.ValidationLevel.GetValueOrDefault(),
                ShowSelectors = true,
                LabelAlignment = LabelPositionMap.TryGetValue(f.FormSettings.LabelPos, out string labelAlignment) ? labelAlignment : "Top",
                LabelWidth = LabelWidthToText.TryGetValue(f.FormSettings.LabelWidth.Value, out string labelWidth) ? labelWidth : "Small",
                SubmitBtnAlignment = "Left",
                SubmitBtnText = "Submit",
                Pages = new List<FormPage>(),
                EnablePagination = false,
                PaginationType = paginationStyle,
                IncludePreviousNextButtons = includePreviousNextButtons,
                Theme = ConvertThemeDCToThemeSettings(f),
                SaveMode = f.FormSettings.FormSaveMode == SaveMode.Both ? "1" : "0",
                DisableResponsiveLayout = !f.FormSettings.IsResponsive,
                AddPageBreaksOnSavedForm = !noPageBreak
            };
            return settings;
        }

        /// <summary>
        /// Produces the modern theme object from the classic theme JSON, or a default FormTheme
        /// when the form has none. As a side effect it sets f.Theme to null, so a second call on
        /// the same form would take the default branch.
        /// </summary>
        private FormTheme ConvertThemeDCToThemeSettings(FormDC f)
        {
            FormTheme formTheme;

            if (f.Theme != null)
            {
                // The classic theme JSON is mapped through ClassicThemeConverter. The stored id
                // and name are then copied over, because they live on the theme record rather than
                // in its JSON.
                formTheme = JsonConvert.DeserializeObject<FormTheme>(f.Theme.Json, new ClassicThemeConverter());
                formTheme.ThemeId = f.Theme.Id;
                formTheme.Name = f.Theme.Name;

                if (f.Theme.LogoInfo != null)
                {
                    // The logo path is built from the file's unique id through the file handler
                    // route. The numeric id and the unique id are both kept as strings.
                    formTheme.Logo.Id = f.Theme.LogoInfo.Id.ToString();
                    formTheme.Logo.LogoId = f.Theme.LogoInfo.UniqueId.ToString();
                    formTheme.Logo.LogoName = f.Theme.LogoInfo.FileName;
                    formTheme.Logo.Logo = "~/Handlers/FileRouter.ashx?guid=" + f.Theme.LogoInfo.UniqueId.ToString();
                }
                // After converting the theme, we don’t need it anymore. 
                f.Theme = null;
            }
            else
            {
                // If there is no theme associated with the form, it means the form has never been opened in the form designer before.  
                // The settings for a newly created form will use DefaultFormTheme, which has the same flag settings as the classic form theme (all flags are set to false). 
                // Therefore, we directly create a new theme object.  
                formTheme = new FormTheme();
            }

            // The height of the form header is augmented when the form description is present, since the description will be placed in the header's vertical center.   
            if (!String.IsNullOrEmpty(f.FormSettings.Desc))
            {
                // Example: a theme header height of 60 becomes 70 when the form has a description,
                // which the style builder then emits as min-height 70px.
                formTheme.FormHeaderHeight += 10;
            }

            return formTheme;
        }
        /// <summary>
        /// Wraps a non-empty address for CSS, so "a.png" becomes url('a.png'). An empty or null
        /// value yields defaultString, which is null unless given, and a null value means the
        /// property carries no value in the style map.
        /// </summary>
        private string GetCSSUrl(string url, string defaultString = null)
        {
            return !string.IsNullOrEmpty(url) ? $"url('{url}')" : defaultString;
        }

        /// <summary>
        /// Maps classic tiling names to CSS background-repeat values: Both to repeat, Horizontal to
        /// repeat-x, Vertical to repeat-y, None to no-repeat. Any other key yields defaultTiling,
        /// which is null by default.
        /// </summary>
        private string GetTiling(string tiling, string defaultTiling = null)
        {
            return TilingMap.TryGetValue(tiling, out string bgRepeat) ? bgRepeat : defaultTiling;
        }

        /// <summary>
        /// Returns a map from CSS selector to property/value pairs, with "&amp;" meaning the form
        /// root, built entirely from the form settings and theme. Many values are null when a theme
        /// flag is off, so the consumer receives the property with no value, and some selectors map
        /// to null altogether.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GenerateFormComponentStyles(FormComponentSettings s)
        {
            // Labels sit beside their inputs only for Left or Right alignment. Then .form-q
            // becomes a flex row, the input takes the remaining space, the email confirmation gets
            // a top margin, and the label gets right padding and justification. For Top alignment,
            // those entries are null.
            bool isHorizontal = s.LabelAlignment == "Left" || s.LabelAlignment == "Right";
            // Example: "Large" gives a label flex of "0 0 50%". An unknown width falls back to
            // 35%, which is the same as Medium.
            var labelWidthInPercent = LabelWidthToPercent.TryGetValue(s.LabelWidth, out string percent) ? percent : "35%";
            // With Right alignment, label text is pushed to the end of its flex box; Left uses the
            // start.
            var labelAlign = s.LabelAlignment == "Right" ? "flex-end" : "flex-start";
            // Border entries follow one pattern. When a side's flag is on, that side gets the
            // theme colour, style and "Npx" width, and its shorthand stays null. When the flag is
            // off, the side's shorthand becomes "none". A separate master flag sets the overall
            // border to "none". For example, a header with only the top flag on and weight 2 gets
            // a top border with width 2px, and "none" on the other three sides.
            return new Dictionary<string, Dictionary<string, string>>
            {
                ["&"] = new Dictionary<string, string> {
                    ["background-color"] = s.Theme.WallPaperBgColor ?? "#F2F2F2",
                    ["background-image"] = GetCSSUrl(s.Theme.WallPaperBgImage.Logo),
                    ["background-repeat"] = GetTiling(s.Theme.WallPaperBgRepeat)
                },
                [".form-container"] = new Dictionary<string, string> {
                    ["max-width"] = s.MaxWidth.HasValue? s.MaxWidth.ToString() + "px" : "800px",
                    ["min-width"] = "400px",
                    ["margin"] = "30px auto",
                    ["min-height"] = "500px",
                    ["background-color"] = s.Theme.FormBgColor ?? "#FFFFFF",
                    ["background-image"] = GetCSSUrl(s.Theme.FormBgImage.Logo),
                    ["background-repeat"] = GetTiling(s.Theme.FormBgRepeat),
                    ["box-shadow"] = s.Theme.FormShadow ? "5px 5px" : null,
                    ["border-radius"] = s.Theme.FormRoundCorner ? "15px": null,
                    ["border-top-color"] = s.Theme.FormBorder ? s.Theme.FormBorderColor : null,
                    ["border-bottom-color"] = s.Theme.FormBorder ? s.Theme.FormBorderColor : null,
                    ["border-left-color"] = s.Theme.FormBorder ? s.Theme.FormBorderColor : null,
                    ["border-right-color"] = s.Theme.FormBorder ? s.Theme.FormBorderColor : null,
                    ["border-top-style"] = s.Theme.FormBorder ? s.Theme.FormBorderStyle : null,
                    ["border-bottom-style"] = s.Theme.FormBorder ? s.Theme.FormBorderStyle : null,
                    ["border-left-style"] = s.Theme.FormBorder ? s.Theme.FormBorderStyle : null,
                    ["border-right-style"] = s.Theme.FormBorder ? s.Theme.FormBorderStyle : null,
                    ["border-top-width"] = s.Theme.FormBorder ? s.Theme.FormBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.FormBorder ? s.Theme.FormBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.FormBorder ? s.Theme.FormBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.FormBorder ? s.Theme.FormBorderWeight.ToString() + "px" : null,
                    ["border"] = s.Theme.FormBorder ? null : "none"
                },
                [".form-header"] = new Dictionary<string, string> {
                    ["background-color"] = s.Theme.FormHeaderBgColor ?? "#FFFFFF",
                    ["background-image"] = GetCSSUrl(s.Theme.FormHeaderBgImage.Logo),
                    ["background-repeat"] = GetTiling(s.Theme.FormHeaderBgRepeat),
                    ["min-height"] = s.Theme.FormHeaderHeight > 0 ? s.Theme.FormHeaderHeight.ToString() + "px" : null,
                    ["border-top-color"] = s.Theme.FormHeaderBorderTop ? s.Theme.FormHeaderBorderColor : null,
                    ["border-bottom-color"] = s.Theme.FormHeaderBorderBottom ? s.Theme.FormHeaderBorderColor : null,
                    ["border-left-color"] = s.Theme.FormHeaderBorderLeft ? s.Theme.FormHeaderBorderColor : null,
                    ["border-right-color"] = s.Theme.FormHeaderBorderRight ? s.Theme.FormHeaderBorderColor : null,
                    ["border-top-style"] = s.Theme.FormHeaderBorderTop ? s.Theme.FormHeaderBorderStyle : null,
                    ["border-bottom-style"] = s.Theme.FormHeaderBorderBottom ? s.Theme.FormHeaderBorderStyle : null,
                    ["border-left-style"] = s.Theme.FormHeaderBorderLeft ? s.Theme.FormHeaderBorderStyle : null,
                    ["border-right-style"] = s.Theme.FormHeaderBorderRight ? s.Theme.FormHeaderBorderStyle : null,
                    ["border-top-width"] = s.Theme.FormHeaderBorderTop ? s.Theme.FormHeaderBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.FormHeaderBorderBottom ? s.Theme.FormHeaderBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.FormHeaderBorderLeft ? s.Theme.FormHeaderBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.FormHeaderBorderRight ? s.Theme.FormHeaderBorderWeight.ToString() + "px" : null,
                    ["border-top"] = s.Theme.FormHeaderBorderTop ? null : "none",
                    ["border-bottom"] = s.Theme.FormHeaderBorderBottom ? null : "none",
                    ["border-left"] = s.Theme.FormHeaderBorderLeft ? null : "none",
                    ["border-right"] = s.Theme.FormHeaderBorderRight ? null : "none",
                    ["border"] = s.Theme.FormHeaderBorder ? null : "none"
                },
                [".form-logo"] = new Dictionary<string, string> {
                    ["float"] = s.Theme.LogoPosition?.ToLower(),
                    ["margin-left"] = s.Theme.LogoPosition == "Left" ? null : "20px",
                    ["margin-right"] = s.Theme.LogoPosition == "Left" ? "20px" : null,
                    ["width"] = s.Theme.LogoSize.HasValue? s.Theme.LogoSize.ToString() + "px" : "150px"
                },
                [".form-title"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.FormTitleFont,
                    ["color"] = s.Theme.FormTitleColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.FormTitleSize) ? s.Theme.FormTitleSize + "px" : null,
                    ["font-weight"] = s.Theme.FormTitleBold ? "bold" : null,
                    ["font-style"] = s.Theme.FormTitleItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.FormTitleUnderline ? "underline" : null
                },
                [".form-description"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.FormDescFont,
                    ["color"] = s.Theme.FormDescColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.FormDescSize) ? s.Theme.FormDescSize + "px" : null,
                    ["font-weight"] = s.Theme.FormDescBold ? "bold" : null,
                    ["font-style"] = s.Theme.FormDescItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.FormDescUnderline ? "underline" : null
                },
                [".form-q"] = isHorizontal ? new Dictionary<string, string>{
                    ["display"] = "flex",
                    ["flex-direction"] = "row",
                    ["align-items"] = "center"
                    } : null,
                [".form-q .field-label"] = new Dictionary<string, string> {
                    ["flex"] = "0 0 " + labelWidthInPercent,
                    ["padding-right"] = isHorizontal ? "15px" : null,
                    ["justify-content"] = isHorizontal ? labelAlign : null
                },
                [".form-q .cf-field"] = isHorizontal ? new Dictionary<string, string>{
                    ["flex"] = "1"
                } : null,
                [".fl-email-confirm"] = isHorizontal ? new Dictionary<string, string>{
                    ["margin-top"] = "5px"
                } : null,
                [".action-btn"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.SubmitButtonFont,
                    ["color"] = s.Theme.SubmitButtonColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.SubmitButtonSize) ? s.Theme.SubmitButtonSize + "px" : null,
                    ["font-weight"] = s.Theme.SubmitButtonBold ? "bold" : null,
                    ["font-style"] = s.Theme.SubmitButtonItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.SubmitButtonItalic ? "underline" : null,
                    ["background-color"] = s.Theme.SubmitButtonBg,
                    ["border-style"] = s.Theme.SubmitButtonBorder ? "solid" : null,
                    ["border-top-color"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderColor : null,
                    ["border-bottom-color"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderColor : null,
                    ["border-left-color"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderColor : null,
                    ["border-right-color"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderColor : null,
                    ["border-top-width"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderWeight.ToString() + "px" : "0px",
                    ["border-bottom-width"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderWeight.ToString() + "px" : "0px",
                    ["border-left-width"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderWeight.ToString() + "px" : "0px",
                    ["border-right-width"] = s.Theme.SubmitButtonBorder ? s.Theme.SubmitButtonBorderWeight.ToString() + "px" : "0px",
                },
                ["a.form-tab"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.InactiveTabFont,
                    ["color"] = s.Theme.InactiveTabColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.InactiveTabSize) ? s.Theme.InactiveTabSize + "px" : null,
                    ["font-weight"] = s.Theme.InactiveTabBold ? "bold" : null,
                    ["font-style"] = s.Theme.InactiveTabItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.InactiveTabUnderline ? "underline" : null,
                    ["background-color"] = s.Theme.InactiveTabBgColor,
                    ["border-top-color"] = s.Theme.InactiveTabBorderTop ? s.Theme.InactiveTabBorderColor : null,
                    ["border-bottom-color"] = s.Theme.InactiveTabBorderBottom ? s.Theme.InactiveTabBorderColor : null,
                    ["border-left-color"] = s.Theme.InactiveTabBorderLeft ? s.Theme.InactiveTabBorderColor : null,
                    ["border-right-color"] = s.Theme.InactiveTabBorderRight ? s.Theme.InactiveTabBorderColor : null,
                    ["border-top-style"] = s.Theme.InactiveTabBorderTop ? "solid" : null,
                    ["border-bottom-style"] = s.Theme.InactiveTabBorderBottom ? "solid" : null,
                    ["border-left-style"] = s.Theme.InactiveTabBorderLeft ? "solid" : null,
                    ["border-right-style"] = s.Theme.InactiveTabBorderRight ? "solid" : null,
                    ["border-top-width"] = s.Theme.InactiveTabBorderTop ? s.Theme.InactiveTabBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.InactiveTabBorderBottom ? s.Theme.InactiveTabBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.InactiveTabBorderLeft ? s.Theme.InactiveTabBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.InactiveTabBorderRight ? s.Theme.InactiveTabBorderWeight.ToString() + "px" : null,
                    ["border-top"] = s.Theme.InactiveTabBorderTop ? null : "none",
                    ["border-bottom"] = s.Theme.InactiveTabBorderBottom ? null : "none",
                    ["border-left"] = s.Theme.InactiveTabBorderLeft ? null : "none",
                    ["border-right"] = s.Theme.InactiveTabBorderRight ? null : "none",
                    ["border"] = s.Theme.InactiveTabBorder ? null : "none"
                },
                ["a.form-tab.active"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.ActiveTabFont,
                    ["color"] = s.Theme.ActiveTabColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.ActiveTabSize) ? s.Theme.ActiveTabSize + "px" : null,
                    ["font-weight"] = s.Theme.ActiveTabBold ? "bold" : null,
                    ["font-style"] = s.Theme.ActiveTabItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.ActiveTabUnderline ? "underline" : null,
                    ["background-color"] = s.Theme.ActiveTabBgColor,
                    ["border-top-color"] = s.Theme.ActiveTabBorderTop ? s.Theme.ActiveTabBorderColor : null,
                    ["border-bottom-color"] = s.Theme.ActiveTabBorderBottom ? s.Theme.ActiveTabBorderColor : null,
                    ["border-left-color"] = s.Theme.ActiveTabBorderLeft ? s.Theme.ActiveTabBorderColor : null,
                    ["border-right-color"] = s.Theme.ActiveTabBorderRight ? s.Theme.ActiveTabBorderColor : null,
                    ["border-top-style"] = s.Theme.ActiveTabBorderTop ? "solid" : null,
                    ["border-bottom-style"] = s.Theme.ActiveTabBorderBottom ? "solid" : null,
                    ["border-left-style"] = s.Theme.ActiveTabBorderLeft ? "solid" : null,
                    ["border-right-style"] = s.Theme.ActiveTabBorderRight ? "solid" : null,
                    ["border-top-width"] = s.Theme.ActiveTabBorderTop ? s.Theme.ActiveTabBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.ActiveTabBorderBottom ? s.Theme.ActiveTabBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.ActiveTabBorderLeft ? s.Theme.ActiveTabBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.ActiveTabBorderRight ? s.Theme.ActiveTabBorderWeight.ToString() + "px" : null,
                    ["border-top"] = s.Theme.ActiveTabBorderTop ? null : "none",
                    ["border-bottom"] = s.Theme.ActiveTabBorderBottom ? null : "none",
                    ["border-left"] = s.Theme.ActiveTabBorderLeft ? null : "none",
                    ["border-right"] = s.Theme.ActiveTabBorderRight ? null : "none",
                    ["border"] = s.Theme.ActiveTabBorder ? null : "none"
                },
                [".form-progress-bar-container .progress"] = new Dictionary<string, string> {
                    ["height"] = s.Theme.ProgressBarHeight.ToString() + "px",
                    ["border-color"] = s.Theme.ProgressBarBorderColor,
                    ["background-color"] = s.Theme.ProgressBarBackgroundColor
                },
                [".form-progress-bar-container .progress .progress-bar"] = new Dictionary<string, string> {
                    ["background-color"] = s.Theme.ProgressBarColor
                },
                [".form-progress-bar-container .form-progress-bar-title"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.ProgressBarTitleFont,
                    ["color"] = s.Theme.ProgressBarTitleColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.ProgressBarTitleSize) ? s.Theme.ProgressBarTitleSize + "px" : null,
                    ["font-weight"] = s.Theme.ProgressBarTitleBold ? "bold" : null,
                    ["font-style"] = s.Theme.ProgressBarTitleItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.ProgressBarTitleUnderline ? "underline" : null
                },
                [".form-progress-bar-container .form-progress-bar-indicator"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.ProgressBarIndicatorFont,
                    ["color"] = s.Theme.ProgressBarIndicatorColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.ProgressBarIndicatorSize) ? s.Theme.ProgressBarIndicatorSize + "px" : null,
                    ["font-weight"] = s.Theme.ProgressBarIndicatorBold ? "bold" : null,
                    ["font-style"] = s.Theme.ProgressBarIndicatorItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.ProgressBarIndicatorUnderline ? "underline" : null
                },
                [".form-dropdown-container .ng-select .ng-select-container"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.DropdownFont,
                    ["color"] = s.Theme.DropdownColor,
                    ["font-weight"] = s.Theme.DropdownBold ? "bold" : null,
                    ["font-style"] = s.Theme.DropdownItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.DropdownUnderline ? "underline" : null,
                    ["background-color"] = s.Theme.DropdownBgColor,
                    ["border-top-color"] = s.Theme.DropdownBorderTop ? s.Theme.DropdownBorderColor : null,
                    ["border-bottom-color"] = s.Theme.DropdownBorderBottom ? s.Theme.DropdownBorderColor : null,
                    ["border-left-color"] = s.Theme.DropdownBorderLeft ? s.Theme.DropdownBorderColor : null,
                    ["border-right-color"] = s.Theme.DropdownBorderRight ? s.Theme.DropdownBorderColor : null,
                    ["border-top-style"] = s.Theme.DropdownBorderTop ? "solid" : null,
                    ["border-bottom-style"] = s.Theme.DropdownBorderBottom ? "solid" : null,
                    ["border-left-style"] = s.Theme.DropdownBorderLeft ? "solid" : null,
                    ["border-right-style"] = s.Theme.DropdownBorderRight ? "solid" : null,
                    ["border-top-width"] = s.Theme.DropdownBorderTop ? s.Theme.DropdownBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.DropdownBorderBottom ? s.Theme.DropdownBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.DropdownBorderLeft ? s.Theme.DropdownBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.DropdownBorderRight ? s.Theme.DropdownBorderWeight.ToString() + "px" : null,
                    ["border-top"] = s.Theme.DropdownBorderTop ? null : "none",
                    ["border-bottom"] = s.Theme.DropdownBorderBottom ? null : "none",
                    ["border-left"] = s.Theme.DropdownBorderLeft ? null : "none",
                    ["border-right"] = s.Theme.DropdownBorderRight ? null : "none",
                    ["border"] = s.Theme.DropdownBorder ? null : "none"
                },
                [".form-dropdown-container .ng-select .ng-select-container .ng-value-label"] = new Dictionary<string, string> {
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.DropdownSize) ? s.Theme.DropdownSize + "px" : null
                },
                [".form-dropdown-container .ng-select .ng-select-container .ng-option-label"] = new Dictionary<string, string> {
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.DropdownSize) ? s.Theme.DropdownSize + "px" : null
                },
                [".form-dropdown-container .ng-select .ng-dropdown-panel .ng-dropdown-panel-items .ng-option"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.DropdownFont,
                    ["color"] = s.Theme.DropdownColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.DropdownSize) ? s.Theme.DropdownSize + "px" : null,
                    ["font-weight"] = s.Theme.DropdownBold ? "bold" : null,
                    ["font-style"] = s.Theme.DropdownItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.DropdownUnderline ? "underline" : null,
                    ["background-color"] = s.Theme.DropdownBgColor
                },
                [".form-dropdown-container .ng-select .ng-dropdown-panel .ng-dropdown-panel-items .ng-option.ng-option-selected"] = new Dictionary<string, string> {
                    ["font-weight"] = s.Theme.DropdownBold ? "bold" : null
                },
                [".form-pagination-btn .pagination-btn.prev-btn"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.PrevButtonFont,
                    ["color"] = s.Theme.PrevButtonColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.PrevButtonSize) ? s.Theme.PrevButtonSize + "px" : null,
                    ["font-weight"] = s.Theme.PrevButtonBold ? "bold" : null,
                    ["font-style"] = s.Theme.PrevButtonItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.PrevButtonUnderline ? "underline" : null,
                    ["background-color"] = s.Theme.PrevButtonBg,
                    ["border-top-color"] = s.Theme.PrevButtonBorderTop ? s.Theme.PrevButtonBorderColor : null,
                    ["border-bottom-color"] = s.Theme.PrevButtonBorderBottom ? s.Theme.PrevButtonBorderColor : null,
                    ["border-left-color"] = s.Theme.PrevButtonBorderLeft ? s.Theme.PrevButtonBorderColor : null,
                    ["border-right-color"] = s.Theme.PrevButtonBorderRight ? s.Theme.PrevButtonBorderColor : null,
                    ["border-top-style"] = s.Theme.PrevButtonBorderTop ? "solid" : null,
                    ["border-bottom-style"] = s.Theme.PrevButtonBorderBottom ? "solid" : null,
                    ["border-left-style"] = s.Theme.PrevButtonBorderLeft ? "solid" : null,
                    ["border-right-style"] = s.Theme.PrevButtonBorderRight ? "solid" : null,
                    ["border-top-width"] = s.Theme.PrevButtonBorderTop ? s.Theme.PrevButtonBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.PrevButtonBorderBottom ? s.Theme.PrevButtonBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.PrevButtonBorderLeft ? s.Theme.PrevButtonBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.PrevButtonBorderRight ? s.Theme.PrevButtonBorderWeight.ToString() + "px" : null,
                    ["border-top"] = s.Theme.PrevButtonBorderTop ? null : "none",
                    ["border-bottom"] = s.Theme.PrevButtonBorderBottom ? null : "none",
                    ["border-left"] = s.Theme.PrevButtonBorderLeft ? null : "none",
                    ["border-right"] = s.Theme.PrevButtonBorderRight ? null : "none",
                    ["border"] = s.Theme.PrevButtonBorder ? null : "none"
                },
                [".form-pagination-btn .pagination-btn.next-btn"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.NextButtonFont,
                    ["color"] = s.Theme.NextButtonColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.NextButtonSize) ? s.Theme.NextButtonSize + "px" : null,
                    ["font-weight"] = s.Theme.NextButtonBold ? "bold" : null,
                    ["font-style"] = s.Theme.NextButtonItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.NextButtonUnderline ? "underline" : null,
                    ["background-color"] = s.Theme.NextButtonBg,
                    ["border-top-color"] = s.Theme.NextButtonBorderTop ? s.Theme.NextButtonBorderColor : null,
                    ["border-bottom-color"] = s.Theme.NextButtonBorderBottom ? s.Theme.NextButtonBorderColor : null,
                    ["border-left-color"] = s.Theme.NextButtonBorderLeft ? s.Theme.NextButtonBorderColor : null,
                    ["border-right-color"] = s.Theme.NextButtonBorderRight ? s.Theme.NextButtonBorderColor : null,
                    ["border-top-style"] = s.Theme.NextButtonBorderTop ? "solid" : null,
                    ["border-bottom-style"] = s.Theme.NextButtonBorderBottom ? "solid" : null,
                    ["border-left-style"] = s.Theme.NextButtonBorderLeft ? "solid" : null,
                    ["border-right-style"] = s.Theme.NextButtonBorderRight ? "solid" : null,
                    ["border-top-width"] = s.Theme.NextButtonBorderTop ? s.Theme.NextButtonBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.NextButtonBorderBottom ? s.Theme.NextButtonBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.NextButtonBorderLeft ? s.Theme.NextButtonBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.NextButtonBorderRight ? s.Theme.NextButtonBorderWeight.ToString() + "px" : null,
                    ["border-top"] = s.Theme.NextButtonBorderTop ? null : "none",
                    ["border-bottom"] = s.Theme.NextButtonBorderBottom ? null : "none",
                    ["border-left"] = s.Theme.NextButtonBorderLeft ? null : "none",
                    ["border-right"] = s.Theme.NextButtonBorderRight ? null : "none",
                    ["border"] = s.Theme.NextButtonBorder ? null : "none"
                },
                ["label.section-label"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.SectionLabelFont,
                    ["color"] = s.Theme.SectionLabelColor,
                    ["font-size"] = !String.IsNullOrEmpty(s.Theme.SectionLabelSize) ? s.Theme.SectionLabelSize + "px" : null,
                    ["font-weight"] = s.Theme.SectionLabelBold ? "bold" : null,
                    ["font-style"] = s.Theme.SectionLabelItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.SectionLabelItalic ? "underline" : null,
                    ["margin-bottom"] = "0"
                },
                [".section-title"] = new Dictionary<string, string> {
                    ["padding"] = "20px 20px 0",
                    ["background-color"] = s.Theme.SectionHeaderBgColor,
                    ["background-image"] = GetCSSUrl(s.Theme.SectionHeaderBgImage.Logo),
                    ["background-repeat"] = GetTiling(s.Theme.SectionHeaderBgRepeat),
                    ["border-top-color"] = s.Theme.SectionHeaderBorderTop ? s.Theme.SectionHeaderBorderColor : null,
                    ["border-bottom-color"] = s.Theme.SectionHeaderBorderBottom ? s.Theme.SectionHeaderBorderColor : null,
                    ["border-left-color"] = s.Theme.SectionHeaderBorderLeft ? s.Theme.SectionHeaderBorderColor : null,
                    ["border-right-color"] = s.Theme.SectionHeaderBorderRight ? s.Theme.SectionHeaderBorderColor : null,
                    ["border-top-style"] = s.Theme.SectionHeaderBorderTop ? s.Theme.SectionHeaderBorderStyle : null,
                    ["border-bottom-style"] = s.Theme.SectionHeaderBorderBottom ? s.Theme.SectionHeaderBorderStyle : null,
                    ["border-left-style"] = s.Theme.SectionHeaderBorderLeft ? s.Theme.SectionHeaderBorderStyle : null,
                    ["border-right-style"] = s.Theme.SectionHeaderBorderRight ? s.Theme.SectionHeaderBorderStyle : null,
                    ["border-top-width"] = s.Theme.SectionHeaderBorderTop ? s.Theme.SectionHeaderBorderWeight.ToString() + "px" : null,
                    ["border-bottom-width"] = s.Theme.SectionHeaderBorderBottom ? s.Theme.SectionHeaderBorderWeight.ToString() + "px" : null,
                    ["border-left-width"] = s.Theme.SectionHeaderBorderLeft ? s.Theme.SectionHeaderBorderWeight.ToString() + "px" : null,
                    ["border-right-width"] = s.Theme.SectionHeaderBorderRight ? s.Theme.SectionHeaderBorderWeight.ToString() + "px" : null,
                    ["border-top"] = s.Theme.SectionHeaderBorderTop ? null : "none",
                    ["border-bottom"] = s.Theme.SectionHeaderBorderBottom ? null : "none",
                    ["border-left"] = s.Theme.SectionHeaderBorderLeft ? null : "none",
                    ["border-right"] = s.Theme.SectionHeaderBorderRight ? null : "none",
                    ["border"] = s.Theme.SectionHeaderBorder ? null : "none"
                },
                ["label.field-label"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.FieldLabelFont,
                    ["color"] = s.Theme.FieldLabelColor,
                    ["font-size"] = !string.IsNullOrEmpty(s.Theme.FieldLabelSize) ? s.Theme.FieldLabelSize + "px" : null,
                    ["font-weight"] = s.Theme.FieldLabelBold ? "bold" : null,
                    ["font-style"] = s.Theme.FieldLabelItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.FieldLabelItalic ? "underline" : null
                },
                [".field-body"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.FieldTextFont,
                    ["color"] = s.Theme.FieldTextColor,
                    ["font-size"] = !string.IsNullOrEmpty(s.Theme.FieldTextSize) ? s.Theme.FieldTextSize + "px" : null,
                    ["font-weight"] = s.Theme.FieldTextBold ? "bold" : null,
                    ["font-style"] = s.Theme.FieldTextItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.FieldTextItalic ? "underline" : null
                },
                [".pdc.selected"] = new Dictionary<string, string> {
                    ["background-color"] = s.Theme.HighlightedBgColor
                },
                [".ab-help"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.HelpTextFont,
                    ["color"] = s.Theme.HelpTextColor,
                    ["font-size"] = !string.IsNullOrEmpty(s.Theme.HelpTextSize) ? s.Theme.HelpTextSize + "px" : null,
                    ["font-weight"] = s.Theme.HelpTextBold ? "bold" : null,
                    ["font-style"] = s.Theme.HelpTextItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.HelpTextItalic ? "underline" : null
                },
                [".un-help"] = new Dictionary<string, string> {
                    ["font-family"] = s.Theme.SubTextFont,
                    ["color"] = s.Theme.SubTextColor,
                    ["font-size"] = !string.IsNullOrEmpty(s.Theme.SubTextSize) ? s.Theme.SubTextSize + "px" : null,
                    ["font-weight"] = s.Theme.SubTextBold ? "bold" : null,
                    ["font-style"] = s.Theme.SubTextItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.SubTextItalic ? "underline" : null
                },
                [".cf-tooltip .tooltip-inner"] = new Dictionary<string, string> {
                    ["background-color"] = s.Theme.HelpTextHoverBgColor,
                    ["font-family"] = s.Theme.HelpTextHoverFont,
                    ["color"] = s.Theme.HelpTextHoverColor,
                    ["font-size"] = !string.IsNullOrEmpty(s.Theme.HelpTextHoverSize) ? s.Theme.HelpTextHoverSize + "px" : null,
                    ["font-weight"] = s.Theme.HelpTextHoverBold ? "bold" : null,
                    ["font-style"] = s.Theme.HelpTextHoverItalic ? "italic" : null,
                    ["text-decoration"] = s.Theme.HelpTextHoverItalic ? "underline" : null
                },
                [".cf-tooltip .tooltip-arrow.arrow::before"] = new Dictionary<string, string> {
                    ["border-right-color"] = "#000000"
                }
            };
        }
        /// <summary>
        /// Builds the type-specific settings for one classic field, then fills the members shared
        /// by every type from the field and its parent. The switch is on the classic type, not the
        /// modern one, so "email" and "text" differ here though both map to SingleLine. Classic
        /// types with no case, such as "address", get bare FieldComponentSettings.
        /// </summary>
        private FieldComponentSettings GenerateFieldComponentSettings(FieldDC f, Guid fieldId, string fieldType, DesignerEntity parent, Dictionary<int, FormulaDC> formulas)
        {
            FieldComponentSettings settings;
            switch (f.Type)
            {
                case "number":
                    // The whole-number range wins over the decimal range when present. Example:
                    // RangeMax 10 with a null RangeMin and a null RangeDecimalMin gives Maximum
                    // 10, Minimum null, and the answer limit enabled because one bound exists.
                    decimal? maxNum = f.RangeMax != null ? System.Convert.ToDecimal(f.RangeMax) : f.RangeDecimalMax;
                    decimal? minNum = f.RangeMin != null ? System.Convert.ToDecimal(f.RangeMin) : f.RangeDecimalMin;
                    settings = new NumberFieldComponentSettings
                    {
                        Default = f.DefaultValue ?? "",
                        Maximum = maxNum,
                        Minimum = minNum,
                        AllowQR = f.AllowQR,
                        EnableAnswerLimit = (maxNum != null || minNum != null),
                        EnableDelimiter = f.IsSeparatorEnabled,
                        DecimalPlaces = f.MaxDecimalPlaces.GetValueOrDefault(),
                        Formula = GenerateFieldFormula(f.Id.Value, formulas)
                    };
                    break;
                case "currency":
                    // The stored currency code is looked up in the shared currency table. A hit
                    // gives a display string of code, name and symbol, for example code X, name Y
                    // and symbol Z give "X - Y(Z)", with Z as the unit. A miss falls back to the
                    // US dollar text and "$".
                    bool success = CurrencyFormatMapping.CurrencyDict.TryGetValue(f.CurrencyFormat, out CurrencyFormatObject currencyFormatObj);
                    decimal? maxCur = f.RangeMax != null ? System.Convert.ToDecimal(f.RangeMax) : f.RangeDecimalMax;
                    decimal? minCur = f.RangeMin != null ? System.Convert.ToDecimal(f.RangeMin) : f.RangeDecimalMin;
                    settings = new CurrencyFieldComponentSettings
                    {
                        Type = "currency",
                        Default = f.DefaultValue ?? "",
                        Maximum = maxCur,
                        Minimum = minCur,
                        EnableAnswerLimit = (maxCur != null || minCur != null),
                        EnableDelimiter = f.IsSeparatorEnabled,
                        DecimalPlaces = f.MaxDecimalPlaces.GetValueOrDefault(),
                        Formula = GenerateFieldFormula(f.Id.Value, formulas),
                        CurrencyFormat = success ? (f.CurrencyFormat + " - " + currencyFormatObj.Currency + "(" + currencyFormatObj.Symbol + ")") : "USD - US Dollar($)",
                        DefaultUnit = success ? currencyFormatObj.Symbol : "$"
                    };
                    break;
                case "email":
                    settings = new EmailFieldComponentSettings
                    {
                        Type = "email",
                        Default = f.DefaultValue ?? "",
                        Placeholder = "",
                        PlaceholderForConfirmation = ""
                    };
                    break;
                case "text":
                    // Classic choices become auto-suggestions. The list always holds at least one
                    // entry, because an empty choice string or an empty parsed list gets one label
                    // with an empty name.
                    List<Label> labelList = null;
                    if (!string.IsNullOrEmpty(f.Choices))
                    {
                        labelList = JsonConvert.DeserializeObject<List<Label>>(f.Choices, new LabelListConverter());
                        if (labelList.Count == 0)
                        {
                            labelList.Add(new Label
                            {
                                LabelName = ""
                            });
                        }
                    }
                    else
                    {
                        labelList = new List<Label>();
                        labelList.Add(new Label
                        {
                            LabelName = ""
                        });
                    }

                    settings = new TextFieldComponentSettings
                    {
                        Default = f.DefaultValue ?? "",
                        MaxLength = f.CharacterLimit,
                        AllowQR = f.AllowQR,
                        Pattern = f.ValidationPattern,
                        Placeholder = "",
                        AutoSuggestions = labelList
                    };
                    break;
                case "longtext":
                    settings = new LongTextFieldComponentSettings
                    {
                        Default = f.DefaultValue ?? "",
                        MaxLength = f.CharacterLimit,
                        FieldHeight = f.Rows,
                        Placeholder = ""
                    };
                    break;
                case "date":
                    string preDefinedDate = "";
                    string preDefinedTime = "";
                    string dateFormatMoment = "YYYY-MM-DD";
                    string timeFormatMoment = "hh:mm:ss A";
                    string timeFormatAMPM = "hh:mm:ss A";
                    string timeFormat24 = "HH:mm:ss";
                    string maxDate = "", minDate = "", minTime = "", maxTime = "";
                    bool useCurrentDate = false;
                    bool isAMPM = true;
                    bool is24 = false;

                    // Dataset placeholders starting with "{/dataset/" are passed through unchanged
                    // into both the date and the time default, so the picker shows the expression.
                    // Keywords for the current date or datetime switch on UseCurrentDate. Any
                    // other text that parses as a date becomes a fixed default.
                    if (!string.IsNullOrEmpty(f.DefaultValue) && !f.DefaultValue.StartsWith("{/dataset/"))
                    {
                        if (f.DefaultValue == "current_datetime" || f.DefaultValue == "current_date")
                        {
                            useCurrentDate = true;
                        }
                        else if (DateTime.TryParse(f.DefaultValue, out DateTime tempDate))
                        {
                            // The default is written with invariant formatting. A parsed value of
                            // 14:30 gives a date part in yyyy-MM-dd form and, when ShowTime is
                            // true, a time of "02:30:00 PM".
                            preDefinedDate = tempDate.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo);
                            if (f.ShowTime == true)
                            {
                                preDefinedTime = tempDate.ToString("hh:mm:ss tt", DateTimeFormatInfo.InvariantInfo);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(f.DefaultValue) && f.DefaultValue.StartsWith("{/dataset/"))
                    {
                        // If the default value is {/dataset/tableName/fieldName}, it should be able to show the value in the datepicker input boxes.
                        preDefinedDate = f.DefaultValue;
                        preDefinedTime = f.DefaultValue;
                    }

                    if (!string.IsNullOrEmpty(f.Format))
                    {
                        // With ShowTime, the classic Format holds "date, time" separated by a
                        // comma. Example: "mm/dd/yy, hh:mm a" gives date format "MM/DD/YYYY". Its
                        // trimmed second part "hh:mm a" gives "hh:mm A". Without ShowTime, the
                        // whole string is treated as the date format.
                        var formats = f.ShowTime == true ? f.Format.Split(',') : new string[1] { f.Format };
                        if (formats.Length > 0)
                        {
                            BackendDateFormatToMomentDateFormat.TryGetValue(formats[0], out dateFormatMoment);
                        }
                        if (f.ShowTime == true && formats.Length > 1 && BackendTimeFormatToTimeFormat.TryGetValue(formats[1].Trim(), out timeFormatMoment))
                        {
                            // A moment pattern containing "a" or "A" is a 12-hour format and
                            // replaces the AM/PM pattern. Otherwise, for example "HH:mm", the
                            // field switches to 24-hour mode and keeps that pattern as its 24-hour
                            // format.
                            if (timeFormatMoment.ToLower().Contains("a"))
                            {
                                timeFormatAMPM = timeFormatMoment;
                            }
                            else
                            {
                                isAMPM = false;
                                is24 = true;
                                timeFormat24 = timeFormatMoment;
                            }
                        }
                    }


                    // Classic date ranges are year offsets from the current year. RangeMax 2
                    // allows dates up to December 31 two years ahead. RangeMin -1 allows dates
                    // from January 1 of the previous year. Minimum and maximum times stay empty
                    // for date fields.
                    if (f.RangeMax != null || f.RangeMin != null)
                    {
                        if (f.RangeMax != null)
                        {
                            maxDate = new DateTime(DateTime.Today.Year, 12, 31).AddYears((int)f.RangeMax).ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo);
                        }
                        if (f.RangeMin != null)
                        {
                            minDate = new DateTime(DateTime.Today.Year, 1, 1).AddYears((int)f.RangeMin).ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo);
                        }
                    }

                    settings = new DateFieldComponentSettings
                    {
                        MinimumDate = minDate,
                        MaximumDate = maxDate,
                        MinimumTime = minTime,
                        MaximumTime = maxTime,
                        ShowTime = f.ShowTime.GetValueOrDefault(),
                        UseCurrentDate = useCurrentDate,
                        IsAMPM = isAMPM,
                        Is24 = is24,
                        DefaultDate = preDefinedDate,
                        DefaultTimeOfDate = preDefinedTime,
                        DateFormat = dateFormatMoment,
                        TimeFormat = timeFormatMoment,
                        TimeFormat24 = timeFormat24,
                        TimeFormatAMPM = timeFormatAMPM,
                        DatePlaceholder = dateFormatMoment,
                        TimePlaceholder = timeFormatMoment,
                        Formula = GenerateFieldFormula(f.Id.Value, formulas)
                    };

                    break;
                case "time":
                    string timeFormatMomentSingleTime = "hh:mm:ss A";
                    string timeFormatMomentAMPM = "hh:mm:ss A";
                    string timeFormat24Time = "HH:mm:ss";
                    string preDefinedTimeTime = "";
                    string minTimeTime = "", maxTimeTime = "";
                    bool useCurrentTimeTime = false;
                    // Every range type except "24hours" means a 12-hour clock, so exactly one of
                    // IsAMPM and Is24 is true.
                    bool isAMPMTime = f.RangeType != "24hours";
                    bool is24Time = !isAMPMTime;

                    // Defaults follow the date case: the "current_time" keyword sets
                    // UseCurrentTime, a parseable time becomes "hh:mm:ss tt" text such as
                    // "02:30:00 PM", and "{/dataset/" placeholders are kept verbatim.
                    if (!string.IsNullOrEmpty(f.DefaultValue) && !f.DefaultValue.StartsWith("{/dataset/"))
                    {
                        if (f.DefaultValue == "current_time")
                        {
                            useCurrentTimeTime = true;
                        }
                        else if (DateTime.TryParse(f.DefaultValue, out DateTime tempTime))
                        {
                            preDefinedTimeTime = tempTime.ToString("hh:mm:ss tt", DateTimeFormatInfo.InvariantInfo);
                        }
                    }
                    else if (!string.IsNullOrEmpty(f.DefaultValue) && f.DefaultValue.StartsWith("{/dataset/"))
                    {
                        preDefinedTimeTime = f.DefaultValue;
                    }

                    // The single classic time format is mapped to its moment pattern and also
                    // stored as the AM/PM or the 24-hour variant, depending on the clock chosen
                    // from RangeType.
                    if (BackendTimeFormatToTimeFormat.TryGetValue(f.Format, out timeFormatMomentSingleTime))
                    {
                        if (isAMPMTime)
                        {
                            timeFormatMomentAMPM = timeFormatMomentSingleTime;
                        }
                        else
                        {
                            timeFormat24Time = timeFormatMomentSingleTime;
                        }
                    }

                    if (f.RangeMax != null || f.RangeMin != null)
                    {
                        // By assigning DateTime(2021, 1, 1), get a fixed date instead of the system date
                        DateTime newDate = new DateTime(2021, 1, 1);
                        // Classic time ranges are minutes after midnight, added to a fixed base
                        // date so the result never depends on today's date. RangeMax 1050 gives
                        // "05:30:00 PM" and RangeMin 480 gives "08:00:00 AM". The text always uses
                        // the 12-hour pattern, even for a 24-hour field.
                        if (f.RangeMax != null)
                        {
                            maxTimeTime = newDate.AddMinutes((int)f.RangeMax).ToString("hh:mm:ss tt", DateTimeFormatInfo.InvariantInfo);
                        }
                        if (f.RangeMin != null)
                        {
                            minTimeTime = newDate.AddMinutes((int)f.RangeMin).ToString("hh:mm:ss tt", DateTimeFormatInfo.InvariantInfo);
                        }
                    }

                    settings = new TimeFieldComponentSettings
                    {
                        Default = preDefinedTimeTime,
                        MinimumTime = minTimeTime,
                        MaximumTime = maxTimeTime,
                        TimeFormat = timeFormatMomentSingleTime,
                        TimeFormatAMPM = timeFormatMomentAMPM,
                        TimeFormat24 = timeFormat24Time,
                        TimePlaceholder = timeFormatMomentSingleTime,
                        UseCurrentTime = useCurrentTimeTime,
                        IsAMPM = isAMPMTime,
                        Is24 = is24Time,
                        Formula = GenerateFieldFormula(f.Id.Value, formulas)
                    };
                    break;
                case "radio":
                    // The classic default is a choice index, not a value. Example: DefaultValue
                    // "1" with three options marks option 1 as checked. The default becomes that
                    // option's Value when UseValue is set, and its Label otherwise. A non-numeric
                    // or too-large index leaves no default.
                    List<Option> radioOptions = JsonConvert.DeserializeObject<List<Option>>(f.Choices, new OptionsConverter());
                    bool PreDefinedResult = Int32.TryParse(f.DefaultValue, out int PreDefinedIndex);
                    bool useValues = f.UseValue.GetValueOrDefault();
                    string defaultValueForRadio = "";
                    if (PreDefinedResult && PreDefinedIndex < radioOptions.Count)
                    {
                        radioOptions[PreDefinedIndex].Checked = true;
                        defaultValueForRadio = useValues ? radioOptions[PreDefinedIndex].Value : radioOptions[PreDefinedIndex].Label;
                    }
                    // Layout comes from the classic column count: 3 gives "3 columns", 1 gives "1
                    // column", and 0 or null gives "Side by side".
                    settings = new RadioFieldComponentSettings
                    {
                        AssignValuesToChoices = useValues,
                        Default = defaultValueForRadio,
                        Options = radioOptions,
                        AddOther = f.AllowOther.GetValueOrDefault(),
                        AddOtherLabel = f.OtherChoice,
                        Layout = f.Columns > 1 ? string.Format("{0} columns", f.Columns) : f.Columns == 1 ? "1 column" : "Side by side"
                    };
                    break;
                case "checkbox":
                    List<Option> checkboxOptions = JsonConvert.DeserializeObject<List<Option>>(f.Choices, new OptionsConverter());
                    // The checkbox default is a comma list of indices. Each valid index checks its
                    // option and contributes its Value, whatever UseValue says. Invalid entries
                    // become empty strings and are filtered out. Example with three options:
                    // "0,abc,5" checks option 0 and yields only its value. A null default leaves
                    // Default null.
                    List<string> defaultValueForCheckbox = f.DefaultValue
                        ?.Split(',')
                        ?.Select(i =>
                        {
                            if (Int32.TryParse(i, out int index) && index < checkboxOptions.Count)
                            {
                                checkboxOptions[index].Checked = true;
                                return checkboxOptions[index].Value;
                            }

                            return "";
                        })
                        ?.Where(d => !String.IsNullOrEmpty(d))
                        ?.ToList();

                    settings = new CheckboxFieldComponentSettings
                    {
                        Options = checkboxOptions,
                        Default = defaultValueForCheckbox,
                        AddOther = f.AllowOther.GetValueOrDefault(),
                        AddOtherLabel = f.OtherChoice,
                        Layout = f.Columns > 1 ? string.Format("{0} columns", f.Columns) : f.Columns == 1 ? "1 column" : "Side by side"
                    };
                    break;
                case "select":
                    List<Option> selectOptions = JsonConvert.DeserializeObject<List<Option>>(f.Choices, new OptionsConverter());
                    // Uses the same index-based default as radio fields: the indexed option is
                    // checked, and the default is its Value or Label depending on UseValue.
                    // Dropdowns carry AppendChoices but no column layout.
                    bool PreDefinedIndexForSelectOptions = Int32.TryParse(f.DefaultValue, out int PreDefinedIndexForSelectOptionsAsInt);
                    bool useSelectValues = f.UseValue.GetValueOrDefault();
                    string defaultValueForSelect = "";
                    if (PreDefinedIndexForSelectOptions && PreDefinedIndexForSelectOptionsAsInt < selectOptions.Count)
                    {
                        selectOptions[PreDefinedIndexForSelectOptionsAsInt].Checked = true;
                        defaultValueForSelect = useSelectValues ? selectOptions[PreDefinedIndexForSelectOptionsAsInt].Value : selectOptions[PreDefinedIndexForSelectOptionsAsInt].Label;
                    }
                    settings = new SelectFieldComponentSettings
                    {
                        AssignValuesToChoices = useSelectValues,
                        AppendChoices = f.AppendChoices,
                        Options = selectOptions,
                        Default = defaultValueForSelect,
                        Placeholder = ""
                    };
                    break;
                case "signature":
                    settings = new SignatureFieldComponentSettings
                    {
                        LoadDefaultSignature = f.LoadDefaultSignature.GetValueOrDefault(),
                        ButtonLabel = Resources.STR_BTN_SIGN
                    };
                    break;
                case "richtext":
                    // An empty classic default becomes a minimal paragraph so the editor starts
                    // with one empty line.
                    settings = new RichTextFieldComponentSettings
                    {
                        Default = String.IsNullOrEmpty(f.DefaultValue) ? "<p></br></p>" : f.DefaultValue,
                        Placeholder = ""
                    };
                    break;
                case "doc":
                    // Classic doc fields reuse generic columns. CharacterLimit is the upload
                    // count, OtherChoice the button label, and AllowOther the flag for showing
                    // uploaded images. RangeMin is the image size percent: 50 gives "50%", while
                    // null or anything under 25 gives "custom". RangeMax is the custom width,
                    // defaulting to 300.
                    settings = new DocFieldComponentSettings
                    {
                        FileUploadLimit = f.CharacterLimit,
                        FileExtensionsAllowed = f.FileExtension,
                        EnableMaximumFileSize = true,
                        MaximumFileSize = f.FileMaxSize,
                        ButtonLabel = f.OtherChoice,
                        ShowUploadedImages = f.AllowOther == true,
                        ShowThumbnails = true,
                        UploadedImageSize = f.RangeMin == null ? "custom" : (int)f.RangeMin < 25 ? "custom" : f.RangeMin.ToString() + "%",
                        UploadedImageCustomWidth = f.RangeMax == null ? 300 : f.RangeMax
                    };
                    break;
                case "geolocation":
                    // Either the "current_location" keyword, which sets both coordinates to that
                    // keyword, or a "lat,long" pair. Example: "45.5,-73.6" gives decimals for both
                    // the numeric defaults and their text forms. A part that fails to parse leaves
                    // that coordinate null, and a value with no comma sets neither.
                    bool isCurrentLocation = f.DefaultValue == "current_location";
                    decimal? DefaultLatitude = null, DefaultLongitude = null;
                    GeolocationDefault Default = new GeolocationDefault { Latitude = isCurrentLocation ? "current_location" : null, Longitude = isCurrentLocation ? "current_location" : null };
                    if (!isCurrentLocation && !string.IsNullOrEmpty(f.DefaultValue))
                    {
                        string[] latLong = f.DefaultValue.Split(',');
                        if (latLong.Length > 1)
                        {
                            if (Decimal.TryParse(latLong[0], out decimal latitude))
                            {
                                DefaultLatitude = latitude;
                                Default.Latitude = latitude.ToString();
                            }
                            if (Decimal.TryParse(latLong[1], out decimal longitude))
                            {
                                DefaultLongitude = longitude;
                                Default.Longitude = longitude.ToString();
                            }
                        }
                    }
                    // SubFieldsId starts empty; the main conversion loop fills it with the classic
                    // ids of the latitude and longitude sub-fields as it meets them.
                    settings = new GeolocationFieldComponentSettings
                    {
                        UseCurrentLocation = isCurrentLocation,
                        DefaultLatitude = DefaultLatitude,
                        DefaultLongitude = DefaultLongitude,
                        Default = Default,
                        SubFieldsId = new Dictionary<string, int>()
                    };
                    break;
                case "collection":
                    // Collection options live as JSON in SubLabel. RepeatableRowsType 2 means
                    // append, 1 means range, and anything else means fixed. Only fixed rows take
                    // their count from RangeMin; other modes use 1. The empty PaneData and
                    // AllChildren lists are filled with child ids by the main loop.
                    RepeatableSublabel sublabel = JsonConvert.DeserializeObject<RepeatableSublabel>(f.SubLabel);
                    settings = new CollectionFieldComponentSettings
                    {
                        MinimumEntry = f.RangeMin,
                        MaximumEntry = f.RangeMax,
                        MinimumEntryAppend = sublabel.RowMinAdd,
                        MaximumEntryAppend = sublabel.RowMaxAdd,
                        FixedRowNumber = (sublabel.RepeatableRowsType == 0) ? f.RangeMin : 1,
                        RowSettings = sublabel.RepeatableRowsType == 2
                            ? "append"
                            : sublabel.RepeatableRowsType == 1 ? "range" : "fixed",
                        AddLinkText = string.IsNullOrEmpty(sublabel.RepeatAction)
                            ? Resources.STR_BTN_ADD
                            : sublabel.RepeatAction,
                        SubText = sublabel.SubText ?? "",
                        PromptOnDelete = sublabel.RowPromptUponRowDeletion,
                        Description = f.Helptext ?? "",
                        PaneData = new List<List<Guid>>(),
                        AllChildren = new List<Guid>(),
                        EnablePagination = false,
                        EnableSearch = false,
                        PaginationPageSize = 10,
                    };
                    break;
                case "table":
                    RepeatableSublabel tableSubLabel = JsonConvert.DeserializeObject<RepeatableSublabel>(f.SubLabel);
                    // The row-mode mapping matches collections. Classic choices here are static
                    // row labels, and their count becomes the fixed row number. Three labels give
                    // FixedRowNumber 3 and a per-row label list of their names.
                    string rowSetting = tableSubLabel.RepeatableRowsType == 2 ? "append" : tableSubLabel.RepeatableRowsType == 1 ? "range" : "fixed";
                    int tableColumnWidthsSum = 0;
                    int columnsWithoutSpecifiedWidthCount = 0;
                    int tableColumnWidthsAuto = 0;
                    int fixedRowNumber = 0;
                    List<string> perRowLabel = null;
                    List<Label> staticRowLabel = new List<Label>();
                    if (!string.IsNullOrEmpty(f.Choices))
                    {
                        List<Label> rowLabelsInLabelDC = JsonConvert.DeserializeObject<List<Label>>(f.Choices, new LabelListConverter());
                        perRowLabel = rowLabelsInLabelDC.Select(o => o.LabelName).ToList();
                        fixedRowNumber = rowLabelsInLabelDC.Count;
                        staticRowLabel = rowLabelsInLabelDC;
                    }

                    // Precomputes what the main loop needs to size columns. Example: [40, 0, 0]
                    // gives sum 40, two unsized columns and an auto width of (100 - 40) / 2 = 30.
                    // When the sum exceeds 100 or every column has a width, the auto width stays
                    // 0.
                    if (tableSubLabel.TableColumnWidths != null && tableSubLabel.TableColumnWidths.Count > 0)
                    {
                        tableColumnWidthsSum = tableSubLabel.TableColumnWidths.Sum();
                        columnsWithoutSpecifiedWidthCount = tableSubLabel.TableColumnWidths.Count(w => w <= 0);
                        if (columnsWithoutSpecifiedWidthCount > 0 && tableColumnWidthsSum <= 100)
                        {
                            tableColumnWidthsAuto = (100 - tableColumnWidthsSum) / columnsWithoutSpecifiedWidthCount;
                        }
                    }

                    // The row label column defaults to 15 when the classic layout gives none, and
                    // row labels are shown unless HideRowLabels is explicitly true. TableData
                    // starts empty and collects column ids in the main loop.
                    settings = new TableFieldComponentSettings
                    {
                        MinimumEntry = f.RangeMin,
                        MaximumEntry = f.RangeMax,
                        MinimumEntryAppend = tableSubLabel.RowMinAdd,
                        MaximumEntryAppend = tableSubLabel.RowMaxAdd,
                        FixedRowNumber = fixedRowNumber,
                        RowSettings = rowSetting,
                        RowLabels = tableSubLabel.RepeatRowName,
                        StaticRowLabels = staticRowLabel,
                        RowLabelColumnName = tableSubLabel.RowLabelHeader,
                        RowLabelColumnSize = tableSubLabel.RowLabelWidthHeader.HasValue ? tableSubLabel.RowLabelWidthHeader.GetValueOrDefault() : 15,
                        RowLabelPerRow = perRowLabel,
                        AddLinkText = string.IsNullOrEmpty(tableSubLabel.RepeatAction) ? Resources.STR_BTN_ADD : tableSubLabel.RepeatAction,
                        ShowRowLabel = !(tableSubLabel.HideRowLabels == true),
                        SubText = tableSubLabel.SubText ?? "",
                        Description = f.Helptext ?? "",
                        TableData = new List<Guid>(),
                        TableColumnWidths = tableSubLabel.TableColumnWidths,
                        TableColumnWidthsSum = tableColumnWidthsSum,
                        TableColumnWidthsAuto = tableColumnWidthsAuto,
                        PromptOnDelete = tableSubLabel.RowPromptUponRowDeletion,
                        EnablePagination = false,
                        EnableSearch = false,
                        PaginationPageSize = 10
                    };
                    break;
                case "section":
                    // OtherChoice holds the default view as text. Only a value that parses as true
                    // gives the collapsed default; a missing or unparseable value expands the
                    // section. Whether the user may toggle it comes separately from AllowOther.
                    var hasAllowCollapseAndExpandSetting = Boolean.TryParse(f.OtherChoice, out bool allowCollapseAndExpand);
                    settings = new SectionFieldComponentSettings
                    {
                        ShowSectionLabel = f.HideSectionLabel != true,
                        AllowCollapseAndExpand = f.AllowOther.GetValueOrDefault(),
                        DefaultSectionView = hasAllowCollapseAndExpandSetting && allowCollapseAndExpand ? "Collapse the section by default" : "Expand the section by default",
                        PaneData = new List<List<Guid>>()
                    };
                    break;
                case "custom":
                    // A custom HTML field keeps its markup in the classic Label, which becomes the
                    // component's default content.
                    settings = new CustomHTMLFieldComponentSettings
                    {
                        Default = f.Label
                    };
                    break;
                case "pagebreak":
                    PaginationButton paginationButton;
                    // The page's previous/next button labels are JSON in SubLabel. Empty or
                    // unparseable JSON falls back to a new PaginationButton, so the page always
                    // has a non-null buttons object for the page list built in the main loop.
                    if (!String.IsNullOrEmpty(f.SubLabel))
                    {
                        try
                        {
                            paginationButton = JsonConvert.DeserializeObject<PaginationButton>(f.SubLabel);
                        }
                        catch
                        {
                            // In case the sublabel is not a valid json, initialize a paginationButton for tailored use.
                            paginationButton = new PaginationButton();
                        }
                    }
                    else
                    {
                        // In case the sublabel is empty, initialize a paginationButton for tailored use.
                        paginationButton = new PaginationButton();
                    }
                    settings = new PageFieldComponentSettings
                    {
                        PaneData = new List<List<Guid>>(),
                        SubText = "",
                        PaginationButtons = paginationButton
                    };
                    break;
                default:
                    settings = new FieldComponentSettings();
                    break;
            }
            // Members shared by every type are set after the switch so each case only handles its
            // own settings. The parent's Guid ties this component to its container. In-table and
            // in-collection flags record only the direct parent, so a field in a section inside a
            // collection is not marked as in the collection.
            settings.Id = fieldId;
            settings.ParentId = parent.Id;
            settings.ComponentType = fieldType;
            // Read-only status is inherited down the tree: a child is ancestor-read-only when its
            // parent is read-only or itself has a read-only ancestor. Because entities are built
            // top-down, one read-only collection marks all its descendants.
            settings.AncestorReadonly = parent.IsAncestorReadonly || parent.IsReadonly;
            settings.IsInTable = parent.Type == "Table";
            settings.IsInCollection = parent.Type == "Collection";
            if (settings.IsInCollection)
            {
                settings.CollectionId = parent.Id;
            }
            if (settings.IsInTable)
            {
                settings.TableId = parent.Id;
            }

            settings.Label = f.Label;
            // Collection, table and page break store JSON options in SubLabel, so they keep the
            // subtext set in the switch instead of receiving that JSON as visible text.
            settings.SubText = (f.Type == "collection" || f.Type == "table" || f.Type == "pagebreak") ? settings.SubText : f.SubLabel ?? "";
            settings.Description = f.Helptext ?? "";
            settings.Required = f.IsRequired.GetValueOrDefault();
            settings.ReadOnly = f.IsReadonly.GetValueOrDefault();
            settings.Tooltip = f.ToolTip ?? "";
            // Classic class names are stored URL-encoded and are decoded here; for example "a%20b"
            // becomes "a b". The main loop copies the result onto the wrapper.
            settings.CSSClasses = string.IsNullOrEmpty(f.ClassNames) ? "" : HttpUtility.UrlDecode(f.ClassNames);
            settings.FieldId = f.Id.GetValueOrDefault();
            settings.IsPreviousDataPreserved = f.IsPreviousDataPreserved.GetValueOrDefault();
            settings.Padding = 10;

            return settings;
        }

        /// <summary>
        /// Copies the formula that populates this field into the modern shape. A field with no
        /// formula gets an empty expression with ErrorType "none" rather than null, so number,
        /// currency, date and time settings always carry a formula object.
        /// </summary>
        private FieldFormula GenerateFieldFormula(int Id, Dictionary<int, FormulaDC> formulas)
        {
            FormulaDC formulaDC;
            if (formulas.TryGetValue(Id, out formulaDC))
            {
                var f = new FieldFormula
                {
                    PopulatedField = Id,
                    Expression = formulaDC.Expression,
                    ParsedExpression = formulaDC.ParsedExpression,
                    Order = formulaDC.Order,
                    TriggerFields = formulaDC.TriggerFields,
                    DatasetOperands = formulaDC.DatasetOperands,
                    ErrorType = formulaDC.ErrorType,
                    DisableOnReadonly = formulaDC.DisableOnReadonly
                };
                return f;
            }
            return new FieldFormula
            {
                Expression = "",
                ErrorType = "none"
            };
        }

        /// <summary>
        /// Only page, collection and table containers get built-in pane or row spacing styles.
        /// Every other field type gets an empty style map.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GenerateFieldComponentStyles(FieldDC f)
        {
            switch (f.Type)
            {
                case "pagebreak":
                    return new Dictionary<string, Dictionary<string, string>>
                    {
                        ["&>.pane"] = new Dictionary<string, string>
                        {
                            ["width"] = "100%",
                            ["height"] = "100%",
                            ["min-height"] = "360px",
                            ["box-sizing"] = "border-box",
                            ["padding"] = "15px 10px",
                            ["overflow"] = "hidden"
                        }
                    };
                case "collection":
                    return new Dictionary<string, Dictionary<string, string>>
                    {
                        ["& .pane"] = new Dictionary<string, string>
                        {
                            ["width"] = "100%",
                            ["min-height"] = "25px",
                            ["box-sizing"] = "border-box",
                            ["padding"] = "8px 10px"
                        }
                    };
                case "table":
                    return new Dictionary<string, Dictionary<string, string>>
                    {
                        ["& .line"] = new Dictionary<string, string>
                        {
                            ["margin"] = "8px 10px"
                        }
                    };
                default:
                    return new Dictionary<string, Dictionary<string, string>>();
            }
        }

        /// <summary>
        /// Only types listed in UnsupportVariableFields (currently geolocation) lose defaults that
        /// contain a braced variable. Example: a geolocation default "{/dataset/t/f}" is cleared,
        /// while "45,-73" is kept.
        /// </summary>
        private void ProcessDefaultValue(FieldDC field)
        {
            if (UnsupportVariableFields.Contains(field.Type))
            {
                string defaultValue = field.DefaultValue;
                if (CheckContainVariable(defaultValue))
                {
                    field.DefaultValue = string.Empty;
                }
            }
        }

        /// <summary>
        /// The pattern matches any text containing an opening brace that is later followed by a
        /// closing brace, so "a{b}c" counts and "{abc" does not. Null or empty input counts as no
        /// variable.
        /// </summary>
        private bool CheckContainVariable(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }
            return Regex.IsMatch(value, @"{.*}");
        }

        /// <summary>
        /// Rewrites the custom error JSON for the modern form. Field-scoped and type-scoped rules
        /// drop targets the modern types cannot support, and rules left with no targets are
        /// removed. Targets that pointed at geolocation sub-fields are moved to their parent.
        /// Nothing happens when the form has no custom errors.
        /// </summary>
        private void ConvertCustomError(FormDC form)
        {
            if (!String.IsNullOrEmpty(form.CustomErrorMsg))
            {
                Dictionary<int, FieldDC> richTextFields = new Dictionary<int, FieldDC>();
                Dictionary<int, FieldDC> geolocationSubFields = new Dictionary<int, FieldDC>();
                Dictionary<int, FieldDC> signatureFields = new Dictionary<int, FieldDC>();
                FieldDC parentGeolocation = null;
                // Indexes fields in one forward pass. Every field between a geolocation and its
                // geolocation-end is recorded as a sub-field mapped to that parent. The branch
                // order matters: a rich-text field is caught by the first check even inside a
                // geolocation, while a signature inside one counts only as a sub-field.
                form.FieldDCList.ForEach(f =>
                {
                    if (f.Type == "richtext")
                    {
                        richTextFields.Add(f.Id.Value, f);
                    }
                    else if (f.Type == "geolocation")
                    {
                        parentGeolocation = f;
                    }
                    else if (f.Type == "geolocation-end")
                    {
                        parentGeolocation = null;
                    }
                    else if (parentGeolocation != null)
                    {
                        geolocationSubFields.Add(f.Id.Value, parentGeolocation);
                    }
                    else if (f.Type == "signature")
                    {
                        signatureFields.Add(f.Id.Value, f);
                    }
                });


                FormCustomErrors customErrors = JsonConvert.DeserializeObject<FormCustomErrors>(form.CustomErrorMsg);
                // The predicate both edits each rule and decides whether to drop it: returning
                // true removes the rule, and returning false keeps it with its pruned targets.
                // Rules with other scopes are kept unchanged.
                customErrors.FormCustomErrorList.RemoveAll(ce =>
                {
                    if (ce.Scope == "field")
                    {
                        if (ce.Type == "filesize")
                        {
                            // RichText fields don't support filesize errors
                            ce.Fields.RemoveAll(target => richTextFields.ContainsKey(target.FieldId.Value));
                        }
                        else if (ce.Type == "validformat")
                        {
                            // Signature fields don't support validformat errors
                            ce.Fields.RemoveAll(target => signatureFields.ContainsKey(target.FieldId.Value));
                        }

                        // Convert geolocation sub targets to parent target
                        // If there are no targets left, remove the rule. Sometimes Classic rules targeting supported types are kept over converts, and that's okay since the rule will just always be triggered 
                        if (ce.Fields.Count > 0)
                        {
                            // Example: one rule targets latitude 12 and longitude 13, both inside
                            // geolocation 10. Both targets become field 10 with the geolocation's
                            // label, and the distinct step then leaves a single target.
                            ce.Fields.ForEach(target =>
                            {
                                if (geolocationSubFields.TryGetValue(target.FieldId.Value, out FieldDC geolocationParent))
                                {
                                    target.FieldId = geolocationParent.Id;
                                    target.DisplayName = geolocationParent.Label;
                                }
                            });
                            // Filter out duplicates created from subfields
                            ce.Fields = ce.Fields.DistinctBy(t => t.FieldId).ToList();
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else if (ce.Scope == "type")
                    {
                        // Unsupported types need to be removed because they don't have a modern equivalent type 
                        if (ce.Type == "filesize")
                        {
                            // A type-scoped file size rule drops its rich-text entry, and a
                            // valid-format rule drops its signature entry. A rule whose only entry
                            // was removed is then deleted.
                            ce.FieldTypes.RemoveAll(target => target.Value == "richtext");
                        }
                        else if (ce.Type == "validformat")
                        {
                            ce.FieldTypes.RemoveAll(target => target.Value == "signature");
                        }

                        // If there are no supported types left, remove this rule
                        if (ce.FieldTypes.Count == 0)
                        {
                            return true;
                        }
                    }
                    return false;
                });

                form.CustomErrorMsg = JsonConvert.SerializeObject(customErrors, Newtonsoft.Json.Formatting.None);
            }
        }

        private void ConvertLookupRule(FormDC form)
        {
            // Rules with two or more trigger fields are left untouched, so their existing autofill
            // flag is kept; the flag is only ever set to true here.
            form.LookUpRulesList.ForEach(rule =>
            {
                // A rule with fewer than two trigger fields has its autofill hidden in the modern designer
                if (rule.PopulatedParentFieldList.FindAll(lpp => lpp.IsTrigger).Count < 2)
                {
                    rule.IsAutoFillHidden = true;
                }
            });
        }

        #region Constant fields

        /// <summary>
        /// Maps classic date patterns to moment patterns, used for the first part of a date field's
        /// Format. Example: "dd/mm/yy" becomes "DD/MM/YYYY". The keys are compared
        /// case-sensitively.
        /// </summary>
        private readonly Dictionary<string, string> BackendDateFormatToMomentDateFormat = new Dictionary<string, string>
        {
            { "m/d/yy", "M/D/YYYY" },
            { "m/d/y", "M/D/YY" },
            { "mm/dd/y", "MM/DD/YY" },
            { "mm/dd/yy", "MM/DD/YYYY" },
            { "dd/mm/yy", "DD/MM/YYYY" },
            { "y/mm/dd", "YY/MM/DD" },
            { "yy-mm-dd", "YYYY-MM-DD" },
            { "dd-M-y", "DD-MMM-YY" }
        };

        /// <summary>
        /// Maps classic time patterns to moment patterns by turning the lowercase "a" marker into
        /// "A". The date case depends on that marker to choose between AM/PM and 24-hour modes.
        /// </summary>
        private readonly Dictionary<string, string> BackendTimeFormatToTimeFormat = new Dictionary<string, string>
        {
            { "hh:mm:ss a", "hh:mm:ss A" },
            { "hh:mm a", "hh:mm A" },
            { "h:mm:ss a", "h:mm:ss A" },
            { "h:mm a", "h:mm A" },
            { "HH:mm:ss", "HH:mm:ss" },
            { "HH:mm", "HH:mm" },
            { "H:mm:ss", "H:mm:ss" },
            { "H:mm", "H:mm" }
        };

        /// <summary>
        /// Classic field type to modern component type. Several classic types can share one modern
        /// type, such as email with text and currency with number. Types missing here, including
        /// every end marker, produce no designer entity.
        /// </summary>
        private readonly Dictionary<string, string> FieldTypeToType = new Dictionary<string, string>
        {
            ["text"] = "SingleLine",
            ["longtext"] = "MultiLine",
            ["checkbox"] = "Checkbox",
            ["radio"] = "Radio",
            ["select"] = "Dropdown",
            ["date"] = "DateTime",
            ["time"] = "Time",
            ["number"] = "Number",
            ["email"] = "SingleLine",
            ["currency"] = "Number",
            ["geolocation"] = "Geolocation",
            ["address"] = "Address",
            ["custom"] = "CustomHTML",
            ["doc"] = "FileUpload",
            ["signature"] = "Signature",
            ["richtext"] = "RichText",
            ["collection"] = "Collection",
            ["table"] = "Table",
            ["pagebreak"] = "Page",
            ["section"] = "Section"
        };

        /// <summary>
        /// Label width name to CSS percentage for the horizontal label flex basis.
        /// </summary>
        private readonly Dictionary<string, string> LabelWidthToPercent = new Dictionary<string, string>
        {
            ["Small"] = "20%",
            ["Medium"] = "35%",
            ["Large"] = "50%"
        };

        /// <summary>
        /// Classic numeric label width to the name used in the form settings. Together with the map
        /// above it round-trips 20, 35 and 50 to the same percentages.
        /// </summary>
        private readonly Dictionary<int, string> LabelWidthToText = new Dictionary<int, string>
        {
            [20] = "Small",
            [35] = "Medium",
            [50] = "Large"
        };

        /// <summary>
        /// Classic background tiling names to CSS background-repeat values, read through GetTiling.
        /// </summary>
        private readonly Dictionary<string, string> TilingMap = new Dictionary<string, string>
        {
            ["Both"] = "repeat",
            ["Horizontal"] = "repeat-x",
            ["Vertical"] = "repeat-y",
            ["None"] = "no-repeat"
        };

        /// <summary>
        /// Classic label position values, stored lowercase, to the modern alignment names. The
        /// style builder tests for exactly "Left" and "Right".
        /// </summary>
        private readonly Dictionary<string, string> LabelPositionMap = new Dictionary<string, string>
        {
            ["top"] = "Top",
            ["left"] = "Left",
            ["right"] = "Right"
        };

        /// <summary>
        /// Field types whose default values may not contain braced variables; ProcessDefaultValue
        /// clears such defaults.
        /// </summary>
        private static readonly HashSet<string> UnsupportVariableFields = new HashSet<string> { "geolocation" };
        #endregion
    }
}
