/*
 * Extends the Web API JSON formatter. Both read and write overrides pass every call straight to
 * the base class, so serialization behaves exactly like the standard JsonMediaTypeFormatter.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Net;

namespace E_Forms.WebApi.InternalObjects
{
    public  class LFFormsJsonMediaTypeFormatter : JsonMediaTypeFormatter
    {
        public override Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
        {
            return base.ReadFromStreamAsync(type, readStream, content, formatterLogger);
        }

        public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
        {
            return base.WriteToStreamAsync(type, value, writeStream, content, transportContext);
        }


    }
}
