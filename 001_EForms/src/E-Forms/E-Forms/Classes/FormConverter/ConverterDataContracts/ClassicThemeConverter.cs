/*
 * Turns a classic theme JSON object into a FormTheme while Newtonsoft.Json deserializes it, and
 * works in that direction only. ReadJson walks the object's tokens and wraps each property value
 * in a JToken. It then looks the property name up in a table of assigner delegates; names not in
 * the table are skipped. Each delegate runs the value through the Parse helpers, which replace
 * null or empty input with a per-property default, map classic keywords to modern ones and split
 * pipe-encoded backgrounds, and then writes one or more FormTheme members. Once the whole object
 * is read, two fix-ups settle members that depend on each other.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    /// <summary>
    /// A JSON converter that converts classic form themes to modern form themes.
    /// </summary>
    public class ClassicThemeConverter : JsonConverter<FormTheme>
    {
        /// <summary>
        /// Maps classic CSS background-repeat keywords to modern tiling names; "undefined" is
        /// treated like "repeat". Lookups are case-sensitive, so "Repeat" is not found and callers
        /// fall back to their default.
        /// </summary>
        private static readonly Dictionary<string, string> TilingMap = new Dictionary<string, string>
        {
            { "repeat", "Both" },
            { "no-repeat", "None" },
            { "repeat-x", "Horizontal" },
            { "repeat-y", "Vertical" },
            { "undefined", "Both" }
        };

        /// <summary>
        /// Maps classic named button colours to hex strings. It is used only by the SubmitButtonBg
        /// assigner; a value with no entry, such as an explicit "#123456", passes through
        /// unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> ColorGradients = new Dictionary<string, string>
        {
            { "blue", "#DBF2FD" },
            { "green", "#007E3E" },
            { "light green", "#B8D986" },
            { "yellow", "#FFE755" },
            { "red", "#F64145" },
            { "orange", "#F97E18" },
            { "pink", "#FEC3D1" },
            { "violet", "#625BA8" },
            { "purple", "#9054A4" }
        };

        /// <summary>
        /// Maps classic lower-case border style keywords to modern names. Any other value,
        /// including an empty one, makes ParseBorderStyle return its default.
        /// </summary>
        private static readonly Dictionary<string, string> BorderStyles = new Dictionary<string, string>
        {
            { "solid", "Solid" },
            { "dashed", "Dashed" },
            { "dotted", "Dotted" }
        };

        /// <summary>
        /// Maps classic logo alignment keywords to modern names. Only "left" and "right" have
        /// entries, so anything else falls back in ParseLogoAlignment.
        /// </summary>
        private static readonly Dictionary<string, string> LogoAlignment = new Dictionary<string, string>
        {
            { "left", "Left" },
            { "right", "Right" }
        };

        /// <summary>
        /// Reads a token as a string and treats a JSON null and an empty string the same way. Both
        /// yield defaultValue, so a classic "" never overwrites a default with an empty value.
        /// </summary>
        private static string ParseString(JToken value, string defaultValue = "")
        {
            // Non-string scalars are converted by ToObject, so a numeric token 12 becomes "12".
            var stringValue = value.Type == JTokenType.Null ? "" : value.ToObject<string>();
            return !string.IsNullOrEmpty(stringValue) ? stringValue : defaultValue;
        }

        /// <summary>
        /// Returns defaultValue only for a JSON null. Any other token is converted with
        /// ToObject&lt;int&gt;, so 3.0 or "3" become 3, while a token that cannot be converted
        /// throws and the exception leaves ReadJson.
        /// </summary>
        private static int? ParseInt(JToken value, int? defaultValue = default)
        {
            // The default parameter is null, so callers that pass none get null back on a JSON
            // null and apply their own fallback with ??.
            return value.Type == JTokenType.Null ? defaultValue : value.ToObject<int>();
        }

        /// <summary>
        /// Works the same way as ParseInt but for doubles. The only caller, FieldSpacing, passes
        /// 0.5 as the null fallback.
        /// </summary>
        private static double? ParseDouble(JToken value, double? defaultValue = default)
        {
            return value.Type == JTokenType.Null ? defaultValue : value.ToObject<double>();
        }

        /// <summary>
        /// A JSON null gives defaultValue; any other token goes through ToObject&lt;bool&gt;.
        /// </summary>
        private static bool ParseBool(JToken value, bool defaultValue = false)
        {
            return value.Type == JTokenType.Null ? defaultValue : value.ToObject<bool>();
        }

        /// <summary>
        /// A null token becomes "" before the lookup, and "" has no entry in TilingMap, so null and
        /// unknown keywords both return defaultValue.
        /// </summary>
        private static string ParseTiling(JToken value, string defaultValue = "Both")
        {
            var stringValue = value.Type == JTokenType.Null ? "" : value.ToObject<string>();
            return TilingMap.TryGetValue(stringValue, out string modernValue) ? modernValue : defaultValue;
        }

        /// <summary>
        /// Uses the same null-to-empty-then-lookup pattern as ParseTiling. For example, "dashed"
        /// gives "Dashed", while "double" or null give defaultValue.
        /// </summary>
        private static string ParseBorderStyle(JToken value, string defaultValue = "Solid")
        {
            var stringValue = value.Type == JTokenType.Null ? "" : value.ToObject<string>();
            return BorderStyles.TryGetValue(stringValue, out string modernValue) ? modernValue : defaultValue;
        }

        /// <summary>
        /// Holds the three parts of a decoded classic background for the assigners that need more
        /// than the colour.
        /// </summary>
        private class BgInfo
        {
            public string Color { get; set; }
            public string Image { get; set; }
            public string Tiling { get; set; }
        }

        /// <summary>
        /// Decodes a classic background string of the form color|image|repeat into its three parts,
        /// filling each missing or empty part from the matching default. For example,
        /// "#none|bg.png|repeat-x" gives Color "transparent", Image "bg.png" and Tiling
        /// "Horizontal". "#abcdef" alone gives Color "#abcdef", Image defaultImage and Tiling
        /// defaultTiling. Segments after the third are ignored.
        /// </summary>
        private static BgInfo ParseBg(JToken value, string defaultColor = "#ffffff", string defaultImage = "", string defaultTiling = "Both")
        {
            // ParseString turns both JSON null and "" into "", so either one takes the
            // all-defaults branch below.
            string classicValue = ParseString(value);
            BgInfo bg;

            if (!string.IsNullOrEmpty(classicValue))
            {
                // Background encoding format is 'BGColor|BGImage|BGRepeat'
                var parts = classicValue.Split('|');
                // The loop runs over exactly three positions, so every part is set even when Split
                // returns fewer segments. The i >= parts.Length checks stop an index past the end
                // of parts when the input has no second or third pipe.
                bg = new BgInfo();
                for (int i = 0; i < 3; i++)
                {
                    if (i == 0)
                    {
                        // Colour: an empty first segment, as in "|img.png", takes defaultColor,
                        // and the literal "#none" is rewritten to "transparent".
                        if (i >= parts.Length)
                            bg.Color = defaultColor;
                        else
                            bg.Color = string.IsNullOrEmpty(parts[i]) ? defaultColor : (parts[i] == "#none" ? "transparent" : parts[i]);
                    }
                    else if (i == 1)
                    {
                        // Image: an empty segment keeps defaultImage, which is "" unless the
                        // caller passes another value.
                        if (i >= parts.Length)
                            bg.Image = defaultImage;
                        else
                            bg.Image = string.IsNullOrEmpty(parts[i]) ? defaultImage : parts[i];
                    }
                    else if (i == 2)
                    {
                        // Tiling: the keyword goes through TilingMap, and an unknown keyword gets
                        // defaultTiling instead of being copied through.
                        if (i >= parts.Length)
                            bg.Tiling = defaultTiling;
                        else
                            bg.Tiling = TilingMap.TryGetValue(parts[i], out string modernValue) ? modernValue : defaultTiling;
                    }
                }
            }
            else
            {
                // An empty or null background string produces all three defaults at once.
                bg = new BgInfo
                {
                    Color = defaultColor,
                    Image = defaultImage,
                    Tiling = defaultTiling
                };
            }

            return bg;
        }

        /// <summary>
        /// Turns a classic side-flag array into one with at least four entries, in top, right,
        /// bottom, left order. A non-array token, such as a JSON null, uses defaultSides instead.
        /// The caller must pass a defaultSides with four entries, because the assigners read
        /// indexes 0 to 3.
        /// </summary>
        private static bool[] ParseBorderSides(JToken value, bool[] defaultSides)
        {
            // Sides are [top, right, bottom, left]
            var arrayValue = value.Type == JTokenType.Array ? value.ToObject<bool[]>() : defaultSides;
            // A short array is padded with false: [true, false] becomes [true, false, false,
            // false], and [] becomes all false. An array longer than four is returned as is, and
            // its extra entries are never read.
            if (arrayValue.Length < 4)
            {
                var fullSides = new bool[4];
                for (int i = 0; i < arrayValue.Length; i++)
                {
                    fullSides[i] = arrayValue[i];
                }
                return fullSides;
            }
            else
            {
                return arrayValue;
            }
        }

        /// <summary>
        /// Maps "left" or "right" through LogoAlignment. An empty, null or unrecognised value gives
        /// defaultAlignment, which is "Left" unless the caller passes another value.
        /// </summary>
        private static string ParseLogoAlignment(JToken logoAlignment, string defaultAlignment = "Left")
        {
            var stringValue = ParseString(logoAlignment);
            return LogoAlignment.TryGetValue(stringValue, out string modernValue) ? modernValue : defaultAlignment;
        }

        /// <summary>
        /// Maps each classic property name to a delegate that parses the JSON value and writes it
        /// into the FormTheme. A default only takes effect when a key is present with a null or
        /// empty value; absent keys leave the theme untouched. Several pairs, such as FormBg and
        /// FormBgColor, write the same member, so whichever comes later in the JSON wins. Sizes are
        /// stored as strings of the int, and HeaderHeight adds 36 with a floor of 64: 20 gives 64,
        /// 40 gives 76 and null gives 28 + 36 = 64.
        /// </summary>
        private static readonly Dictionary<string, Action<JToken, FormTheme>> PropertiesAssigner = new Dictionary<string, Action<JToken, FormTheme>>
        {
            {
                "ThemeId", (p, t) => t.ThemeId = ParseInt(p)
            },
            {
                "Name", (p, t) => t.Name = ParseString(p)
            },
            {
                "LogoId", (p, t) => t.Logo.LogoId = ParseString(p)
            },
            {
                "Logo", (p, t) => t.Logo.Logo = ParseString(p)
            },
            {
                "LogoName", (p, t) => t.Logo.LogoName = ParseString(p)
            },
            {
                "LogoPosition", (p, t) => t.LogoPosition = ParseLogoAlignment(p)
            },
            {
                "LogoSize", (p, t) => t.LogoSize = ParseInt(p, 100)
            },
            {
                "FieldSpacing", (p, t) => t.FieldSpacing = ParseDouble(p, 0.5)
            },
            {
                "FormRoundCorner", (p, t) => t.FormRoundCorner = ParseBool(p)
            },
            {
                "WallPaperBg", (p, t) =>
                    {
                        // The wallpaper takes all three decoded parts. The delegate dereferences
                        // WallPaperBgImage directly, so the FormTheme must already hold that
                        // object.
                        var bg = ParseBg(p, defaultTiling: "Both");
                        t.WallPaperBgColor = bg.Color;
                        t.WallPaperBgImage.Logo = bg.Image;
                        // The image name is set to the full image value, not just the file name.
                        // The final Logo.LogoName fix-up in ReadJson does not touch these
                        // background images.
                        t.WallPaperBgImage.LogoName = t.WallPaperBgImage.Logo;
                        t.WallPaperBgRepeat = bg.Tiling;
                    }
            },
            {
                "WallPaperBgColor", (p, t) => t.WallPaperBgColor = ParseString(p, defaultValue: "#ffffff")
            },
            {
                "WallPaperBgImage", (p, t) =>
                    {
                        // A separate WallPaperBgImage key overrides only the image set by
                        // WallPaperBg and leaves the colour and tiling alone.
                        t.WallPaperBgImage.Logo = ParseString(p);
                        t.WallPaperBgImage.LogoName = t.WallPaperBgImage.Logo;
                    }
            },
            {
                "WallPaperBgRepeat", (p, t) => t.WallPaperBgRepeat = ParseTiling(p, defaultValue: "Both")
            },
            {
                "HighlightedBg", (p, t) =>
                    {
                        // Only the colour of the decoded highlight background is kept; the image
                        // and tiling parts are dropped.
                        var bg = ParseBg(p, "#fff7c0", defaultTiling: "Both");
                        t.HighlightedBgColor = bg.Color;
                    }
            },
            {
                "HighlightedBgColor", (p, t) => t.HighlightedBgColor = ParseString(p, defaultValue: "#fff7c0")
            },
            {
                "FormBg", (p, t) =>
                    {
                        // The form background uses ParseBg's white default colour, and its image
                        // and tiling are copied along with the colour.
                        var bg = ParseBg(p, defaultTiling: "Both");
                        t.FormBgColor = bg.Color;
                        t.FormBgImage.Logo = bg.Image;
                        t.FormBgImage.LogoName = t.FormBgImage.Logo;
                        t.FormBgRepeat = bg.Tiling;
                    }
            },
            {
                "FormBgColor", (p, t) => t.FormBgColor = ParseString(p, defaultValue: "#ffffff")
            },
            {
                "FormBgImage", (p, t) =>
                    {
                        t.FormBgImage.Logo = ParseString(p);
                        t.FormBgImage.LogoName = t.FormBgImage.Logo;
                    }
            },
            {
                "FormBgRepeat", (p, t) => t.FormBgRepeat = ParseTiling(p, defaultValue: "Both")
            },
            {
                "FormShadow", (p, t) => t.FormShadow = ParseBool(p, defaultValue: false)
            },
            {
                "FormBorder", (p, t) =>
                    {
                        // A null weight defaults to 1, so the border is on. An explicit 0 or a
                        // negative number turns it off, because the flag is weight > 0.
                        t.FormBorderWeight = ParseInt(p) ?? 1;
                        // FormBorder is always derived from the weight here, so the two stay
                        // consistent whenever this key is read.
                        t.FormBorder = t.FormBorderWeight > 0;
                    }
            },
            {
                "FormBorderStyle", (p, t) => t.FormBorderStyle = ParseBorderStyle(p, defaultValue: "Solid")
            },
            {
                "FormBorderColor", (p, t) => t.FormBorderColor = ParseString(p, defaultValue: "#cccccc")
            },
            {
                "FormHeaderBg", (p, t) =>
                    {
                        // Unlike the form background, the header background defaults its colour to
                        // "#e5e5e5" when the colour segment is empty.
                        var bg = ParseBg(p, "#e5e5e5", defaultTiling: "Both");
                        t.FormHeaderBgColor = bg.Color;
                        t.FormHeaderBgImage.Logo = bg.Image;
                        t.FormHeaderBgImage.LogoName = t.FormHeaderBgImage.Logo;
                        t.FormHeaderBgRepeat = bg.Tiling;
                    }
            },
            {
                "FormHeaderBgColor", (p, t) => t.FormHeaderBgColor = ParseString(p, defaultValue: "#e5e5e5")
            },
            {
                "FormHeaderBgImage", (p, t) =>
                    {
                        t.FormHeaderBgImage.Logo = ParseString(p);
                        t.FormHeaderBgImage.LogoName = t.FormHeaderBgImage.Logo;
                    }
            },
            {
                "FormHeaderBgRepeat", (p, t) => t.FormHeaderBgRepeat = ParseTiling(p, defaultValue: "Both")
            },
            {
                "FormHeaderBorder", (p, t) =>
                    {
                        // The header border defaults to weight 0 on null, so it is off unless the
                        // classic theme gives a positive weight.
                        t.FormHeaderBorderWeight = ParseInt(p) ?? 0;
                        t.FormHeaderBorder = t.FormHeaderBorderWeight > 0;
                    }
            },
            {
                "FormHeaderBorderStyle", (p, t) => t.FormHeaderBorderStyle = ParseBorderStyle(p, defaultValue: "Solid")
            },
            {
                "FormHeaderBorderColor", (p, t) => t.FormHeaderBorderColor = ParseString(p, defaultValue: "#999999")
            },
            {
                "FormHeaderBorderSides", (p, t) =>
                    {
                        // By default no header side is drawn. For example, [true] turns on the top
                        // side only, because padding fills the rest with false.
                        var sides = ParseBorderSides(p, defaultSides: new bool[] { false, false, false, false });
                        t.FormHeaderBorderTop = sides[0];
                        t.FormHeaderBorderRight = sides[1];
                        t.FormHeaderBorderBottom = sides[2];
                        t.FormHeaderBorderLeft = sides[3];
                    }
            },
            {
                "SectionHeaderBg", (p, t) =>
                    {
                        var bg = ParseBg(p, defaultTiling: "Both");
                        t.SectionHeaderBgColor = bg.Color;
                        t.SectionHeaderBgImage.Logo = bg.Image;
                        t.SectionHeaderBgImage.LogoName = t.SectionHeaderBgImage.Logo;
                        t.SectionHeaderBgRepeat = bg.Tiling;
                    }
            },
            {
                "SectionHeaderBgColor", (p, t) => t.SectionHeaderBgColor = ParseString(p, defaultValue: "#ffffff")
            },
            {
                "SectionHeaderBgImage", (p, t) =>
                    {
                        t.SectionHeaderBgImage.Logo = ParseString(p);
                        t.SectionHeaderBgImage.LogoName = t.SectionHeaderBgImage.Logo;
                    }
            },
            {
                "SectionHeaderBgRepeat", (p, t) => t.SectionHeaderBgRepeat = ParseTiling(p, defaultValue: "Both")
            },
            {
                "SectionHeaderBorder", (p, t) =>
                    {
                        // The section header border defaults to weight 1 on null, so it is on.
                        t.SectionHeaderBorderWeight = ParseInt(p) ?? 1;
                        t.SectionHeaderBorder = t.SectionHeaderBorderWeight > 0;
                    }
            },
            {
                "SectionHeaderBorderStyle", (p, t) => t.SectionHeaderBorderStyle = ParseBorderStyle(p, defaultValue: "Dotted")
            },
            {
                "SectionHeaderBorderColor", (p, t) => t.SectionHeaderBorderColor = ParseString(p, defaultValue: "#999999")
            },
            {
                "SectionHeaderBorderSides", (p, t) =>
                    {
                        // The default turns on only the bottom side, which matches the "Dotted"
                        // default style for a plain underline.
                        var sides = ParseBorderSides(p, new bool[] { false, false, true, false });
                        t.SectionHeaderBorderTop = sides[0];
                        t.SectionHeaderBorderRight = sides[1];
                        t.SectionHeaderBorderBottom = sides[2];
                        t.SectionHeaderBorderLeft = sides[3];
                    }
            },
            {
                "HeaderHeight", (p, t) => t.FormHeaderHeight = Math.Max((ParseInt(p) ?? 28) + 36, 64)
            },
            {
                "FormTitleFont", (p, t) => t.FormTitleFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "FormTitleBold", (p, t) => t.FormTitleBold = ParseBool(p, defaultValue: true)
            },
            {
                "FormTitleItalic", (p, t) => t.FormTitleItalic = ParseBool(p, defaultValue: false)
            },
            {
                "FormTitleUnderline", (p, t) => t.FormTitleUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "FormTitleSize", (p, t) => t.FormTitleSize = (ParseInt(p) ?? 20).ToString()
            },
            {
                "FormTitleColor", (p, t) => t.FormTitleColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "FormDescFont", (p, t) => t.FormDescFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "FormDescBold", (p, t) => t.FormDescBold = ParseBool(p, defaultValue: false)
            },
            {
                "FormDescItalic", (p, t) => t.FormDescItalic = ParseBool(p, defaultValue: false)
            },
            {
                "FormDescUnderline", (p, t) => t.FormDescUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "FormDescSize", (p, t) => t.FormDescSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "FormDescColor", (p, t) => t.FormDescColor = ParseString(p, defaultValue: "#222222")
            },
            {
                "SectionLabelFont", (p, t) => t.SectionLabelFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "SectionLabelBold", (p, t) => t.SectionLabelBold = ParseBool(p, defaultValue: false)
            },
            {
                "SectionLabelItalic", (p, t) => t.SectionLabelItalic = ParseBool(p, defaultValue: false)
            },
            {
                "SectionLabelUnderline", (p, t) => t.SectionLabelUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "SectionLabelSize", (p, t) => t.SectionLabelSize = (ParseInt(p) ?? 20).ToString()
            },
            {
                "SectionLabelColor", (p, t) => t.SectionLabelColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "FieldLabelFont", (p, t) => t.FieldLabelFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "FieldLabelBold", (p, t) => t.FieldLabelBold = ParseBool(p, defaultValue: true)
            },
            {
                "FieldLabelItalic", (p, t) => t.FieldLabelItalic = ParseBool(p, defaultValue: false)
            },
            {
                "FieldLabelUnderline", (p, t) => t.FieldLabelUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "FieldLabelSize", (p, t) => t.FieldLabelSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "FieldLabelColor", (p, t) => t.FieldLabelColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "FieldTextFont", (p, t) => t.FieldTextFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "FieldTextBold", (p, t) => t.FieldTextBold = ParseBool(p, defaultValue: false)
            },
            {
                "FieldTextItalic", (p, t) => t.FieldTextItalic = ParseBool(p, defaultValue: false)
            },
            {
                "FieldTextUnderline", (p, t) => t.FieldTextUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "FieldTextSize", (p, t) => t.FieldTextSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "FieldTextColor", (p, t) => t.FieldTextColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "HelpTextFont", (p, t) =>
                    {
                        // One classic help-text setting drives both the HelpText and SubText
                        // members. The table has no SubText keys, so the SubText members follow
                        // the HelpText ones.
                        var value = ParseString(p, defaultValue: "Arial");
                        t.HelpTextFont = value;
                        t.SubTextFont = value;
                    }
            },
            {
                "HelpTextBold", (p, t) =>
                    {
                        var value = ParseBool(p, defaultValue: false);
                        t.HelpTextBold = value;
                        t.SubTextBold = value;
                    }
            },
            {
                "HelpTextItalic", (p, t) =>
                    {
                        var value = ParseBool(p, defaultValue: false);
                        t.HelpTextItalic = value;
                        t.SubTextItalic = value;
                    }
            },
            {
                "HelpTextUnderline", (p, t) =>
                    {
                        var value = ParseBool(p, defaultValue: false);
                        t.HelpTextUnderline = value;
                        t.SubTextUnderline = value;
                    }
            },
            {
                "HelpTextSize", (p, t) =>
                    {
                        // The int is turned into a string before it is shared, so null becomes
                        // "11" and 12 becomes "12" for both members.
                        var value = (ParseInt(p) ?? 11).ToString();
                        t.HelpTextSize = value;
                        t.SubTextSize = value;
                    }
            },
            {
                "HelpTextColor", (p, t) =>
                    {
                        // The default colour for both help and sub text is "#767676".
                        var value = ParseString(p, "#767676");
                        t.HelpTextColor = value;
                        t.SubTextColor = value;
                    }
            },
            {
                "HelpTextHoverBg", (p, t) => t.HelpTextHoverBgColor = ParseBg(p, "#e0ffff", defaultTiling: "Both").Color
            },
            {
                "HelpTextHoverBgColor", (p, t) => t.HelpTextHoverBgColor = ParseString(p, "#e0ffff")
            },
            {
                "HelpTextHoverFont", (p, t) => t.HelpTextHoverFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "HelpTextHoverBold", (p, t) => t.HelpTextHoverBold = ParseBool(p, defaultValue: false)
            },
            {
                "HelpTextHoverItalic", (p, t) => t.HelpTextHoverItalic = ParseBool(p, defaultValue: false)
            },
            {
                "HelpTextHoverUnderline", (p, t) => t.HelpTextHoverUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "HelpTextHoverSize", (p, t) => t.HelpTextHoverSize = (ParseInt(p) ?? 11).ToString()
            },
            {
                "HelpTextHoverColor", (p, t) => t.HelpTextHoverColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "SubmitButtonFont", (p, t) => t.SubmitButtonFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "SubmitButtonSize", (p, t) => t.SubmitButtonSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "SubmitButtonColor", (p, t) => t.SubmitButtonColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "SubmitButtonBold", (p, t) => t.SubmitButtonBold = ParseBool(p, defaultValue: false)
            },
            {
                "SubmitButtonItalic", (p, t) => t.SubmitButtonItalic = ParseBool(p, defaultValue: false)
            },
            {
                "SubmitButtonUnderline", (p, t) => t.SubmitButtonUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "SubmitButtonBg", (p, t) =>
                    {
                        // The lookup turns a named colour such as "red" into "#F64145". Any other
                        // value, including the "#dddddd" default, is stored unchanged. "custom"
                        // and "fill" pass through here and are replaced after the read loop.
                        var classicValue = ParseString(p, defaultValue: "#dddddd");
                        t.SubmitButtonBg = ColorGradients.TryGetValue(classicValue, out string modernValue) ? modernValue : classicValue;
                    }
            },
            {
                "SubmitButtonG1", (p, t) => t.SubmitButtonG1 = ParseString(p)
            },
            {
                "SubmitButtonBorder", (p, t) =>
                    {
                        // The submit button border defaults to weight 1 on null, and the flag is
                        // weight > 0.
                        t.SubmitButtonBorderWeight = ParseInt(p) ?? 1;
                        t.SubmitButtonBorder = t.SubmitButtonBorderWeight > 0;
                    }
            },
            {
                "SubmitButtonBorderColor", (p, t) => t.SubmitButtonBorderColor = ParseString(p, defaultValue: "#404040")
            },
            {
                "ActiveTabFont", (p, t) => t.ActiveTabFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "ActiveTabColor", (p, t) => t.ActiveTabColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "ActiveTabSize", (p, t) => t.ActiveTabSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "ActiveTabBold", (p, t) => t.ActiveTabBold = ParseBool(p, defaultValue: true)
            },
            {
                "ActiveTabItalic", (p, t) => t.ActiveTabItalic = ParseBool(p, defaultValue: false)
            },
            {
                "ActiveTabUnderline", (p, t) => t.ActiveTabUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "ActiveTabBorderColor", (p, t) => t.ActiveTabBorderColor = ParseString(p, defaultValue: "#404040")
            },
            {
                "ActiveTabBorder", (p, t) =>
                    {
                        // The tab border weight drives the top, right and left sides, while the
                        // bottom is always cleared. For example, weight 2 gives top, right and
                        // left true and bottom false; weight 0 clears all four.
                        t.ActiveTabBorderWeight = ParseInt(p) ?? 1;
                        t.ActiveTabBorder = t.ActiveTabBorderWeight > 0;
                        t.ActiveTabBorderTop = t.ActiveTabBorder;
                        t.ActiveTabBorderRight = t.ActiveTabBorder;
                        // The bottom side is forced off whatever the weight is.
                        t.ActiveTabBorderBottom = false;
                        t.ActiveTabBorderLeft = t.ActiveTabBorder;
                    }
            },
            {
                "ActiveTabBgColor", (p, t) => t.ActiveTabBgColor = ParseString(p, defaultValue: "#ffffff")
            },
            {
                "ActiveTabBg", (p, t) =>
                    {
                        // Only the colour is taken from the decoded tab background. An
                        // ActiveTabBgColor key read after this one would replace it.
                        var bg = ParseBg(p, "#e0ffff", defaultTiling: "Both");
                        t.ActiveTabBgColor = bg.Color;
                    }
            },
            {
                "InactiveTabFont", (p, t) => t.InactiveTabFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "InactiveTabColor", (p, t) => t.InactiveTabColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "InactiveTabSize", (p, t) => t.InactiveTabSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "InactiveTabBold", (p, t) => t.InactiveTabBold = ParseBool(p, defaultValue: false)
            },
            {
                "InactiveTabItalic", (p, t) => t.InactiveTabItalic = ParseBool(p, defaultValue: false)
            },
            {
                "InactiveTabUnderline", (p, t) => t.InactiveTabUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "InactiveTabBorderColor", (p, t) => t.InactiveTabBorderColor = ParseString(p, defaultValue: "#404040")
            },
            {
                "InactiveTabBorder", (p, t) =>
                    {
                        // The inactive tab border works like the active one: the weight turns the
                        // top, right and left sides on or off, and the bottom is always off.
                        t.InactiveTabBorderWeight = ParseInt(p) ?? 1;
                        t.InactiveTabBorder = t.InactiveTabBorderWeight > 0;
                        t.InactiveTabBorderTop = t.InactiveTabBorder;
                        t.InactiveTabBorderRight = t.InactiveTabBorder;
                        // The bottom side is forced off here as well, whatever the weight is.
                        t.InactiveTabBorderBottom = false;
                        t.InactiveTabBorderLeft = t.InactiveTabBorder;
                    }
            },
            {
                "InactiveTabBgColor", (p, t) => t.InactiveTabBgColor = ParseString(p, defaultValue: "#c0c0c0")
            },
            {
                "InactiveTabBg", (p, t) =>
                    {
                        // Only the colour of the inactive tab background is used, with "#e0ffff"
                        // when its segment is empty.
                        var bg = ParseBg(p, "#e0ffff", defaultTiling: "Both");
                        t.InactiveTabBgColor = bg.Color;
                    }
            },
            {
                "ProgressBarHeight", (p, t) =>
                    {
                        // A null height becomes 10; any other value goes through ToObject<int>.
                        t.ProgressBarHeight = ParseInt(p) ?? 10;
                    }
            },
            {
                "ProgressBarBorderColor", (p, t) => t.ProgressBarBorderColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "ProgressBarColor", (p, t) => t.ProgressBarColor = ParseString(p, defaultValue: "#0069ba")
            },
            {
                "ProgressBarBackgroundColor", (p, t) => t.ProgressBarBackgroundColor = ParseString(p, defaultValue: "#ffffff")
            },
            {
                "ProgressBarTitleFont", (p, t) => t.ProgressBarTitleFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "ProgressBarTitleColor", (p, t) => t.ProgressBarTitleColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "ProgressBarTitleSize", (p, t) => t.ProgressBarTitleSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "ProgressBarTitleBold", (p, t) => t.ProgressBarTitleBold = ParseBool(p, defaultValue: false)
            },
            {
                "ProgressBarTitleItalic", (p, t) => t.ProgressBarTitleItalic = ParseBool(p, defaultValue: false)
            },
            {
                "ProgressBarTitleUnderline", (p, t) => t.ProgressBarTitleUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "ProgressBarIndicatorFont", (p, t) => t.ProgressBarIndicatorFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "ProgressBarIndicatorColor", (p, t) => t.ProgressBarIndicatorColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "ProgressBarIndicatorSize", (p, t) => t.ProgressBarIndicatorSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "ProgressBarIndicatorBold", (p, t) => t.ProgressBarIndicatorBold = ParseBool(p, defaultValue: false)
            },
            {
                "ProgressBarIndicatorItalic", (p, t) => t.ProgressBarIndicatorItalic = ParseBool(p, defaultValue: false)
            },
            {
                "ProgressBarIndicatorUnderline", (p, t) => t.ProgressBarIndicatorUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "DropdownFont", (p, t) => t.DropdownFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "DropdownColor", (p, t) => t.DropdownColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "DropdownSize", (p, t) => t.DropdownSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "DropdownBold", (p, t) => t.DropdownBold = ParseBool(p, defaultValue: false)
            },
            {
                "DropdownItalic", (p, t) => t.DropdownItalic = ParseBool(p, defaultValue: false)
            },
            {
                "DropdownUnderline", (p, t) => t.DropdownUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "DropdownBorderColor", (p, t) => t.DropdownBorderColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "DropdownBorder", (p, t) =>
                    {
                        // Unlike the tabs, the dropdown border weight turns all four sides on
                        // together, or all four off when the weight is 0 or less.
                        t.DropdownBorderWeight = ParseInt(p) ?? 1;
                        t.DropdownBorder = t.DropdownBorderWeight > 0;
                        t.DropdownBorderTop = t.DropdownBorder;
                        t.DropdownBorderRight = t.DropdownBorder;
                        // The bottom side is included for dropdowns.
                        t.DropdownBorderBottom = t.DropdownBorder;
                        t.DropdownBorderLeft = t.DropdownBorder;
                    }
            },
            {
                "DropdownBgColor", (p, t) => t.DropdownBgColor = ParseString(p, defaultValue: "#ffffff")
            },
            {
                "DropdownBg", (p, t) =>
                    {
                        // Only the colour is kept, and it defaults to white when the colour
                        // segment is empty or the value is null.
                        var bg = ParseBg(p, defaultTiling: "Both");
                        t.DropdownBgColor = bg.Color;
                    }
            },
            {
                "PrevButtonFont", (p, t) => t.PrevButtonFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "PrevButtonSize", (p, t) => t.PrevButtonSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "PrevButtonColor", (p, t) => t.PrevButtonColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "PrevButtonBold", (p, t) => t.PrevButtonBold = ParseBool(p, defaultValue: false)
            },
            {
                "PrevButtonItalic", (p, t) => t.PrevButtonItalic = ParseBool(p, defaultValue: false)
            },
            {
                "PrevButtonUnderline", (p, t) => t.PrevButtonUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "PrevButtonBg", (p, t) => t.PrevButtonBg = ParseString(p, defaultValue: "#dddddd")
            },
            {
                "PrevButtonBorder", (p, t) =>
                    {
                        // The previous-button border weight sets all four sides together. A null
                        // weight gives 1, so every side is on.
                        t.PrevButtonBorderWeight = ParseInt(p) ?? 1;
                        t.PrevButtonBorder = t.PrevButtonBorderWeight > 0;
                        t.PrevButtonBorderTop = t.PrevButtonBorder;
                        t.PrevButtonBorderRight = t.PrevButtonBorder;
                        t.PrevButtonBorderBottom = t.PrevButtonBorder;
                        t.PrevButtonBorderLeft = t.PrevButtonBorder;
                    }
            },
            {
                "PrevButtonBorderColor", (p, t) => t.PrevButtonBorderColor = ParseString(p, defaultValue: "#404040")
            },
            {
                "NextButtonFont", (p, t) => t.NextButtonFont = ParseString(p, defaultValue: "Arial")
            },
            {
                "NextButtonSize", (p, t) => t.NextButtonSize = (ParseInt(p) ?? 14).ToString()
            },
            {
                "NextButtonColor", (p, t) => t.NextButtonColor = ParseString(p, defaultValue: "#555555")
            },
            {
                "NextButtonBold", (p, t) => t.NextButtonBold = ParseBool(p, defaultValue: false)
            },
            {
                "NextButtonItalic", (p, t) => t.NextButtonItalic = ParseBool(p, defaultValue: false)
            },
            {
                "NextButtonUnderline", (p, t) => t.NextButtonUnderline = ParseBool(p, defaultValue: false)
            },
            {
                "NextButtonBg", (p, t) => t.NextButtonBg = ParseString(p, defaultValue: "#dddddd")
            },
            {
                "NextButtonBorder", (p, t) =>
                    {
                        // The next-button border mirrors the previous button: a null weight gives
                        // 1, and all four sides follow weight > 0.
                        t.NextButtonBorderWeight = ParseInt(p) ?? 1;
                        t.NextButtonBorder = t.NextButtonBorderWeight > 0;
                        t.NextButtonBorderTop = t.NextButtonBorder;
                        t.NextButtonBorderRight = t.NextButtonBorder;
                        t.NextButtonBorderBottom = t.NextButtonBorder;
                        t.NextButtonBorderLeft = t.NextButtonBorder;
                    }
            },
            {
                "NextButtonBorderColor", (p, t) => t.NextButtonBorderColor = ParseString(p, defaultValue: "#404040")
            },
        };

        /// <summary>
        /// Serializing a FormTheme through this converter always throws. It has to be attached only
        /// when reading classic theme JSON.
        /// </summary>
        public override void WriteJson(JsonWriter writer, FormTheme value, JsonSerializer serializer)
        {
            throw new NotImplementedException("This converter is meant for converting classic theme json to modern form theme. It should not be used in the opposite direction.");
        }

        /// <summary>
        /// Expects the reader to sit on the StartObject of a classic theme. It reads until the
        /// matching EndObject and returns a FormTheme with every recognised property applied.
        /// </summary>
        public override FormTheme ReadJson(JsonReader reader, Type objectType, FormTheme existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // When deserializing into an existing instance, that instance is filled in place, so
            // members with no key in the JSON keep their earlier values.
            var formTheme = hasExistingValue ? existingValue : new FormTheme();

            // The depth of the opening token is kept so that only the EndObject closing this same
            // object ends the loop. An EndObject at another depth does not stop it.
            var startDepth = reader.Depth;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject && reader.Depth == startDepth)
                {
                    break;
                }

                // Only property names start work; any other token reached at the top of the loop
                // is passed over.
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    // The name is taken before the reader moves on, because the next Read replaces
                    // reader.Value with the property's value.
                    var propertyName = reader.Value.ToString();
                    // Move to the value start.
                    reader.Read();
                    JToken jValue;
                    // Arrays, such as the border side flags, are loaded whole. JArray.Load leaves
                    // the reader on the array's EndArray, so the next Read carries on after it.
                    if (reader.TokenType == JsonToken.StartArray)
                    {
                        jValue = JArray.Load(reader);
                    }
                    else
                    {
                        // Scalars are wrapped from the reader's current value. A JSON null yields
                        // a JValue of type Null, which is the case the Parse helpers check for.
                        jValue = new JValue(reader.Value);
                    }

                    // A name that is not in the table is ignored.
                    if (PropertiesAssigner.TryGetValue(propertyName, out var valueAssigner))
                    {
                        // Assigners run in the order the properties appear in the JSON, which
                        // decides the winner when two keys write the same member.
                        valueAssigner(jValue, formTheme);
                    }
                }
            }

            // Finishing touches.

            if (formTheme.SubmitButtonBg == "custom" || formTheme.SubmitButtonBg == "fill")
            {
                // This runs after the loop so it works whichever order SubmitButtonBg and
                // SubmitButtonG1 arrive in. "custom" or "fill" is replaced by the G1 value, which
                // is "" if G1 was present but empty, or stays as it was if G1 never appeared.
                formTheme.SubmitButtonBg = formTheme.SubmitButtonG1;
            }

            // When a logo path was given but no name, the name is taken as the last "/" segment.
            // For example, "images/brand/logo.png" gives "logo.png", and a value with no slash is
            // used whole.
            if (!string.IsNullOrEmpty(formTheme.Logo.Logo) && string.IsNullOrEmpty(formTheme.Logo.LogoName))
            {
                formTheme.Logo.LogoName = formTheme.Logo.Logo.Split('/').LastOrDefault();
            }

            // The same instance is returned whether it was newly built or passed in.
            return formTheme;
        }
    }
}
