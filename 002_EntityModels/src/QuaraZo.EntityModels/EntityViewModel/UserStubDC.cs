namespace QuaraZo.EntityModels.EntityViewModel
{
    /// <summary>A user as a list shows it, from the user's snapshot.</summary>
    public class UserStubDC
    {
        public UserStubDC(cf_user_snapshot snapshot)
        {
            if (snapshot != null)
            {
                DisplayName = snapshot.GetDisplayName();
                Email = snapshot.email;
            }
        }

        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
}
