/*
 * Downloads a whole blob from one Azure container into memory. The container reference is built
 * once in the constructor. Each download normalizes the path, checks that the blob exists, reads
 * its length and fills an array of exactly that size.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base.Resources.Storage
{
    /// <summary>Reads files from an Azure blob container; "\" in a path becomes "/" in the blob name.</summary>
    public class AzureBlobStorage
    {
        private readonly CloudBlobContainer _container;

        public AzureBlobStorage(string connectionString, string containerName)
        {
            _container = CloudStorageAccount.Parse(connectionString).CreateCloudBlobClient().GetContainerReference(containerName);
        }

        public DataResponse DownloadToByteArray(string path)
        {
            // Example: the path \docs\a.txt becomes the blob name docs/a.txt.
            var blob = _container.GetBlockBlobReference(path.Replace("\\", "/").TrimStart('/'));
            if (!blob.Exists())
            {
                return new DataResponse { Success = false, Message = "Blob not found: " + blob.Name };
            }
            // FetchAttributes fills Properties.Length, which sizes the buffer.
            blob.FetchAttributes();
            var content = new byte[blob.Properties.Length];
            blob.DownloadToByteArray(content, 0);
            return new DataResponse { Success = true, Value = content };
        }
    }
}
