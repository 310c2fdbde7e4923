using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Short-lived access tokens, each a new guid that carries a value.
    /// </summary>
    public class STLTokenRepository : BaseRepository<cf_stl_access_tokens>, ISTLTokenRepository
    {
        public STLTokenRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public cf_stl_access_tokens GenerateToken(string val = null)
        {
            var token = new cf_stl_access_tokens
            {
                token = Guid.NewGuid(),
                value = val
            };
            Set.Add(token);
            return token;
        }

        /// <summary>Two tokens for the same value (the PDF and its download).</summary>
        public void GeneratePdfTokens(string val, out Guid token1, out Guid token2)
        {
            token1 = GenerateToken(val).token;
            token2 = GenerateToken(val).token;
        }
    }
}
