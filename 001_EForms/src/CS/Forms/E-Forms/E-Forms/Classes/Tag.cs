/*
 * Builds one HTML element as a string through chained calls that each append to a single buffer.
 * The constructor writes "<tag", the attribute methods add name="value" pairs, Close or Selfclose
 * ends the opening tag, Text and EndTag add content and the closing tag, and Output returns the
 * result. Because every call simply appends, callers must add all attributes before Close or
 * Selfclose, or they will land in the content.
 */
using System;
using System.Linq;
using System.Web;

namespace E_Forms.Classes
{
    partial class Tag
    {
        public Tag(string tag)
        {
            _buffer += "<" + tag;
        }

        /// <summary>
        /// A null or empty value leaves the attribute out entirely. The value is
        /// HTML-attribute-encoded unless encode is false, while the attribute name is always
        /// written raw.
        /// </summary>
        public Tag AddAttribute(string attr, string val, bool encode = true)
        {
            if (!string.IsNullOrEmpty(val))
            {
                _buffer += " " + attr + "=\"" + (encode ? HttpUtility.HtmlAttributeEncode(val) : val) + "\"";
            }
            return this;
        }

        /// <summary>
        /// A null number leaves the attribute out. For example, Cols(40) writes cols="40".
        /// </summary>
        public Tag AddAttribute(string attr, int? val)
        {
            if (val == null) return this;
            return AddAttribute(attr, Convert.ToString(val.Value));
        }

        /// <summary>
        /// False leaves the attribute out. True writes the text of Convert.ToString(true), so
        /// Checked(true) produces checked="True".
        /// </summary>
        public Tag AddAttribute(string attr, bool val)
        {
            if (!val) return this;
            return AddAttribute(attr, Convert.ToString(val));
        }

        public Tag Selfclose()
        {
            _buffer += "/>";
            return this;
        }

        public Tag Close()
        {
            _buffer += ">";
            return this;
        }

        /// <summary>
        /// Text HTML-encodes its argument, but EndTag writes the tag name as given.
        /// </summary>
        public Tag Text(string v)
        {
            _buffer += HttpUtility.HtmlEncode(v);
            return this;
        }

        public Tag EndTag(string v)
        {
            _buffer += "</" + v + ">";
            return this;
        }

        public string Output()
        {
            return this._buffer;
        }

        /// <summary>
        /// Unlike AddAttribute, Class and Id write their value without encoding and even when it is
        /// empty.
        /// </summary>
        public Tag Class(string cls)
        {
            _buffer += " class=\"" + cls + "\"";
            return this;
        }

        /// <summary>
        /// Null and empty entries are dropped, so Class("btn", null, "wide") writes class="btn
        /// wide". A single string argument binds to the other overload.
        /// </summary>
        public Tag Class(params string[] arr)
        {
            _buffer += " class=\"" + string.Join(" ", arr.Where(s => !string.IsNullOrEmpty(s))) + "\"";
            return this;
        }

        public Tag Id(string v)
        {
            _buffer += " id=\"" + v + "\"";
            return this;
        }

        public Tag List(string v)
        {
            return AddAttribute("list", v);
        }

        public Tag Name(string v)
        {
            return AddAttribute("name", v);
        }

        public Tag Min(string v)
        {
            if (string.IsNullOrEmpty(v)) return this;
            return AddAttribute("min", v);
        }

        public Tag Max(string v)
        {
            if (string.IsNullOrEmpty(v)) return this;
            return AddAttribute("max", v);
        }

        public Tag Pattern(string v)
        {
            return AddAttribute("pattern", v);
        }

        public Tag Type(string v)
        {
            return AddAttribute("type", v);
        }

        public Tag Value(string v)
        {
            return AddAttribute("value", v);
        }

        /// <summary>
        /// The enum value is cast to char, so the vo attribute holds the one character whose code
        /// equals that value.
        /// </summary>
        public Tag ValueOrigin(ValueOrigin vt)
        {
            return AddAttribute("vo", ((char)vt).ToString());
        }

        public Tag Cols(int? v)
        {
            return AddAttribute("cols", v);
        }

        public Tag Maxlength(int? v)
        {
            return AddAttribute("maxlength", v);
        }

        public Tag Rows(int? v)
        {
            return AddAttribute("rows", v);
        }

        public Tag Size(int? v)
        {
            return AddAttribute("size", v);
        }

        public Tag DefaultValue(string v)
        {
            if (string.IsNullOrEmpty(v)) return this;
            return AddAttribute("default-val", v);
        }

        public Tag Checked(bool b)
        {
            return AddAttribute("checked", b);
        }

        public Tag Multiple(bool b)
        {
            return AddAttribute("multiple", b);
        }

        public Tag Readonly(bool b)
        {
            return AddAttribute("readonly", b);
        }

        public Tag Disabled(bool b)
        {
            return AddAttribute("disabled", b);
        }

        public Tag Required(bool b)
        {
            return AddAttribute("required", b);
        }

        public Tag Selected(bool b)
        {
            return AddAttribute("selected", b);
        }

        public Tag CustomAttr(string attr, string value)
        {
            return AddAttribute(attr, value);
        }

        /// <summary>
        /// Starts empty. The constructor and every builder method append to it, and nothing removes
        /// text.
        /// </summary>
        private string _buffer = "";
    }
}
