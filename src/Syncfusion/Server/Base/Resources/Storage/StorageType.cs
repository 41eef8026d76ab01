/*
 * Names the two kinds of storage: local files and Azure blobs.
 */
namespace Syncfusion.Server.Base.Resources.Storage
{
    public enum StorageType
    {
        File,
        AzureBlob
    }
}
