/*
 * Resolves a target type from a source type and a name.
 */
using System;
namespace E_Forms.Infrastructure {
    public interface IContainerAccessor {
        Type GetTargetType(Type sourceType, string name);
    }
}
