/*
 * Describes one form field as the web API exchanges it, with a list wrapper for a form's fields.
 * Most members are nullable and use EmitDefaultValue false, so anything unset is dropped from the
 * output. The few non-nullable int and bool members are also dropped when they hold zero or false.
 * Many members apply only to some kinds of field, such as the ranges, choices, file limits and
 * member mapping, and nothing here checks which combination a type needs.
 */
using QuaraZo.Api.DataContract;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
  [DataContract(Name = "field", Namespace = "")]
  public class FieldDC
  {
    [DataMember(Name = "id", EmitDefaultValue = false)]
    public int? Id { get; set; }

    [DataMember(Name = "parentId", EmitDefaultValue = false)]
    public int? ParentId { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "label", EmitDefaultValue = false)]
    public string Label { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "type", EmitDefaultValue = false)]
    public string Type { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "subLabel", EmitDefaultValue = false)]
    public string SubLabel { get; set; }

    /// <summary>
    /// Wire names do not always match the property: Helptext is written as helpText, and
    /// DefaultValue below as the lowercase defaultvalue. A property can be renamed freely as long
    /// as its Name stays the same.
    /// </summary>
    [DataMember(Name = "helpText", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string Helptext { get; set; }

    [DataMember(Name = "tooltip", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string ToolTip { get; set; }

    [DataMember(Name = "isReadonly", EmitDefaultValue = false)]
    public bool? IsReadonly { get; set; }

    [DataMember(Name = "isRequired", EmitDefaultValue = false)]
    public bool? IsRequired { get; set; }

    [DataMember(Name = "isHidden", EmitDefaultValue = false)]
    public bool? IsHidden { get; set; }

    [DataMember(Name = "size", EmitDefaultValue = false)]
    public int? Size { get; set; }

    /// <summary>
    /// Unlike its neighbours, this member sets EmitDefaultValue true, so a null limit is still
    /// written out as an explicit null.
    /// </summary>
    [DataMember(Name = "characterLimit", EmitDefaultValue = true)]
    public int? CharacterLimit { get; set; }

    [DataMember(Name = "columns", EmitDefaultValue = false)]
    public int? Columns { get; set; }

    [DataMember(Name = "rows", EmitDefaultValue = false)]
    public int? Rows { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "defaultvalue", EmitDefaultValue = false)]
    public string DefaultValue { get; set; }

    [DataMember(Name = "validationPattern", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string ValidationPattern { get; set; }

    [DataMember(Name = "isRepeatable", EmitDefaultValue = false)]
    public bool? IsRepeatable { get; set; }

    /// <summary>
    /// Position is a plain int with EmitDefaultValue false, so position 0 is left out of the
    /// output. It reads back as 0 only because that is the int default.
    /// </summary>
    [DataMember(Name = "position", EmitDefaultValue = false)]
    public int Position { get; set; }

    [DataMember(Name = "format", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string Format { get; set; }

    /// <summary>
    /// There are three range pairs, one per value type: int here, and DateTime and decimal further
    /// down. RangeType is a separate string, and nothing in this class picks the pair from it.
    /// </summary>
    [DataMember(Name = "rangeMin", EmitDefaultValue = false)]
    public int? RangeMin { get; set; }

    [DataMember(Name = "rangeMax", EmitDefaultValue = false)]
    public int? RangeMax { get; set; }

    [DataMember(Name = "useValue", EmitDefaultValue = false)]
    public bool? UseValue { get; set; }

    [DataMember(Name = "allowOtherChoice", EmitDefaultValue = false)]
    public bool? AllowOther { get; set; }

    [DataMember(Name = "otherChoice", EmitDefaultValue = false)]
    public string OtherChoice { get; set; }

    /// <summary>
    /// Option_Label and OptionLabelEx are both OptionLabelDictionary under different wire names,
    /// and both are omitted when null.
    /// </summary>
    [DataMember(Name = "optionLabel", EmitDefaultValue = false)]
    public OptionLabelDictionary Option_Label { get; set; }

    [DataMember(Name = "optionLabelEx", EmitDefaultValue = false)]
    public OptionLabelDictionary OptionLabelEx { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "fileExtension", EmitDefaultValue = false)]
    public string FileExtension { get; set; }

    [DataMember(Name = "fileMaxSize", EmitDefaultValue = false)]
    public int? FileMaxSize { get; set; }

    [DataMember(Name = "currencyFormat", EmitDefaultValue = false)]
    public string CurrencyFormat { get; set; }

    [DataMember(Name = "loadDefaultSignature", EmitDefaultValue = false)]
    public bool? LoadDefaultSignature { get; set; }

    /// <summary>
    /// This member sets no EmitDefaultValue, so it defaults to true and a null list is written out,
    /// unlike the omitted members around it.
    /// </summary>
    [DataMember(Name = "lookupPopulatedParentList")]
    public SharedServices.DataContracts.LookupPopulatedParentFieldDCList LookupPopulatedParentList { get; set; }

    [DataMember(Name = "classNames", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string ClassNames { get; set; }

    [DataMember(Name = "attributeMapped", EmitDefaultValue = false)]
    public int? AttributeMapped { get; set; }

    [DataMember(Name = "formId", EmitDefaultValue = false)]
    public int? FormId { get; set; }

    /// <summary>
    /// Choices is a single string here, while AttributeDC sends its choices under the same name as
    /// a list of strings.
    /// </summary>
    [DataMember(Name = "choices", EmitDefaultValue = false)]
    public string Choices { get; set; }

    [DataMember(Name = "isPreviousDataPreserved", EmitDefaultValue = false)]
    public bool? IsPreviousDataPreserved { get; set; }

    /// <summary>
    /// AllowQR, AppendChoices and IsSeparatorEnabled are plain bools, so false and unset look the
    /// same on the wire: both are omitted.
    /// </summary>
    [DataMember(Name = "allowQR", EmitDefaultValue = false)]
    public bool AllowQR { get; set; }

    [DataMember(Name = "appendChoices", EmitDefaultValue = false)]
    public bool AppendChoices { get; set; }

    [DataMember(Name = "hideSectionLabel", EmitDefaultValue = false)]
    public bool? HideSectionLabel { get; set; }

    [DataMember(Name = "showTime", EmitDefaultValue = false)]
    public bool? ShowTime { get; set; }

    [DataMember(Name = "rangeDateTimeMin", EmitDefaultValue = false)]
    public System.DateTime? RangeDateTimeMin { get; set; }

    [DataMember(Name = "rangeDateTimeMax", EmitDefaultValue = false)]
    public System.DateTime? RangeDateTimeMax { get; set; }

    [DataMember(Name = "rangeDecimalMin", EmitDefaultValue = false)]
    public decimal? RangeDecimalMin { get; set; }

    [DataMember(Name = "rangeDecimalMax", EmitDefaultValue = false)]
    public decimal? RangeDecimalMax { get; set; }

    [DataMember(Name = "rangeType", EmitDefaultValue = false)]
    public string RangeType { get; set; }

    [DataMember(Name = "maxDecimalPlaces", EmitDefaultValue = false)]
    public int? MaxDecimalPlaces { get; set; }

    [DataMember(Name = "isSeparatorEnabled", EmitDefaultValue = false)]
    public bool IsSeparatorEnabled { get; set; }

    /// <summary>
    /// Despite the Is prefix, this is a string, not a bool, so it is written whenever it is
    /// non-null, including when it is empty.
    /// </summary>
    [DataMember(Name = "isNumberStringUsedAsText", EmitDefaultValue = false)]
    public string IsNumberStringUsedAsText { get; set; }

    [DataMember(Name = "component", EmitDefaultValue = false)]
    public string Component { get; set; }

    [DataMember(Name = "wrapper", EmitDefaultValue = false)]
    public string Wrapper { get; set; }

    /// <summary>
    /// MemberId and MemberPath use the same wire names as in AttributeDC. MemberName and
    /// MemberParentName have no counterpart there.
    /// </summary>
    [DataMember(Name = "memberId", EmitDefaultValue = false)]
    public int? MemberId { get; set; }

    [DataMember(Name = "memberName", EmitDefaultValue = false)]
    public string MemberName { get; set; }

    [DataMember(Name = "memberPath", EmitDefaultValue = false)]
    public string MemberPath { get; set; }

    [DataMember(Name = "memberParentName", EmitDefaultValue = false)]
    public string MemberParentName { get; set; }
  }

  /// <summary>
  /// Serialized as fields, with each entry named field. FormDC carries it under the same name.
  /// </summary>
  [CollectionDataContract(Name = "fields", Namespace = "", ItemName = "field")]
  public class FieldDCList : BaseModelList<FieldDC>
  {
    public FieldDCList()
    {
    }
  }
}
