/*
 * Manages users' avatar pictures, kept in local folders or in an Azure blob container according to
 * the storage type. Each picture is stored once for each size, under a name built from its
 * modified time. SetPicture crops the centred square, scales it to each size, writes every copy
 * and only then records the name in the user's row. DeleteAvatar clears the row first and removes
 * the files only if that update succeeded. The class also builds encrypted profile tokens for
 * client sites and cancels account close requests.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.DataClasses.CryptoService.Keys;
using Syncfusion.Server.Base.Encryption;
using Syncfusion.Server.Base.Resources.Storage;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Col = Syncfusion.Server.Base.GlobalAppSettings.DBColumns.DB_User;

namespace Syncfusion.Server.IdentityProvider.Models
{
    /// <summary>
    /// Profile pictures, profile tokens for client sites and the account close cancel request of a user.
    /// </summary>
    public class UserModel
    {
        // Every size the avatar route (user/avatar/{id}/{size}.png) serves; 64 is its default.
        private static readonly int[] AvatarSizes = { 32, 64, 110, 150 };

        private readonly UserManagement _userManagement = new UserManagement();

        /// <summary>
        /// Its keys are fixed, so a token built here can be read back by other code that uses the
        /// same TokenCryptography keys.
        /// </summary>
        private readonly TokenCryptography _tokenCryptography = new TokenCryptography(TokenCryptoServiceKeys.KeyBytes, TokenCryptoServiceKeys.InitVectorBytes);

        public static string DefaultAvatarTransfer(string path, string email)
        {
            // A path such as "~/Content/images/avatar.png" becomes "Content/images/avatar.png"
            // under the application base directory. The email must belong to a stored user,
            // because its UserId is read directly.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', '/').TrimStart('/', '~'));
            return SetPicture(new UserManagement().FindUserByEmail(email).UserId, source, DateTime.UtcNow);
        }

        public static string UpdateUserAvatarDetails(ProfilePicture selection, DateTime modifiedDate)
        {
            // GetFileName strips any folder part of the posted name, so "../x/abc.png" reads only
            // "abc.png" from the upload folder. If SetPicture throws, the upload is not deleted.
            var source = FileUpload.UploadFolder + Path.GetFileName(selection.FileName);
            var picture = SetPicture(selection.UserId, source, modifiedDate);
            File.Delete(source);
            return picture;
        }

        public bool DeleteAvatar(Guid userId)
        {
            // The current name is read before the update clears it, so its files can be found
            // afterwards.
            var picture = _userManagement.FindUserByUserId(userId).Picture;
            var updated = _userManagement.UpdateUserProfileDetails(new List<UpdateColumn>
            {
                new UpdateColumn { ColumnName = Col.Picture, Value = null },
                new UpdateColumn { ColumnName = Col.ModifiedDate, Value = DateTime.UtcNow }
            }, userId);
            // Files are removed only if the row update succeeded and there was a picture. Older
            // pictures that are no longer current stay in storage.
            if (updated && !string.IsNullOrWhiteSpace(picture))
            {
                foreach (var size in AvatarSizes)
                {
                    if (IsBlobStorage)
                    {
                        Container().GetBlockBlobReference(BlobFolder(userId, size) + picture).DeleteIfExists();
                    }
                    else
                    {
                        // File.Delete does not throw for a file that does not exist.
                        File.Delete(LocalFolder(userId, size) + picture);
                    }
                }
            }
            return updated;
        }

        public static object GetAllImagesOfParticularUser(string userName)
        {
            // A user matches by exact user name or by email compared without case, and deleted
            // users are excluded.
            var rows = GlobalAppSettings.DataProvider.ExecuteReaderQuery(new SqlQuery(
                $"SELECT {Col.Id} FROM {Col.DB_TableName} WHERE ({Col.UserName} = @p0 OR {Col.Email} = @p0 COLLATE NOCASE) AND {Col.IsDeleted} = @p1", userName, false)).DataTable.Rows;
            if (rows.Count == 0)
            {
                return new List<string>();
            }
            // If several rows match, the first one is used.
            var userId = Guid.Parse(rows[0][Col.Id].ToString());
            IEnumerable<string> names;
            if (IsBlobStorage)
            {
                // Blob names carry the full folder path, so only the part after the last "/" is
                // kept.
                names = Container().ListBlobs(BlobFolder(userId, 64), true).OfType<CloudBlockBlob>().Select(b => b.Name.Substring(b.Name.LastIndexOf('/') + 1));
            }
            else
            {
                var folder = LocalFolder(userId, 64);
                names = Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName) : Enumerable.Empty<string>();
            }
            // Names are fixed-width timestamps of 17 digits, so descending ordinal order lists the
            // newest picture first. Only the 64 size folder is listed, because every size holds
            // the same names.
            return names.OrderByDescending(n => n, StringComparer.Ordinal).ToList();
        }

        public object SpecificUserDetails(Guid userId)
        {
            return _userManagement.FindUserByUserId(userId);
        }

        public string GenerateUserToken(User user)
        {
            return EncryptToken(new { user.UserId, user.Email, user.FirstName, user.LastName, user.DisplayName, user.Contact });
        }

        public string GenerateUserPreferenceToken(User user, UserPreference preference)
        {
            return EncryptToken(new { user.UserId, user.Email, preference.LanguageSettings.Language });
        }

        /// <summary>
        /// Clears the close flag and its date. The user is notified only if the update succeeded.
        /// </summary>
        public bool UserAccountDeleteCancelRequest(Guid userId)
        {
            var updated = _userManagement.UpdateUserProfileDetails(new List<UpdateColumn>
            {
                new UpdateColumn { ColumnName = Col.IsCloseRequest, Value = false },
                new UpdateColumn { ColumnName = Col.CloseRequestDate, Value = null },
                new UpdateColumn { ColumnName = Col.ModifiedDate, Value = DateTime.UtcNow }
            }, userId);
            if (updated)
            {
                new UserManagementModel().NotifyUserAccountCloseCancelled(_userManagement.FindUserByUserId(userId));
            }
            return updated;
        }

        // Same layers as the password token UserManagementModel.ChangePassword reads back:
        // Base64(UTF8(TokenCryptography.Encrypt(Base64(Cryptography.Encryption(json)), ip))).
        private string EncryptToken(object data)
        {
            var value = Convert.ToBase64String(Cryptography.Encryption(JsonConvert.SerializeObject(data)));
            // The request's client address goes into the second encryption, and a call outside a
            // request passes null there.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(_tokenCryptography.Encrypt(value, HttpContext.Current?.Request.UserHostAddress)));
        }

        // Stores the image as a square PNG in every avatar size and makes it the user's picture.
        private static string SetPicture(Guid userId, string sourcePath, DateTime modifiedDate)
        {
            // The name is the modified time to the millisecond, 17 digits plus ".png". Two
            // pictures for one user set in the same millisecond would share a name.
            var picture = modifiedDate.ToString("yyyyMMddHHmmssfff") + ".png";
            using (var image = Image.FromFile(sourcePath))
            {
                var side = Math.Min(image.Width, image.Height);
                // The crop is the largest centred square. An 800x600 image gives side 600 and a
                // crop starting at x=(800-600)/2=100, y=0.
                var crop = new Rectangle((image.Width - side) / 2, (image.Height - side) / 2, side, side);
                foreach (var size in AvatarSizes)
                {
                    using (var bitmap = new Bitmap(size, size))
                    using (var graphics = Graphics.FromImage(bitmap))
                    using (var stream = new MemoryStream())
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Scales the cropped square into each size square, so every stored copy is
                        // square and undistorted.
                        graphics.DrawImage(image, new Rectangle(0, 0, size, size), crop, GraphicsUnit.Pixel);
                        bitmap.Save(stream, ImageFormat.Png);
                        var content = stream.ToArray();
                        if (IsBlobStorage)
                        {
                            Container().GetBlockBlobReference(BlobFolder(userId, size) + picture).UploadFromByteArray(content, 0, content.Length);
                        }
                        else
                        {
                            Directory.CreateDirectory(LocalFolder(userId, size));
                            File.WriteAllBytes(LocalFolder(userId, size) + picture, content);
                        }
                    }
                }
            }
            // The row is updated only after every size has been written. If any write throws, the
            // previous picture stays recorded.
            new UserManagement().UpdateUserProfileDetails(new List<UpdateColumn>
            {
                new UpdateColumn { ColumnName = Col.Picture, Value = picture },
                new UpdateColumn { ColumnName = Col.ModifiedDate, Value = modifiedDate }
            }, userId);
            return picture;
        }

        /// <summary>
        /// Read on every call, so a change of storage type takes effect at once. Pictures stored
        /// under the old type are not moved.
        /// </summary>
        private static bool IsBlobStorage => GlobalAppSettings.SystemSettings.StorageType == StorageType.AzureBlob;

        // The folders UserController.Avatar reads from, with the platform's separator.
        private static string LocalFolder(Guid userId, int size) => (GlobalAppSettings.GetProfilePicturesPath() + userId + "\\" + size + "\\").Replace('\\', Path.DirectorySeparatorChar);

        /// <summary>
        /// Blob names use "/" without a leading slash, giving the form
        /// "&lt;mode&gt;/Content/images/profilepictures/&lt;id&gt;/&lt;size&gt;/".
        /// </summary>
        private static string BlobFolder(Guid userId, int size) => $"{GlobalAppSettings.GetStorageMode()}\\Content\\images\\profilepictures\\{userId}\\{size}\\".Replace("\\", "/").TrimStart('/');

        /// <summary>
        /// Parses the connection string and builds a new container reference on each call.
        /// </summary>
        private static CloudBlobContainer Container() => CloudStorageAccount.Parse(GlobalAppSettings.AzureBlob.ConnectionString).CreateCloudBlobClient().GetContainerReference(GlobalAppSettings.AzureBlob.AzureBlobStorageContainerName);
    }
}
