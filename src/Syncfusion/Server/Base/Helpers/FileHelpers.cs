/*
 * Deletes a directory with all its contents, and does nothing when the path does not exist.
 */
using System.IO;

namespace Syncfusion.Server.Base.Helpers
{
    public static class FileHelpers
    {
        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }
}
