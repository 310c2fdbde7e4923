/*
 * Builds unsaved entity objects that describe process data for a tenant: the root process entity,
 * empty custom entities, the built-in Address and Geolocation system entities, and copies of
 * existing entities. Each entity is namespaced by the tenant's id as a string and is linked to the
 * tenant, and all but the root one to a top-level process. Member objects come from the shared
 * MemberFactory instance, and each new member is told its owning entity. A single lazily created
 * instance is reached through Current, and the member names for the system entities are held as
 * instance fields.
 */
using System;
using System.Linq;

namespace QuaraZo.EntityModels.Factories
{
    public class EntityFactory : IEntityFactory, IDisposable
    {
        internal EntityFactory()
        {
        }

        private static EntityFactory _EntityFactory { get; set; }

        private static readonly object locker = new object();

        public static EntityFactory Current
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both passed the outer check from each
                // building an instance.
                if (_EntityFactory == null)
                {
                    lock (locker)
                    {
                        if (_EntityFactory == null)
                        {
                            _EntityFactory = new EntityFactory();
                        }
                    }
                }
                return _EntityFactory;
            }
        }

        /// <summary>
        /// Root process entity of type ProcessDefault for the tenant; no top_level_process is set,
        /// since it is itself the root.
        /// </summary>
        public entity CreateRootProcessEntity(cf_tenants tenant)
        {
            // root process parameters
            var ret = new entity();

            ret.name = "";
            ret.@namespace = tenant.tenant_id.ToString();
            ret.type = entity_type.ProcessDefault;
            ret.is_deleted = false;
            ret.tenant = tenant;

            // root process underlying fields
            var rootProcessId = MemberFactory.Current.CreateComplexMember("", "Process_Instance_Id", ret, null);
            rootProcessId.entity_associated = ret;

            return ret;
        }

        /// <summary>
        /// Returns a Custom entity with no members; callers add members afterwards.
        /// </summary>
        public entity CreateComplexEntity(string name, cf_tenants tenant, cf_bp_processes rootProcess)
        {
            var ret = new entity()
            {
                name = name,
                @namespace = tenant.tenant_id.ToString(),
                type = entity_type.Custom,
                is_deleted = false,
                tenant = tenant,
                top_level_process = rootProcess
            };

            return ret;
        }

        /// <summary>
        /// Builds one of the predefined System entities by kind; every member is a primitive
        /// created through MemberFactory and added to the entity's members collection.
        /// </summary>
        public entity CreateDefaultEntity(base_entity type, cf_tenants tenant, cf_bp_processes rootProcess)
        {
            switch (type)
            {
                case base_entity.Address:
                    {
                        var ret = new entity();
                        ret.name = this.name_Address;
                        ret.@namespace = tenant.tenant_id.ToString();
                        ret.type = entity_type.System;
                        ret.is_deleted = false;
                        ret.tenant = tenant;
                        ret.top_level_process = rootProcess;

                        var mfactory = MemberFactory.Current;
                        // The first two Address members pass a spaced string as the second
                        // argument, while the other four pass the member name twice.
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Address_Inner_Address, "Address 1", primitive_type.Text, ret, null));
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Address_Inner_Address2, "Address 2", primitive_type.Text, ret, null));
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Address_Inner_City, this.name_Address_Inner_City, primitive_type.Text, ret, null));
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Address_Inner_State, this.name_Address_Inner_State, primitive_type.Text, ret, null));
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Address_Inner_Postal, this.name_Address_Inner_Postal, primitive_type.Text, ret, null));
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Address_Inner_Country, this.name_Address_Inner_Country, primitive_type.Text, ret, null));
                        return ret;
                    }
                case base_entity.Geolocation:
                    {
                        var ret = new entity();
                        ret.name = this.name_Geolocation;
                        ret.@namespace = tenant.tenant_id.ToString();
                        ret.type = entity_type.System;
                        ret.is_deleted = false;
                        ret.tenant = tenant;
                        ret.top_level_process = rootProcess;

                        var mfactory = MemberFactory.Current;
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Geolocation_Inner_Latitude, this.name_Geolocation_Inner_Latitude, primitive_type.Float, ret, null));
                        ret.members.Add(mfactory.CreatePrimitiveMember(this.name_Geolocation_Inner_Longitude, this.name_Geolocation_Inner_Longitude, primitive_type.Float, ret, null));
                        return ret;
                    }
                // Any base_entity value other than Address or Geolocation throws with the message
                // DefaultEntityNotKnown.
                default:
                    throw new Exception("DefaultEntityNotKnown");
            }
        }

        /// <summary>
        /// This is the function for duplicating an entity into another one.
        /// </summary>
        /// <param name="source">dulicating source</param>
        /// <returns>new entity</returns>
        public entity DuplicateEntity(entity source, IEntityContext appContext)
        {
            entity newEntity = new entity();
            newEntity.name = source.name;
            newEntity.@namespace = source.@namespace;
            newEntity.type = source.type;
            newEntity.is_deleted = source.is_deleted;
            newEntity.tenant = source.tenant;
            newEntity.top_level_process = source.top_level_process;
            // The members are not copied; each one is detached from the persistence context and
            // moved to the new entity. The loop runs over a ToList copy, so it does not enumerate
            // source.members while each member's parent is being changed.
            foreach (var member in source.members.ToList())
            {
                appContext.GetPersistenceContext().ConvertToObjectContext().Detach(member);
                member.parent_entity = newEntity;
            }

            return newEntity;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Names for the system entities and their members, used as they stand by
        /// CreateDefaultEntity.
        /// </summary>
        private string name_Address = "Address";
        private string name_Address_Inner_Address = "Address1";
        private string name_Address_Inner_Address2 = "Address2";
        private string name_Address_Inner_City = "City";
        private string name_Address_Inner_State = "State";
        private string name_Address_Inner_Postal = "Postal";
        private string name_Address_Inner_Country = "Country";

        private string name_Geolocation = "Geolocation";
        private string name_Geolocation_Inner_Latitude = "Latitude";
        private string name_Geolocation_Inner_Longitude = "Longitude";
    }
}
