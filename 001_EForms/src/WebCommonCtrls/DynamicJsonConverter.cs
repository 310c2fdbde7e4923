/*
 * Converts the JSON that JavaScriptSerializer has parsed into dynamic objects that are only read.
 * Deserialize wraps the top-level dictionary in a DynamicJsonObject. Each member or string-index
 * read then wraps its value on the spot through Wrap, so nested objects and arrays become wrappers
 * only when they are reached. Serialization is refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Web.Script.Serialization;

namespace WebCommonCtrls
{
    /// <summary>
    /// Lets <see cref="JavaScriptSerializer"/> read JSON as <c>dynamic</c>: <c>Deserialize(json, typeof(object))</c>
    /// gives an object whose members are the JSON's properties (a missing one is null), whose objects are such
    /// objects again and whose arrays are lists of them.
    /// </summary>
    public class DynamicJsonConverter : JavaScriptConverter
    {
        /// <inheritdoc/>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }
            // Any other requested type gets null, though SupportedTypes lists only object.
            return type == typeof(object) ? new DynamicJsonObject(dictionary) : null;
        }

        /// <inheritdoc/>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            throw new NotSupportedException("DynamicJsonConverter only reads JSON.");
        }

        /// <inheritdoc/>
        public override IEnumerable<Type> SupportedTypes
        {
            // Registering the converter therefore affects only deserialization to object.
            get { return new ReadOnlyCollection<Type>(new List<Type>(new[] { typeof(object) })); }
        }

        private sealed class DynamicJsonObject : DynamicObject
        {
            private readonly IDictionary<string, object> _Dictionary;

            public DynamicJsonObject(IDictionary<string, object> dictionary)
            {
                _Dictionary = dictionary;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                object value;
                // Returning true even for a missing key makes the member read as null instead of
                // failing with a binder error.
                result = _Dictionary.TryGetValue(binder.Name, out value) ? Wrap(value) : null;
                return true;
            }

            public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
            {
                object value;
                // Only a single string index is looked up, as in obj["name"]; a number, several
                // indexes or a missing key all read as null.
                result = indexes.Length == 1 && indexes[0] is string && _Dictionary.TryGetValue((string)indexes[0], out value) ? Wrap(value) : null;
                return true;
            }

            /// <summary><c>GetDictionary()</c>: the object's properties by name (objects and arrays in them read as above).</summary>
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                if (binder.Name == "GetDictionary" && args.Length == 0)
                {
                    // Builds a new dictionary on each call, wrapping every value.
                    result = _Dictionary.ToDictionary(p => p.Key, p => Wrap(p.Value));
                    return true;
                }
                // Other method calls fall to DynamicObject, which returns false, so the call fails
                // at run time.
                return base.TryInvokeMember(binder, args, out result);
            }

            public override IEnumerable<string> GetDynamicMemberNames()
            {
                // The keys are returned exactly as they appear in the parsed JSON.
                return _Dictionary.Keys;
            }

            private static object Wrap(object value)
            {
                IDictionary<string, object> dictionary = value as IDictionary<string, object>;
                if (dictionary != null)
                {
                    return new DynamicJsonObject(dictionary);
                }
                // An array arrives as a list (IList) and becomes a new List<object> whose items
                // are wrapped in turn, so nested arrays and objects read the same way. Numbers,
                // strings, booleans and null pass through unchanged.
                IList array = value as IList;
                if (array != null)
                {
                    return array.Cast<object>().Select(Wrap).ToList();
                }
                return value;
            }
        }
    }
}
