namespace QuaraZo.EntityModels.Factories
{
    /// <summary>
    /// Makes the members of variable entities.
    /// </summary>
    public class MemberFactory
    {
        internal MemberFactory()
        {
        }

        private static MemberFactory _MemberFactory { get; set; }

        private static readonly object locker = new object();

        public static MemberFactory Current
        {
            get
            {
                if (_MemberFactory == null)
                {
                    lock (locker)
                    {
                        if (_MemberFactory == null)
                        {
                            _MemberFactory = new MemberFactory();
                        }
                    }
                }
                return _MemberFactory;
            }
        }

        /// <summary>
        /// A member of the entity that holds a value of the given primitive type (a list of them when
        /// <paramref name="multiplicity"/> is given).
        /// </summary>
        public member CreatePrimitiveMember(string name, string displayName, primitive_type type, entity parent, int? multiplicity)
        {
            return new member
            {
                name = name,
                display_name = displayName,
                member_type_id = (int)type,
                parent_entity = parent,
                multiplicity = multiplicity,
                is_deleted = false
            };
        }

        /// <summary>
        /// A member of the entity whose value is a whole entity (the caller sets which, in entity_associated),
        /// a list of them when <paramref name="multiplicity"/> is given.
        /// </summary>
        public member CreateComplexMember(string name, string displayName, entity parent, int? multiplicity)
        {
            return new member
            {
                name = name,
                display_name = displayName,
                parent_entity = parent,
                multiplicity = multiplicity,
                is_deleted = false
            };
        }
    }
}
