/*
 * Serves the stored image, CSV, SVG and icon file named by the current request URL. It reads the
 * file from Azure Blob Storage or from the app data folder, depending on the configured storage
 * type. The request path is turned into a blob key or a relative file path, and the file extension
 * picks the content type. Local paths must resolve inside the app data folder or the request fails
 * with 404.
 */
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.Base.Resources.Storage;
using Syncfusion.Server.IdentityProvider.Models;
using System.IO;
using System;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// FileDownloadController
    /// </summary>
    public class FileDownloadController : Controller
    {
        #region -----------PUBLIC---------
        #region **Method**
        /// <summary>
        /// Method ContentRedirection to be used for adding custom images and Css.
        /// </summary>
        /// <returns></returns>
        public FileResult ContentRedirection()
        {
            string contentUrl = Url.Content("~/");
            // Blob storage keeps the full absolute path as the key. Locally the application root
            // is cut off and slashes become backslashes: with root "/", the request
            // "/images/logo.png" gives "images\logo.png".
            string path = GlobalAppSettings.SystemSettings.StorageType == StorageType.AzureBlob ? HttpContext.Request.Url.AbsolutePath : HttpContext.Request.Url.AbsolutePath.Substring(contentUrl.Length).Replace("/", "\\");
            string contentType = "image/png";

            string extension = Path.GetExtension(HttpContext.Request.CurrentExecutionFilePath);
            LogExtension.LogInfo(string.Empty, "File path extension" + extension, MethodBase.GetCurrentMethod(), "");
            // The extension is compared in lower case, so ".SVG" also matches; any other
            // extension, or none at all, keeps image/png.
            if (extension.ToLower() == ".csv") contentType = "text/csv";
            else if (extension.ToLower() == ".svg") contentType = "image/svg+xml";
            else if (extension.ToLower() == ".ico") contentType = "image/x-icon";

            if (GlobalAppSettings.SystemSettings.StorageType == StorageType.AzureBlob)
            {
                AzureBlobStorage azureBlobStorage = new AzureBlobStorage(GlobalAppSettings.AzureBlob.ConnectionString, GlobalAppSettings.AzureBlob.AzureBlobStorageContainerName);
                // The blob key is the storage-mode prefix followed by the untrimmed request path.
                byte[] byteArray = (byte[])azureBlobStorage.DownloadToByteArray(GlobalAppSettings.GetStorageMode() + path).Value;
                return File(byteArray, contentType);
            }
            else
            {
                string appDataFolder = GlobalAppSettings.GetAppDataFolderPath();
                string filePath = $"{appDataFolder}\\{path}";
                string basePath = Path.GetFullPath($"{appDataFolder}\\");
                // The trailing separator stops a folder such as "Data" from prefix-matching a
                // sibling folder such as "DataX".
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                // GetFullPath resolves ".." segments, so a requested path that climbs out of the
                // app data folder fails this prefix test.
                if (!Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new HttpException(404, "File not found");
                }
                return new FilePathResult(filePath, contentType);
            }
        }
        #endregion
        #endregion

    }
}
