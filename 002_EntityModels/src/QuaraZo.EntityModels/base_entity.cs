namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The built-in kinds of variable entity that the entity factory makes with their default members.
    /// </summary>
    public enum base_entity
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 names no kind.
        /// </summary>
        Address = 1,
        Geolocation = 2
    }
}
