namespace QuaraZo.EntityModels.Factories
{
    /// <summary>
    /// Makes the variable entities of a tenant's processes: the root process's, custom ones, the built-in
    /// kinds with their members, and copies.
    /// </summary>
    public interface IEntityFactory
    {
        entity CreateRootProcessEntity(cf_tenants tenant);
        entity CreateComplexEntity(string name, cf_tenants tenant, cf_bp_processes rootProcess);
        entity CreateDefaultEntity(base_entity type, cf_tenants tenant, cf_bp_processes rootProcess);
        entity DuplicateEntity(entity source, IEntityContext appContext);
    }
}
