/*
 * Plain data holder for an administrator home summary: display name, admin flag, counts of users,
 * groups and apps, and a URL tag.
 */
namespace Syncfusion.Server.IdentityProvider.Models
{
    #region Namespaces
    #endregion

    public class AdminHomeModel    
    {
        public string DisplayName { get; set; }

        public bool IsAdmin { get; set; }

        public int NumberOfUsers { get; set; }

        public int NumberOfGroups { get; set; }

        public int NumberOfApps { get; set; }

        public string UrlTag { get; set; }

    }
}
