/*
 * Finds the repository root by climbing upward from the test assembly's folder.
 */
using System;
using System.IO;

namespace IdentityProvider.Tests
{
    internal static class Paths
    {
        /// <summary>The repository root, found from the test assembly's folder.</summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Moves to the parent folder until one holding README.md is found; that folder is
                // returned.
                while (!File.Exists(Path.Combine(dir.FullName, "README.md")))
                {
                    dir = dir.Parent;
                }

                return dir.FullName;
            }
        }
    }
}
