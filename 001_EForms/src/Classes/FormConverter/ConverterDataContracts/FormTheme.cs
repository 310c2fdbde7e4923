using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.UI;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    /// <summary>
    /// Data contract for a form theme that Newtonsoft.Json reads and writes. Each serialized
    /// property is bound to a short JSON key through JsonProperty, so a C# property can be renamed
    /// freely. Changing a PropertyName string changes the wire format, and stored or posted JSON
    /// that still uses the old key will no longer fill that property.
    /// </summary>
    [JsonObject]
    public class FormTheme
    {
        /// <summary>
        /// This variable is used to check if the theme has changes.
        /// </summary>
        [JsonProperty(PropertyName = "hasChange")]
        public bool HasChange { get; set; }

        /// <summary>
        /// Id of the theme on the DB.
        /// </summary>
        [JsonProperty(PropertyName = "themeId")]
        public int? ThemeId { get; set; }

        /// <summary>
        /// Name of the theme.
        /// </summary>
        [JsonIgnore]
        public string Name { get; set; }

        /// <summary>
        /// If true, the theme is custom and the other variables should be loaded.
        /// </summary>
        [JsonProperty(PropertyName = "isCustomTheme")]
        public bool IsCustomTheme { get; set; }

        // Custom theme variables
        // Form Box Border

        /// <summary>
        /// Indicate if form shadow is True or False.
        /// </summary>
        [JsonProperty(PropertyName = "fbbBorderShadow")]
        public bool FormShadow { get; set; }

        /// <summary>
        /// Indicate if form border will be round or not.
        /// </summary>
        [JsonProperty(PropertyName = "fbbBorderRoundedCorners")]
        public bool FormRoundCorner { get; set; }

        // Form Header
        /// <summary>
        /// Indicate if Form Header Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fhtFontItalic")]
        public bool FormTitleItalic { get; set; }

        /// <summary>
        /// Indicate if Form Header Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fhtFontUnderline")]
        public bool FormTitleUnderline { get; set; }

        /// <summary>
        /// Indicate if Form Header Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorder")]
        public bool FormHeaderBorder { get; set; }
        /// <summary>
        /// Form Header Border Weight value.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorderWeight")]
        public int FormHeaderBorderWeight { get; set; }

        /// <summary>
        /// Indicate if Form Header Border Top will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorderTop")]
        public bool FormHeaderBorderTop { get; set; }

        /// <summary>
        /// Indicate if Form Header Border Bottom will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorderBottom")]
        public bool FormHeaderBorderBottom { get; set; }

        /// <summary>
        /// Indicate if Form Header Border Left will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorderLeft")]
        public bool FormHeaderBorderLeft { get; set; }

        /// <summary>
        /// Indicate if Form Header Border Right will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorderRight")]
        public bool FormHeaderBorderRight { get; set; }

        // Form Header Description
        /// <summary>
        /// Indicate if Form Header Description will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fhdFontBold")]
        public bool FormDescBold { get; set; }

        /// <summary>
        /// Indicate if Form Header Description will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fhdFontItalic")]
        public bool FormDescItalic { get; set; }

        /// <summary>
        /// Indicate if Form Header Description will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fhdFontUnderline")]
        public bool FormDescUnderline { get; set; }

        // Paging Tab Active
        /// <summary>
        /// Indicate if Active Tab Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpaFontItalic")]
        public bool ActiveTabItalic { get; set; }

        /// <summary>
        /// Indicate if Active Tab Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpaFontUnderline")]
        public bool ActiveTabUnderline { get; set; }

        /// <summary>
        /// Indicate if Active Tab Border Bottom will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpaBorderBottom")]
        public bool ActiveTabBorderBottom { get; set; }

        // Paging tab InActive
        /// <summary>
        /// Indicate if Inactive Tab Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpiFontBold")]
        public bool InactiveTabBold { get; set; }

        /// <summary>
        /// Indicate if Inactive Tab Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpiFontItalic")]
        public bool InactiveTabItalic { get; set; }

        /// <summary>
        /// Indicate if Inactive Tab Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpiFontUnderline")]
        public bool InactiveTabUnderline { get; set; }

        /// <summary>
        /// Indicate if Inactive Tab Border Bottom will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpiBorderBottom")]
        public bool InactiveTabBorderBottom { get; set; }

        // Paging - Progress bar title
        /// <summary>
        /// Indicate if Progress bar title Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fppbptFontBold")]
        public bool ProgressBarTitleBold { get; set; }

        /// <summary>
        /// Indicate if Progress bar title Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fppbptFontItalic")]
        public bool ProgressBarTitleItalic { get; set; }

        /// <summary>
        /// Indicate if Progress bar title Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fppbptFontUnderline")]
        public bool ProgressBarTitleUnderline { get; set; }

        // Paging - Progress bar Indicator
        /// <summary>
        /// Indicate if Progress bar Indicator Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fppbpiFontBold")]
        public bool ProgressBarIndicatorBold { get; set; }

        /// <summary>
        /// Indicate if Progress bar Indicator Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fppbpiFontItalic")]
        public bool ProgressBarIndicatorItalic { get; set; }

        /// <summary>
        /// Indicate if Progress bar Indicator Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fppbpiFontUnderline")]
        public bool ProgressBarIndicatorUnderline { get; set; }

        // Paging - Dropdown menu
        /// <summary>
        /// Indicate if Paging Dropdown Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpdFontBold")]
        public bool DropdownBold { get; set; }

        /// <summary>
        /// Indicate if Paging Dropdown Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpdFontItalic")]
        public bool DropdownItalic { get; set; }

        /// <summary>
        /// Indicate if Paging Dropdown Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpdFontUnderline")]
        public bool DropdownUnderline { get; set; }

        // Paging - Previous Button

        /// <summary>
        /// Indicate if Previous Button Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpFontBold")]
        public bool PrevButtonBold { get; set; }

        /// <summary>
        /// Indicate if Previous Button Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpFontItalic")]
        public bool PrevButtonItalic { get; set; }

        /// <summary>
        /// Indicate if Previous Button Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpFontUnderline")]
        public bool PrevButtonUnderline { get; set; }
        // Paging - Next Button

        /// <summary>
        /// Indicate if Next Button Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnFontBold")]
        public bool NextButtonBold { get; set; }

        /// <summary>
        /// Indicate if Next Button Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnFontItalic")]
        public bool NextButtonItalic { get; set; }

        /// <summary>
        /// Indicate if Next Button Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnFontUnderline")]
        public bool NextButtonUnderline { get; set; }

        // Form Body - Field Section Header
        /// <summary>
        /// Indicate if Section Header Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fsFontBold")]
        public bool SectionLabelBold { get; set; }

        /// <summary>
        /// Indicate if Section Header Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fsFontItalic")]
        public bool SectionLabelItalic { get; set; }

        /// <summary>
        /// Indicate if Section Header Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fsFontUnderline")]
        public bool SectionLabelUnderline { get; set; }

        /// <summary>
        /// Indicate if Section Header Border Top will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorderTop")]
        public bool SectionHeaderBorderTop { get; set; }

        /// <summary>
        /// Indicate if Section Header Border Left will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorderLeft")]
        public bool SectionHeaderBorderLeft { get; set; }

        /// <summary>
        /// Indicate if Section Header Border Right will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorderRight")]
        public bool SectionHeaderBorderRight { get; set; }

        // Form Body - Field Label
        /// <summary>
        /// Indicate if Field Label Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fflFontItalic")]
        public bool FieldLabelItalic { get; set; }

        /// <summary>
        /// Indicate if Field Label Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fflFontUnderline")]
        public bool FieldLabelUnderline { get; set; }

        // Form Body - Field Text
        /// <summary>
        /// Indicate if Field Text Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "ffbFontBold")]
        public bool FieldTextBold { get; set; }

        /// <summary>
        /// Indicate if Field Text Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "ffbFontItalic")]
        public bool FieldTextItalic { get; set; }

        /// <summary>
        /// Indicate if Field Text Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "ffbFontUnderline")]
        public bool FieldTextUnderline { get; set; }

        // Form Body - Help Text
        /// <summary>
        /// Indicate if Help Text Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fdFontBold")]
        public bool HelpTextBold { get; set; }

        /// <summary>
        /// Indicate if Help Text Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fdFontItalic")]
        public bool HelpTextItalic { get; set; }

        /// <summary>
        /// Indicate if Help Text Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fdFontUnderline")]
        public bool HelpTextUnderline { get; set; }

        // Form Body - Sub-Text
        /// <summary>
        /// Indicate if Sub-Text Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fstFontBold")]
        public bool SubTextBold { get; set; }

        /// <summary>
        /// Indicate if Sub-Text Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "fstFontItalic")]
        public bool SubTextItalic { get; set; }

        /// <summary>
        /// Indicate if Sub-Text Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "fstFontUnderline")]
        public bool SubTextUnderline { get; set; }

        // Help Text Hover
        /// <summary>
        /// Indicate if Help Text Hover Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "ftFontBold")]
        public bool HelpTextHoverBold { get; set; }

        /// <summary>
        /// Indicate if Help Text Hover Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "ftFontItalic")]
        public bool HelpTextHoverItalic { get; set; }

        /// <summary>
        /// Indicate if Help Text Hover Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "ftFontUnderline")]
        public bool HelpTextHoverUnderline { get; set; }

        // Form Body - Participant Actions - Send and Save
        /// <summary>
        /// Indicate if Submit Button Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "bsFontBold")]
        public bool SubmitButtonBold { get; set; }

        /// <summary>
        /// Indicate if Submit Button Text will be Italic or not.
        /// </summary>
        [JsonProperty(PropertyName = "bsFontItalic")]
        public bool SubmitButtonItalic { get; set; }

        /// <summary>
        /// Indicate if Submit Button Text will be Underline or not.
        /// </summary>
        [JsonProperty(PropertyName = "bsFontUnderline")]
        public bool SubmitButtonUnderline { get; set; }

        /// <summary>
        /// Indicate the Field Spacing amount selected.
        /// </summary>
        [JsonIgnore]
        public double? FieldSpacing { get; set; } = .5;

        /// <summary>
        /// Custom CSS code.
        /// </summary>
        [JsonProperty(PropertyName = "cssCode")]
        public string CSSCode { get; set; } = "";

        /// <summary>
        /// Serialized under "compiledCSSCode" and, like CSSCode, defaulting to "". The two are
        /// independent properties, and nothing in this class derives one from the other. Setting
        /// CSSCode leaves CompiledCSSCode unchanged, so they can differ until the code that fills
        /// CompiledCSSCode runs.
        /// </summary>
        [JsonProperty(PropertyName = "compiledCSSCode")]
        public string CompiledCSSCode { get; set; } = "";

        // Form Wall Paper
        /// <summary>
        /// Wall Paper background color.
        /// </summary>
        [JsonProperty(PropertyName = "fwColor")]
        public string WallPaperBgColor { get; set; } = "#ffffff";

        /// <summary>
        /// Wall Paper Image if any.
        /// </summary>
        [JsonProperty(PropertyName = "fwImage")]
        public FormThemeImage WallPaperBgImage { get; set; } = new FormThemeImage();

        /// <summary>
        /// Indicate the Wall Paper tiling type.
        /// </summary>
        [JsonProperty(PropertyName = "fwTiling")]
        public string WallPaperBgRepeat { get; set; } = "Both";

        // Form Box Bodder
        /// <summary>
        /// Indicate the Form Box Bodder background color.
        /// </summary>
        [JsonProperty(PropertyName = "fbbColor")]
        public string FormBgColor { get; set; } = "#ffffff";

        /// <summary>
        /// Indicate the Form Box Bodder Image.
        /// </summary>
        [JsonProperty(PropertyName = "fbbImage")]
        public FormThemeImage FormBgImage { get; set; } = new FormThemeImage();

        /// <summary>
        /// Indicate the Form Box Bodder Image tiling type.
        /// </summary>
        [JsonProperty(PropertyName = "fbbTiling")]
        public string FormBgRepeat { get; set; } = "Both";

        /// <summary>
        /// Indicate if Form Box Bodder Border will be displayed or not.
        /// </summary>
        [JsonProperty(PropertyName = "fbbBorder")]
        public bool FormBorder { get; set; } = true;

        /// <summary>
        /// Indicate the Form Box Bodder Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fbbBorderColor")]
        public string FormBorderColor { get; set; } = "#cccccc";

        /// <summary>
        /// Indicate the Form Box Bodder Border Style.
        /// </summary>
        [JsonProperty(PropertyName = "fbbBorderStyle")]
        public string FormBorderStyle { get; set; } = "Solid";

        /// <summary>
        /// Indicate the Form Box Bodder Border Weight type.
        /// </summary>
        [JsonProperty(PropertyName = "fbbBorderWeight")]
        public int FormBorderWeight { get; set; } = 1;

        // Form Header
        /// <summary>
        /// Indicate the Form Header Logo.
        /// </summary>
        [JsonProperty(PropertyName = "fhLogo")]
        public FormThemeImage Logo { get; set; } = new FormThemeImage();

        /// <summary>
        /// Indicate the Form Header Logo position type.
        /// </summary>
        [JsonProperty(PropertyName = "fhLogoAlignment")]
        public string LogoPosition { get; set; } = "Left";

        /// <summary>
        /// Indicate the Form Header Logo Size type.
        /// </summary>
        [JsonProperty(PropertyName = "fhLogoWidth")]
        public int? LogoSize { get; set; } = 100;

        /// <summary>
        /// Indicate the Form Header Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fhColor")]
        public string FormHeaderBgColor { get; set; } = "#e5e5e5";

        /// <summary>
        /// Indicate the Form Header Background Image.
        /// </summary>
        [JsonProperty(PropertyName = "fhImage")]
        public FormThemeImage FormHeaderBgImage { get; set; } = new FormThemeImage();

        /// <summary>
        /// Indicate the Form Header Background Image tiling type.
        /// </summary>
        [JsonProperty(PropertyName = "fhTiling")]
        public string FormHeaderBgRepeat { get; set; } = "Both";

        /// <summary>
        /// Indicate the Form Header Height.
        /// </summary>
        [JsonProperty(PropertyName = "fhHeight")]
        public int FormHeaderHeight { get; set; } = 64;

        /// <summary>
        /// Indicate the Form Header Text Font.
        /// </summary>
        [JsonProperty(PropertyName = "fhtFont")]
        public string FormTitleFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Form Header Text Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fhtFontColor")]
        public string FormTitleColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Form Header Text Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fhtFontSize")]
        public string FormTitleSize { get; set; } = "20";

        /// <summary>
        /// Indicate if Form Header Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fhtFontBold")]
        public bool FormTitleBold { get; set; } = true;

        /// <summary>
        /// Indicate the Form Header Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorderColor")]
        public string FormHeaderBorderColor { get; set; } = "#999999";

        /// <summary>
        /// Indicate the Form Header Border Style.
        /// </summary>
        [JsonProperty(PropertyName = "fhBorderStyle")]
        public string FormHeaderBorderStyle { get; set; } = "Solid";

        // Form Header Description
        /// <summary>
        /// Indicate the Form Header Description Font.
        /// </summary>
        [JsonProperty(PropertyName = "fhdFont")]
        public string FormDescFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Form Header Description Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fhdFontColor")]
        public string FormDescColor { get; set; } = "#222222";

        /// <summary>
        /// Indicate the Form Header Description Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fhdFontSize")]
        public string FormDescSize { get; set; } = "14";

        // Paging tab Active
        /// <summary>
        /// Indicate the Active Tab Font.
        /// </summary>
        [JsonProperty(PropertyName = "fpaFont")]
        public string ActiveTabFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Active Tab Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpaFontColor")]
        public string ActiveTabColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Active Tab Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fpaFontSize")]
        public string ActiveTabSize { get; set; } = "14";

        /// <summary>
        /// Indicate if Active Tab Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fpaFontBold")]
        public bool ActiveTabBold { get; set; } = true;

        /// <summary>
        /// Indicate the Active Tab Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpaColor")]
        public string ActiveTabBgColor { get; set; } = "#ffffff";

        /// <summary>
        /// Indicate if Active Tab Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpaBorder")]
        public bool ActiveTabBorder { get; set; } = true;

        /// <summary>
        /// Indicate the Active Tab Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpaBorderColor")]
        public string ActiveTabBorderColor { get; set; } = "#404040";

        /// <summary>
        /// Indicate the Active Tab Border Weight.
        /// </summary>
        [JsonProperty(PropertyName = "fpaBorderWeight")]
        public int ActiveTabBorderWeight { get; set; } = 1;

        /// <summary>
        /// Indicate if Active Tab Border Top will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpaBorderTop")]
        public bool ActiveTabBorderTop { get; set; } = true;

        /// <summary>
        /// Indicate if Active Tab Border Left will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpaBorderLeft")]
        public bool ActiveTabBorderLeft { get; set; } = true;

        /// <summary>
        /// Indicate if Active Tab Border Right will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpaBorderRight")]
        public bool ActiveTabBorderRight { get; set; } = true;

        // Paging tab InActive
        /// <summary>
        /// Indicate the InActive Tab Font.
        /// </summary>
        [JsonProperty(PropertyName = "fpiFont")]
        public string InactiveTabFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the InActive Tab Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpiFontColor")]
        public string InactiveTabColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the InActive Tab Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fpiFontSize")]
        public string InactiveTabSize { get; set; } = "14";

        // Paging InActive tab Color
        /// <summary>
        /// Indicate the InActive Tab Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpiColor")]
        public string InactiveTabBgColor { get; set; } = "#c0c0c0";

        /// <summary>
        /// Indicate if InActive Tab Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpiBorder")]
        public bool InactiveTabBorder { get; set; } = true;

        /// <summary>
        /// Indicate the InActive Tab Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpiBorderColor")]
        public string InactiveTabBorderColor { get; set; } = "#404040";

        /// <summary>
        /// Indicate the InActive Tab Border Weight.
        /// </summary>
        [JsonProperty(PropertyName = "fpiBorderWeight")]
        public int InactiveTabBorderWeight { get; set; } = 1;

        /// <summary>
        /// Indicate if InActive Tab Border Top will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpiBorderTop")]
        public bool InactiveTabBorderTop { get; set; } = true;

        /// <summary>
        /// Indicate if InActive Tab Border Left will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpiBorderLeft")]
        public bool InactiveTabBorderLeft { get; set; } = true;

        /// <summary>
        /// Indicate if InActive Tab Border Right will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpiBorderRight")]
        public bool InactiveTabBorderRight { get; set; } = true;

        // Paging Progress bar
        /// <summary>
        /// Indicate the Progress bar Height.
        /// </summary>
        [JsonProperty(PropertyName = "fppbsThickness")]
        public int ProgressBarHeight { get; set; } = 10;

        /// <summary>
        /// Indicate the Progress bar Bodder Color.
        /// </summary>
        [JsonProperty(PropertyName = "fppbsBorderColor")]
        public string ProgressBarBorderColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Progress bar Color.
        /// </summary>
        [JsonProperty(PropertyName = "fppbsBarColor")]
        public string ProgressBarColor { get; set; } = "#0069ba";

        /// <summary>
        /// Indicate the Progress bar Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fppbsColor")]
        public string ProgressBarBackgroundColor { get; set; } = "#ffffff";

        /// <summary>
        /// Indicate the Progress bar title Font.
        /// </summary>
        [JsonProperty(PropertyName = "fppbptFont")]
        public string ProgressBarTitleFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Progress bar title Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fppbptFontColor")]
        public string ProgressBarTitleColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Progress bar title Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fppbptFontSize")]
        public string ProgressBarTitleSize { get; set; } = "14";

        /// <summary>
        /// Indicate the Progress bar Indicator Font.
        /// </summary>
        [JsonProperty(PropertyName = "fppbpiFont")]
        public string ProgressBarIndicatorFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Progress bar Indicator Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fppbpiFontColor")]
        public string ProgressBarIndicatorColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Progress bar Indicator Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fppbpiFontSize")]
        public string ProgressBarIndicatorSize { get; set; } = "14";

        // Paging Dropdown menu
        /// <summary>
        /// Indicate the Dropdown Menu Font.
        /// </summary>
        [JsonProperty(PropertyName = "fpdFont")]
        public string DropdownFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Dropdown Menu Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpdFontColor")]
        public string DropdownColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Dropdown Menu Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fpdFontSize")]
        public string DropdownSize { get; set; } = "14";

        /// <summary>
        /// Indicate the Dropdown Menu Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpdColor")]
        public string DropdownBgColor { get; set; } = "#ffffff";

        /// <summary>
        /// Indicate if Dropdown Menu Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpdBorder")]
        public bool DropdownBorder { get; set; } = true;

        /// <summary>
        /// Indicate the Dropdown Menu Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpdBorderColor")]
        public string DropdownBorderColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Dropdown Menu Border Weight.
        /// </summary>
        [JsonProperty(PropertyName = "fpdBorderWeight")]
        public int DropdownBorderWeight { get; set; } = 1;

        /// <summary>
        /// Indicate if Dropdown Menu Border Top will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpdBorderTop")]
        public bool DropdownBorderTop { get; set; } = true;

        /// <summary>
        /// Indicate if Dropdown Menu Border Bottom will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpdBorderBottom")]
        public bool DropdownBorderBottom { get; set; } = true;

        /// <summary>
        /// Indicate if Dropdown Menu Border Left will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpdBorderLeft")]
        public bool DropdownBorderLeft { get; set; } = true;

        /// <summary>
        /// Indicate if Dropdown Menu Border Right will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpdBorderRight")]
        public bool DropdownBorderRight { get; set; } = true;

        // Paging Previous Button
        /// <summary>
        /// Indicate the Previous Button Font.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpFont")]
        public string PrevButtonFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Previous Button Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpFontColor")]
        public string PrevButtonColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Previous Button Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpFontSize")]
        public string PrevButtonSize { get; set; } = "14";

        /// <summary>
        /// Indicate the Previous Button Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpColor")]
        public string PrevButtonBg { get; set; } = "#dddddd";

        /// <summary>
        /// Indicate if Previous Button Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpBorder")]
        public bool PrevButtonBorder { get; set; } = true;

        /// <summary>
        /// Indicate the Previous Button Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpBorderColor")]
        public string PrevButtonBorderColor { get; set; } = "#404040";

        /// <summary>
        /// Indicate the Previous Button Border Weight.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpBorderWeight")]
        public int PrevButtonBorderWeight { get; set; } = 1;

        /// <summary>
        /// Indicate if Previous Button Border Top will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpBorderTop")]
        public bool PrevButtonBorderTop { get; set; } = true;

        /// <summary>
        /// Indicate if Previous Button Border Bottom will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpBorderBottom")]
        public bool PrevButtonBorderBottom { get; set; } = true;

        /// <summary>
        /// Indicate if Previous Button Border Left will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpBorderLeft")]
        public bool PrevButtonBorderLeft { get; set; } = true;

        /// <summary>
        /// Indicate if Previous Button Border Right will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnpBorderRight")]
        public bool PrevButtonBorderRight { get; set; } = true;

        // Paging Next Button
        /// <summary>
        /// Indicate the Next Button Font.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnFont")]
        public string NextButtonFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Next Button Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnFontColor")]
        public string NextButtonColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Next Button Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnFontSize")]
        public string NextButtonSize { get; set; } = "14";

        /// <summary>
        /// Indicate the Next Button Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnColor")]
        public string NextButtonBg { get; set; } = "#dddddd";

        /// <summary>
        /// Indicate if Next Button Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnBorder")]
        public bool NextButtonBorder { get; set; } = true;

        /// <summary>
        /// Indicate the Next Button Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnBorderColor")]
        public string NextButtonBorderColor { get; set; } = "#404040";

        /// <summary>
        /// Indicate the Next Button Border Weight.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnBorderWeight")]
        public int NextButtonBorderWeight { get; set; } = 1;

        /// <summary>
        /// Indicate if Next Button Border Top will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnBorderTop")]
        public bool NextButtonBorderTop { get; set; } = true;

        /// <summary>
        /// Indicate if Next Button Border Bottom will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnBorderBottom")]
        public bool NextButtonBorderBottom { get; set; } = true;

        /// <summary>
        /// Indicate if Next Button Border Left will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnBorderLeft")]
        public bool NextButtonBorderLeft { get; set; } = true;

        /// <summary>
        /// Indicate if Next Button Border Right will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fpnnBorderRight")]
        public bool NextButtonBorderRight { get; set; } = true;

        // Field Section Label
        /// <summary>
        /// Indicate the Section Label Font.
        /// </summary>
        [JsonProperty(PropertyName = "fsFont")]
        public string SectionLabelFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Section Label Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fsFontColor")]
        public string SectionLabelColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Section Label Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fsFontSize")]
        public string SectionLabelSize { get; set; } = "20";

        /// <summary>
        /// Indicate the Section Header Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fsColor")]
        public string SectionHeaderBgColor { get; set; } = "#ffffff";

        /// <summary>
        /// Indicate the Section Header Background Image.
        /// </summary>
        [JsonProperty(PropertyName = "fsImage")]
        public FormThemeImage SectionHeaderBgImage { get; set; } = new FormThemeImage();

        /// <summary>
        /// Indicate the Section Header Background Image tiling type.
        /// </summary>
        [JsonProperty(PropertyName = "fsTiling")]
        public string SectionHeaderBgRepeat { get; set; } = "Both";

        /// <summary>
        /// Indicate if Section Header Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorder")]
        public bool SectionHeaderBorder { get; set; } = true;

        /// <summary>
        /// Indicate the Section Header Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorderColor")]
        public string SectionHeaderBorderColor { get; set; } = "#999999";

        /// <summary>
        /// Indicate the Section Header Border Style.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorderStyle")]
        public string SectionHeaderBorderStyle { get; set; } = "Dotted";

        /// <summary>
        /// Indicate the Section Header Border Weight type.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorderWeight")]
        public int SectionHeaderBorderWeight { get; set; } = 1;

        /// <summary>
        /// Indicate if Section Header Border Bottom will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "fsBorderBottom")]
        public bool SectionHeaderBorderBottom { get; set; } = true;

        // Field Label
        /// <summary>
        /// Indicate the Field Label Font.
        /// </summary>
        [JsonProperty(PropertyName = "fflFont")]
        public string FieldLabelFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Field Label Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fflFontColor")]
        public string FieldLabelColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Field Label Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fflFontSize")]
        public string FieldLabelSize { get; set; } = "14";

        /// <summary>
        /// Indicate if Field Label Text will be Bold or not.
        /// </summary>
        [JsonProperty(PropertyName = "fflFontBold")]
        public bool FieldLabelBold { get; set; } = true;

        // Field Text
        /// <summary>
        /// Indicate the Field Text Font.
        /// </summary>
        [JsonProperty(PropertyName = "ffbFont")]
        public string FieldTextFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Field Text Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "ffbFontColor")]
        public string FieldTextColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Field Text Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "ffbFontSize")]
        public string FieldTextSize { get; set; } = "14";

        // Form Road Map - Field Highlighted Background
        /// <summary>
        /// Indicate the Field Highlighted Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "fssColor")]
        public string HighlightedBgColor { get; set; } = "#fff7c0";

        // Form Body - Help Text
        /// <summary>
        /// Indicate the Help Text Font.
        /// </summary>
        [JsonProperty(PropertyName = "fdFont")]
        public string HelpTextFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Help Text Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fdFontColor")]
        public string HelpTextColor { get; set; } = "#767676";

        /// <summary>
        /// Indicate the Help Text Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fdFontSize")]
        public string HelpTextSize { get; set; } = "11";

        // Form Body - Sub-Text
        /// <summary>
        /// Indicate the Sub-Text Font.
        /// </summary>
        [JsonProperty(PropertyName = "fstFont")]
        public string SubTextFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Sub-Text Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "fstFontColor")]
        public string SubTextColor { get; set; } = "#767676";

        /// <summary>
        /// Indicate the Sub-Text Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "fstFontSize")]
        public string SubTextSize { get; set; } = "11";

        // Form Body - Help Text Hover
        /// <summary>
        /// Indicate the Help Text Hover Font.
        /// </summary>
        [JsonProperty(PropertyName = "ftFont")]
        public string HelpTextHoverFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Help Text Hover Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "ftFontColor")]
        public string HelpTextHoverColor { get; set; } = "#e0ffff";

        /// <summary>
        /// Indicate the Help Text Hover Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "ftFontSize")]
        public string HelpTextHoverSize { get; set; } = "11";

        /// <summary>
        /// Indicate the Help Text Hover Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "ftColor")]
        public string HelpTextHoverBgColor { get; set; } = "#555555";

        // Form Body - Participant Actions - Send and Save
        /// <summary>
        /// Indicate the Submit Button Font.
        /// </summary>
        [JsonProperty(PropertyName = "bsFont")]
        public string SubmitButtonFont { get; set; } = "Arial";

        /// <summary>
        /// Indicate the Submit Button Font Color.
        /// </summary>
        [JsonProperty(PropertyName = "bsFontColor")]
        public string SubmitButtonColor { get; set; } = "#555555";

        /// <summary>
        /// Indicate the Submit Button Font Size.
        /// </summary>
        [JsonProperty(PropertyName = "bsFontSize")]
        public string SubmitButtonSize { get; set; } = "14";

        /// <summary>
        /// Indicate the Submit Button Background Color.
        /// </summary>
        [JsonProperty(PropertyName = "bsColor")]
        public string SubmitButtonBg { get; set; } = "#dddddd";

        /// <summary>
        /// Use when gradient color is used on Submit Button
        /// </summary>
        [JsonIgnore]
        public string SubmitButtonG1 { get; set; } = "";

        /// <summary>
        /// Indicate if Submit Button Border will be turned On or Off.
        /// </summary>
        [JsonProperty(PropertyName = "bsBorder")]
        public bool SubmitButtonBorder { get; set; } = true;

        /// <summary>
        /// Indicate the Submit Button Border Color.
        /// </summary>
        [JsonProperty(PropertyName = "bsBorderColor")]
        public string SubmitButtonBorderColor { get; set; } = "#404040";

        /// <summary>
        /// Indicate the Submit Button Border Weight.
        /// </summary>
        [JsonProperty(PropertyName = "bsBorderWeight")]
        public int SubmitButtonBorderWeight { get; set; } = 1;
    }
}
