/*
 * Manages a user's OAuth consumer records stored as cf_api_oauth rows: listing, creating, deleting
 * and editing them. Secrets are kept encrypted with LFEncryptionProvider and leave the service in
 * plain text only when Get decrypts them or when GenerateAndPost returns a newly made one. The
 * string "__NA" acts as a marker in the request contract: a name or email equal to it is not
 * written on create and leaves the stored value alone on update. Delete and Update look records up
 * by both user id and record id and answer a null result with 404 Not Found.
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
    public class OAuthServices : IOAuthServices
    {
        public virtual List<OAuthDC> Get(IWebApiContext webApiContext, int userid)
        {
            // ConsumerKey is first filled from the encrypted consumer_secret column, then replaced
            // in place with its decrypted form in the loop below.
            var results = cf_api_oauth.GetOAuthByUserID(webApiContext.AppContext, userid)
                .Select(t => new OAuthDC
                {
                    ConsumerId = t.consumer_id,
                    ConsumerKey = t.consumer_secret,
                    ID = t.oauth_id,
                    IsActive = t.oauth_is_activated,
                    ConsumerType = t.consumer_type,
                    ConsumerName = t.consumer_name,
                    ContactEmail = t.contact_email
                }).ToList();

            foreach (var auth in results)
            {
                auth.ConsumerKey = LFEncryptionProvider.Decrypt(auth.ConsumerKey);
            }

            return results;
        }

        public virtual OAuthDC GenerateAndPost(IWebApiContext webApiContext, int userid, OAuthDC auth)
        {

            // At most four consumers per user: a fifth create fails with ERR_API_OAUTH_MAXIMUM,
            // with 4 passed as the message argument. This count runs before input validation, so a
            // user at the limit gets that error even for a malformed request.
            if (cf_api_oauth.GetOAuthByUserID(webApiContext.AppContext, userid).Count() >= 4)
            {
                throw LFFormsExceptionFactory.Current.NewException(
                  FormsErrorCode.ERR_API_OAUTH_MAXIMUM, 4);
            }

            // Name and email must be non-blank and a type must be given, otherwise 406 Not
            // Acceptable; "__NA" is non-blank, so it passes this check.
            if (string.IsNullOrWhiteSpace(auth.ConsumerName) || string.IsNullOrWhiteSpace(auth.ContactEmail) || auth.ConsumerType == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotAcceptable);
            }

            // A name already reported by ConsumerNameExist is answered with 409 Conflict before
            // any id is generated.
            if (cf_api_oauth.ConsumerNameExist(webApiContext.AppContext, auth.ConsumerName))
            {
                throw new HttpResponseException(HttpStatusCode.Conflict);
            }

            // Generate unique consumer key. 
            string consumerId = null;
            var strGenerator = new RandomStringGenerator();
            int key_gen_attempts = 0;
            // Tries up to 100 random 14-character ids; the loop breaks as soon as ConsumerIDExist
            // reports one unused, leaving key_gen_attempts below 100.
            for (key_gen_attempts = 0; key_gen_attempts < 100; key_gen_attempts++)
            {
                consumerId = strGenerator.GenerateId(14);
                if (!cf_api_oauth.ConsumerIDExist(webApiContext.AppContext, consumerId))
                {
                    // Key is unique.
                    break;
                }
            }

            // Reaching 100 means every candidate was already taken; the exception is thrown before
            // any record is written.
            if (key_gen_attempts >= 100)
            {
                // 100 attempts to generate new id failed.
                throw LFFormsExceptionFactory.Current.NewException(
                    FormsErrorCode.ERR_UNEXPECTED_FAILURE);
            }

            // Generate Encrypted Consumer Secret
            string secretKey = strGenerator.Generate(32);

            // Add the oauth account.
            var newAuth = new cf_api_oauth
            {
                oauth_id = 0,
                user_id = userid,
                consumer_id = consumerId,
                consumer_secret = LFEncryptionProvider.Encrypt(secretKey),
                oauth_is_activated = false,
                consumer_type = ConsumerType.Other,
                date_created = System.DateTime.UtcNow,
                xauth_is_allowed = true
            };

            // Save Consumer Name

            if (auth.ConsumerName != "__NA")
            {
                newAuth.consumer_name = auth.ConsumerName;
            }

            // Save Contact Email
            if (auth.ContactEmail != "__NA")
            {
                newAuth.contact_email = auth.ContactEmail;
            }

            // Save Consumer Type

            if (auth.ConsumerType != null)
            {
                // The null check near the top already rejected a missing ConsumerType, so this
                // always replaces the ConsumerType.Other default set in the initializer.
                newAuth.consumer_type = (ConsumerType)auth.ConsumerType;
            }

            newAuth.Add(webApiContext.AppContext);
            // Commit saves the row before its oauth_id is copied into the response; the plain-text
            // secretKey goes back to the caller here and is stored only in encrypted form.
            webApiContext.AppContext.Commit();

            // Return the generated consumer key and secret.
            return new OAuthDC
            {
                ConsumerId = consumerId,
                ConsumerKey = secretKey,
                IsActive = false,
                ID = newAuth.oauth_id,
                ConsumerName = auth.ConsumerName,
                ConsumerType = auth.ConsumerType,
                ContactEmail = auth.ContactEmail
            };
        }

        public virtual void Delete(IWebApiContext webApiContext, int userid, int auth_id)
        {
            var auth = cf_api_oauth.GetOAuthByUserAndId(webApiContext.AppContext, userid, auth_id);
            // A null lookup means no record with this id was found for this user.
            if (auth == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            auth.Delete(webApiContext.AppContext);
            webApiContext.AppContext.Commit();
        }

        public virtual void Update(IWebApiContext webApiContext, int userid, OAuthDC authen)
        {

            cf_api_oauth auth = cf_api_oauth.GetOAuthByUserAndId(webApiContext.AppContext, userid, (int)authen.ID);
            if (auth == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            bool changesMade = false;

            // A null field in the request means leave it unchanged; only a value that differs from
            // the stored one sets changesMade.
            if (authen.IsActive != null && auth.oauth_is_activated != (bool)authen.IsActive)
            {
                auth.oauth_is_activated = (bool)authen.IsActive;
                changesMade = true;
            }

            // Name is checked for blankness and uniqueness only when it differs from the stored
            // name, so resending the current name does not produce a 409.
            if (authen.ConsumerName != "__NA" && auth.consumer_name != authen.ConsumerName)
            {
                // Update consumer name.
                if (string.IsNullOrWhiteSpace(authen.ConsumerName))
                {
                    throw new HttpResponseException(HttpStatusCode.NotAcceptable);
                }
                if (cf_api_oauth.ConsumerNameExist(webApiContext.AppContext, authen.ConsumerName))
                {
                    throw new HttpResponseException(HttpStatusCode.Conflict);
                }

                auth.consumer_name = authen.ConsumerName;
                changesMade = true;
            }

            if (authen.ConsumerType != null && auth.consumer_type != (ConsumerType)authen.ConsumerType)
            {
                auth.consumer_type = (ConsumerType)authen.ConsumerType;
                changesMade = true;
            }

            // Email changes are checked for blankness but not for uniqueness.
            if (authen.ContactEmail != "__NA" && auth.contact_email != authen.ContactEmail)
            {
                if (string.IsNullOrWhiteSpace(authen.ContactEmail))
                {
                    throw new HttpResponseException(HttpStatusCode.NotAcceptable);
                }

                auth.contact_email = authen.ContactEmail;
                changesMade = true;
            }

            // date_updated is set only when some field actually changed, but the SaveChanges call
            // below runs either way.
            if (changesMade)
            {
                auth.date_updated = System.DateTime.UtcNow;
            }

            // Update the database
            EntityModelHelper.GetEntityContext(webApiContext.AppContext).SaveChanges();

        }
    }

}
