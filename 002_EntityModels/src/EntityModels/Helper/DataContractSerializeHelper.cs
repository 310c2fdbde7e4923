/*
 * Turns an object into the XML text made by DataContractSerializer for its compile-time type T.
 */
using System.IO;
using System.Runtime.Serialization;

namespace QuaraZo.EntityModels.Helper
{
    public class DataContractSerializeHelper
    {
        public static string DataContractSerializeObject<T>(T objectToSerialize)
        {
            using (var stream = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(stream, objectToSerialize);
                // WriteObject leaves the stream at its end, so it is rewound here; otherwise
                // ReadToEnd would return nothing.
                stream.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
