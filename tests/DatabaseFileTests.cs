/*
 * Checks that two FormsEntities opened with different connection strings for one file, in a fresh
 * temporary folder, share their data. Committed rows written through either string are seen by the
 * other. The GUID, the millisecond part of the timestamp and the bytes of a row come back
 * unchanged, and a row saved inside a transaction that was rolled back is not seen afterwards.
 */
using System;
using System.IO;
using System.Linq;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The database kept in a file, as the web application and the routing engine service share it.</summary>
    public class DatabaseFileTests
    {
        [Fact]
        public void TwoConnectionsOverOneFileSeeEachOthersCommittedRowsButNotARolledBackOne()
        {
            var folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            // Two names of one file: two databases of the stand-in, as two programs each open it.
            var web = "Data Source=" + Path.Combine(folder, "Forms.json");
            // The "." segment makes this string differ in text from web while it still names the
            // same file.
            var service = "Data Source=" + Path.Combine(folder, ".", "Forms.json");
            var unique = Guid.NewGuid();
            // A timestamp with milliseconds, so the round trip shows that sub-second precision is
            // kept.
            var created = new DateTime(2024, 2, 29, 13, 45, 7, 123);
            try
            {
                using (var db = new FormsEntities(web))
                {
                    db.file_table.Add(new file_table { unique_id = unique, file_name = "a.txt", date_created = created, file_data = new byte[] { 0, 1, 255 }, file_size = 3 });
                    db.SaveChanges();
                }
                using (var db = new FormsEntities(service))
                {
                    var kept = db.file_table.Single();
                    Assert.Equal(new object[] { unique, created, "0,1,255" }, new object[] { kept.unique_id, kept.date_created, string.Join(",", kept.file_data) });
                    using (var transaction = db.Database.BeginTransaction())
                    {
                        db.file_table.Add(new file_table { unique_id = Guid.NewGuid(), file_name = "rolled back", date_created = created });
                        db.SaveChanges();
                        // SaveChanges ran inside the transaction, so rolling back has to discard a
                        // row that was already sent.
                        transaction.Rollback();
                    }
                }
                using (var db = new FormsEntities(service))
                {
                    db.file_table.Add(new file_table { unique_id = Guid.NewGuid(), file_name = "b.txt", date_created = created });
                    db.SaveChanges();
                }
                using (var db = new FormsEntities(web))
                {
                    // Ordered by id, only the two committed names appear; the rolled-back "rolled
                    // back" row would show up here if it had been kept.
                    Assert.Equal(new[] { "a.txt", "b.txt" }, db.file_table.OrderBy(f => f.id).Select(f => f.file_name));
                }
            }
            finally
            {
                // Removes the folder and the database file inside it whether the test passed or
                // failed.
                Directory.Delete(folder, true);
            }
        }
    }
}
