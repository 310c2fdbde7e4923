/*
 * Builds a file_table row from the given name, content type, bytes and user, and adds it to the
 * set without saving, so the row is written on the caller's next Save.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class FileRepository : BaseRepository<file_table>, IFileRepository
    {
        public FileRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>Adds the file under a new unique id, which it returns.</summary>
        public Guid InsertNewFile(string fileName, string type, byte[] fileData, int userId)
        {
            // file_size is 0 when fileData is null; otherwise it is the byte count, so 1024 bytes
            // give 1024.
            var file = new file_table
            {
                unique_id = Guid.NewGuid(),
                file_name = fileName,
                content_type = type,
                file_data = fileData,
                file_size = fileData == null ? 0 : fileData.Length,
                created_by = userId,
                date_created = DateTime.UtcNow
            };
            Set.Add(file);
            // The id is created in code by Guid.NewGuid rather than by the database, so it is
            // known and can be returned before any Save.
            return file.unique_id;
        }
    }
}
