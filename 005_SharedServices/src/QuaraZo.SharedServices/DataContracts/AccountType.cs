namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// Kind of account an <see cref="AccountDC"/> describes.
    /// </summary>
    public enum AccountType
    {
        user,
        usergroup
    }
}
