using System.Xml.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The thank-you page's documents of a submission (SubmissionXMLGenerator's, part 005, which does not know the web
    /// application's FormDataSet).
    /// </summary>
    public static class SubmissionXMLGeneratorExtensions
    {
        /// <summary>
        /// The document of the values just submitted on form <paramref name="formId"/> (kept in the request, not read back
        /// from the database), with the values the submission does not save, as the user saw them.
        /// </summary>
        public static XDocument GenerateXmlFromSubmissionDataFromCache(this SubmissionXMLGenerator generator, SubmissionDataSet submissionData, int formId)
        {
            return generator.GenerateXmlFromSubmissionData(submissionData, includeIgnoredData: true);
        }

        /// <summary>
        /// <paramref name="xml"/> with the payment's values added under its root (the tokens of the thank-you message):
        /// _payment_gateway, _payment_currency, _payment_amount and _payment_sandbox, from the gateway's settings and the
        /// amount the form asked for.
        /// </summary>
        public static XDocument AppendPaymentXMLData(this SubmissionXMLGenerator generator, XDocument xml, payment_gateway paymentGatewayConfig, FormDataSet formData)
        {
            if (xml?.Root == null || paymentGatewayConfig == null)
            {
                return xml;
            }
            xml.Root.Add(new XElement("_payment_gateway", paymentGatewayConfig.gateway_type.ToString()),
                new XElement("_payment_currency", paymentGatewayConfig.currency ?? ""),
                new XElement("_payment_amount", formData?._paymentAmount ?? ""),
                new XElement("_payment_sandbox", paymentGatewayConfig.is_sandbox ? "true" : "false"));
            return xml;
        }
    }
}
