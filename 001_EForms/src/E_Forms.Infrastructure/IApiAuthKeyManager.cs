/*
 * Declares how bypass keys are registered and then checked by Guid.
 */
namespace E_Forms.Infrastructure
{
    using System;

    public interface IApiAuthKeyManager
    {
        void AddBypassKey(Guid key);

        bool IsBypassKeyValid(Guid key);
    }
}
