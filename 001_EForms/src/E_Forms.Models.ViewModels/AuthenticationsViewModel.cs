namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// AuthRoleOption Enum type corresponds to all AuthRole option
    /// </summary>
    public enum AuthRoleOption
    {
        /// <summary>
        /// enum for Creator role
        /// </summary>
        Creator = 0,

        /// <summary>
        /// enum for Administrator role
        /// </summary>
        Administrator = 1,

        /// <summary>
        /// enum for BasicUser role
        /// </summary>
        BasicUser = 2,

        /// <summary>
        /// enum for InheritFormGroup option
        /// </summary>
        InheritFromGroup = 3
    }
}
