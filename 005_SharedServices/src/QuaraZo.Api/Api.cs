/*
 * Builds HTML tag strings, parses request query strings into option objects, and serializes WCF
 * REST messages as JSON or XML. Option classes fill their selections from a NameValueCollection
 * through QueryParameterHandler, and BaseModel passes a query to whichever option object it holds.
 * WcfMessageReader and WcfMessageWriter choose JSON or XML from the request Content-Type or a
 * format string, and the writer uses LfXmlTextWriter to drop selected attributes from XML output.
 * BPData looks up a business-process submission and returns its latest data as an XmlDocument
 * built by XMLGenerator.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Runtime.Serialization.Json;

using QuaraZo.EntityModels;
using QuaraZo.Routing;

using WebCommonCtrls.XML_Extensions;
using System.Linq.Expressions;

#region UTILITY CLASS

/// <summary>
/// Fluent builder that appends raw markup to a string buffer, so calls must run in document order:
/// the constructor opens the tag, attribute methods follow, then Close or Selfclose. For example,
/// new Tag("input").Type("text").Name("q").Required(true).Selfclose().Output() gives &lt;input
/// type="text" name="q" required="required"/&gt;.
/// </summary>
class Tag
{
    private string _buffer = "";
    public Tag(string tag)
    {
        _buffer += "<" + tag;
    }

    public Tag Selfclose()
    {
        // Appends only "/>"; any attribute added after this lands outside the tag.
        _buffer += "/>";
        return this;
    }

    public Tag Close()
    {
        _buffer += ">";
        return this;
    }

    public Tag Text(string v)
    {
        _buffer += v;
        return this;
    }

    public Tag EndTag(string v)
    {
        _buffer += "</" + v + ">";
        return this;
    }

    public string Output()
    {
        return _buffer;
    }

    public Tag Class(string cls)
    {
        // Unlike AddAttribute, this writes the attribute even when cls is null or empty, which
        // gives class="".
        _buffer += " class=\"" + cls + "\"";
        return this;
    }

    public Tag Class(string[] arr)
    {
        // Null and empty entries are dropped before joining, so ["a", "", "b"] gives class="a b".
        _buffer += " class=\"" + String.Join(" ", arr.Where(s => !string.IsNullOrEmpty(s))) + "\"";
        return this;
    }

    public Tag Id(string v)
    {
        // Always written, even when v is null or empty.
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
        // An empty bound adds nothing, so the element is left without that limit.
        if (!string.IsNullOrEmpty(v))
        {
            return AddAttribute("min", v);
        }
        return this;
    }

    public Tag Max(string v)
    {
        if (!string.IsNullOrEmpty(v))
        {
            return AddAttribute("max", v);
        }
        return this;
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
    
    #region HELPER FUNCTION
    
    /// <summary>
    /// Attribute helpers that all return this for chaining. The string form skips null or empty
    /// values, and the int? form skips only null, so 0 is still written as "0".
    /// </summary>
    public Tag AddAttribute(string attr, string val)
    {
        if (!string.IsNullOrEmpty(val))
        {
            _buffer += " " + attr + "=\"" + val + "\"";
        }
        return this;
    }

    public Tag AddAttribute(string attr, int? val)
    {
        if (val != null)
        {
            _buffer += " " + attr + "=\"" + val + "\"";
        }
        return this;
    }

    public Tag AddAttribute(string attr, bool val)
    {
        // Boolean attributes are written in the attr="attr" form and only when true; false adds
        // nothing at all.
        if (val)
        {
            _buffer += " " + attr + "=\"" + attr + "\"";
        }
        return this;
    }
    
    #endregion
}

#endregion


namespace QuaraZo.Api.Models
{
    /// <summary>
    /// Flat row shape: one stored value keyed by data, attribute and field ids, with a nullable
    /// repeat_id.
    /// </summary>
    public class cf_data_view
    {
        public int data_id { get; set; }
        public int attribute_id { get; set; }
        public int field_id { get; set; }
        public int? repeat_id { get; set; }
        public string value { get; set; }
    }
}

namespace QuaraZo.Api.Models.ParameterOptions
{
    /// <summary>
    /// Reads the fieldId, element and filloutableOnly query parameters. The parameterless
    /// constructor leaves every selection unset, and the three-argument constructor sets them
    /// directly without parsing.
    /// </summary>
    public class FieldDefinitionOptions : IParameterOptions
    {
        public const string FIELD_ID_List = "fieldId";
        public const string ELEMENT = "element";
        public const string FILLOUTABLE_FIELD_ONLY = "filloutableOnly";

        public List<int> FieldIdSelected { get; set; }
        public string[] ElementSelected { get; set; }
        public bool IncludeFilloutableFieldOnly { get; set; }

        public FieldDefinitionOptions()
        {}

        public FieldDefinitionOptions(List<int> fieldIdSelected, string[] elementSelected, bool includeFilloutableFieldOnly) : this()
        {
            this.FieldIdSelected = fieldIdSelected;
            this.ElementSelected = elementSelected;
            this.IncludeFilloutableFieldOnly = includeFilloutableFieldOnly;
        }

        public void ProcessOptions(NameValueCollection queryParameterCollection)
        {
            // Properties are only overwritten when the collection has keys, so an empty query
            // keeps what the constructor set.
            if (queryParameterCollection!= null && queryParameterCollection.HasKeys())
            {
                // fieldId=1,2,3...
                this.FieldIdSelected = QuaraZo.Api.InternalObject.QueryParameterHandler.GetListOfValueAsInt(queryParameterCollection, FIELD_ID_List);
                this.ElementSelected = QuaraZo.Api.InternalObject.QueryParameterHandler.GetListOfValueAsString(queryParameterCollection, ELEMENT);
                // True only when the parameter is exactly "1".
                this.IncludeFilloutableFieldOnly = QuaraZo.Api.InternalObject.QueryParameterHandler.GetSingleValueAsBoolean(queryParameterCollection, FILLOUTABLE_FIELD_ONLY);
            }
        }
    }

    public class FormOptions : IParameterOptions
    {
        public const string ELEMENT = "element";

        public string[] ElementsSelected { get; set; }

        public void ProcessOptions(NameValueCollection queryParameterCollection)
        {
            if (queryParameterCollection != null && queryParameterCollection.HasKeys())
            {
                // element=xxx,xxx,xxx,xxx
                this.ElementsSelected = QuaraZo.Api.InternalObject.QueryParameterHandler.GetListOfValueAsString(queryParameterCollection, ELEMENT);
            }
        }
    }

    /// <summary>
    /// Takes the include parameter, e.g. include=fieldStructure(a,b), and sets
    /// IncludeFieldStructure and the element list through the regex helper in SubmissionOptions.
    /// </summary>
    public class RuleOptions : IParameterOptions
    {
        public const string INCLUDE = "include"; 
        public const string FIELD_STRUCTURE = "fieldStructure";

        public bool IncludeFieldStructure { get; set; }
        /// <summary>
        /// A field rather than a property because it is passed as an out argument.
        /// </summary>
        public string[] FieldStructureElement;

        public void ProcessOptions(NameValueCollection queryParameterCollection)
        {
            // include=fieldStructure(xxx,xxx,xxx)
            string includeString = QuaraZo.Api.InternalObject.QueryParameterHandler.GetSingleValueAsString(queryParameterCollection, INCLUDE);
            this.IncludeFieldStructure = SubmissionOptions.GetBooleanAndStringListViaRegex(includeString, FIELD_STRUCTURE, out this.FieldStructureElement);
        }
    }

    /// <summary>
    /// Parses fieldId, plus the include parameter for the routing and fieldStructure flags. The
    /// include string is read once and reused for both flags.
    /// </summary>
    public class SubmissionOptions : IParameterOptions
    {
        // parameter name
        public const string INCLUDE = "include";
        public const string FIELD_ID_List = "fieldId";
        public const string ROUTING_DATA = "routing";
        public const string FIELD_STRUCTURE = "fieldStructure";

        public List<int> FieldIdSelected { get; set; }
        public bool IncludeFieldStructure { get; set; }
        public bool IncludeRoutingData { get; set; }
        
        // in response output format
        public string[] FieldStructureElement;
        public void ProcessOptions(NameValueCollection queryParameterCollection)
        {
            // fieldId=1,2,3...
            this.FieldIdSelected = QuaraZo.Api.InternalObject.QueryParameterHandler.GetListOfValueAsInt(queryParameterCollection, FIELD_ID_List);
            // include=routingData,fieldStructure[xxx,xxx,xxx]
            string includeString;
            // Case-insensitive substring test for "routing" in include; the raw include value
            // comes back through includeString for the next step.
            this.IncludeRoutingData = QuaraZo.Api.InternalObject.QueryParameterHandler.GetSingleValueAsBoolean(queryParameterCollection, INCLUDE, out includeString, ROUTING_DATA);
            this.IncludeFieldStructure = GetBooleanAndStringListViaRegex(includeString, FIELD_STRUCTURE, out this.FieldStructureElement);
        }

        // give sourceStirng, let system decide if given sourceString contains parameterName and will assign extracted attribute/element to targetStringList
        // @if sourceString contains parameterName => true,  contains parameterName(xxx,xxx,xxx)=> targetStringList = [xxx, xxx, xxx]
        // @if sourceString contains parameterName                                             => true,  targetStringList = null
        // @if sourceString does not contains parameterName                                    => false, targetStringList = null
        public static bool GetBooleanAndStringListViaRegex(string sourceString, string parameterName, out string[] targetStringList)
        {
            // The first check is a case-insensitive substring test. The regex then needs the name
            // followed by a parenthesised list that has no nested parentheses. Example:
            // sourceString "routing,fieldStructure(name,type)" with parameterName "fieldStructure"
            // matches "name,type", fills ["name", "type"] and returns true.
            if (sourceString != null && sourceString.IndexOf(parameterName, StringComparison.OrdinalIgnoreCase) != -1)
            {
                // parameterName goes into the pattern as it is, so any regex metacharacters in it
                // would take effect.
                Regex rg1 = new Regex(@"(?<=" + parameterName + @"\()[^\(\)]+(?=\))", RegexOptions.IgnoreCase);            
                Match match = rg1.Match(sourceString);
                if (match.Success)
                {
                    string matchString = match.ToString();
                    targetStringList = matchString.Split(',');
                }
                else
                {
                    targetStringList = null;
                }

                return true;
            }
            targetStringList = null;
            return false;   
        }
    }  
}

namespace QuaraZo.Api.InternalObject
{
    /// <summary>
    /// Tokens compared against format strings and header values.
    /// </summary>
    public class BasicConstant
    {
        public const string JSON = "json";
        public const string XML = "xml";
        public const string ACCESSTOKEN = "AccessToken";
        public const string DOUBLE_HYPHEN = "--";
    }
    public class LfHttpHeader
    {
        /// <summary>
        /// Composite-format templates for String.Format, with the value in slot {0}.
        /// </summary>
        public const string CONTENT_ID_WITH_PLACEHOLDER = "Content-Id:{0}";
        public const string CONTENT_LENGTH_WITH_PLACEHODER = "Content-Length:{0}";
    }
    public class LfHttpHeaderVal
    {
        public const string JSON_APP = "application/json";
        public const string JSON_TXT = "text/json";
        public const string XML_TXT = "text/xml";
        public const string XML_APP = "application/xml";
    }
    public static class PropertyHelper
    {
        /// <summary>
        /// True when the DataMember name of the selected member is in componentList, compared with
        /// exact, case-sensitive string equality. Obj only lets this be called as an extension
        /// method.
        /// </summary>
        public static bool IsSelected<T, TValue>(this T Obj, Expression<Func<T, TValue>> expression, string[] componentList)
        {
            return componentList.Contains(GetDataMemberName(expression));
        }

        public static string GetDataMemberName<T, TValue>(Expression<Func<T, TValue>> value)
        {        
            // Expects a lambda that is a direct member access such as x => x.Prop, and takes the
            // Name of its first DataMemberAttribute.
            var memberExpression = value.Body as MemberExpression;
            var propertyAttribute = memberExpression.Member.GetCustomAttributes(typeof(System.Runtime.Serialization.DataMemberAttribute), true);
            return ((System.Runtime.Serialization.DataMemberAttribute)propertyAttribute[0]).Name;  
        }

        public static string GetDataContractName<T>(this T Obj)
        {
            // Reads the DataContractAttribute from the runtime type of Obj, inherited ones
            // included, and returns its Name.
            var objAttribute = Obj.GetType().GetCustomAttributes(typeof(System.Runtime.Serialization.DataContractAttribute), true);
            return ((System.Runtime.Serialization.DataContractAttribute)objAttribute[0]).Name;
        }
    }

    public static class CustomDictionary
    {
        /// <summary>
        /// Reverse lookup that returns every key whose value Equals val. For a non-null dictionary
        /// the result is a lazy query, so it reflects the dictionary as it is when enumerated.
        /// </summary>
        public static IEnumerable<TKey> KeysFromValue<TKey, TValue>(this Dictionary<TKey, TValue> dict, TValue val)
        {
            if (dict == null)
            {
                return new List<TKey>();
            }
            return dict.Keys.Where(k => dict[k].Equals(val));
        }
    }

    /// <summary>
    /// XmlTextWriter that suppresses attributes whose namespace is null or the XML Schema instance
    /// namespace, for example xsi type and nil markers written by DataContractSerializer.
    /// </summary>
    public class LfXmlTextWriter : XmlTextWriter
    {
        public LfXmlTextWriter(Stream w, Encoding encoding) : base(w, encoding)
        { }

        /// <summary>
        /// Set by a suppressed WriteStartAttribute and cleared by the matching WriteEndAttribute.
        /// In between, WriteString drops the attribute value so that no stray text is written.
        /// </summary>
        bool ignoreEndAttrCall;

        public override void WriteStartAttribute(string prefix, string localName, string ns)
        {
            if (ns == null || ns == "http://www.w3.org/2001/XMLSchema-instance")
            {
                this.ignoreEndAttrCall = true;
                return;
            }

            base.WriteStartAttribute(prefix, localName, ns);
        }

        public override void WriteString(string text)
        {
            if (this.ignoreEndAttrCall)
            {
                return;
            }

            base.WriteString(text);
        }

        public override void WriteEndAttribute()
        {
            if (this.ignoreEndAttrCall)
            {
                this.ignoreEndAttrCall = false;
                return;
            }

            base.WriteEndAttribute();
        }
    }

    public abstract class WcfMessageBaseClass
    {
        protected string GetObjectSerFormatByFormat(string format)
        {
            // Substring test on an already lower-cased format, so "xml" or "XML" both give XML.
            // Any other value gives JSON.
            if (format.Contains(BasicConstant.XML))
            {
                return BasicConstant.XML;
            }
            else
            //default case
            {
                return BasicConstant.JSON;
            }
        }

        protected string GetObjectSerFormatByHeader(string contentTypeHeader)
        {
            // Substring test so that parameters such as "application/xml; charset=utf-8" still
            // match. The caller lower-cases the header first.
            if (contentTypeHeader.Contains(LfHttpHeaderVal.XML_TXT) || contentTypeHeader.Contains(LfHttpHeaderVal.XML_APP))
            {
                return BasicConstant.XML;
            }
            else
            //the default case
            {
                return BasicConstant.JSON;
            }
        }
    }

    /// <summary>
    /// Deserializes a request body as JSON or XML depending on the incoming Content-Type. It needs
    /// a current WebOperationContext, because the constructor reads the header straight away.
    /// </summary>
    public class WcfMessageReader : WcfMessageBaseClass
    {
        private string IncomingObjectContentType { get; set; }

        protected string IncomingObjectSerFormat { get; set; }
        
        public StreamReader sr {get;set;}

        public WcfMessageReader()
        {
            GetIncomeObjectSerFormat();
        }

        protected void GetIncomeObjectSerFormat()
        {
            string lfContentHeader = WebOperationContext.Current.IncomingRequest.ContentType;
            if (string.IsNullOrEmpty(lfContentHeader))
            {
                // in case header content type is null
                IncomingObjectSerFormat = BasicConstant.JSON;
            }
            else
            {
                // in case header content type given
                IncomingObjectSerFormat = GetObjectSerFormatByHeader(lfContentHeader.ToLower());
            }
        }

        public T ReadObject<T>(Stream stream)
        {
            // Falls back to the header again if the format was never set.
            if (string.IsNullOrEmpty(this.IncomingObjectSerFormat))
            {
                GetIncomeObjectSerFormat();
            }

            if (this.IncomingObjectSerFormat.Equals(BasicConstant.JSON))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
            else
            {
                var serializer = new DataContractSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }
        /// <summary>
        /// Reads the whole body as URL-encoded form data. It returns null for a null stream or an
        /// empty body. The StreamReader is kept in sr and is not disposed here.
        /// </summary>
        public NameValueCollection GetFormData(Stream stream)
        {
            if (stream != null)
            {
                sr = new StreamReader(stream);
                string s = sr.ReadToEnd();
                if (!string.IsNullOrEmpty(s))
                {
                    return HttpUtility.ParseQueryString(s);
                }
                return null;
            }
            return null;
        }
    }

    /// <summary>
    /// Serializes a response object as JSON or XML and sets the matching response Content-Type. The
    /// constructor resolves the format, and a missing format gives JSON.
    /// </summary>
    public class WcfMessageWriter : WcfMessageBaseClass
    {
        public string OutgoingObjectContentType { get; set; }
        
        public string OutgoingObjectSerFormat { get; set; }
        
        public WcfMessageWriter(string format)
        {
            GetOutcomeObjectSerFormat(format);
        }

        public void GetOutcomeObjectSerFormat(string format)
        {
            // Json is the default format,no format param is json
            if (string.IsNullOrEmpty(format))
            {
                OutgoingObjectSerFormat = BasicConstant.JSON;
            }
            else
            {
                // in case format given, return format according to it
                OutgoingObjectSerFormat = GetObjectSerFormatByFormat(format.ToLower());
            }
        }

        /// <summary>
        /// Copies whatever OutgoingObjectContentType currently holds, so call it after WriteObject
        /// has set the type.
        /// </summary>
        public void WriteHeaderForOutcomeObject()
        {
            WebOperationContext.Current.OutgoingResponse.ContentType = this.OutgoingObjectContentType;
        }

        /// <summary>
        /// Writes into a new MemoryStream and returns it without changing its position. Passing
        /// updateHeader false leaves the response header to the caller.
        /// </summary>
        public Stream WriteObject<T>(T objectToSerialize, bool updateHeader=true)
        {
            MemoryStream completeMessageStream = new MemoryStream();
            if (this.OutgoingObjectSerFormat.Equals(BasicConstant.JSON))
            {                
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(completeMessageStream, objectToSerialize);
                this.OutgoingObjectContentType = LfHttpHeaderVal.JSON_APP;
            }
            else if (this.OutgoingObjectSerFormat.Equals(BasicConstant.XML))
            {
                DataContractSerializer ser = new DataContractSerializer(typeof(T));

                // UTF-8 without a byte-order mark. The custom writer strips the suppressed
                // attributes, and Flush pushes buffered output into the stream before it is
                // returned.
                LfXmlTextWriter writer = new LfXmlTextWriter(completeMessageStream, new UTF8Encoding(false));
                ser.WriteObject(writer, objectToSerialize);
                writer.Flush();

                this.OutgoingObjectContentType = LfHttpHeaderVal.XML_TXT;
            }
            
            if (updateHeader)
            {
                WriteHeaderForOutcomeObject();
            }
            return completeMessageStream;
        }
    }

    /// <summary>
    /// Static readers for query parameters. Lists are comma-separated, and a missing parameter
    /// gives null, 0 or false.
    /// </summary>
    public class QueryParameterHandler
    {
        // @if parameter given=>its value, otherwise=>null
        public static string GetSingleValueAsString(NameValueCollection queryParameterCollection, string parameterName)
        {
            if (queryParameterCollection[parameterName] != null)
            {
                return queryParameterCollection[parameterName];
            }
            return null;
        }

        // @if parameter given=>its value as integer, otherwise=>0
        public static int GetSingleValueAsInt(NameValueCollection queryParameterCollection, string parameterName)
        {
            if (queryParameterCollection[parameterName] != null)
            {
                // int.Parse throws FormatException for a non-numeric value.
                return int.Parse(queryParameterCollection[parameterName]);
            }
            return 0;
        }

        // get all query parameter value as object, eg. fieldId=x,x,x (will return [x, x, x] as array of string)
        public static string[] GetListOfValueAsString(NameValueCollection queryParameterCollection, string parameterName)
        {
            string value = GetSingleValueAsString(queryParameterCollection, parameterName);
            if (value != null)
            {
                // No trimming is done, and empty items are kept: "a,,b" gives ["a", "", "b"].
                return value.Split(',');
            }
            return null;
        }

        // get all query parameter value as object, eg. fieldId=x,x,x (will return [x, x, x] as array of integer)
        public static List<int> GetListOfValueAsInt(NameValueCollection queryParameterCollection, string parameterName)
        {
            string valueString = GetSingleValueAsString(queryParameterCollection, parameterName);
            if (valueString != null)
            {
                string[] valueArray = valueString.Split(',');
                List<int> result = new List<int>();
                foreach (var value in valueArray)
                {
                    // Each item must be an integer, so "1,,2" or "1, x" makes int.Parse throw.
                    result.Add(int.Parse(value));
                }
                return result;
            }
            return null;
        }

        // @if parameter does not contain parameterValue=>false, otherwise=>true
        public static bool GetSingleValueAsBoolean(NameValueCollection queryParameterCollection, string parameterName, string value = null)
        {
            string s;
            return GetSingleValueAsBoolean(queryParameterCollection, parameterName, out s, value);
        }

        // @if value is null=>true when parameter equals "1"; otherwise=>true when parameter contains value
        public static bool GetSingleValueAsBoolean(NameValueCollection queryParameterCollection, string parameterName, out string parameterValueString, string value=null)
        {
            parameterValueString = GetSingleValueAsString(queryParameterCollection, parameterName);
            if (parameterValueString != null)
            {
                if (value == null)
                {
                    // Without value, only the exact string "1" counts as true; "true" or "yes"
                    // give false.
                    if (parameterValueString == "1")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                // With value, this is a case-insensitive substring test:
                // include=Routing,fieldStructure with value "routing" gives true.
                if (parameterValueString.IndexOf(value, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }

    public class MultipartWriter
    {
        public void WriteBinaryForMultipart(Stream st)
        {
        }
    }

}   // QuaraZo.Api.InternalObject

namespace QuaraZo.Api.DataContract
{
    [DataContract(Namespace = "")]
    public partial class BaseModel
    {
        /// <summary>
        /// Entity context for data access. BPData assigns it inside a using block, so after such a
        /// call it refers to a disposed context.
        /// </summary>
        public FormsEntities _DB { get; set;}
        public IEntityContext _AppContext { get; set; }
        /// <summary>
        /// Must be assigned before HandleQueryParameterCollection runs, which then calls
        /// ProcessOptions on it.
        /// </summary>
        public QuaraZo.Api.Models.ParameterOptions.IParameterOptions parameterOptions { get; set; }
        public bool HasParameterOptions { get; set;}
        public void HandleQueryParameterCollection(NameValueCollection queryParameterCollection)
        {
            // Options are processed only when the query has more than one key, so a single-key
            // query leaves HasParameterOptions false and the options untouched.
            if (queryParameterCollection != null && queryParameterCollection.HasKeys() && queryParameterCollection.Keys.Count>1)
            {
                parameterOptions.ProcessOptions(queryParameterCollection);
                HasParameterOptions = true;
            }
        }
    }

    [DataContract(Name = "BPData", Namespace = "")]
    public partial class BPData : BaseModel
    {
        /// <summary>
        /// Keys of the dictionary filled by the out overload of GetBPDataBySubmissionId.
        /// </summary>
        public const string SubmissionDataKey_Initiator = "Initiator";
        public const string SubmissionDataKey_Action = "Action";
        public const string SubmissionDataKey_Comment = "Comment";
        public const string SubmissionDataKey_Submitter = "Submitter";
        public const string SubmissionDataKey_CreationDate = "CreationDate";
        public const string SubmissionDataKey_StartDate = "StartDate";
        public int MainInstanceId { get; set; }
        public int SubmissionId { get; set; }
        public int ProcessId { get; set; }
        public string Initiator { get; set; }
        // output format
        public XmlDocument GetBPDataBySubmissionId()
        {
            // The context is disposed when the block ends, and the submission must belong to
            // MainInstanceId as well as match SubmissionId.
            using (_DB = new FormsEntities())
            {
                cf_submissions submission = _DB.cf_submissions.Include("cf_bp_main_instances").Where(s => (s.submission_id == this.SubmissionId && s.bp_instance_id == this.MainInstanceId)).FirstOrDefault();
                
                if (submission == null)
                {
                    throw new Exception("Submission cannot be found by given submission id");
                }
                // process_id is nullable on form submissions, so the cast throws when it is null.
                // The else branch casts any other submission to cf_data_submissions.
                if (submission is cf_form_submissions)
                {
                    this.ProcessId = (int)((cf_form_submissions)submission).process_id;
                }
                else
                {
                    this.ProcessId = ((cf_data_submissions)submission).process_id;
                }
                this.Initiator = submission.cf_bp_main_instances.initiator;
                // Uses ProcessId and Initiator, which are set just above as side effects on this
                // object.
                return XMLGenerator.GetLatestDataBySubmission(this.MainInstanceId, this.ProcessId, 0, this.SubmissionId, this.Initiator, false).ToXmlDocument();
            }
        }

        public XmlDocument GetBPDataBySubmissionId(out IDictionary<string,string> submissionData)
        {
            using (_DB = new FormsEntities())
            {
                cf_submissions submission = _DB.cf_submissions.Include("cf_bp_main_instances").Where(s => (s.submission_id == this.SubmissionId && s.bp_instance_id == this.MainInstanceId)).FirstOrDefault();

                if (submission == null)
                {
                    // Both ids go into Exception.Data so that handlers can report which lookup
                    // failed.
                    Exception ex = new Exception("Submission cannot be found by given submission id");
                    ex.Data["SubmissionId"] = this.SubmissionId;
                    ex.Data["MainInstanceId"] = this.MainInstanceId;
                    throw ex;
                }
                if (submission is cf_form_submissions)
                {
                    this.ProcessId = (int)((cf_form_submissions)submission).process_id;
                }
                else
                {
                    this.ProcessId = ((cf_data_submissions)submission).process_id;
                }
                this.Initiator = submission.cf_bp_main_instances.initiator;

                submissionData = new Dictionary<string, string>();
                submissionData[SubmissionDataKey_Initiator] = this.Initiator;
                submissionData[SubmissionDataKey_Action] = submission.action;
                submissionData[SubmissionDataKey_Comment] = submission.comment;
                submissionData[SubmissionDataKey_Submitter] = submission.created_by;
                // Dates use the invariant culture, so the strings do not change with the server's
                // locale.
                submissionData[SubmissionDataKey_CreationDate] = submission.date_created.ToString(CultureInfo.InvariantCulture);
                // StartDate is added only when the main instance has a start date, so readers of
                // the dictionary must allow for a missing key.
                if (submission.cf_bp_main_instances.start_date != null)
                {
                    submissionData[SubmissionDataKey_StartDate] = submission.cf_bp_main_instances.start_date.Value.ToString(CultureInfo.InvariantCulture);
                }
                
                return XMLGenerator.GetLatestDataBySubmission(this.MainInstanceId, this.ProcessId, 0, this.SubmissionId, this.Initiator, false).ToXmlDocument();
            }
        }
    }
}
