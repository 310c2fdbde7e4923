/*
 * Manages the web API basic-authentication credentials of one user: listing them with keys
 * decrypted, generating a new access id and key pair, deleting one, and switching one on or off.
 * Each method reaches stored records through cf_api_basic_auth, using the AppContext carried by
 * the web API context. Generation limits a user to five records and retries until it finds an
 * unused access id. Keys are encrypted before they are stored and decrypted on the way out.
 */
using System;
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
    public class BasicAuthenServices : IBasicAuthenServices
    {
        /// <summary>
        /// get Basic autherized
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public virtual List<BasicAuthenDC> Get(IWebApiContext webApiContext, int userid)
        {
            // Maps each stored row to the data contract; the Key field still holds the encrypted
            // value at this point.
            var authens = cf_api_basic_auth.GetBasicAuthenByUserID(webApiContext.AppContext, userid).Select(t =>
            {
                return new BasicAuthenDC()
                {
                    AccessId = t.basic_auth_access_id,
                    Key = t.basic_auth_access_key,
                    IsActive = t.basic_auth_is_activated,
                    ID = t.basic_auth_id
                };
            }).ToList();

            //再解密
            foreach (var au in authens)
            {
                // Replaces each encrypted key with its decrypted text, so callers of Get receive
                // plain keys.
                au.Key = LFEncryptionProvider.Decrypt(au.Key);
            }

            return authens;
        }
        /// <summary>
        /// generate and post
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public virtual BasicAuthenDC GenerateAndPost(IWebApiContext webApiContext, int userid)
        {
            //个数不能大于5
            var count = cf_api_basic_auth.GetBasicAuthenByUserID(webApiContext.AppContext, userid).Count();
            // The count covers active and inactive records alike, so a user with five records in
            // any state is refused until one is deleted.
            if (count >= 5)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Web_API_Reach_Limit, 5);
            }
            //sid生成，sid不能重复，只要重复，那么就generate again
            bool save = false;
            string keyId = null;
            var random = new RandomStringGenerator();
            // Makes up to 100 attempts at a 30-character access id, checking each candidate
            // against existing records and stopping at the first one not found.
            for (int i = 0; i < 100; i++)
            {
                keyId = random.GenerateId(30);
                if (!cf_api_basic_auth.AccesIDExist(webApiContext.AppContext, keyId))
                {
                    save = true;
                    break;
                }
            }

            //失败则产生异常
            if (!save)
            {
                // Reached only when all 100 candidates already existed.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Web_API_Unique);
            }
            //产生随机的
            string key = random.Generate(30);

            //加密之后保存
            cf_api_basic_auth time = new cf_api_basic_auth()
            {
                basic_auth_id = 0,
                user_id = userid,
                basic_auth_access_key = LFEncryptionProvider.Encrypt(key),
                basic_auth_is_activated = false,
                basic_auth_access_id = keyId,
                date_created = DateTime.UtcNow
            };
            // New records are saved inactive, so the caller has to enable them through Update
            // before use.
            time.Add(webApiContext.AppContext);
            webApiContext.AppContext.Commit();
            // The key is returned in plain form, while only its encrypted form is stored.
            return new BasicAuthenDC()
            {
                AccessId = keyId,
                Key = key,
                IsActive = false,
                ID = time.basic_auth_id
            };
        }

        /// <summary>
        /// Delete the the authen
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="userid"></param>
        /// <param name="auth_id"></param>
        public virtual void Delete(IWebApiContext webApiContext, int userid, int auth_id)
        {
            // The lookup takes both the user id and the record id; a null result becomes a 404
            // response.
            var auth = cf_api_basic_auth.GetBasicAuthByUserAndId(webApiContext.AppContext, userid, auth_id);
            if (auth == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            auth.Delete(webApiContext.AppContext);
            webApiContext.AppContext.Commit();
        }

        public virtual void Update(IWebApiContext webApiContext, int userid, int authid, BasicAuthenDC authen)
        {
            var auth = cf_api_basic_auth.GetBasicAuthByUserAndId(webApiContext.AppContext, userid, authid);
            if (auth == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            bool changed = false;

            // Only the activation flag can change; a null IsActive leaves it untouched, and the
            // update time moves only when the value really differs.
            if (authen.IsActive.HasValue && auth.basic_auth_is_activated != authen.IsActive)
            {
                auth.basic_auth_is_activated = authen.IsActive.Value;
                changed = true;
            }

            if (changed)
            {
                auth.date_updated = DateTime.UtcNow;
            }

            // Saves through the entity context rather than AppContext.Commit, and runs even when
            // nothing changed.
            EntityModelHelper.GetEntityContext(webApiContext.AppContext).SaveChanges();
        }
    }
}
