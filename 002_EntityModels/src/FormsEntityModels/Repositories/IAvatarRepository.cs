namespace QuaraZo.EntityModels.Repositories
{
    /// <summary>Where the users' avatars are recorded (the user's profile names its avatar).</summary>
    public interface IAvatarRepository
    {
        /// <summary>Records the avatar <paramref name="uniqueIdentifier"/> as the user's.</summary>
        void UpdateAvatar(string sid, string uniqueIdentifier);
    }
}
