/*
 * Fills a per-field value map for a form submission with values for read-only, locked and
 * auto-populated fields. Each value comes either from lookup population results or from data
 * stored earlier in the submission XML. The code also turns configured default values into a form
 * that can be stored. InsertReadOnlyItemsIntoData walks the ordered field list once: it tracks
 * read-only sections and buffers fields found between table or collection start and end markers,
 * then at each end marker works out the row count and writes a value for each row. Every value
 * write goes through SetReadOnlyDataValue, which builds keys such as Field12(3) with
 * GetLocFromFieldId, lets an existing entry with a higher StoreNumber win, and rounds or truncates
 * lookup values. GetOldValue reads stored values from the dataset XML by matching the a_id,
 * repeat_id and e_id attributes, while the remaining public methods handle one field entry at a
 * time for their callers.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using Newtonsoft.Json.Serialization;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using static FormsModel.SharedContracts.FormSetting;


namespace E_Forms.Classes
{
    /// <summary>
    /// Holds only static helpers; all state travels through parameters, mainly the Data dictionary,
    /// which the methods change in place.
    /// </summary>
    public sealed class ReadOnlyDataProcessor
    {

        /// <summary>
        /// Field order matters. Section fields switch the read-only region on and off, and a table
        /// or collection start marker opens a group whose fields are buffered until the matching
        /// end marker, where rows are counted and filled. Outside groups, read-only fields, and doc
        /// fields that have no Data entry yet, receive either a lookup value or their stored old
        /// value. Data and Lookupdata are used without null checks and must be non-null.
        /// ItemsInSection, DontReplaceWithLookupValue and excludedFormulaMemberPaths are output
        /// collections, filled only when they are non-null.
        /// </summary>
        public static void InsertReadOnlyItemsIntoData(
            NameValueCollection form,
            IEnumerable<cf_fields> fieldListOfForm,
            Dictionary<string, CurrentFieldData> Data,
            Dictionary<string, bool> ItemsInSection,
            XElement rootele,
            string timeZone,
            XElement latestProcessRootEle,
            Mode mode,
            int FormId,
            bool IsLocked,
            Dictionary<string, FieldPopulation> Lookupdata,
            List<string> DontReplaceWithLookupValue,
            HashSet<string> excludedFormulaMemberPaths,
            bool isRetainForm = false)
        {
            // To get the form lookup data
            List<int> callResult = SubmissionCache.Get<List<int>>("_lookupCache", FormId.ToString(), "autoPopulated");

            // Buffer for the fields inside the current table or collection, keyed by their Data
            // key (for example Field12 or Field12_DSG0). The tuple holds the field, its effective
            // read-only flag, and the number of lookup values it has (0 for dataset-group items);
            // that number sets the processing order at the end marker.
            Dictionary<string, Tuple<cf_fields, bool, int>> repeatableFields = new Dictionary<string, Tuple<cf_fields, bool, int>>();
            // The open table or collection field. It is non-null only between a start marker and
            // its end marker, and while it is set, fields go into the buffer instead of the
            // non-repeating branch.
            cf_fields CollectionTable = null;
            // Set by a read-only section field and cleared by a non-read-only section, a pagebreak
            // or a section-end, so every field in between is treated as read-only.
            bool isInReadOnlySection = false;
            // Created lazily at the first end marker and reused for later groups; MaxJsonLength is
            // raised to Int32.MaxValue so that large sublabel or choices JSON still deserializes.
            JavaScriptSerializer jssd = null;
            XElement validatedRootEle = null;
            // In submission validation the passed rootele is the validated XML. It is kept in
            // validatedRootEle, and rootele is pointed at the latest process XML, so later reads
            // take the latest process data unless validatedRootEle is chosen explicitly.
            if (mode == Mode.SubmissionValidation)
            {
                validatedRootEle = rootele;
                rootele = latestProcessRootEle;
            }
            // A retain submission is recognized only by the presence of the RetainFormInfo key in
            // the posted form; its value is not inspected.
            var isRetainSubmission = form["RetainFormInfo"] != null ? true : false;

            foreach (cf_fields field in fieldListOfForm)
            {
                // Section fields are handled in two checks: a read-only section opens the
                // read-only region and a non-read-only section closes it. The section field then
                // reaches the branches below, where type section writes nothing.
                if (field.type == "section")
                {
                    if (field.IsReadOnly)
                    {
                        isInReadOnlySection = true;
                    }
                }
                if (field.type == "section" && !field.IsReadOnly)
                {
                    isInReadOnlySection = false;
                }
                var isReadOnly = field.IsReadOnly;
                // A locked form or a read-only section overrides the field's own flag. This
                // effective flag is what gets buffered for group fields and what gates writes for
                // non-repeating fields.
                if (IsLocked || isInReadOnlySection)
                {
                    isReadOnly = true;
                }
                // Flags a read-only number field outside any group whose default is the
                // current_location placeholder on a Geolocation entity. Because && short-circuits,
                // the dataset chain is dereferenced only for number fields that carry that
                // default.
                bool isGeolocationDefaultValueFormField = CollectionTable == null && isReadOnly && field.type == "number"
                                    && field.default_value == "current_location" && field.cf_bp_dataset.member.parent_entity.name == "Geolocation";
                // A start marker records the group, and the fields that follow it are buffered
                // until the matching end marker.
                if (field.type == "table" || field.type == "collection")
                {
                    CollectionTable = field;
                }
                else if (field.type == "table-end" || field.type == "collection-end")
                {
                    int maxValues = 0;
                    // Fields with more lookup values are processed first. maxValues, which only
                    // expanding lookups in mode 2 raise, therefore already holds its largest value
                    // when later fields in the same group compute their upper bound.
                    foreach (var item in repeatableFields.OrderByDescending(i => i.Value.Item3))
                    {
                        FieldPopulation lookupCacheByTrigger = null;

                        //To Create collection
                        if (jssd == null)
                        {
                            jssd = new JavaScriptSerializer();
                            jssd.MaxJsonLength = Int32.MaxValue;
                            jssd.RegisterConverters(new[] { new DynamicJsonConverter() });
                        }
                        // The group's sublabel holds its row settings as JSON. repeatableRowsType
                        // selects the row-count rule: 0 is a fixed count, 2 derives the count from
                        // lookup values or existing rows plus the rowMinAdd and rowMaxAdd margins,
                        // and any other value (1 when the property is null) uses the group's
                        // range_min and range_max.
                        dynamic choices = jssd.Deserialize(CollectionTable.sublabel, typeof(object));
                        int PropType = choices.repeatableRowsType ?? 1;

                        int id = item.Value.Item1.field_id;
                        string fid = id.ToString(CultureInfo.InvariantCulture);

                        // Item2 is the effective read-only flag recorded when the field was
                        // buffered, and from here on it drives auto-population.
                        bool autoPopulate = item.Value.Item2;

                        var PreviousDataPreserved = item.Value.Item1.IsPreviousDataPreserved;

                        // Radio and checkbox fields never count as retain fields. For other fields
                        // on a retained form, IsReadonlyOnUi is true only when previous data is
                        // preserved, so their auto-populated writes reduce to KeepData updates.
                        var isRetainFormField = isRetainForm && item.Value.Item1.type != "radio" && item.Value.Item1.type != "checkbox";
                        var IsReadonlyOnUi = PreviousDataPreserved || (autoPopulate && !isRetainFormField);
                        bool isGeoDefaultTable = item.Value.Item1.type == "number" && item.Value.Item1.default_value == "current_location" &&
                                    item.Value.Item1.cf_bp_dataset.member.parent_entity.name == "Geolocation";

                        int? MaxAllowed = null;

                        bool TriggerByEvent = false;

                        bool ExceedsFieldValuesCount = false;
                        // The field-level lookup entry is keyed by the bare field id, for example
                        // "12".
                        if (Lookupdata.ContainsKey(fid))
                        {
                            lookupCacheByTrigger = Lookupdata[fid];

                            if (lookupCacheByTrigger.ExpandColTable)
                            {
                                if ((lookupCacheByTrigger.IsAutoPopulate || lookupCacheByTrigger.IsStartEvent) && mode != Mode.SubmissionValidation && !isRetainSubmission)
                                {
                                    // For an expanding lookup raised by auto-populate or a start
                                    // event, outside validation and retain, the lookup values
                                    // drive the row count only when the latest process XML holds
                                    // no repeat rows for this group. A stored row matches when it
                                    // has a repeat_id and an a_id equal to the group's
                                    // attribute_id. Every other expanding lookup drives the row
                                    // count unconditionally.
                                    ExceedsFieldValuesCount = latestProcessRootEle.Elements().Where(r => r.Attribute("repeat_id") != null && r.Attribute("a_id") != null && r.Attribute("a_id").Value == CollectionTable.attribute_id.ToString()).Count() == 0;
                                }   
                                else ExceedsFieldValuesCount = true;
                            }
                        }

                        if (PropType == 0)
                        {
                            // fixed count
                            MaxAllowed = GetFixedCountAllowed(field.type == "table-end", CollectionTable, jssd);
                        }
                        else if (PropType == 2)
                        {
                            if (ExceedsFieldValuesCount)
                            {
                                int num = 0;
                                // PropCount_Field<id> is the row count posted by the page. A
                                // missing or unparsable value leaves num at 0.
                                int.TryParse(form["PropCount_Field" + CollectionTable.field_id] ?? string.Empty, out num);

                                if (choices != null)
                                {
                                    // Rows = min(max(values + rowMinAdd, posted), values +
                                    // rowMaxAdd), falling back to 10000 when rowMaxAdd is null,
                                    // because ?? binds looser than +. Example: 3 values, rowMinAdd
                                    // 1, rowMaxAdd 2 and posted 2 give min(max(4,2), 5) = 4.
                                    MaxAllowed = (int?)Math.Min(Math.Max(lookupCacheByTrigger.FieldValues.Count + (choices.rowMinAdd ?? 0), num), lookupCacheByTrigger.FieldValues.Count + choices.rowMaxAdd ?? 10000);
                                }

                                if (lookupCacheByTrigger.ExpandColTable)
                                {
                                    // Only expanding lookups raise maxValues, which then acts as a
                                    // floor for the upper bound of fields handled later in this
                                    // group.
                                    maxValues = Math.Max(maxValues, MaxAllowed ?? 0);
                                }
                            }
                            else
                            {
                                // Rows already stored for this group in the latest process XML set
                                // the base count when lookup values do not drive it.
                                var TableRepeatablesBefore = latestProcessRootEle.Elements().Where(r => r.Attribute("repeat_id") != null && r.Attribute("a_id") != null && r.Attribute("a_id").Value == CollectionTable.attribute_id.ToString()).ToList();
                                int num = 0;
                                int.TryParse(form["PropCount_Field" + CollectionTable.field_id] ?? string.Empty, out num);
                                if (choices != null)
                                {
                                    // Example: 2 stored rows, rowMinAdd 0, posted 5, rowMaxAdd 1
                                    // and maxValues 4 give min(max(2,5), max(3,4)) = 4.
                                    MaxAllowed = (int?)Math.Min(Math.Max(TableRepeatablesBefore.Count + (choices.rowMinAdd ?? 0), num), Math.Max(TableRepeatablesBefore.Count + choices.rowMaxAdd ?? 10000, maxValues));
                                }
                            }
                        }
                        else
                        {
                            int num = 0;
                            int.TryParse(form["PropCount_Field" + CollectionTable.field_id] ?? string.Empty, out num);
                            // Rows are the posted count clamped to the group's range. Example:
                            // range_min 1, range_max 5 and posted 7 give min(max(1,7), 5) = 5.
                            MaxAllowed = Math.Min(Math.Max(CollectionTable.range_min ?? 0, num),
                                CollectionTable.range_max ?? 10000);
                        }

                        // Only auto-populated or read-only-on-UI fields get row values written
                        // here; other fields in the group take part only in the compaction at the
                        // end.
                        if (IsReadonlyOnUi || autoPopulate)
                        {
                            // On fresh auto-population, every existing row entry of this field
                            // (keys containing, for example, "Field12(") loses its CurValue while
                            // keeping UserInputValue, KeepData and StoreNumber. Rows that then
                            // receive no new value stay empty.
                            if (autoPopulate && !isGeoDefaultTable && !isRetainForm)
                            {
                                // dedup case read only table field
                                foreach (var updatedKey in Data.Keys.Where(k => k.Contains(item.Key + "(")).ToList())
                                {
                                    Data[updatedKey] = new CurrentFieldData { CurValue = null, UserInputValue = Data[updatedKey].UserInputValue, KeepData = Data[updatedKey].KeepData, StoreNumber = Data[updatedKey].StoreNumber };
                                }
                            }

                            if (ExceedsFieldValuesCount)
                            {
                                bool useLookupValueForAllRepeatables = false;
                                if (PropType == 1)
                                {
                                    List<XElement> TableRepeatables = latestProcessRootEle.Elements().Where(r => r.Attribute("repeat_id") != null && r.Attribute("a_id") != null && r.Attribute("a_id").Value == CollectionTable.attribute_id.ToString()).ToList();
                                    // In range mode, rows take the lookup value the page chose
                                    // when the stored row count is below range_max or above
                                    // range_min. Those rows are also added to
                                    // DontReplaceWithLookupValue so that
                                    // TestReplaceDefaultValueWithLookup leaves them alone.
                                    if (TableRepeatables.Count < (CollectionTable.range_max ?? 10000) || (CollectionTable.range_min ?? 0) < TableRepeatables.Count)
                                    {
                                        useLookupValueForAllRepeatables = true;
                                    }
                                }

                                // Rows run from 1 to MaxAllowed; a null MaxAllowed means no rows.
                                for (int repeatId = 1; repeatId <= (MaxAllowed ?? 0); ++repeatId)
                                {
                                    // Rows beyond the number of lookup values get a null value
                                    // when auto-populated. In SetReadOnlyDataValue that clears the
                                    // entry, or, for a retain field, only updates KeepData.
                                    if (lookupCacheByTrigger.FieldValues.Count < repeatId)
                                    {
                                        if (autoPopulate)
                                        {
                                            SetReadOnlyDataValue(
                                                Data,
                                                item.Key,
                                                repeatId,
                                                null,
                                                lookupCacheByTrigger,
                                                isRetainFormField,
                                                IsReadonlyOnUi);
                                        }
                                        continue;
                                    }
                                    // The posted Populated<key>(n) value is the index of the
                                    // lookup value chosen for row n. Example: Populated Field12(2)
                                    // = "1" sets row 2 to FieldValues[1]. A missing, unparsable or
                                    // out-of-range index writes nothing.
                                    string havePopulatedLinkedValue = form["Populated" + item.Key + "(" + repeatId + ")"];
                                    if (useLookupValueForAllRepeatables)
                                    {
                                        int num = -1;
                                        if (int.TryParse(havePopulatedLinkedValue, out num) &&
                                            lookupCacheByTrigger.FieldValues.Count > num)
                                        {
                                            SetReadOnlyDataValue(
                                                Data,
                                                item.Key,
                                                repeatId,
                                                lookupCacheByTrigger.FieldValues[num],
                                                lookupCacheByTrigger,
                                                isRetainFormField,
                                                IsReadonlyOnUi);
                                        }
                                        if (DontReplaceWithLookupValue != null) DontReplaceWithLookupValue.Add(item.Key + "(" + repeatId + ")");
                                    }
                                    else
                                    {
                                        // Otherwise row n takes the nth lookup value,
                                        // FieldValues[n-1]; the count check above keeps n within
                                        // range.
                                        SetReadOnlyDataValue(
                                            Data,
                                            item.Key,
                                            repeatId,
                                            lookupCacheByTrigger.FieldValues[repeatId - 1],
                                            lookupCacheByTrigger,
                                            isRetainFormField,
                                            IsReadonlyOnUi);
                                    }
                                }
                            }

                            // Stored rows for this group come from the validated XML in validation
                            // mode, and from rootele otherwise.
                            List<XElement> RepeatablesFromServer = validatedRootEle != null ?
                                validatedRootEle.Elements().Where(r => r.Attribute("repeat_id") != null && r.Attribute("a_id") != null && r.Attribute("a_id").Value == CollectionTable.attribute_id.ToString()).ToList()
                                : rootele.Elements().Where(r => r.Attribute("repeat_id") != null && r.Attribute("a_id") != null && r.Attribute("a_id").Value == CollectionTable.attribute_id.ToString()).ToList();

                            List<int> repeatablesOldId = new List<int>();
                            if (isInReadOnlySection)
                            {
                                // In a read-only section the rows keep their stored order, so the
                                // old ids are simply 1..N.
                                repeatablesOldId = Enumerable.Range(1, RepeatablesFromServer.Count()).ToList();
                            }
                            else
                            {

                                // get start number repeats when retain happen (not from IN_SECTION)
                                string repeatablesOldIdString = form["PropRow_Field" + CollectionTable.field_id];
                                if (!String.IsNullOrEmpty(repeatablesOldIdString))
                                {
                                    // PropRow_Field<id> lists the row numbers the page started
                                    // with; for example "3,1" becomes [1,3] after sorting. Each
                                    // entry must parse as an integer, or Convert.ToInt32 throws.
                                    repeatablesOldId = repeatablesOldIdString.Split(',').Select(o => Convert.ToInt32(o)).ToList();
                                    repeatablesOldId.Sort();
                                }
                            }

                            // Walks the stored rows by position, limited by both the old id count
                            // and MaxAllowed. A position with no stored row is skipped.
                            for (int i = 0; i < repeatablesOldId.Count() && (MaxAllowed == null || i < MaxAllowed); ++i)
                            {
                                if (RepeatablesFromServer.Count <= i)
                                {
                                    continue;
                                }

                                string repeatId = RepeatablesFromServer[i].Attribute("repeat_id").Value;

                                var repeatIdAfterResetting = 0;
                                // Example: with repeatablesOldId [1,3], a stored row with
                                // repeat_id "2" checks 2-1 = 1 < 2 and reads its old value from
                                // repeat 3. An unparsable id becomes 0, and an id larger than the
                                // list keeps its parsed value.
                                if (int.TryParse(repeatId, out repeatIdAfterResetting) &&
                                    repeatIdAfterResetting > 0 &&
                                    repeatIdAfterResetting - 1 < repeatablesOldId.Count())
                                {
                                    // e.g. Convert [3,1] to [3,1] => [3,1]; 
                                    // Convert [1,3] to [3,1] => [3,1];
                                    // Convert [1,3] to [3,None] => [3,1];
                                    repeatIdAfterResetting = repeatablesOldId[repeatIdAfterResetting - 1];

                                }

                                // Reads from the validated XML when it exists, otherwise from
                                // rootele.
                                var oldValue = GetOldValue(
                                    validatedRootEle ?? rootele,
                                    item.Value.Item1,
                                    repeatIdAfterResetting.ToString(),
                                    item.Key,
                                    null);
                                // The Data key for this position: Field12 at i = 0 gives
                                // Field12(1). Lookup writes below use the position, while the
                                // dedup write uses the stored repeat_id.
                                var locFromFieldId = GetLocFromFieldId(item.Key, i + 1);
                                // Outside retain and validation, an entry already kept at equal or
                                // higher priority than this lookup is left untouched.
                                if (HasKeepData(Data, locFromFieldId, lookupCacheByTrigger) && !isRetainSubmission && mode != Mode.SubmissionValidation)
                                {
                                    continue;
                                }

                                var useLookup = false;
                                if (lookupCacheByTrigger != null && (autoPopulate || PreviousDataPreserved))
                                {
                                    // In effect the lookup wins when it is not a start-event
                                    // lookup, when no old value was stored, or when callResult
                                    // lists the id of the group's end-marker field.
                                    useLookup = !lookupCacheByTrigger.ExpandColTable && !lookupCacheByTrigger.IsStartEvent || !lookupCacheByTrigger.IsStartEvent || oldValue == null || callResult.Contains(field.field_id);
                                    // On retain, a start-event lookup still wins when there is no
                                    // entry at this position or the user's input there differs
                                    // from the stored old value.
                                    if (!useLookup && isRetainSubmission)
                                    {
                                        useLookup = CheckIfUseLookupForRetain(Data, locFromFieldId, oldValue);
                                    }
                                }
                                if (useLookup)
                                {
                                    // In retain or validation a kept entry blocks the write; in
                                    // other modes the write proceeds, subject to the StoreNumber
                                    // check inside SetReadOnlyDataValue.
                                    if (!HasKeepData(Data, locFromFieldId, lookupCacheByTrigger) || (!isRetainSubmission && mode != Mode.SubmissionValidation))
                                    {
                                        SetReadOnlyDataValue(Data, item.Key, i + 1,
                                            GetReadonlyValueFromLookupArray(lookupCacheByTrigger, item.Value.Item1, timeZone),
                                            lookupCacheByTrigger,
                                            isRetainFormField,
                                            IsReadonlyOnUi);
                                        // Records the row-specific member path in
                                        // excludedFormulaMemberPaths for the row that just
                                        // received a lookup value.
                                        AddExcludedFormulaMember(excludedFormulaMemberPaths, item.Value.Item1.MemberPath, i + 1);
                                    }
                                }
                                else if (autoPopulate)
                                {
                                    //dedup behavior
                                    SetReadOnlyDataValue(Data, item.Key, int.Parse(repeatId), oldValue, lookupCacheByTrigger, isRetainFormField, IsReadonlyOnUi);
                                }
                                else
                                {
                                    // Otherwise the value is read again from rootele, which is the
                                    // latest process XML in validation mode, and written only when
                                    // one exists.
                                    var oldValueFromNotValidatedSubmission = GetOldValue(rootele, item.Value.Item1, repeatIdAfterResetting.ToString(), item.Key, null);
                                    if (oldValueFromNotValidatedSubmission != null)
                                    {
                                        SetReadOnlyDataValue(Data, item.Key, int.Parse(repeatId), oldValueFromNotValidatedSubmission, lookupCacheByTrigger, isRetainFormField, IsReadonlyOnUi);
                                    }
                                }

                            }

                            // Second pass over rows 1..MaxAllowed. Comparing with a null
                            // MaxAllowed is false, so no rows run in that case. Row-level lookup
                            // entries keyed like "12(3)" compete with the field-level entry, and
                            // geolocation-default tables skip this pass.
                            for (int i = 0; i < MaxAllowed; ++i)
                            {
                                if ((IsReadonlyOnUi || autoPopulate) && !isGeoDefaultTable)
                                {
                                    var lookupKey = fid + "(" + (i + 1) + ")";

                                    if (lookupCacheByTrigger == null)
                                    {
                                        if (Lookupdata.ContainsKey(lookupKey))
                                        {
                                            lookupCacheByTrigger = Lookupdata[lookupKey];
                                            TriggerByEvent = true;
                                        }
                                    }
                                    else if (Lookupdata.ContainsKey(lookupKey))
                                    {
                                        //chose priority
                                        lookupCacheByTrigger = Lookupdata[lookupKey].storeNum > lookupCacheByTrigger.storeNum ? Lookupdata[lookupKey] : lookupCacheByTrigger;
                                        TriggerByEvent = true;
                                    }

                                    // Falls back to the field-level entry. This is needed because
                                    // an earlier row may have reset the reference to null.
                                    if (lookupCacheByTrigger == null && Lookupdata.ContainsKey(fid))
                                    {
                                        lookupCacheByTrigger = Lookupdata[fid];
                                        TriggerByEvent = false;
                                    }

                                    var oldValue = GetOldValue(rootele, item.Value.Item1, (i + 1).ToString(), item.Key, null);

                                    var useLookup = false;
                                    // Despite its name, a true value here means the row keeps its
                                    // first-pass value: a start-event lookup defers to an existing
                                    // stored value. On retain of an auto-populated field it keeps
                                    // deferring only when the entry exists and the user's input
                                    // equals the old value.
                                    if (lookupCacheByTrigger != null && oldValue != null)
                                    {
                                        useLookup = lookupCacheByTrigger.IsStartEvent;
                                        if (useLookup && autoPopulate && isRetainSubmission)
                                        {
                                            var locFromFieldId = GetLocFromFieldId(item.Key, i + 1);
                                            useLookup = !CheckIfUseLookupForRetain(Data, locFromFieldId, oldValue);
                                        }
                                    }

                                    // Rows that existed before and are not event-triggered, or
                                    // rows flagged above, keep the value written earlier. The
                                    // reference is reset so the next row resolves its lookup
                                    // again.
                                    if ((i < repeatablesOldId.Count && !TriggerByEvent) || useLookup)
                                    {
                                        // the data will be populate from old value
                                        lookupCacheByTrigger = null;
                                        TriggerByEvent = false;
                                    }
                                    else
                                    {
                                        bool keepData = false;
                                        // KeepData of the row entry, for example "Field12(3)",
                                        // lets a kept row be refilled from a non-expanding lookup.
                                        if (Data.ContainsKey("Field" + lookupKey))
                                        {
                                            keepData = Data["Field" + lookupKey].KeepData;
                                        }
                                        // A non-expanding lookup fills the row when the field is
                                        // auto-populated, the row existed before, or the row's
                                        // entry is kept. GetLookupCacheByTrigger may pick another
                                        // population whose trigger values match this row's current
                                        // trigger values.
                                        if (lookupCacheByTrigger != null && !lookupCacheByTrigger.ExpandColTable && (autoPopulate || i < repeatablesOldId.Count || keepData))
                                        {
                                            // the data will be populate from lookup cache only
                                            var newRepeatableValue = GetReadonlyValueFromLookupArray(GetLookupCacheByTrigger(fid, i + 1, Data, lookupCacheByTrigger, Lookupdata), item.Value.Item1, timeZone);
                                            SetReadOnlyDataValue(
                                                Data,
                                                item.Key,
                                                i + 1,
                                                newRepeatableValue,
                                                lookupCacheByTrigger,
                                                isRetainFormField,
                                                IsReadonlyOnUi);
                                            AddExcludedFormulaMember(excludedFormulaMemberPaths, item.Value.Item1.MemberPath, i + 1);
                                        }
                                        else
                                        {
                                            // When the row count did not come from lookup values,
                                            // an auto-populated row without a usable lookup is
                                            // cleared.
                                            if (!ExceedsFieldValuesCount && autoPopulate)
                                            {
                                                SetReadOnlyDataValue(Data, item.Key, i + 1, null, null, isRetainFormField, IsReadonlyOnUi);
                                            }
                                        }
                                        // A row-level lookup applies only to its own row, so
                                        // clearing it stops the next row from inheriting it. A
                                        // field-level lookup stays in place.
                                        if (TriggerByEvent)
                                        {
                                            lookupCacheByTrigger = null;
                                            TriggerByEvent = false;
                                        }
                                    }
                                }
                            }
                        }

                        // Compaction: collects CurValues by row number from keys like "Field12(3)"
                        // and rewrites them to consecutive rows in ascending order, so rows (1)
                        // and (3) become (1) and (2). With a null lookup the rewritten entries get
                        // StoreNumber 0 and no rounding, and for fields not read-only on the UI
                        // only KeepData changes.
                        Dictionary<int, string> defaultArrDic = new Dictionary<int, string>();

                        foreach (var di in Data.Where(di => di.Key.StartsWith(item.Key + "(")))
                        {
                            int locid1 = di.Key.IndexOf("(");
                            if (locid1 != -1)
                            {
                                int locid2 = di.Key.IndexOf(")", locid1);
                                int locindex;
                                if (locid2 != -1 && int.TryParse(di.Key.Substring(locid1 + 1, locid2 - locid1 - 1), out locindex))
                                {
                                    // The row number is the text between the first "(" and the
                                    // next ")".
                                    defaultArrDic.Add(locindex, di.Value.CurValue);
                                }
                            }
                        }

                        IEnumerable<string> sortedDic = from di in defaultArrDic orderby di.Key ascending select di.Value;

                        int index = 1;

                        foreach (var di in sortedDic)
                        {
                            SetReadOnlyDataValue(Data, item.Key, index, di, null, isRetainFormField, IsReadonlyOnUi);
                            index++;
                        }
                    }
                    // Resetting the buffer and the group lets the next start marker begin fresh,
                    // and fields after this end marker go to the non-repeating branch.
                    repeatableFields.Clear();
                    CollectionTable = null;
                }
                else if (field.type != "section" && field.type != "custom" && field.type != "geolocation" && field.type != "geolocation-end")
                {
                    if (field.type == "pagebreak" || field.type == "section-end")
                    {
                        isInReadOnlySection = false;
                    }
                    else
                    {
                        if (CollectionTable == null)
                        {
                            FieldPopulation lookupCacheByTrigger = null;
                            // Uses the same retain rule as groups: for retain fields
                            // IsReadonlyOnUi is false, so their writes only update KeepData.
                            var isRetainFormField = isRetainForm && field.type != "radio" && field.type != "checkbox";
                            var IsReadonlyOnUi = isReadOnly && !isRetainFormField;

                            // && binds tighter than ||, so this admits read-only fields, or doc
                            // fields that have no Data entry yet.
                            if (isReadOnly || field.type == "doc" && !Data.ContainsKey("Field" + field.field_id))
                            {
                                if (DatasetGroup.IsDatasetGroup(field.type))
                                {
                                    // Each dataset item gets the key Field<id>_DSG<n> and its
                                    // stored old value. n indexes DatasetGroup.DatasetItems, and
                                    // GetOldValue parses the same index back from the text after
                                    // "_DSG".
                                    for (var dsIndex = 0; dsIndex < DatasetGroup.DatasetItems(field.type).Count(); dsIndex++)
                                    {
                                        var fieldName = "Field" + field.field_id + "_DSG" + dsIndex;
                                        SetReadOnlyDataValue(Data, fieldName, -1, GetOldValue(rootele, field, "0", fieldName, null), lookupCacheByTrigger, isRetainFormField, IsReadonlyOnUi);
                                    }
                                }
                                else
                                {
                                    var fieldName = "Field" + field.field_id;
                                    if (Lookupdata.ContainsKey(field.field_id.ToString()))
                                    {
                                        lookupCacheByTrigger = Lookupdata[field.field_id.ToString()];
                                    }
                                    var oldValue = GetOldValue(rootele, field, "0", fieldName, null);
                                    var useLookup = false;
                                    // Expanding lookups are left to
                                    // TestReplaceDefaultValueWithLookup. Only non-expanding ones
                                    // can fill a single field here, under the same rule as in
                                    // groups, with callResult checked against this field's id.
                                    if (lookupCacheByTrigger != null && !lookupCacheByTrigger.ExpandColTable)
                                    {
                                        useLookup = !lookupCacheByTrigger.IsStartEvent || oldValue == null || callResult.Contains(field.field_id);
                                        if (!useLookup && isRetainSubmission)
                                        {
                                            var locFromFieldId = GetLocFromFieldId(fieldName, -1);
                                            useLookup = CheckIfUseLookupForRetain(Data, locFromFieldId, oldValue);
                                        }
                                    }
                                    if (useLookup)
                                    {
                                        SetReadOnlyDataValue(Data, fieldName, -1, GetReadonlyValueFromLookupArray(lookupCacheByTrigger, field, timeZone),
                                            lookupCacheByTrigger,
                                            isRetainFormField,
                                            IsReadonlyOnUi);
                                        // Only read-only fields record their member path; doc
                                        // fields admitted because they had no entry do not.
                                        if (isReadOnly) AddExcludedFormulaMember(excludedFormulaMemberPaths, field.MemberPath, null);
                                    }
                                    else if (!isGeolocationDefaultValueFormField || oldValue != null && oldValue != "current_location")
                                    {
                                        SetReadOnlyDataValue(Data, fieldName, -1, oldValue, lookupCacheByTrigger, isRetainFormField, IsReadonlyOnUi);
                                    }
                                }

                            }
                        }
                        else
                        {
                            if (DatasetGroup.IsDatasetGroup(field.type))
                            {
                                for (var dsIndex = 0; dsIndex < DatasetGroup.DatasetItems(field.type).Count(); dsIndex++)
                                {
                                    // Dataset-group items are buffered with 0 lookup values, so
                                    // they are processed after fields that have lookup values.
                                    repeatableFields["Field" + field.field_id + "_DSG" + dsIndex] = new Tuple<cf_fields, bool, int>(field, isReadOnly, 0);
                                }
                            }
                            else
                            {
                                int maxValues = 0;

                                var fid = field.field_id.ToString();

                                if (Lookupdata.ContainsKey(fid))
                                {
                                    // The lookup value count recorded here orders the fields at
                                    // the end marker.
                                    maxValues = Lookupdata[fid].FieldValues.Count;
                                }
                                repeatableFields["Field" + fid] = new Tuple<cf_fields, bool, int>(field, isReadOnly, maxValues);
                            }
                        }

                        if (isInReadOnlySection && ItemsInSection != null)
                        {
                            // Records membership so that GetIsInReadOnlySection can answer later
                            // when no cached flag exists.
                            ItemsInSection["Field" + field.field_id] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the fixed row limit. A table's choices JSON is wrapped in brackets when it is
        /// not already an array, so '{"a":1}' becomes a one-element array and yields 1.
        /// </summary>
        private static int? GetFixedCountAllowed(bool IsTable, cf_fields CollectionTable, JavaScriptSerializer jssd)
        {
            int? noOfRecordsLimit = null;
            if (IsTable)
            {
                var jsonString = CollectionTable.choices;
                if (!jsonString.StartsWith("["))
                {
                    jsonString = "[" + jsonString + "]";
                }

                dynamic choices = jssd.Deserialize(jsonString, typeof(object));

                noOfRecordsLimit = choices.Length ?? 0;
            }
            else
            {
                //Collection
                noOfRecordsLimit = CollectionTable.range_max ?? CollectionTable.range_min ?? 0;
            }
            return noOfRecordsLimit;
        }

        /// <summary>
        /// Inserts the row index before the first underscore, or appends it when there is none.
        /// Example: ("Field12_DSG0", 3) gives "Field12(3)_DSG0", ("Field12", 3) gives "Field12(3)",
        /// and index -1 leaves the name unchanged.
        /// </summary>
        private static string GetLocFromFieldId(string field, int index)
        {
            string r;
            int lastIndex = field.IndexOf("_");
            if (lastIndex != -1)
            {
                r = field.Substring(0, lastIndex) + (index != -1 ? "(" + index + ")" : "") + field.Substring(lastIndex);
            }
            else
            {
                r = field + (index != -1 ? "(" + index + ")" : "");
            }

            return r;
        }

        /// <summary>
        /// Writes a value into Data at the located key. fp supplies the priority (storeNum) and the
        /// type rules for rounding and truncation. updateValueForField false, or a retain field
        /// (updateLookupOnlyForField) with a null lookup or a null value, only refreshes KeepData
        /// on an existing entry.
        /// </summary>
        private static void SetReadOnlyDataValue(Dictionary<string, CurrentFieldData> Data, string field, int index, string value, FieldPopulation fp, bool updateLookupOnlyForField, bool updateValueForField)
        {
            var locFromFieldId = GetLocFromFieldId(field, index);
            var existForLoc = Data.ContainsKey(locFromFieldId);
            // An existing entry filled by a higher-priority population wins; for example,
            // StoreNumber 5 blocks a lookup with storeNum 3.
            if (existForLoc && fp != null && Data[locFromFieldId].StoreNumber > fp.storeNum)
            {
                return;
            }

            if (!updateValueForField || (updateLookupOnlyForField && (fp == null || value == null)))
            {
                if (existForLoc)
                {
                    Data[locFromFieldId].KeepData = value != null;
                }
                return;
            }

            if (fp != null)
            {
                // Number fields use their Precision (0 when null) and currency uses 2; other types
                // get -1, which skips numeric handling.
                var precision = fp.FieldType == "number" ? fp.Precision ?? 0 : fp.FieldType == "currency" ? 2 : -1;
                decimal tempVal;
                if (precision != -1 && decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out tempVal))
                {
                    //Value will not be rounded unless one of the three conditions above is true
                    if (precision != 0 || tempVal != decimal.Round(tempVal, 0) || BitConverter.GetBytes(decimal.GetBits(tempVal)[3])[2] != 0)
                    {
                        if (tempVal != decimal.Zero)
                        {
                            // Nonzero values are first cut to 15 significant digits, then rounded
                            // to the precision; decimal.Round uses banker's rounding, so currency
                            // "12.347" becomes 12.35.
                            tempVal = RoundTo15SDAndTruncateAfter(tempVal);
                        }
                        tempVal = decimal.Round(tempVal, precision);
                    }

                    value = tempVal.ToString(CultureInfo.InvariantCulture);
                }

                if (fp.FieldType == "longtext" || fp.FieldType == "text")
                {
                    if (fp.CharLimit.HasValue)
                    {
                        if (fp.CharLimit.Value > 0 && value != null)
                        {
                            // A text value longer than a positive CharLimit is cut; CharLimit 3
                            // turns "abcdef" into "abc". A zero or negative limit leaves the text
                            // as it is.
                            value = value.Substring(0, Math.Min(value.Length, fp.CharLimit.Value));
                        }
                    }
                }
            }

            // Replaces the entry, keeping any earlier UserInputValue. KeepData is true only for a
            // non-null value, and StoreNumber becomes the lookup's storeNum, or 0 without a
            // lookup.
            Data[locFromFieldId] = new CurrentFieldData { CurValue = value, UserInputValue = existForLoc ? Data[locFromFieldId].UserInputValue : null, KeepData = value != null, StoreNumber = fp != null ? fp.storeNum : 0 };
        }

        private static bool HasKeepData(Dictionary<string, CurrentFieldData> Data, string loc, FieldPopulation fp = null)
        {
            // True only when the entry exists, a lookup is given, the entry's StoreNumber is at
            // least the lookup's, and the entry is kept.
            return Data.ContainsKey(loc) && fp != null && Data[loc].StoreNumber >= fp.storeNum && Data[loc].KeepData;
        }

        private static bool CheckIfUseLookupForRetain(Dictionary<string, CurrentFieldData> Data, string loc, string oldValue)
        {
            // True when there is no entry or the user's input differs from the stored old value,
            // meaning the stored value should not win on retain.
            return !Data.ContainsKey(loc) || Data[loc].UserInputValue != oldValue;
        }

        /// <summary>
        /// Works on the invariant string form: the prefix before the first 1-9 digit (sign, zeros,
        /// dot) is set aside, the dot is removed, digits after the 15th become zeros, and the dot
        /// is put back. Example: 1234567890.1234567 gives "12345678901234567", then
        /// "12345678901234500", then 1234567890.1234500. Leading zeros do not count, so
        /// 0.000123456789012345678 keeps 123456789012345.
        /// </summary>
        private static decimal RoundTo15SDAndTruncateAfter(decimal d)
        {
            // To round to 15 Significant Digits and truncate digits after 15
            string decimalString = d.ToString(CultureInfo.InvariantCulture);
            string nonZero = "";
            for (int i = 0; i < decimalString.Length; i++)
            {
                if (decimalString[i] >= '1' && decimalString[i] <= '9')
                {
                    nonZero = decimalString.Substring(0, i);
                    decimalString = decimalString.Substring(i);
                    break;
                }
            }

            var dot = decimalString.IndexOf('.');
            if (dot != -1) decimalString = decimalString.Substring(0, dot) + decimalString.Substring(dot + 1);

            if (decimalString.Length > 15)
            {
                decimalString = decimalString.Substring(0, 15) + new string('0', decimalString.Length - 15);
            }
            if (dot != -1) decimalString = decimalString.Substring(0, dot) + "." + decimalString.Substring(dot);

            decimalString = nonZero + decimalString;

            return decimal.Parse(decimalString, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the stored text for a field from dataset XML. It returns "" when an argument is
        /// missing and null when no element matches. repeatId "0" searches the root's direct
        /// children by a_id; any other id first selects children with that repeat_id and then
        /// searches their children. The optional cache supplies geolocation settings.
        /// </summary>
        public static string GetOldValue(XElement rootele, cf_fields fieldObject, string repeatId, string fieldName, Dictionary<string, Dictionary<string, object>> cfd = null)
        {
            XElement el = null;
            string value = "";


            if (rootele == null || fieldObject == null || string.IsNullOrEmpty(fieldName))
            {
                if (rootele == null)
                    FormsLoggingService.Current.LogInfo("rootele is null", "GetOldValue");
                else if (fieldObject == null)
                    FormsLoggingService.Current.LogInfo("fieldObject is null", "GetOldValue");
                else if (string.IsNullOrEmpty(fieldName))
                    FormsLoggingService.Current.LogInfo("fieldName is null", "GetOldValue");

                return value;
            }

            bool includeGeolocationEntityId = false;
            string parentEntityId = null;
            if (cfd != null)
            {
                // Cached values under the gl and pei keys, when present, take precedence over the
                // field's dataset metadata for the geolocation fallback.
                includeGeolocationEntityId = (bool)(FormDataProcessor.TryGetValue(cfd, fieldName, "gl") ?? fieldObject.cf_bp_dataset?.member?.parent_entity.name == "Geolocation");
                parentEntityId = (string)FormDataProcessor.TryGetValue(cfd, fieldName, "pei") ?? fieldObject.cf_bp_dataset?.member?.parent_entity_id.ToString();
            }

            if (repeatId == "0")
            {
                XElement toolele = rootele;
                if (DatasetGroup.IsDatasetGroup(fieldObject?.type) && !string.IsNullOrEmpty(fieldName))
                {
                    var collectionElement = toolele.Elements().FirstOrDefault(r => r.Attribute("a_id") != null && r.Attribute("a_id")?.Value == fieldObject.attribute_id.ToString());
                    if (collectionElement != null)
                    {
                        // The dataset index is the text after "_DSG", so "Field12_DSG1" gives 1.
                        // fieldName must carry that suffix, or Int32.Parse throws.
                        var datasetGroupIndex = Int32.Parse(fieldName.Substring(fieldName.IndexOf("_DSG") + 4));
                        // The item is used only when the group element has more children than the
                        // index; the child is then picked by the dataset item's element name.
                        if (collectionElement.Elements().Count() > datasetGroupIndex)
                        {
                            var dsname = DatasetGroup.DatasetItems(fieldObject.type)[datasetGroupIndex];
                            el = collectionElement.Elements().FirstOrDefault(s => s.Name == dsname);
                        }
                    }
                }
                else if (toolele != null)
                {
                    el = toolele.Elements().FirstOrDefault(r => r.Attribute("a_id") != null && r.Attribute("a_id")?.Value == fieldObject.attribute_id.ToString());
                }

                if (el == null)
                {
                    // Geolocation fields can also be stored under an entity element, found by
                    // matching the parent entity id in e_id together with the a_id.
                    if ((cfd != null ? includeGeolocationEntityId : fieldObject.cf_bp_dataset?.member?.parent_entity?.name == "Geolocation"))
                    {
                        el = toolele.Elements().FirstOrDefault(r => r?.Attribute("e_id") != null && r?.Attribute("e_id").Value == (cfd == null ? fieldObject.cf_bp_dataset.member?.parent_entity_id.ToString() : parentEntityId) && r?.Attribute("a_id") != null && r?.Attribute("a_id")?.Value == fieldObject.attribute_id.ToString());
                    }
                }
            }
            else
            {
                // Example: repeatId "3" takes each child with repeat_id="3" and then looks at
                // their children for the field's a_id.
                var list = rootele.Elements().Where(r => r.Attribute("repeat_id") != null && r.Attribute("repeat_id").Value == repeatId).ToList();
                el = list.Elements().FirstOrDefault(r => r.Attribute("a_id") != null && r.Attribute("a_id").Value == fieldObject.attribute_id.ToString());

                // step 2: if it's collection, get the child element by index
                if (el != null && DatasetGroup.IsDatasetGroup(fieldObject.type) && !string.IsNullOrEmpty(fieldName))
                {
                    var datasetGroupIndex = Int32.Parse(fieldName.Substring(fieldName.IndexOf("_DSG") + 4));
                    var dsname = DatasetGroup.DatasetItems(fieldObject.type)[datasetGroupIndex];
                    el = el.Elements().FirstOrDefault(s => s.Name == dsname);
                }


                // step 3: if it's null, we can find by entity element which inside geolocation
                if (el == null)
                {
                    if ((cfd != null ? includeGeolocationEntityId : fieldObject.cf_bp_dataset.member?.parent_entity?.name == "Geolocation"))
                    {
                        el = list?.Elements().FirstOrDefault(r => r?.Attribute("e_id") != null && r?.Attribute("e_id")?.Value == (cfd == null ? fieldObject.cf_bp_dataset?.member?.parent_entity_id.ToString() : parentEntityId) && r?.Attribute("a_id") != null && r?.Attribute("a_id")?.Value == fieldObject.attribute_id.ToString());
                    }
                }
            }

            if (fieldObject.type == "checkbox")
            {
                // Checkbox values are rebuilt by SubmissionServices from the element.
                value = SubmissionServices.CreateDataSetValueForCheckbox(el);
            }
            else if (fieldObject.type == "doc")
            {
                // A doc field yields the attachment_id attributes of all descendants, joined by
                // commas, such as "4,9".
                value = el == null ? null : string.Join(",", el.Descendants().Select(s => s.Attributes("attachment_id")).SelectMany(s => s).Select(i => i.Value).ToArray());
            }
            else
            {
                value = el == null ? null : el.Value;
            }

            return value;
        }

        /// <summary>
        /// Retrieve Look up Value
        /// </summary>
        private static string GetReadonlyValueFromLookupArray(FieldPopulation fp, cf_fields fieldObject, string timeZone)
        {
            var value = "";

            // Select fields with DefinedChoices also match the default against those choices.
            var fieldValuesToUse = fieldObject.type == "select" && fp.DefinedChoices != null ? fp.FieldValues.Concat(fp.DefinedChoices).ToList() : fp.FieldValues;

            // A single lookup value is used whatever the default is. With several candidates, the
            // configured default is picked if it is among them, otherwise the result is empty.
            if (fp.FieldValues.Count == 1)
            {
                value = fp.FieldValues[0];
            }
            else if (fieldValuesToUse.Count > 1)
            {
                var oringalDefaultVal = fieldObject.default_value;
                if (fieldObject.type == "date")
                {
                    oringalDefaultVal = FormGenerator.ConvertDatabaseToDisplayFormat(oringalDefaultVal, fieldObject.format, timeZone);
                }
                else if (fieldObject.type == "select")
                {
                    oringalDefaultVal = GetSelectDefaultValue(oringalDefaultVal, fieldObject, fieldValuesToUse);
                }
                // Example: candidates ["A","B"] with default "B" give "B"; a default of "C" gives
                // "". The comparison is exact and case-sensitive.
                value = fieldValuesToUse.FirstOrDefault(i => i == oringalDefaultVal) ?? "";
            }
            else
            {
                value = ""; // show empty
            }
            if (fieldObject.type == "number" || fieldObject.type == "currency")
            {
                // Number and currency results are converted to the database number format,
                // including the empty result.
                value = FormDataProcessor.ConvertFormNumberToDatabaseFormat(value, fieldObject);
            }
            return value;
        }

        private static string GetSelectDefaultValue(string orginalDefault, cf_fields fieldObject, List<string> FieldValues)
        {
            // Treats default_value as an index into the choices JSON, a list of one-pair objects.
            // The chosen text is the pair's value, or its key when the value is empty. Example:
            // default "1" with choices [{"a":"Apple"},{"b":""}] picks "b", which is used only if
            // FieldValues contains it ignoring case; otherwise orginalDefault is returned.
            var value = orginalDefault ;
            var jssd = new JavaScriptSerializer();
            var indexedChoices = jssd.Deserialize<List<Dictionary<string, string>>>(fieldObject.choices);
            int defaultIndex = 0;
            if (Int32.TryParse(fieldObject.default_value, out defaultIndex) && indexedChoices != null && indexedChoices.Count > defaultIndex)
            {
                var defaultChoice = indexedChoices[defaultIndex].Values.FirstOrDefault().Length > 0 ?
                    indexedChoices[defaultIndex].Values.FirstOrDefault() : indexedChoices[defaultIndex].Keys.FirstOrDefault();
                if (indexedChoices.Count > defaultIndex - 1 &&
                    FieldValues.Contains(
                        defaultChoice,
                        StringComparer.OrdinalIgnoreCase))
                {
                    value = defaultChoice;
                };
            }

            return value;
        }

        /// <summary>
        /// On success it sets hasNewValue, clears MaintainReadOnlyValue and records the member
        /// path; defaultVal then carries the lookup value. It returns whether a lookup value
        /// replaced the default. With null Lookupdata nothing changes.
        /// </summary>
        public static bool DetermineWhetherUseLookupValue(
            NameValueCollection form,
            XDocument latestProcessDataXml,
            Dictionary<string, Dictionary<string, object>> currentFieldDataCache,
            KeyValuePair<string, CurrentFieldData> item,
            ref bool MaintainReadOnlyValue,
            cf_fields fieldObject,
            string path,
            string repeatId,
            string curStoredValue,
            string newValue,
            ref string defaultVal,
            ref bool hasNewValue,
            string seenByUserValue,
            Dictionary<string, FieldPopulation> Lookupdata,
            List<string> DontReplaceWithLookupValue,
            HashSet<string> excludedFormulaMemberPaths)
        {
            var usedLookupValue = false;

            //Check if lookup value is updated
            if (Lookupdata != null)
            {
                // The target counts as already present when the value the user saw equals either
                // the stored value or the new value.
                bool targetExistedAlready = seenByUserValue != null && (curStoredValue == seenByUserValue || seenByUserValue == newValue);
                if (!targetExistedAlready && repeatId != "0")
                {
                    // For repeating fields, a stored value in repeat "1" of the latest process
                    // dataset also counts as existing.
                    targetExistedAlready = GetOldValue(latestProcessDataXml.Element("dataset"), fieldObject, "1", item.Key, currentFieldDataCache) != null;
                }
                usedLookupValue = TestReplaceDefaultValueWithLookup(form, fieldObject, repeatId, ref defaultVal, targetExistedAlready, path, Lookupdata, DontReplaceWithLookupValue, excludedFormulaMemberPaths);
                if (usedLookupValue)
                {
                    hasNewValue = true;
                    MaintainReadOnlyValue = false;
                    AddExcludedFormulaMember(excludedFormulaMemberPaths, path);
                }
            }

            return usedLookupValue;
        }

        /// <summary>
        /// Returns true when defaultVal was set from an expanding lookup.
        /// DontReplaceWithLookupValue is read without a null check here.
        /// </summary>
        private static bool TestReplaceDefaultValueWithLookup(NameValueCollection form, cf_fields fieldObject, string repeatId, ref string defaultVal, bool targetExistedAlready, string memberPath, Dictionary<string, FieldPopulation> Lookupdata, List<string> DontReplaceWithLookupValue, HashSet<string> excludedFormulaMemberPaths)
        {
            bool useLookupValue = false;
            if (Lookupdata != null)
            {
                var fieldId = fieldObject.field_id.ToString(CultureInfo.InvariantCulture);
                var fid = fieldId;
                // The field-level key is preferred; for example, if Lookupdata lacks "12", repeat
                // "3" looks up "12(3)".
                if (!Lookupdata.ContainsKey(fid) && repeatId != "0")
                {
                    fid = fid + "(" + repeatId + ")";
                }
                // Rows marked during InsertReadOnlyItemsIntoData keep their chosen value.
                if (DontReplaceWithLookupValue.Contains("Field" + fieldId + "(" + repeatId + ")"))
                {
                    return false;
                }
                if (Lookupdata.ContainsKey(fid))
                {
                    var lookupValues = Lookupdata[fid];
                    var isRetainSubmission = form["RetainFormInfo"] != null ? true : false;
                    // Outside retain, a start-event lookup does not replace a value that already
                    // exists, but its path is still recorded.
                    if (lookupValues.IsStartEvent && targetExistedAlready && !isRetainSubmission)
                    {
                        AddExcludedFormulaMember(excludedFormulaMemberPaths, memberPath);
                        return false;
                    }
                    // Non-expanding lookups are applied in InsertReadOnlyItemsIntoData instead.
                    if (!lookupValues.ExpandColTable)
                    {
                        return false;
                    }
                    if (repeatId != "0")
                    {
                        // on ui repeatable field
                        int id = -1;
                        Int32.TryParse(repeatId, out id);
                        // Example: repeat "2" with 3 lookup values takes FieldValues[1].
                        if (id != -1 && lookupValues.FieldValues.Count >= id)
                        {
                            defaultVal = lookupValues.FieldValues[id - 1];
                            useLookupValue = true;
                        }
                        else if (form["EmptyField" + fieldId + "(" + repeatId + ")"] != null)
                        {
                            defaultVal = "";
                            useLookupValue = true;
                        }
                    }
                    else
                    {
                        // A non-repeating field is replaced only when there are several lookup
                        // values and a default exists. A non-select default that is not among the
                        // values leaves defaultVal unchanged, yet the method still reports true.
                        if (lookupValues.FieldValues.Count > 1 && fieldObject != null && fieldObject.default_value != null)
                        {
                            if (fieldObject.type != "select")
                            {
                                if (lookupValues.FieldValues.Contains(
                                    fieldObject.default_value,
                                    StringComparer.OrdinalIgnoreCase))
                                {
                                    defaultVal = fieldObject.default_value;
                                }
                            }
                            else
                            {
                                defaultVal = GetSelectDefaultValue(defaultVal, fieldObject, lookupValues.FieldValues);
                            }
                            useLookupValue = true;
                        }
                    }
                }
            }
            return useLookupValue;
        }

        //to check if field member path may change if lookup cache was used
        private static void AddExcludedFormulaMember(HashSet<string> excludedFormulaMemberPaths, string memberPath, int? repeatId = null)
        {
            if (excludedFormulaMemberPaths != null)
            {
                // The repeat id goes right after the first underscore: "A_B" with repeat 2 gives
                // "A_2B". A null or 0 repeat, or a path without an underscore, is added unchanged.
                var slashIndex = memberPath.IndexOf("_");
                if (repeatId == null || repeatId == 0 || slashIndex == -1)
                {
                    excludedFormulaMemberPaths.Add(memberPath);
                }
                else
                {
                    excludedFormulaMemberPaths.Add(memberPath.Insert(slashIndex + 1, repeatId.ToString()));
                }
            }
        }

        /// <summary>
        /// A cached iros flag wins; otherwise the method looks up Field&lt;fid&gt; in
        /// ItemsInSection, and a missing key gives false.
        /// </summary>
        public static bool GetIsInReadOnlySection(
            Dictionary<string, bool> ItemsInSection,
            Dictionary<string, Dictionary<string, object>> currentFieldDataCache,
            KeyValuePair<string, CurrentFieldData> item,
            int fid)
        {
            var isInReadOnlySection = false;
            var tempVal = FormDataProcessor.TryGetValue(currentFieldDataCache, item.Key, "iros");
            if (tempVal == null)
                ItemsInSection.TryGetValue("Field" + fid, out isInReadOnlySection);
            else
                isInReadOnlySection = (bool)tempVal;

            return isInReadOnlySection;
        }

        #region parse default value

        /// <summary>
        /// Turns a default value into the stored format. Option fields become the value form of
        /// their choices. The current_time, current_date and current_datetime placeholders become
        /// the current time in timeZone unless this is a draft, where the stored value is kept.
        /// Other time and date strings are normalized to HH:mm:ss or yyyy-MM-dd, adding the time
        /// when the field shows it.
        /// </summary>
        public static string ParseDefaultValue(
                NameValueCollection form,
                string timeZone,
                KeyValuePair<string, CurrentFieldData> item,
                cf_fields fieldObject,
                string fieldType,
                string defaultVal,
                bool usedLookupValue,
                bool isDraftSubmission,
                int routingProcessId)
        {
            // Select is converted only when its value did not come from a lookup, since lookup
            // values are already the shown values.
            if (fieldType == "radio"
                || (fieldType == "select" && !usedLookupValue)
                || fieldType == "checkbox")
            {
                // change radio option back to json string
                if (defaultVal != null && defaultVal.Length > 0)
                {
                    return FormGenerator.ConvertOptionDefaultToFieldValue(defaultVal, fieldObject.choices, fieldType == "checkbox");
                }
            }

            if (fieldType == "time")
            {
                if (defaultVal == "current_time")
                {
                    if (!isDraftSubmission)
                    {
                        // if isDraftSubmission, the defaultVal is actually the time stored, we need to keep it.
                        defaultVal = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", timeZone).ToString("HH:mm:ss");
                        // Formats without seconds get ":00" seconds.
                        defaultVal = SetSecondsToZeroesForTimeOrDateTimeValue(fieldObject.format, defaultVal);
                    }
                }
                else if (!string.IsNullOrEmpty(defaultVal))
                {
                    string fullIso8601FormatDefaultValue = "yyyy-MM-ddTHH:mm:ss.fffffffZ";
                    DateTime defaultValue;
                    // An ISO UTC string is moved into the time zone of the routing process's
                    // business process before the time part is taken.
                    if (DateTime.TryParseExact(
                        defaultVal,
                        fullIso8601FormatDefaultValue,
                        CultureInfo.InvariantCulture.DateTimeFormat,
                        DateTimeStyles.None,
                        out defaultValue))
                    {
                        // Convert into UTC time instead of Client timezone coz default value may switch date
                        using (var optionRepo = new OptionRepository(FormsAppContext.Current))
                        using (var bpRepo = new BusinessProcessRepository(FormsAppContext.Current))
                        {
                            var businessProcessTimeZone = bpRepo.GetTimeZoneByProcessId(routingProcessId);
                            defaultValue = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(defaultValue.ToUniversalTime(), "UTC", businessProcessTimeZone);
                        }

                        defaultVal = SetSecondsToZeroesForTimeOrDateTimeValue(fieldObject.format, defaultValue.ToString("HH:mm:ss"));
                    }
                    else
                    {
                        try
                        {
                            // For 12-hour formats the AM/PM part comes from the posted dropdown
                            // and replaces whatever followed the first space.
                            if (string.Equals("h:mm:ss a", fieldObject.format)
                                || string.Equals("hh:mm:ss a", fieldObject.format)
                                || string.Equals("h:mm a", fieldObject.format)
                                || string.Equals("hh:mm a", fieldObject.format))
                            {
                                // item.Key starts with "Field", so Substring(5) strips it and the
                                // key is rebuilt; "Field12" gives Field12_TimeFormatDropdownField.
                                var timeAmPm = form["Field" + item.Key.Substring(5) + "_TimeFormatDropdownField"];
                                defaultVal = defaultVal.Split(' ')[0] + " " + timeAmPm;
                            }
                            defaultVal = DateTime.ParseExact(defaultVal, fieldObject.format, CultureInfo.InvariantCulture.DateTimeFormat).ToString("HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            // If the format parse fails, a lenient invariant parse is tried; if
                            // that also fails, defaultVal keeps whatever value it had.
                            CommonHelper.IgnoreExceptions(() =>
                            {
                                defaultVal = DateTime.Parse(defaultVal, CultureInfo.InvariantCulture.DateTimeFormat).ToString("HH:mm:ss");
                                defaultVal = SetSecondsToZeroesForTimeOrDateTimeValue(fieldObject.format, defaultVal);
                            });
                        }
                    }
                }
            }
            else if (fieldType == "date")
            {
                if ((defaultVal == "current_date") || (defaultVal == "current_datetime"))
                {
                    if (!isDraftSubmission)
                    {
                        if (defaultVal == "current_date")
                        {
                            defaultVal = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", timeZone).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            defaultVal = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", timeZone).ToString("yyyy-MM-dd HH:mm:ss");
                            string format = String.Empty;
                            // The time format is the part after the comma in the field format;
                            // "MM/dd/yyyy, HH:mm" gives "HH:mm", so seconds are zeroed.
                            if (fieldObject.format.Contains(','))
                            {
                                format = fieldObject.format.Split(',')[1].Trim();
                            }
                            defaultVal = SetSecondsToZeroesForTimeOrDateTimeValue(format, defaultVal);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(defaultVal))
                {
                    try
                    {
                        // A value that cannot be parsed is left unchanged.
                        defaultVal = parseDateOrTimeFormatFromBackend(defaultVal, fieldObject, routingProcessId);
                    }
                    catch
                    {
                    }
                }
            }

            return defaultVal;
        }

        private static string SetSecondsToZeroesForTimeOrDateTimeValue(string format, string value)
        {

            // For formats without seconds the last three characters are replaced, so "14:37:52"
            // becomes "14:37:00". The value must end in ":ss".
            if (string.Equals("h:mm a", format)
                || string.Equals("hh:mm a", format)
                || string.Equals("H:mm", format)
                || string.Equals("HH:mm", format))
            {
                return value.Substring(0, value.Length - 3) + ":00";
            }
            return value;
        }

        // This method convert defaultVal to new val that can be stored
        public static string GetNewValueFromDefaultValue(Dictionary<string, Dictionary<string, object>> currentFieldDataCache, KeyValuePair<string, CurrentFieldData> item, cf_fields fieldObject, string fieldType, string val, string defaultVal)
        {
            string newVal;
            if (fieldType == "checkbox")
            {
                newVal = FormDataProcessor.ConvertFormCheckboxToDatabaseFormat(defaultVal, currentFieldDataCache, item.Key, fieldObject, null, null);
            }
            else if (fieldType == "number" || fieldType == "currency")
            {
                // A geolocation field whose default is current_location and whose parsed default
                // came out empty stores the posted value instead of the default.
                var isGeolocationDefaultValueFormField = fieldObject.cf_bp_dataset?.member?.parent_entity?.name == "Geolocation" && fieldObject.default_value == "current_location" && defaultVal == "";
                if (isGeolocationDefaultValueFormField)
                {
                    newVal = FormDataProcessor.ConvertFormNumberToDatabaseFormat(val, fieldObject);
                }
                else
                {
                    newVal = FormDataProcessor.ConvertFormNumberToDatabaseFormat(defaultVal, fieldObject);
                }
            }
            else
            {
                newVal = defaultVal;
            }

            return newVal;
        }

        /// <summary>
        /// Tries the formats in a fixed order: ISO with a -00:00 suffix, 12-hour, the field's own
        /// format (date-only fields), 24-hour, date only, then ISO ending in Z, which is moved into
        /// the business process time zone. A final DateTime.Parse throws when nothing matches.
        /// Results are yyyy-MM-dd, or yyyy-MM-dd HH:mm:ss when ShowTime is set.
        /// </summary>
        private static string parseDateOrTimeFormatFromBackend(string backendDateVal, cf_fields field, int routingProcessId)
        {
            // NOTE: [append] means the string val contains more info than what the format is about

            string backendFormat = "yyyy-MM-dd h:mm:ss tt";
            string backendFormatISO = "yyyy-MM-ddTHH:mm:ss.fffffff-00:00"; // ISO
            string backendFormat24hrspec = "yyyy-MM-dd HH:mm:ss"; //time field, or ONLY displayTime = TRUE
            string backendFormatISO2Z = "yyyy-MM-ddTHH:mm:ss.fffffffZ"; // ISO + [append]

            string dateOnlyFormat = "yyyy-MM-dd";

            DateTime backendDate;

            string format = String.Empty;
            if (field.format.Contains(','))
            {
                format = field.format.Split(',')[1].Trim();
            }


            // order is very important, containing date and time should put first.
            if (DateTime.TryParseExact(backendDateVal, backendFormatISO, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out backendDate))
            {
                // When the time is shown, seconds are zeroed only if the format after the comma
                // lacks seconds.
                if (field.ShowTime) return SetSecondsToZeroesForTimeOrDateTimeValue(format, backendDate.ToString(backendFormat24hrspec));
                return backendDate.ToString(dateOnlyFormat);
            }
            if (field.ShowTime && DateTime.TryParseExact(backendDateVal, backendFormat, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out backendDate))
            {
                return SetSecondsToZeroesForTimeOrDateTimeValue(format, backendDate.ToString(backendFormat24hrspec));
            }


            // Date-only fields parse with the field's display format after converting it to the
            // .NET pattern form.
            if (!field.ShowTime && DateTime.TryParseExact(backendDateVal, WebCommonCtrls.DateTimeFormatConverter.ConvertDateTimeToCSVersion(field.format), CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out backendDate))
            {
                return backendDate.ToString(dateOnlyFormat);
            }

            if (field.ShowTime && DateTime.TryParseExact(backendDateVal, backendFormat24hrspec, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out backendDate))
            {
                return SetSecondsToZeroesForTimeOrDateTimeValue(format, backendDate.ToString(backendFormat24hrspec));
            }

            if (DateTime.TryParseExact(backendDateVal, dateOnlyFormat, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out backendDate))
            {
                return backendDate.ToString(dateOnlyFormat);
            }

            if (DateTime.TryParseExact(backendDateVal, backendFormatISO2Z, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out backendDate))
            {
                // Convert into UTC time instead of Client timezone coz default value may switch date
                using (var optionRepo = new OptionRepository(FormsAppContext.Current))
                using (var bpRepo = new BusinessProcessRepository(FormsAppContext.Current))
                {
                    var businessProcessTimeZone = bpRepo.GetTimeZoneByProcessId(routingProcessId);
                    backendDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(backendDate.ToUniversalTime(), "UTC", businessProcessTimeZone);
                }

                if (!field.ShowTime) return backendDate.ToString(dateOnlyFormat);
                return SetSecondsToZeroesForTimeOrDateTimeValue(format, backendDate.ToString(backendFormat24hrspec));
            }

            // Any value none of the exact formats accept is parsed leniently; a failure here
            // propagates to the caller.
            var typeConvertVal = DateTime.Parse(backendDateVal, CultureInfo.InvariantCulture);
            if (!field.ShowTime) return typeConvertVal.ToString(dateOnlyFormat);
            return SetSecondsToZeroesForTimeOrDateTimeValue(format, typeConvertVal.ToString(backendFormat24hrspec));
        }

        /// <summary>
        /// get appropriate Lookupdata by response of trigger fields.
        /// </summary>
        /// <param name="fieldId">fieldObject.field_id of current field</param>
        /// <param name="fp">current cache relative to fieldObject fieldId</param>
        /// <param name="lookupData">all cache</param>
        private static FieldPopulation GetLookupCacheByTrigger(string fieldId, int index, Dictionary<string, CurrentFieldData> Data, FieldPopulation fp, Dictionary<string, FieldPopulation> lookupData)
        {
            // Without trigger values the given population is returned as is.
            if (fp == null || fp.TriggerValues == null) return fp;

            Dictionary<string, string> cur_trigger = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> td in fp.TriggerValues)
            {
                var locedTriggerField = "Field" + td.Key;
                CurrentFieldData fieldData;
                if (Data.TryGetValue(locedTriggerField, out fieldData))
                {
                    cur_trigger.Add(td.Key, RetrieveFieldValue(fieldData));
                }
                else
                {
                    // A trigger field missing at Field<id> is looked up per row, for example
                    // Field7(3); if it is missing there too it counts as empty.
                    locedTriggerField = "Field" + GetLocFromFieldId(td.Key, index);
                    if (Data.TryGetValue(locedTriggerField, out fieldData))
                    {
                        cur_trigger.Add(td.Key, RetrieveFieldValue(fieldData));
                    }
                    else
                    {
                        cur_trigger.Add(td.Key, string.Empty);
                    }
                }
            }

            // If the current trigger values equal the population's, it is used. Otherwise another
            // entry whose key begins with the field id is searched for matching triggers. Example:
            // triggers {"7":"A"} while Field7 holds "B" select an entry whose triggers are
            // {"7":"B"}.
            if (CompareDictionary(cur_trigger, fp.TriggerValues))
            {
                return fp;
            }
            else
            {
                var currentId = GetLocFromFieldId(fieldId, index);
                foreach (var keyItem in lookupData.Keys.Where(k => k.StartsWith(fieldId) && k != currentId))
                {
                    var otherpopulation = lookupData[keyItem];

                    var otherTrigger = otherpopulation.TriggerValues;
                    if (CompareDictionary(cur_trigger, otherTrigger))
                    {
                        return otherpopulation;
                    }
                }
            }

            // When no entry matches, the original population is returned.
            return fp;
        }

        private static string RetrieveFieldValue(CurrentFieldData fieldData)
        {
            // The lookup-set CurValue is preferred over the user's raw input.
            return fieldData.CurValue ?? fieldData.UserInputValue;
        }

        private static bool CompareDictionary(Dictionary<string, string> dict1, Dictionary<string, string> dict2)
        {
            // Equal when both hold the same number of pairs and every pair of the first occurs in
            // the second, comparing key and value exactly; a null second dictionary never matches.
            return dict2 != null && dict1.Count == dict2.Count && !dict1.Except(dict2).Any();
        }
    }
    #endregion
}
