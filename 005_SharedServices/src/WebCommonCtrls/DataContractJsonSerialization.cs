using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WebCommonCtrls
{
    /// <summary>
    /// Turns objects into JSON and back by a type known to the caller.
    /// </summary>
    public interface IJsonSerialization
    {
        /// <summary>The JSON of <paramref name="value"/>, serialized as <paramref name="type"/>.</summary>
        string SerializeObject(Type type, object value);

        /// <summary>The object of <paramref name="type"/> that <paramref name="json"/> holds.</summary>
        object DeserializeObject(Type type, string json);
    }

    /// <summary>
    /// JSON of data contracts by the data contract serializer: members by their DataMember names, and the
    /// "__type" hints by which a member of a base type (e.g. a process step's FlowObject) comes back as its
    /// own subtype.
    /// </summary>
    public class DataContractJsonSerialization : IJsonSerialization
    {
        /// <inheritdoc/>
        public string SerializeObject(Type type, object value)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(type);
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <inheritdoc/>
        public object DeserializeObject(Type type, string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(type);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream);
            }
        }
    }
}
