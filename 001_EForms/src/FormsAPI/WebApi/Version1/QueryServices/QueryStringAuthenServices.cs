/*
 * Manages a user's query-string authentication keys stored as cf_api_query_string_auth rows,
 * following the same list, create, delete and update pattern as the OAuth consumer service, but
 * without name, email or type fields. Each new key pair gets a unique 30-character access id and a
 * 30-character secret. The secret is stored encrypted and is returned in plain text by
 * GenerateAndPost and, after decryption, by Get. New keys start inactive, and Update can only
 * switch that flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using WebCommonCtrls;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class QueryStringAuthenServices : IQueryStringAuthenServices
    {
        public virtual List<QueryStringAuthenDC> Get(IWebApiContext webApiContext, int userid)
        {
            var results = cf_api_query_string_auth.GetQueryStrAuthByUserID(webApiContext.AppContext, userid)
                .Select(t => new QueryStringAuthenDC
                {
                    AccessId = t.access_id,
                    SecretKey = t.secret,
                    IsActive = t.query_string_auth_is_activated,
                    ID = t.query_string_auth_id
                }).ToList();

            // Decrypts each secret after the projection, so the caller receives readable secrets
            // for every key returned for the user.
            foreach (var qsa in results)
            {
                qsa.SecretKey = LFEncryptionProvider.Decrypt(qsa.SecretKey);
            }

            return results;
        }


        public virtual QueryStringAuthenDC GenerateAndPost(IWebApiContext webApiContext, int userid)
        {

            // Allows up to six keys per user; a seventh request fails with ERR_API_OAUTH_MAXIMUM,
            // with 6 as its argument.
            if (cf_api_query_string_auth.GetQueryStrAuthByUserID(webApiContext.AppContext, userid).Count() >= 6)
            {
                throw LFFormsExceptionFactory.Current.NewException(
                  FormsErrorCode.ERR_API_OAUTH_MAXIMUM, 6);
            }

            // Generate unique access key id.
            string accessId = null;
            var strGenerator = new RandomStringGenerator();
            int key_gen_attempts = 0;
            // Up to 100 random 30-character ids are tried until AccesIDExist reports one unused;
            // if all 100 are taken, ERR_UNEXPECTED_FAILURE is thrown and nothing is saved.
            for (key_gen_attempts = 0; key_gen_attempts < 100; key_gen_attempts++)
            {
                accessId = strGenerator.GenerateId(30);
                if (!cf_api_query_string_auth.AccesIDExist(webApiContext.AppContext, accessId))
                {
                    // Key is unique.
                    break;
                }
            }

            if (key_gen_attempts >= 100)
            {
                // 100 attempts to generate new id failed.
                throw LFFormsExceptionFactory.Current.NewException(
                    FormsErrorCode.ERR_UNEXPECTED_FAILURE);
            }

            // Generate Encrypted Secret Key
            string secretKey = strGenerator.Generate(30);

            // Add the query string authentication record.
            var newqsa = new cf_api_query_string_auth
            {
                query_string_auth_id = 0,
                user_id = userid,
                access_id = accessId,
                secret = LFEncryptionProvider.Encrypt(secretKey),
                query_string_auth_is_activated = false,
                date_created = System.DateTime.UtcNow
            };

            // Commit saves the row before query_string_auth_id is read into the response.
            newqsa.Add(webApiContext.AppContext);
            webApiContext.AppContext.Commit();

            // Return the generated access key and secret.
            return new QueryStringAuthenDC
            {
                AccessId = accessId,
                SecretKey = secretKey,
                IsActive = false,
                ID = newqsa.query_string_auth_id
            };
        }

        public virtual void Delete(IWebApiContext webApiContext, int userid, int qsaid)
        {
            var qsa = cf_api_query_string_auth.GetQueryStrAuthByUserAndId(webApiContext.AppContext, userid, qsaid);
            // Answers with 404 Not Found when no key with this id is found for this user.
            if (qsa == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            qsa.Delete(webApiContext.AppContext);
            webApiContext.AppContext.Commit();
        }

        public virtual void Update(IWebApiContext webApiContext, int userid, int qsaid, QueryStringAuthenDC qsa)
        {

            cf_api_query_string_auth origqsa = cf_api_query_string_auth.GetQueryStrAuthByUserAndId(webApiContext.AppContext, userid, qsaid);
            if (origqsa == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            bool changesMade = false;

            // A null IsActive leaves the flag alone; only a value different from the stored one
            // sets changesMade and with it date_updated.
            if (qsa.IsActive != null && origqsa.query_string_auth_is_activated != qsa.IsActive)
            {
                origqsa.query_string_auth_is_activated = (bool)qsa.IsActive;
                changesMade = true;
            }

            // The save below runs whether or not changesMade is set.
            if (changesMade)
            {
                origqsa.date_updated = System.DateTime.UtcNow;
            }

            // Update the database
            EntityModelHelper.GetEntityContext(webApiContext.AppContext).SaveChanges();

        }
    }
}
