/*
 * Checks that cf_download_authkey.Get returns a key's row only while its expiry date lies in the
 * future. It returns null for an expired key and for a key that was never stored.
 */
using System;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>A download auth key lets a chart page be fetched only until it expires.</summary>
    public class DownloadAuthKeyTests
    {
        [Fact]
        public void AKeyIsAcceptedUntilItExpires()
        {
            string live = Guid.NewGuid().ToString(), expired = Guid.NewGuid().ToString();
            using (var db = new LFFormsEntities())
            using (var app = new EntityContext(db))
            {
                // Expiry dates five minutes either side of now, so the small amount of time the
                // test takes cannot move either key across its expiry.
                db.cf_download_authkey.Add(new cf_download_authkey { authkey = live, expiry_date = DateTime.UtcNow.AddMinutes(5) });
                db.cf_download_authkey.Add(new cf_download_authkey { authkey = expired, expiry_date = DateTime.UtcNow.AddMinutes(-5) });
                db.SaveChanges();

                Assert.NotNull(cf_download_authkey.Get(app, live));
                Assert.Null(cf_download_authkey.Get(app, expired));
                Assert.Null(cf_download_authkey.Get(app, "no such key"));
            }
        }
    }
}
