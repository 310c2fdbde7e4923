/*
 * Lets option objects configure themselves from query-string parameters.
 */
namespace QuaraZo.Api.Models.ParameterOptions
{
    using System.Collections.Specialized;

    public interface IParameterOptions
    {
        void ProcessOptions(NameValueCollection queryParameterCollection);
    }
}
