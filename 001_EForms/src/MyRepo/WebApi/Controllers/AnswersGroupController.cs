/*
 * Fetches group suggestions from the Answers server named in the options and returns the parsed
 * JSON to the caller. The scheme comes from the Answers SSL option and is prefixed to the
 * configured server value to form the request URL. When no server is configured it returns null
 * without making a request, and any failure while requesting or parsing becomes an
 * HttpClientError.
 */
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils.Exceptions;
using System.IO;
using System.Net;
using System.Web.Http;
using System;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class AnswersGroupController : MainController
    {
        public string Server { get; set; }
        public string Scheme { get; set; }

        [ActionName("DefaultWebApiAction")]
        public object Get()
        {
            object jsonClient = null;
            OptionRepository optionRepository = new OptionRepository(FormsAppContext.Current);
            Server = optionRepository.GetAnswersServerURL();
            // The SSL option picks "https:" or "http:", and the URL is built as scheme + Server +
            // path.
            Scheme = optionRepository.GetAnswersSSL() ? "https:" : "http:";
            try 
            {
                if (!string.IsNullOrEmpty(Server))
                {
                    using (StreamReader sr = new StreamReader(WebRequest.CreateHttp(new Uri(Scheme + Server + "/api/v1/embed/GroupSuggestion?query=")).GetResponse().GetResponseStream()))
                    {
                        string responseFromServer = sr.ReadToEnd();
                        // MaxJsonLength is raised to Int32.MaxValue so that a large suggestion
                        // list does not exceed the serializer's default length limit.
                        jsonClient = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue}.DeserializeObject(responseFromServer); 
                    }
                }
            } 
            catch (Exception)
            {
                // Any failure while connecting, reading or deserializing is reported as the same
                // HttpClientError.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.HttpClientError, "");
            }
            return jsonClient;
        }
    }
}
