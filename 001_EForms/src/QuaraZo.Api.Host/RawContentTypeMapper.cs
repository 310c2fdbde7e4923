namespace QuaraZo.Api.Host
{
    using System.ServiceModel.Channels;

    /// <summary>
    /// Used for sniffing the content type of the HTTP connection
    /// </summary>
    public class RawContentTypeMapper : WebContentTypeMapper
    {
        /// <summary>
        /// Exact, case-sensitive match, so a content type with parameters such as a charset falls
        /// to Raw.
        /// </summary>
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            if (contentType == "x-workflow/json")
            {
                return WebContentFormat.Json;
            }

            return WebContentFormat.Raw;
        }
    }
}
