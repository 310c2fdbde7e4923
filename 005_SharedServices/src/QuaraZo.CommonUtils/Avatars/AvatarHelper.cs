namespace QuaraZo.CommonUtils
{
    /// <summary>Avatar handling of the users' pictures, set up from the avatar settings option.</summary>
    public interface IAvatarHelper
    {
        /// <summary>The avatar settings (the forms option) the helper was made with.</summary>
        string Settings { get; }
    }

    public class AvatarHelper : IAvatarHelper
    {
        public AvatarHelper(string settings)
        {
            this.Settings = settings;
        }

        public string Settings { get; private set; }
    }
}
