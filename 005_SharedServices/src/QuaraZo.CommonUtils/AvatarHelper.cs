using System;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The sizes an avatar is shown in (the default avatar handler draws Small at 28px, Regular at 40px and
    /// Badge at 200px; Original is the picture as uploaded).
    /// </summary>
    public enum AvatarSizes
    {
        Badge,
        Small,
        Regular,
        Original
    }

    /// <summary>
    /// Gives the address of a user's avatar picture.
    /// </summary>
    public interface IAvatarHelper
    {
        /// <summary>The address of <paramref name="user"/>'s avatar in the size <paramref name="size"/>.</summary>
        string GetAvatarPath(cf_users user, AvatarSizes size);
    }

    /// <summary>
    /// A user's avatar is the picture the user uploaded (the avatar upload handler stores it in the file table
    /// and records its unique id in the user's profile, <c>cf_user_profile.avatar</c>), served by
    /// <c>Handlers/FileRouter.ashx</c>; a user without one gets the default avatar that
    /// <c>Handlers/AvatarDefault.ashx</c> draws: the first letter of the user's name on a colour of its own.
    /// </summary>
    public class AvatarHelper : IAvatarHelper
    {
        private readonly AvatarSizes? _ForcedSize;

        /// <summary>
        /// An avatar helper under the server's avatar setting <paramref name="avatarSetting"/> (an option value);
        /// where it names a size (the option ForceAvatarSize), every default avatar is drawn in that size.
        /// </summary>
        public AvatarHelper(string avatarSetting)
        {
            AvatarSizes size;
            if (!string.IsNullOrWhiteSpace(avatarSetting) && Enum.TryParse(avatarSetting.Trim(), true, out size) && Enum.IsDefined(typeof(AvatarSizes), size))
            {
                _ForcedSize = size;
            }
        }

        public string GetAvatarPath(cf_users user, AvatarSizes size)
        {
            string uploaded = null;
            if (!string.IsNullOrEmpty(user.sid))
            {
                using (EntityContext context = new EntityContext())
                {
                    cf_user_profile profile = context.UserRepository.GetUserProfileSettings(user.sid);
                    uploaded = profile == null ? null : profile.avatar;
                }
            }
            if (!string.IsNullOrEmpty(uploaded))
            {
                return "~/Handlers/FileRouter.ashx?guid=" + Uri.EscapeDataString(uploaded);
            }

            string name = user.GetDisplayName() ?? string.Empty;
            string initial = name.Trim().Length == 0 ? "?" : name.Trim().Substring(0, 1);
            return string.Format("~/Handlers/AvatarDefault.ashx?initial={0}&colorSel={1}&size={2}",
                Uri.EscapeDataString(initial), user.user_id, _ForcedSize ?? size);
        }
    }
}
