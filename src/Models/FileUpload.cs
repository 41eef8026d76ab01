/*
 * Stores the first posted file as a PNG with a new random name in the temporary upload folder, and
 * answers {"FileName": name}. UserModel.UpdateUserAvatarDetails later reads the file by that name.
 * On any failure the error is logged, the status becomes 400 and the name is empty.
 */
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.Logger;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;

namespace Syncfusion.Server.IdentityProvider.Models
{
    /// <summary>
    /// Stores the uploaded image of a request as PNG in the temporary upload folder and answers its file name as JSON.
    /// </summary>
    public class FileUpload
    {
        /// <summary>
        /// Backslashes become the platform separator, so the same folder works on any OS. This
        /// assumes the app data path ends with a separator.
        /// </summary>
        internal static string UploadFolder => (GlobalAppSettings.GetAppDataFolderPath() + "Temporary_Files\\upload\\").Replace('\\', Path.DirectorySeparatorChar);

        public void ProcessRequest(HttpContext context)
        {
            var fileName = string.Empty;
            try
            {
                Directory.CreateDirectory(UploadFolder);
                // Image.FromStream throws on data that is not an image, and a request with no file
                // throws on Files[0]. Both end in a 400. Every image is re-encoded, so the stored
                // file is always PNG whatever format was uploaded.
                using (var image = Image.FromStream(context.Request.Files[0].InputStream))
                {
                    // The "N" format gives 32 hex digits with no hyphens, so the name needs no
                    // escaping.
                    fileName = Guid.NewGuid().ToString("N") + ".png";
                    image.Save(UploadFolder + fileName, ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error while uploading the image.", ex, MethodBase.GetCurrentMethod());
                // Clears any name already chosen, so a failed save never reports a file.
                fileName = string.Empty;
                context.Response.StatusCode = 400;
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(new JavaScriptSerializer().Serialize(new { FileName = fileName }));
        }
    }
}
