using System;

namespace Syncfusion.Server.IdentityProvider.Models
{
    /// <summary>
    /// The picture selection posted to User/UpdateProfilePicture: the user and the file name FileUpload answered.
    /// </summary>
    public class ProfilePicture
    {
        public Guid UserId { get; set; }

        public string FileName { get; set; }
    }
}
