namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The value type of a data member (column member.member_type_id) as the web application's view models name it;
    /// the values are those of <see cref="primitive_type"/>.
    /// </summary>
    public enum DataMemberType
    {
        String = primitive_type.text
    }
}
