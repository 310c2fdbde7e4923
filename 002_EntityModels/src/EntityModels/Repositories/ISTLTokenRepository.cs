/*
 * Creates an access token, optionally with a value, and a pair of PDF token Guids returned through
 * out parameters.
 */
using System;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ISTLTokenRepository : IEntityRepository<cf_stl_access_tokens>
    {
        cf_stl_access_tokens GenerateToken(string val = null);
        void GeneratePdfTokens(string val, out Guid token1, out Guid token2);
    }
}
